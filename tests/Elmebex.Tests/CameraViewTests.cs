/*
 * Tests the camera view code in Utils and CameraViewCommand on a sample model whose cameras sit at
 * (0, 0, 9), where a pan of zero faces +Y. Each test gets its own App, which the constructor
 * starts and Dispose shuts down. Dispose also clears the shared Utils.CreatingNewView flag, so a
 * failing test cannot leave updates suppressed for the next one. Parameter changes go through Set,
 * which commits its own transaction so that the registered updater sees each change.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Elmebex.CameraView;
using RevitHost;
using VCExtensibleStorageExtension.ElementExtensions;
using Xunit;

namespace Elmebex.Tests
{
    public class CameraViewTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test starts with a new
        /// App, host application and empty document.
        /// </summary>
        readonly App app = new App();
        readonly UIControlledApplication uiApp = new UIControlledApplication(new AddInId(Guid.NewGuid()));
        readonly Document doc = SampleModel.CreateEmpty();

        public CameraViewTests()
        {
            app.OnStartup(uiApp);
        }

        public void Dispose()
        {
            // The flag is static and shared, so it is reset here rather than only on the success
            // path of the test that sets it.
            Utils.CreatingNewView = false;
            app.OnShutdown(uiApp);
        }

        FamilyInstance Camera(int lenses)
        {
            // Every camera is placed at the same point, with zero as the fourth argument, so the
            // expected directions below depend only on the pan and tilt that each test sets.
            return SampleModel.AddCamera(doc, "Camera", new XYZ(0, 0, 9), 0, lenses);
        }

        void Set(FamilyInstance camera, string name, double value)
        {
            using (var t = new Transaction(doc, "set"))
            {
                t.Start();
                camera.LookupParameter(name).Set(value);
                t.Commit();
            }
        }

        /// <summary>
        /// A tolerant comparison, because the directions are computed with sines and cosines; the
        /// failure message shows the actual vector.
        /// </summary>
        static void Forward(XYZ expected, View3D view)
        {
            var actual = view.GetOrientation().ForwardDirection;
            Assert.True(expected.IsAlmostEqualTo(actual), "forward " + actual + ", expected " + expected);
        }

        [Fact]
        public void A_linked_view_turns_with_its_own_camera_but_not_while_CreatingNewView()
        {
            var camera = Camera(1);
            var other = Camera(1);
            var view = CameraViewCommand.CreateView(camera, "Entrance", null, ViewDetailLevel.Fine, DisplayStyle.ShadingWithEdges);
            var otherView = CameraViewCommand.CreateView(other, "Hall", null, ViewDetailLevel.Fine, DisplayStyle.HLR);
            // The view stores its camera's integer id in its entity, and that link decides which
            // view a camera change rebuilds.
            Assert.Equal(camera.Id.IntegerValue, view.GetEntity<CameraViewUtils.ViewEntity>().cameraId);

            // While the flag is set the change is still committed but the updater ignores it, so
            // the other view keeps facing +Y.
            Utils.CreatingNewView = true;
            Set(other, "Pan Desired", Math.PI / 2);
            Utils.CreatingNewView = false;
            Forward(XYZ.BasisY, otherView);

            Set(camera, "Pan Desired", Math.PI / 2);
            // Pan θ turns the forward direction from +Y to (−sin θ, cos θ, 0), so θ = π/2 gives
            // (−1, 0, 0).
            Forward(new XYZ(-1, 0, 0), view);
            // The rebuild keeps the display style chosen when the view was created.
            Assert.Equal(DisplayStyle.ShadingWithEdges, view.DisplayStyle);
            // Only the view linked to the changed camera is rebuilt.
            Forward(XYZ.BasisY, otherView);
        }

        [Fact]
        public void MakeView_turns_by_pan_and_tilt_and_reads_the_given_lens()
        {
            var camera = Camera(1);
            Set(camera, "Pan Desired", Math.PI / 2);
            Set(camera, "Tilt Desired", Math.PI / 6);
            // Tilt π/6 points the view downward: the horizontal part along −X shrinks to cos(π/6)
            // ≈ 0.866 and the vertical part is −sin(π/6) = −0.5.
            Forward(new XYZ(-Math.Cos(Math.PI / 6), 0, -0.5), Utils.MakeView(camera, null, DisplayStyle.HLR, null));

            var dual = Camera(2);
            Set(dual, "Lens 2 Pan Desired", Math.PI / 2);
            // With a lens name given, MakeView reads the parameters that carry that name as a
            // prefix, such as "Lens 2 Pan Desired".
            Forward(new XYZ(-1, 0, 0), Utils.MakeView(dual, null, DisplayStyle.HLR, "Lens 2"));
        }

        [Fact]
        public void GetLensNames_is_empty_for_one_lens_and_numbers_each_of_two()
        {
            Assert.Empty(Utils.GetLensNames(Camera(1)));
            Assert.Equal(new[] { "Lens 1", "Lens 2" }, Utils.GetLensNames(Camera(2)));
        }

        [Fact]
        public void IsCameraValid_refuses_a_zero_focal_length_and_a_missing_location()
        {
            var camera = Camera(1);
            Assert.True(Utils.IsCameraValid(camera, false));
            Set(camera, "Focal Length", 0);
            Assert.False(Utils.IsCameraValid(camera, false));

            var unplaced = Camera(1);
            // A camera with no location must be refused before any geometry is read from it.
            unplaced.Location = null;
            Assert.False(Utils.IsCameraValid(unplaced, false));
        }

        [Fact]
        public void GetOrSelectCamera_takes_the_selection_else_a_pick_and_null_on_cancel()
        {
            var camera = Camera(1);
            var picked = Camera(1);
            var uidoc = new UIDocument(doc);
            var stdin = Console.In;
            var stdout = Console.Out;
            try
            {
                // GetOrSelectCamera writes its prompt to the console, so the output is swallowed
                // here.
                Console.SetOut(new StringWriter());
                uidoc.Selection.SetElementIds(new[] { camera.Id });
                Assert.Same(camera, Utils.GetOrSelectCamera(uidoc));

                uidoc.Selection.SetElementIds(new ElementId[0]);
                // With nothing selected, the pick is answered on standard input with the element's
                // integer id.
                Console.SetIn(new StringReader(picked.Id.IntegerValue + "\n"));
                Assert.Same(picked, Utils.GetOrSelectCamera(uidoc));

                // Empty input ends the pick with nothing chosen, which GetOrSelectCamera reports
                // as null.
                Console.SetIn(new StringReader(""));
                Assert.Null(Utils.GetOrSelectCamera(uidoc));
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
        }
    }
}
