using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Elmebex.CameraView;

namespace Elmebex
{
    public class App : IExternalApplication
    {
        static CameraViewUpdater updater;

        public Result OnStartup(UIControlledApplication application)
        {
            Utils.controlledApp = application.ControlledApplication;

            // Every change of a camera rebuilds the views linked to it.
            updater = new CameraViewUpdater(application.ActiveAddInId);
            UpdaterRegistry.RegisterUpdater(updater);
            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), new ElementClassFilter(typeof(FamilyInstance)), Element.GetChangeTypeAny());

            Utils.unzipEvent = ExternalEvent.Create(new ExternalEventUnzip());

            const string tabName = "Elmebex";
            application.CreateRibbonTab(tabName);
            RibbonPanel panel = application.CreateRibbonPanel(tabName, "Cameras");
            string path = Assembly.GetExecutingAssembly().Location;
            panel.AddItem(new PushButtonData("BimToolPage", "BIM Tool", path, typeof(BimToolPage).FullName));
            panel.AddItem(new PushButtonData("VersionCommand", "Version", path, typeof(VersionCommand).FullName));
            panel.AddItem(new PushButtonData("OptionSelector", "Option Selector", path, typeof(OptionSelector.OptionSelector).FullName));
            panel.AddItem(new PushButtonData("CameraViewCommand", "Camera View", path, typeof(CameraViewCommand).FullName));
            panel.AddItem(new PushButtonData("DetectionCommand", "Coverage", path, typeof(DetectionCommand).FullName));
            panel.AddItem(new PushButtonData("RfaDownloadCommand", "Load Package", path, typeof(RfaDownloadCommand).FullName));

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
            return Result.Succeeded;
        }
    }
}
