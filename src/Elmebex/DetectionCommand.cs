using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Elmebex
{
    [Transaction(TransactionMode.Manual)]
    public class DetectionCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elementSet)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            // The selected cameras, else one picked.
            var cameras = uidoc.Selection.GetElementIds().Select(q => doc.GetElement(q)).OfType<FamilyInstance>().ToList();
            if (!cameras.Any())
            {
                var camera = Utils.GetOrSelectCamera(uidoc);
                if (camera == null)
                    return Result.Cancelled;
                cameras.Add(camera);
            }

            DetectionUtils.run(cameras);
            return Result.Succeeded;
        }
    }
}
