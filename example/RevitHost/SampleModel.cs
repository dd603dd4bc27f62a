using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitHost
{
    /// <summary>
    /// What Revit would open: levels, a floor, walls and cameras with the parameters and the
    /// field-of-view sub-components the add-in reads, built with the stand-in's constructors.
    /// </summary>
    public static class SampleModel
    {
        /// <summary>
        /// The sample: two levels, a floor, three walls, a single-lens camera and a two-lens
        /// camera whose views cross, one of them shadowed by a wall.
        /// </summary>
        public static Document Create()
        {
            var doc = CreateEmpty();
            new Level(doc, "Level 2", 12);
            AddFloor(doc, new XYZ(-60, -60, 0), new XYZ(60, 60, 0));
            var wallType = new WallType(doc, "Generic - 8\"");
            AddWall(wallType, new XYZ(-10, 20, 0), new XYZ(5, 20, 0));
            AddWall(wallType, new XYZ(-50, -50, 0), new XYZ(50, -50, 0));
            AddWall(wallType, new XYZ(50, -50, 0), new XYZ(50, 50, 0));
            AddCamera(doc, "Dome Camera", new XYZ(0, 0, 9), 0, 1);
            AddCamera(doc, "Dual Lens Camera", new XYZ(30, 10, 9), Math.PI / 2, 2);
            return doc;
        }

        /// <summary>
        /// A document with one level at 0, a plan view as the active view, a 3D view family
        /// type, a solid fill pattern and one filled region type.
        /// </summary>
        public static Document CreateEmpty()
        {
            var doc = new Document();
            var level = new Level(doc, "Level 1", 0);
            doc.ActiveView = new ViewPlan(doc, level.Name);
            new ViewFamilyType(doc, "3D View", ViewFamily.ThreeDimensional);
            new FillPatternElement(doc, "<Solid fill>", true);
            new FilledRegionType(doc, "Solid Black");
            return doc;
        }

        public static Floor AddFloor(Document doc, XYZ min, XYZ max)
        {
            var floor = new Floor(doc, "Generic Floor");
            floor.AddGeometry(Box(new[] { min, new XYZ(max.X, min.Y, 0), max, new XYZ(min.X, max.Y, 0) }, min.Z - 1, 1));
            return floor;
        }

        /// <summary>
        /// A wall 10 ft high and 8 in thick along the line.
        /// </summary>
        public static Wall AddWall(WallType wallType, XYZ start, XYZ end)
        {
            var wall = new Wall(wallType, Line.CreateBound(start, end));
            var side = (end - start).CrossProduct(XYZ.BasisZ).Normalize().Multiply(1.0 / 3);
            wall.AddGeometry(Box(new[] { start + side, end + side, end - side, start - side }, start.Z, 10));
            return wall;
        }

        /// <summary>
        /// A camera facing along its rotation from +Y, with a 60 degree wedge per lens reaching its
        /// detection range, from its height down into the floor. A camera with lenses has the
        /// per-lens parameters "Lens N ..." and sub-components "FoV_DORI_N"; lens 2 looks 90
        /// degrees to the left of lens 1.
        /// </summary>
        public static FamilyInstance AddCamera(Document doc, string name, XYZ point, double rotation, int lenses)
        {
            var family = new Family(doc, name, BuiltInCategory.OST_SecurityDevices);
            var camera = new FamilyInstance(new FamilySymbol(family, name), point, rotation);
            new FamilySymbol(family, name + " - Wall Mount");
            var prefixes = lenses < 2 ? new List<string> { "" } : Enumerable.Range(1, lenses).Select(n => "Lens " + n + " ").ToList();
            foreach (var prefix in prefixes)
            {
                camera.AddParameter(prefix + "Focal Length", 4.0);
                camera.AddParameter(prefix + "Pan Desired", 0.0);
                camera.AddParameter(prefix + "Tilt Desired", 0.0);
                camera.AddParameter(prefix + "Rotation Desired", 0.0);
                camera.AddParameter(prefix + "Field of View", 1);
                camera.AddParameter("Desired " + (prefix == "" ? "Lens " : prefix) + "Option", 1);
            }
            camera.AddParameter("Lens Option (Hover Over Value to See Options)", "1 Wide\n2 Standard\n3 Telephoto");
            camera.AddParameter("Hallway", 0);
            foreach (var band in new[] { "Detection", "Observation", "Recognition", "Identification" })
            {
                camera.AddParameter(band, 1);
            }
            var ranges = new[] { 40.0, 25.0, 15.0, 8.0 };
            camera.AddParameter("Detection Range", ranges[0]);
            camera.AddParameter("Observation Range", ranges[1]);
            camera.AddParameter("Recognition Range", ranges[2]);
            camera.AddParameter("Identification Range", ranges[3]);

            var fovFamily = new Family(doc, "FoV_DORI", BuiltInCategory.OST_GenericModel);
            for (int i = 0; i < prefixes.Count; i++)
            {
                var fovName = lenses < 2 ? "FoV_DORI" : "FoV_DORI_" + (i + 1);
                var fov = new FamilyInstance(new FamilySymbol(fovFamily, fovName), point, rotation, camera);
                var angle = rotation + Math.PI / 2 * (i + 1);
                var left = new XYZ(Math.Cos(angle + Math.PI / 6), Math.Sin(angle + Math.PI / 6), 0).Multiply(ranges[0]);
                var right = new XYZ(Math.Cos(angle - Math.PI / 6), Math.Sin(angle - Math.PI / 6), 0).Multiply(ranges[0]);
                var apex = new XYZ(point.X, point.Y, 0);
                fov.AddGeometry(Box(new[] { apex, apex + right, apex + left }, -0.25, point.Z + 0.25));
            }
            return camera;
        }

        static Solid Box(IList<XYZ> outline, double bottom, double height)
        {
            var points = outline.Select(p => new XYZ(p.X, p.Y, bottom)).ToList();
            var lines = points.Select((p, i) => (Curve)Line.CreateBound(p, points[(i + 1) % points.Count])).ToList();
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { CurveLoop.Create(lines) }, XYZ.BasisZ, height);
        }
    }
}
