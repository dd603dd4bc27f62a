// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public XYZ Add(XYZ source)
        {
            return new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        }

        public XYZ Subtract(XYZ source)
        {
            return new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        }

        public XYZ Multiply(double value)
        {
            return new XYZ(X * value, Y * value, Z * value);
        }

        public XYZ Negate()
        {
            return Multiply(-1);
        }

        public static XYZ operator +(XYZ a, XYZ b)
        {
            return a.Add(b);
        }

        public static XYZ operator -(XYZ a, XYZ b)
        {
            return a.Subtract(b);
        }

        public double GetLength()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public XYZ Normalize()
        {
            var length = GetLength();
            return length == 0 ? this : Multiply(1 / length);
        }

        public double DotProduct(XYZ source)
        {
            return X * source.X + Y * source.Y + Z * source.Z;
        }

        public XYZ CrossProduct(XYZ source)
        {
            return new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        }

        public double DistanceTo(XYZ source)
        {
            return Subtract(source).GetLength();
        }

        public double AngleTo(XYZ source)
        {
            var cos = Normalize().DotProduct(source.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }

        public bool IsAlmostEqualTo(XYZ source)
        {
            return DistanceTo(source) < 1e-9;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
        }
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }

        public double V { get; }
    }

    public class Transform
    {
        public Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin;
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
        }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; }

        public XYZ BasisX { get; }

        public XYZ BasisY { get; }

        public XYZ BasisZ { get; }

        public static Transform CreateTranslation(XYZ vector)
        {
            return new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        }

        /// <summary>
        /// Only rotations about the Z axis are made by this add-in.
        /// </summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            // The axis argument is ignored, so every rotation turns about Z, while Revit turns
            // about the given axis. For example, angle π/2 at origin (1, 0, 0) gives the
            // translation (1, -1, 0), which keeps (1, 0, 0) fixed.
            double c = Math.Cos(angle), s = Math.Sin(angle);
            var rotation = new Transform(XYZ.Zero, new XYZ(c, s, 0), new XYZ(-s, c, 0), XYZ.BasisZ);
            return new Transform(origin.Subtract(rotation.OfVector(origin)), rotation.BasisX, rotation.BasisY, rotation.BasisZ);
        }

        public XYZ OfVector(XYZ v)
        {
            return BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        }

        public XYZ OfPoint(XYZ p)
        {
            return Origin.Add(OfVector(p));
        }

        public Transform Inverse
        {
            get
            {
                // The basis is orthonormal, so its inverse is its transpose.
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var inverse = new Transform(XYZ.Zero, bx, by, bz);
                return new Transform(inverse.OfVector(Origin).Negate(), bx, by, bz);
            }
        }
    }

    public class Plane
    {
        Plane()
        {
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            // The normal and origin are discarded, and the plane exposes neither, unlike Revit's
            // Plane.
            return new Plane();
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }

        public XYZ Max { get; set; }

        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; }

        public UV Max { get; }
    }

    public class Options
    {
    }

    public abstract class GeometryObject
    {
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;

        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement symbolGeometry;
        readonly Transform transform;

        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            this.symbolGeometry = symbolGeometry;
            this.transform = transform;
        }

        public GeometryElement GetInstanceGeometry()
        {
            // Only solids are moved and turned, and other geometry objects come back in symbol
            // coordinates, while Revit transforms all of the instance's geometry.
            return new GeometryElement(symbolGeometry.Select(g => g is Solid s ? SolidUtils.CreateTransformed(s, transform) : g));
        }
    }

    public class IntersectionResult
    {
        internal IntersectionResult(UV uvPoint)
        {
            UVPoint = uvPoint;
        }

        public UV UVPoint { get; }
    }

    public class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> vertices)
        {
            Vertices = vertices;
        }

        public IList<XYZ> Vertices { get; }
    }

    public enum BooleanOperationsType
    {
        Union,
        Intersect
    }
}
