// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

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

        public FaceArray Faces => throw new NotImplementedException();

        public EdgeArray Edges => throw new NotImplementedException();

        public double Volume => throw new NotImplementedException();

        public BoundingBoxXYZ GetBoundingBox()
        {
            throw new NotImplementedException();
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

        public int Size => edges.Count;

        public IEnumerator GetEnumerator()
        {
            return edges.GetEnumerator();
        }
    }

    public abstract class Face : GeometryObject
    {
        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            throw new NotImplementedException();
        }

        public Mesh Triangulate(double levelOfDetail)
        {
            throw new NotImplementedException();
        }

        public IntersectionResult Project(XYZ point)
        {
            throw new NotImplementedException();
        }

        public bool IsInside(UV point)
        {
            throw new NotImplementedException();
        }

        public XYZ Evaluate(UV point)
        {
            throw new NotImplementedException();
        }

        public BoundingBoxUV GetBoundingBox()
        {
            throw new NotImplementedException();
        }
    }

    public class PlanarFace : Face
    {
        public XYZ FaceNormal => throw new NotImplementedException();

        public XYZ Origin => throw new NotImplementedException();
    }

    public class Edge : GeometryObject
    {
        public IList<XYZ> Tessellate()
        {
            throw new NotImplementedException();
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
            var z = profileLoops.First().First().GetEndPoint(0).Z;
            var other = z + Math.Sign(extrusionDir.Z) * extrusionDist;
            return new Solid(new[] { new Prism(polygons, Math.Min(z, other), Math.Max(z, other)) });
        }
    }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            throw new NotImplementedException();
        }
    }

    public static class SolidUtils
    {
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            throw new NotImplementedException();
        }

        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            throw new NotImplementedException();
        }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject)
        {
            throw new NotImplementedException();
        }

        public static IList<Reference> GetBottomFaces(HostObject hostObject)
        {
            throw new NotImplementedException();
        }
    }

    internal static class GeometryKernel
    {
        internal static bool Intersects(Solid a, Solid b)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The box around the element's geometry and its sub-components', or around its location
        /// point when it has none; null when it has neither.
        /// </summary>
        internal static BoundingBoxXYZ BoundingBoxOf(Element element)
        {
            throw new NotImplementedException();
        }
    }
}
