using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using VCExtensibleStorageExtension.ElementExtensions;

namespace Elmebex.CameraView
{
    [Transaction(TransactionMode.Manual)]
    public class CameraViewCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            var camera = Utils.GetOrSelectCamera(commandData.Application.ActiveUIDocument);
            if (camera == null)
                return Result.Cancelled;

            var window = new WpfCameraView(camera.Name, Utils.GetLensNames(camera));
            if (window.ShowDialog() != true)
                return Result.Cancelled;

            CreateView(camera, window.GetName(), window.GetLensName(), window.GetDetailLevel(), window.GetDisplayStyle());
            return Result.Succeeded;
        }

        /// <summary>
        /// Makes the view from the dialog's answers and links it to the camera, in one transaction
        /// while CreatingNewView keeps the updater out.
        /// </summary>
        public static View3D CreateView(FamilyInstance camera, string name, string lensName, ViewDetailLevel detailLevel, DisplayStyle style)
        {
            Utils.CreatingNewView = true;
            try
            {
                using (var t = new Transaction(camera.Document, "Camera View"))
                {
                    t.Start();
                    var view = Utils.MakeView(camera, null, style, lensName);
                    view.Name = name;
                    view.DetailLevel = detailLevel;
                    view.SetEntity(new CameraViewUtils.ViewEntity() { cameraId = camera.Id.IntegerValue, lensName = lensName });
                    t.Commit();
                    return view;
                }
            }
            finally
            {
                Utils.CreatingNewView = false;
            }
        }
    }
}
