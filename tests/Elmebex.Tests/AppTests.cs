/*
 * Starts the add-in once on a fresh UIControlledApplication and checks what OnStartup wires up:
 * the camera view updater is registered, Utils holds the unzip event and the controlled
 * application, a committed pan change on a linked camera turns its view, and six push buttons
 * point at command classes in the add-in assembly. OnShutdown runs in finally so the updater is
 * removed even when an assertion fails, and the last check proves that it was.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Elmebex.CameraView;
using RevitHost;
using Xunit;

namespace Elmebex.Tests
{
    public class AppTests
    {
        [Fact]
        public void OnStartup_registers_the_view_updater_the_unzip_event_and_six_command_buttons()
        {
            var application = new UIControlledApplication(new AddInId(new Guid("6A1F3C2E-9B47-4D5A-8E21-3F0C7B9D2E14")));
            var app = new App();
            // Clearing the field first means the NotNull check below can pass only if OnStartup
            // set it, not because an earlier test left it behind.
            Utils.unzipEvent = null;
            Assert.Equal(Result.Succeeded, app.OnStartup(application));
            // A second updater with the same add-in id is built only to obtain the id OnStartup
            // should have registered, so the test relies on that id depending on nothing else.
            var updaterId = new CameraViewUpdater(application.ActiveAddInId).GetUpdaterId();
            try
            {
                Assert.True(UpdaterRegistry.IsUpdaterRegistered(updaterId));
                Assert.NotNull(Utils.unzipEvent);
                Assert.Same(application.ControlledApplication, Utils.controlledApp);

                // A camera's parameter change, committed, rebuilds the view linked to it.
                var doc = SampleModel.CreateEmpty();
                var camera = SampleModel.AddCamera(doc, "Dome Camera", new XYZ(0, 0, 9), 0, 1);
                var view = CameraViewCommand.CreateView(camera, "Dome", null, ViewDetailLevel.Fine, DisplayStyle.Realistic);
                // The direction is captured before the change, so the comparison after Commit
                // shows that the updater rebuilt the view when the transaction ended.
                var forward = view.GetOrientation().ForwardDirection;
                using (var t = new Transaction(doc, "Pan"))
                {
                    t.Start();
                    camera.LookupParameter("Pan Desired").Set(Math.PI / 2);
                    t.Commit();
                }
                Assert.False(forward.IsAlmostEqualTo(view.GetOrientation().ForwardDirection));

                var buttons = application.GetRibbonTabNames().SelectMany(application.GetRibbonPanels)
                    .SelectMany(p => p.GetItems()).Cast<PushButton>().ToList();
                Assert.Equal(6, buttons.Count);
                Assert.All(buttons, b =>
                {
                    Assert.Equal(typeof(App).Assembly.Location, b.AssemblyName);
                    // Loading the assembly from the button's path and resolving its class name
                    // catches a button whose class is misspelled or is not a command.
                    Assert.True(typeof(IExternalCommand).IsAssignableFrom(Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName)), b.ClassName);
                });
            }
            finally
            {
                app.OnShutdown(application);
            }
            Assert.False(UpdaterRegistry.IsUpdaterRegistered(updaterId));
        }
    }
}
