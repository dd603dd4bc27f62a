/*
 * Runs DetectionCommand on small sample models and measures the filled regions it draws. It also
 * tests the clipper, ConvexHull and SortCurvesContiguous helpers on their own. Run redirects the
 * console, selects the given elements and executes the command as Revit would. Areas come from the
 * shoelace formula, and intersecting a region with a small 2 by 2 test square turns "is this spot
 * covered" into an area of about 4 (fully covered) or 0 (not covered).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using VCExtensibleStorageExtension.ElementExtensions;
using Xunit;

namespace Elmebex.Tests
{
    public class CoverageTests
    {
        static Result Run(Document doc, string input, out string output, params Element[] selected)
        {
            // The old reader and writer are saved together so that the finally block can restore
            // both.
            var (oldIn, oldOut, writer) = (Console.In, Console.Out, new StringWriter());
            Console.SetIn(new StringReader(input));
            Console.SetOut(writer);
            try
            {
                var uiApp = new UIApplication(doc.Application);
                uiApp.ActiveUIDocument.Selection.SetElementIds(selected.Select(e => e.Id).ToList());
                string message = null;
                // The message is passed by reference, and the element set is null because the
                // command is given no elements.
                return new DetectionCommand().Execute(new ExternalCommandData(uiApp), ref message, null);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                // Output is assigned in finally, so it holds the printed text whether Execute
                // returns or throws.
                output = writer.ToString();
            }
        }

        static Document Model()
        {
            var doc = SampleModel.CreateEmpty();
            // A 120 by 120 floor centred on the origin, large enough that it clips none of the
            // cases tested below.
            SampleModel.AddFloor(doc, new XYZ(-60, -60, 0), new XYZ(60, 60, 0));
            return doc;
        }

        static List<FilledRegion> Regions(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToList();
        }

        static List<CurveLoop> Square(double x, double y, double size)
        {
            var p = new[] { new XYZ(x, y, 0), new XYZ(x + size, y, 0), new XYZ(x + size, y + size, 0), new XYZ(x, y + size, 0) };
            // Each corner is joined to the next, and (i + 1) % 4 wraps the last one back to the
            // first to close the loop; the corners run counterclockwise, so the area is positive.
            return new List<CurveLoop> { CurveLoop.Create(p.Select((q, i) => (Curve)Line.CreateBound(q, p[(i + 1) % 4])).ToList()) };
        }

        /// <summary>
        /// Signed: outlines count up and holes down.
        /// </summary>
        static double Area(IEnumerable<CurveLoop> loops)
        {
            // Only the endpoints of each curve are used, so the result is exact for straight
            // lines. Example, for a 2 by 2 square at the origin: the terms are 0, 4, 4 and 0, and
            // 8 / 2 = 4.
            return loops.SelectMany(l => l).Sum(c => c.GetEndPoint(0).X * c.GetEndPoint(1).Y - c.GetEndPoint(1).X * c.GetEndPoint(0).Y) / 2;
        }

        static double AreaWithin(FilledRegion region, List<CurveLoop> square)
        {
            // Intersecting the region's loops with the test square leaves only the part of the
            // region inside that square.
            return Area(new clipper(region.GetBoundaries().ToList()).Intersect(square));
        }

        [Fact]
        public void Coverage_draws_overall_and_band_regions_without_the_wall_shadow_and_turns_the_field_of_view_off()
        {
            var doc = Model();
            // The wall runs along y = 20 from x = −10 to 5, so it stands between the camera at the
            // origin and the test square near y = 30.
            SampleModel.AddWall(new WallType(doc, "Wall"), new XYZ(-10, 20, 0), new XYZ(5, 20, 0));
            var camera = SampleModel.AddCamera(doc, "Camera", new XYZ(0, 0, 9), 0, 1);

            Assert.Equal(Result.Succeeded, Run(doc, "", out _, camera));

            var regions = Regions(doc);
            // The regions are expected in exactly this order, which the index used below relies
            // on.
            Assert.Equal(new[] { "Overall Coverage", "Detection", "Observation", "Recognition", "Identification" }, regions.Select(r => r.Name));
            Assert.All(regions, r => Assert.True(r.GetEntity<DetectionUtils.RegionEntity>().IsFovBlockRegion));
            // In front of the wall is seen; behind it, from the camera, is not.
            Assert.Equal(4, AreaWithin(regions[0], Square(-1, 10, 2)), 1);
            Assert.All(regions, r => Assert.Equal(0, AreaWithin(r, Square(-3, 30, 2)), 6));
            // The 8 ft identification band is a 60 degree sector.
            Assert.InRange(Math.Abs(Area(regions[4].GetBoundaries())), 33, 34);
            // After drawing, the camera's Field of View parameter is left at 0.
            Assert.Equal(0, camera.LookupParameter("Field of View").AsInteger());
        }

        [Fact]
        public void Coverage_hides_what_lies_behind_a_column_in_a_moved_link()
        {
            var doc = Model();
            // The column lives in a separate linked document, so the command has to look into
            // links to find obstacles.
            var linked = new Document();
            var column = new FamilyInstance(new FamilySymbol(new Family(linked, "Column", BuiltInCategory.OST_Columns), "Column"), new XYZ(0, 1, 0));
            // The footprint is x −1 to 1 and y 0 to 2 in the link, and the link's translation
            // moves it to y 10 to 12 in the host.
            column.AddGeometry(GeometryCreationUtilities.CreateExtrusionGeometry(Square(-1, 0, 2), XYZ.BasisZ, 10));
            new RevitLinkInstance(doc, "Link", linked, Transform.CreateTranslation(new XYZ(0, 10, 0)));
            var camera = SampleModel.AddCamera(doc, "Camera", new XYZ(0, 0, 9), 0, 1);

            Assert.Equal(Result.Succeeded, Run(doc, "", out _, camera));

            var overall = Regions(doc).First(r => r.Name == "Overall Coverage");
            // A 1 by 1 square at y 5 to 6 lies in front of the moved column and is fully seen.
            Assert.Equal(1, AreaWithin(overall, Square(-0.5, 5, 1)), 1);
            // The square at y 14 to 15 lies behind the column as seen from the origin, so none of
            // it is covered.
            Assert.Equal(0, AreaWithin(overall, Square(-0.5, 14, 1)), 6);
        }

        [Fact]
        public void Coverage_of_two_cameras_whose_views_cross_draws_their_overlap_and_each_lens_once()
        {
            // No floor: nothing clips the hull of the field of view.
            var doc = SampleModel.CreateEmpty();
            var a = SampleModel.AddCamera(doc, "A", new XYZ(0, 0, 9), 0, 1);
            // Camera B has two lenses and a different turn, which makes its field of view cross
            // camera A's.
            var b = SampleModel.AddCamera(doc, "B", new XYZ(20, 20, 9), Math.PI / 2, 2);

            Assert.Equal(Result.Succeeded, Run(doc, "", out _, a, b));

            var overall = Regions(doc).Where(r => r.Name == "Overall Coverage").ToList();
            // Three regions: one for camera A and one for each of B's two lenses.
            Assert.Equal(3, overall.Count);
            Assert.All(overall, r => Assert.Single(r.GetBoundaries()));
            var overlap = Regions(doc).Single(r => r.Name == "Overlap Coverage");
            // The square around (0, 20) lies in both fields of view, so the overlap covers all of
            // it; the square at y 4 to 6 is seen only by A.
            Assert.Equal(4, AreaWithin(overlap, Square(-1, 19, 2)), 1);
            Assert.Equal(0, AreaWithin(overlap, Square(-1, 4, 2)), 6);
        }

        [Fact]
        public void Coverage_draws_nothing_when_the_pick_is_cancelled_or_the_camera_has_no_field_of_view_geometry()
        {
            var doc = Model();
            // With nothing selected, empty input cancels the pick, so the command returns
            // Cancelled.
            Assert.Equal(Result.Cancelled, Run(doc, "", out _));

            // A security device with no field-of-view geometry.
            var bare = new FamilyInstance(new FamilySymbol(new Family(doc, "Bare", BuiltInCategory.OST_SecurityDevices), "Bare"), new XYZ(0, 0, 9));
            // The command still returns Succeeded; it only prints a message and draws no regions.
            Assert.Equal(Result.Succeeded, Run(doc, "", out var output, bare));
            Assert.Contains("Could not find Field of View geometry", output);
            Assert.Empty(Regions(doc));
        }

        [Fact]
        public void Clipper_intersects_adds_and_subtracts_loops_and_keeps_holes()
        {
            var square = new clipper(Square(0, 0, 2));
            Assert.Equal(1, Area(square.Intersect(Square(1, 1, 2))), 1);
            Assert.Equal(7, Area(square.Add(Square(1, 1, 2))), 1);
            // Two 2 by 2 squares that overlap in a 1 by 1 corner: the intersection is 1, the union
            // is 4 + 4 − 1 = 7 and the difference is 4 − 1 = 3.
            Assert.Equal(3, Area(square.Subtract(Square(1, 1, 2))), 1);

            // The inner square runs counterclockwise like the outer one, so a signed area of 12
            // (16 − 4) shows that the clipper gives it back as a clockwise hole; adding an empty
            // list leaves both loops in place.
            var ring = new clipper(Square(0, 0, 4).Concat(Square(1, 1, 2)).ToList()).Add(new List<CurveLoop>());
            Assert.Equal(2, ring.Count);
            Assert.Equal(12, Area(ring), 1);
        }

        [Fact]
        public void ConvexHull_drops_an_inner_point_and_keeps_the_corners()
        {
            var corners = new[] { new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(4, 4, 0), new XYZ(0, 4, 0) };
            // The corners are shuffled and (2, 1) lies inside the square, so a correct hull has to
            // drop that point and reorder the rest.
            var hull = ConvexHull.ComputeConvexHull(new List<XYZ> { new XYZ(2, 1, 0), corners[2], corners[0], corners[3], corners[1] });
            Assert.Equal(4, hull.Count);
            // Only membership is checked, within tolerance; the order of the hull points is not
            // tested.
            Assert.All(corners, c => Assert.Contains(hull, h => h.IsAlmostEqualTo(c)));
        }

        [Fact]
        public void SortCurvesContiguous_chains_shuffled_lines_and_reverses_a_backward_one()
        {
            var p = new[] { new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(4, 4, 0), new XYZ(0, 4, 0) };
            // The intended chain is p0→p1→p2→p3→p0, which can only be made by reversing the third
            // line, p2→p1, into p1→p2.
            var curves = new List<Curve> { Line.CreateBound(p[0], p[1]), Line.CreateBound(p[2], p[3]), Line.CreateBound(p[2], p[1]), Line.CreateBound(p[3], p[0]) };

            // The list is reordered in place, and true is returned when a contiguous chain is
            // found.
            Assert.True(DetectionUtils.SortCurvesContiguous(curves));

            for (int i = 0; i < 4; i++)
            {
                // Each line's end must meet the next line's start, and the index wraps so that the
                // last line closes back to the first.
                Assert.True(curves[i].GetEndPoint(1).IsAlmostEqualTo(curves[(i + 1) % 4].GetEndPoint(0)));
            }
        }
    }
}
