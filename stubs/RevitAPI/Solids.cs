// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A vertical prism: XY polygons, outlines and holes alike (filled even-odd), between two
    /// elevations.
    /// </summary>
    internal class Prism
    {
        internal Prism(List<List<XYZ>> polygons, double bottom, double top)
        {
            Polygons = polygons;
            Bottom = bottom;
            Top = top;
        }

        internal List<List<XYZ>> Polygons { get; }

        internal double Bottom { get; }

        internal double Top { get; }
    }

    /// <summary>
    /// One or more prisms, which is all this add-in makes.
    /// </summary>
    public class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Prism> pieces)
        {
            Pieces = pieces.ToList();
        }

        internal List<Prism> Pieces { get; }

        /// <summary>
        /// Per piece and per outline with its holes: the bottom and top faces, then one vertical
        /// face per polygon edge.
        /// </summary>
        public FaceArray Faces => new FaceArray(Pieces.SelectMany(FacesOf));

        static IEnumerable<Face> FacesOf(Prism p)
        {
            foreach (var loops in GeometryKernel.Parts(p.Polygons))
            {
                yield return GeometryKernel.Horizontal(loops, p.Bottom, -1);
                yield return GeometryKernel.Horizontal(loops, p.Top, 1);
                foreach (var s in GeometryKernel.Sides(loops))
                {
                    var corners = new List<XYZ> { At(s.Item1, p.Bottom), At(s.Item2, p.Bottom), At(s.Item2, p.Top), At(s.Item1, p.Top) };
                    yield return new PlanarFace(corners[0], (s.Item2 - s.Item1).Normalize(), XYZ.BasisZ, new List<List<XYZ>> { corners });
                }
            }
        }

        public EdgeArray Edges => new EdgeArray(Pieces.SelectMany(p => GeometryKernel.Parts(p.Polygons).SelectMany(GeometryKernel.Sides).SelectMany(s => new[]
        {
            Line.CreateBound(At(s.Item1, p.Bottom), At(s.Item2, p.Bottom)),
            Line.CreateBound(At(s.Item1, p.Top), At(s.Item2, p.Top)),
            Line.CreateBound(At(s.Item1, p.Bottom), At(s.Item1, p.Top)),
        })).Select(c => new Edge(c)));

        public double Volume => Pieces.Sum(p => GeometryKernel.Area(GeometryKernel.Normalized(p.Polygons)) * (p.Top - p.Bottom));

        internal IEnumerable<XYZ> Corners => Pieces.SelectMany(p => p.Polygons.SelectMany(l => l).SelectMany(q => new[] { At(q, p.Bottom), At(q, p.Top) }));

        public BoundingBoxXYZ GetBoundingBox()
        {
            return GeometryKernel.Box(Corners.ToList());
        }

        internal static XYZ At(XYZ point, double z)
        {
            return new XYZ(point.X, point.Y, z);
        }
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> faces;

        internal FaceArray(IEnumerable<Face> faces)
        {
            this.faces = faces.ToList();
        }

        public int Size => faces.Count;

        public IEnumerator GetEnumerator()
        {
            return faces.GetEnumerator();
        }
    }

    public class EdgeArray : IEnumerable
    {
        readonly List<Edge> edges;

        internal EdgeArray(IEnumerable<Edge> edges)
        {
            this.edges = edges.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return edges.GetEnumerator();
        }
    }

    /// <summary>
    /// A plane face bounded by polygons (its outline, then its holes), with U along xVector and V
    /// along yVector from its origin.
    /// </summary>
    public abstract class Face : GeometryObject
    {
        internal readonly XYZ origin, xVector, yVector;
        readonly List<List<XYZ>> loops;

        internal Face(XYZ origin, XYZ xVector, XYZ yVector, List<List<XYZ>> loops)
        {
            this.origin = origin;
            this.xVector = xVector;
            this.yVector = yVector;
            this.loops = loops;
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            return loops.Select(l => CurveLoop.Create(l.Select((p, i) => (Curve)Line.CreateBound(p, l[(i + 1) % l.Count])).ToList())).ToList();
        }

        public Mesh Triangulate(double levelOfDetail)
        {
            // The level of detail is ignored and the mesh holds only the loops' corner points,
            // with no triangles, unlike Revit, whose mesh is a triangulation of the face.
            return new Mesh(loops.SelectMany(l => l).ToList());
        }

        /// <summary>
        /// The point's foot on the face's plane; IsInside tells whether it lies on the face.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            // A result is always returned, even when the foot lies off the face, and it carries
            // only the UV point, while Revit returns null in that case and also gives the XYZ
            // point and distance.
            return new IntersectionResult(ToUV(point));
        }

        /// <summary>
        /// Even-odd: inside an odd number of the face's loops.
        /// </summary>
        public bool IsInside(UV point)
        {
            bool inside = false;
            foreach (var uv in loops.Select(l => l.Select(ToUV).ToList()))
            {
                for (int i = 0, j = uv.Count - 1; i < uv.Count; j = i++)
                {
                    if ((uv[i].V > point.V) != (uv[j].V > point.V)
                        && point.U < uv[i].U + (uv[j].U - uv[i].U) * (point.V - uv[i].V) / (uv[j].V - uv[i].V))
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        public XYZ Evaluate(UV point)
        {
            return origin.Add(xVector.Multiply(point.U)).Add(yVector.Multiply(point.V));
        }

        public BoundingBoxUV GetBoundingBox()
        {
            var uvs = loops.SelectMany(l => l).Select(ToUV).ToList();
            return new BoundingBoxUV(uvs.Min(q => q.U), uvs.Min(q => q.V), uvs.Max(q => q.U), uvs.Max(q => q.V));
        }

        UV ToUV(XYZ point)
        {
            var d = point.Subtract(origin);
            return new UV(d.DotProduct(xVector), d.DotProduct(yVector));
        }
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, List<List<XYZ>> loops) : base(origin, xVector, yVector, loops)
        {
        }

        public XYZ FaceNormal => xVector.CrossProduct(yVector);

        public XYZ Origin => origin;
    }

    public class Edge : GeometryObject
    {
        readonly Curve curve;

        internal Edge(Curve curve)
        {
            this.curve = curve;
        }

        public IList<XYZ> Tessellate()
        {
            return curve.Tessellate();
        }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// Only extrusions along plus or minus Z; arcs are tessellated.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (Math.Abs(extrusionDir.Normalize().Z) < 1 - 1e-9 || extrusionDist <= 0 || profileLoops.Any(l => l.IsOpen()))
            {
                throw new ArgumentException("Only closed loops extruded along Z by a positive distance are supported.");
            }
            var polygons = profileLoops.Select(l => l.SelectMany(c => c.Tessellate().Skip(1)).ToList()).ToList();
            // The base elevation comes from the first curve's start point alone, and the loops are
            // not checked to lie in one plane as Revit checks. For example, a start at z = 10
            // extruded along -Z by 3 gives a prism from 7 to 10.
            var z = profileLoops.First().First().GetEndPoint(0).Z;
            var other = z + Math.Sign(extrusionDir.Z) * extrusionDist;
            return new Solid(new[] { new Prism(polygons, Math.Min(z, other), Math.Max(z, other)) });
        }
    }

    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Slab by slab between the solids' distinct elevations: the plan operation on what each
        /// solid fills there, equal neighbouring slabs merged.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var type = booleanType == BooleanOperationsType.Union ? ClipType.Union : ClipType.Intersection;
            var zs = solid0.Pieces.Concat(solid1.Pieces).SelectMany(p => new[] { p.Bottom, p.Top }).Select(z => Math.Round(z, 9)).Distinct().OrderBy(z => z).ToList();
            var pieces = new List<Prism>();
            Paths64 last = null;
            for (int i = 0; i + 1 < zs.Count; i++)
            {
                var paths = Clipper.BooleanOp(type, GeometryKernel.Slab(solid0, zs[i], zs[i + 1]), GeometryKernel.Slab(solid1, zs[i], zs[i + 1]), FillRule.NonZero);
                if (GeometryKernel.Area(paths) < 1e-9)
                {
                    last = null;
                    continue;
                }
                var bottom = zs[i];
                if (last != null && GeometryKernel.Area(Clipper.Xor(paths, last, FillRule.NonZero)) < 1e-9)
                {
                    bottom = pieces.Last().Bottom;
                    pieces.RemoveAt(pieces.Count - 1);
                }
                pieces.Add(new Prism(GeometryKernel.Polygons(paths), bottom, zs[i + 1]));
                last = paths;
            }
            return new Solid(pieces);
        }
    }

    public static class SolidUtils
    {
        /// <summary>
        /// One solid per set of outlines (with their holes) that touch through their elevations.
        /// </summary>
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            var parts = solid.Pieces.SelectMany(p => GeometryKernel.Parts(p.Polygons).Select(l => new Prism(l, p.Bottom, p.Top))).ToList();
            var group = Enumerable.Range(0, parts.Count).ToArray();
            for (int i = 0; i < parts.Count; i++)
            {
                for (int j = i + 1; j < parts.Count; j++)
                {
                    if (group[i] != group[j] && parts[i].Bottom <= parts[j].Top && parts[j].Bottom <= parts[i].Top
                        && GeometryKernel.Area(Clipper.Intersect(GeometryKernel.Normalized(parts[i].Polygons), GeometryKernel.Normalized(parts[j].Polygons), FillRule.NonZero)) > 1e-9)
                    {
                        var old = group[j];
                        for (int k = 0; k < parts.Count; k++)
                        {
                            if (group[k] == old) group[k] = group[i];
                        }
                    }
                }
            }
            return parts.Select((p, i) => Tuple.Create(p, group[i])).GroupBy(t => t.Item2).Select(g => new Solid(g.Select(t => t.Item1))).ToList();
        }

        /// <summary>
        /// Moves and turns the prisms; the transform keeps Z vertical.
        /// </summary>
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            // Any tilt is dropped: plan points go through OfPoint at z = 0, and elevations use
            // only Origin.Z and BasisZ.Z, so a BasisZ of (0, 0, -1) maps bottom b and top t to
            // Origin.Z - t and Origin.Z - b. Revit applies the full transform.
            return new Solid(solid.Pieces.Select(p =>
            {
                double z0 = transform.Origin.Z + transform.BasisZ.Z * p.Bottom, z1 = transform.Origin.Z + transform.BasisZ.Z * p.Top;
                var polygons = p.Polygons.Select(l => l.Select(q => Solid.At(transform.OfPoint(Solid.At(q, 0)), 0)).ToList()).ToList();
                return new Prism(polygons, Math.Min(z0, z1), Math.Max(z0, z1));
            }));
        }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject)
        {
            return GeometryKernel.FacesFacing(hostObject, XYZ.BasisZ);
        }

        public static IList<Reference> GetBottomFaces(HostObject hostObject)
        {
            return GeometryKernel.FacesFacing(hostObject, XYZ.BasisZ.Negate());
        }
    }

    /// <summary>
    /// Plan polygons go through Clipper2 in integers of a millionth of a foot.
    /// </summary>
    internal static class GeometryKernel
    {
        const double Scale = 1e6;

        internal static bool Intersects(Solid a, Solid b)
        {
            return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect).Volume > 1e-9;
        }

        /// <summary>
        /// The box around the element's geometry and its sub-components', or around its location
        /// point when it has none; null when it has neither.
        /// </summary>
        internal static BoundingBoxXYZ BoundingBoxOf(Element element)
        {
            var corners = SolidsOf(element).SelectMany(s => s.Corners).ToList();
            if (!corners.Any() && element.Location is LocationPoint lp)
            {
                corners = new List<XYZ> { lp.Point.Subtract(new XYZ(0.5, 0.5, 0.5)), lp.Point.Add(new XYZ(0.5, 0.5, 0.5)) };
            }
            return corners.Any() ? Box(corners) : null;
        }

        static IEnumerable<Solid> SolidsOf(Element element)
        {
            var own = element.get_Geometry(new Options()).OfType<Solid>();
            return element is FamilyInstance fi ? own.Concat(fi.GetSubComponentIds().SelectMany(id => SolidsOf(element.Document.GetElement(id)))) : own;
        }

        internal static BoundingBoxXYZ Box(List<XYZ> points)
        {
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        internal static IList<Reference> FacesFacing(HostObject hostObject, XYZ normal)
        {
            return hostObject.get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.Faces.Cast<PlanarFace>())
                .Where(f => f.FaceNormal.IsAlmostEqualTo(normal)).Select(f => new Reference(hostObject, f)).ToList();
        }

        internal static Paths64 Normalized(List<List<XYZ>> polygons)
        {
            return Clipper.Union(Paths(polygons), FillRule.EvenOdd);
        }

        static Paths64 Paths(List<List<XYZ>> polygons)
        {
            return new Paths64(polygons.Select(l => new Path64(l.Select(q => new Point64(q.X * Scale, q.Y * Scale)))));
        }

        internal static List<List<XYZ>> Polygons(Paths64 paths)
        {
            return paths.Select(p => p.Select(q => new XYZ(q.X / Scale, q.Y / Scale, 0)).ToList()).ToList();
        }

        internal static double Area(Paths64 paths)
        {
            return Math.Abs(Clipper.Area(paths)) / (Scale * Scale);
        }

        /// <summary>
        /// What the solid fills between two elevations; outlines run counter-clockwise and holes
        /// clockwise, so nonzero filling joins the pieces.
        /// </summary>
        internal static Paths64 Slab(Solid solid, double bottom, double top)
        {
            var paths = new Paths64();
            foreach (var p in solid.Pieces.Where(p => p.Bottom <= bottom + 1e-9 && p.Top >= top - 1e-9))
            {
                paths.AddRange(Normalized(p.Polygons));
            }
            return paths;
        }

        /// <summary>
        /// Each outline with its holes, outline first, with points closer than a short curve
        /// dropped.
        /// </summary>
        internal static IEnumerable<List<List<XYZ>>> Parts(List<List<XYZ>> polygons)
        {
            var tree = new PolyTree64();
            Clipper.BooleanOp(ClipType.Union, Paths(polygons), new Paths64(), tree, FillRule.EvenOdd);
            return Outlines(tree);
        }

        static IEnumerable<List<List<XYZ>>> Outlines(PolyPath64 node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outline = node.Child(i);
                var holes = Enumerable.Range(0, outline.Count).Select(outline.Child).ToList();
                var outer = Clean(outline.Polygon);
                if (outer.Count > 2)
                {
                    yield return new[] { outer }.Concat(holes.Select(h => Clean(h.Polygon)).Where(l => l.Count > 2)).ToList();
                }
                foreach (var inner in holes.SelectMany(Outlines))
                {
                    yield return inner;
                }
            }
        }

        static List<XYZ> Clean(Path64 path)
        {
            var kept = new List<XYZ>();
            foreach (var q in Polygons(new Paths64 { path })[0])
            {
                if (!kept.Any() || kept.Last().DistanceTo(q) > 0.003)
                {
                    kept.Add(q);
                }
            }
            while (kept.Count > 1 && kept[0].DistanceTo(kept.Last()) <= 0.003)
            {
                kept.RemoveAt(kept.Count - 1);
            }
            return kept;
        }

        /// <summary>
        /// Every polygon edge as its two ends.
        /// </summary>
        internal static IEnumerable<Tuple<XYZ, XYZ>> Sides(List<List<XYZ>> loops)
        {
            return loops.SelectMany(l => l.Select((p, i) => Tuple.Create(p, l[(i + 1) % l.Count])));
        }

        /// <summary>
        /// Outlines run counter-clockwise about the face's normal and holes clockwise, as in Revit.
        /// </summary>
        internal static PlanarFace Horizontal(List<List<XYZ>> loops, double z, int up)
        {
            var atZ = loops.Select(l => (up > 0 ? l : l.AsEnumerable().Reverse()).Select(q => Solid.At(q, z)).ToList()).ToList();
            return new PlanarFace(atZ[0][0], XYZ.BasisX, new XYZ(0, up, 0), atZ);
        }
    }
}
