/*
 * Lets the user choose a camera family instance and shows a dialog listing its lens names inside a
 * transaction group. If the user confirms, it rebuilds every 3D view whose stored
 * extensible-storage entity refers to that camera. The shared CreatingNewView flag is raised for
 * this work and reset in the finally block.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Elmebex.CameraView;
using static Elmebex.Utils;
using VCExtensibleStorageExtension.ElementExtensions;

namespace Elmebex.OptionSelector
{
    [Transaction(TransactionMode.Manual)]
    public class OptionSelector : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elementSet)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;
            var uidoc = commandData.Application.ActiveUIDocument;

            var camera = GetOrSelectCamera(uidoc);
            if (camera == null)
                return Result.Cancelled;

            CreatingNewView = true;
            try
            {
                using (var trans = new TransactionGroup(doc, "Option Selector"))
                {
                    trans.Start();
                    var lenses = GetLensNames(camera);
                    var window = new Window1(camera, lenses);
                    // Cancelling rolls back the whole group, which undoes anything committed
                    // inside it while the dialog was open.
                    if (window.ShowDialog() != true)
                    {
                        trans.RollBack();
                        return Result.Cancelled;
                    }

                    // Assimilate merges the inner transactions into one undo entry named "Option
                    // Selector".
                    trans.Assimilate();
                }

                // The camera is fetched again after the group closes, so the views are rebuilt
                // from its current state.
                var updatedCamera = doc.GetElement(camera.Id) as FamilyInstance;
                if (updatedCamera != null)
                {
                    CreatingNewView = true;
                    UpdateLinkedViews(doc, updatedCamera);
                }
            }
            finally
            {
                CreatingNewView = false;
            }

            return Result.Succeeded;
        }

        private static void UpdateLinkedViews(Document doc, FamilyInstance camera)
        {
            // The first Where skips views whose entity comes back null before cameraId is compared
            // with the camera's integer Id.
            var linkedViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .WherePasses(new ExtensibleStorageFilter(CameraViewUtils.schemaGUID))
                .Where(q => q.GetEntity<CameraViewUtils.ViewEntity>() != null)
                .Where(q => q.GetEntity<CameraViewUtils.ViewEntity>().cameraId == camera.Id.IntegerValue)
                .Cast<View3D>()
                .ToList();

            foreach (var view in linkedViews)
            {
                var lens = view.GetEntity<CameraViewUtils.ViewEntity>().lensName;
                // Each view keeps its own display style and the lens name stored in its entity.
                MakeView(camera, view, view.DisplayStyle, lens);
            }
        }
    }
}
