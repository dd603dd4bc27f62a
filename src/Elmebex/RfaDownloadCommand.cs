using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Elmebex
{
    [Transaction(TransactionMode.Manual)]
    public class RfaDownloadCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            using (var dialog = new OpenFileDialog() { Title = "Select a downloaded package", Filter = "RFA package (*.zip)|*.zip" })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return Result.Cancelled;

                // ExternalEventUnzip deletes the package it extracts, so it works on a copy.
                var zipfile = Path.Combine(Utils.GetRealTempPath(), Path.GetFileName(dialog.FileName));
                File.Copy(dialog.FileName, zipfile, true);
                Utils.zipfile = zipfile;
            }

            // The families are loaded by ExternalEventUnzip once Revit is idle.
            Utils.unzipEvent.Raise();
            return Result.Succeeded;
        }
    }
}
