/*
 * Revit external command that opens a fixed web page through the operating system's default
 * handler and reports success without reading or changing the model.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.Windows.Forms;

namespace Elmebex
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class BimToolPage : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            // UseShellExecute lets the address be opened as a document rather than run as a
            // program.
            ProcessStartInfo psInfo = new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/resources/tools/bim-tool/",
                UseShellExecute = true
            };
            Process.Start(psInfo);
            return Result.Succeeded;
        }
    }
}
