// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);

        /// <summary>
        /// The point at a parameter; normalized runs from 0 at the start to 1 at the end.
        /// </summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        public abstract IList<XYZ> Tessellate();

        public abstract double Length { get; }
    }

    public class Line : Curve
    {
        readonly XYZ start;
        readonly XYZ end;

        Line(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 0.00256)
            {
                throw new ArgumentException("The curve is too short.");
            }
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Direction => end.Subtract(start).Normalize();

        public override double Length => start.DistanceTo(end);

        public override XYZ GetEndPoint(int index)
        {
            return index == 0 ? start : end;
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            var t = normalized ? parameter : parameter / Length;
            return start.Add(end.Subtract(start).Multiply(t));
        }

        public override IList<XYZ> Tessellate()
        {
            return new List<XYZ> { start, end };
        }
    }

    /// <summary>
    /// A circular arc in a horizontal plane, which is all this add-in draws.
    /// </summary>
    public class Arc : Curve
    {
        readonly XYZ center;
        readonly double radius;
        readonly double startAngle;
        readonly double sweep;
        readonly double z;

        Arc(XYZ center, double radius, double startAngle, double sweep, double z)
        {
            this.center = center;
            this.radius = radius;
            this.startAngle = startAngle;
            this.sweep = sweep;
            this.z = z;
        }

        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // The centre is where the perpendicular bisectors of the two chords meet.
            double ax = end0.X, ay = end0.Y, bx = end1.X, by = end1.Y, cx = pointOnArc.X, cy = pointOnArc.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12)
            {
                throw new ArgumentException("The points are collinear.");
            }
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            var center = new XYZ(ux, uy, end0.Z);
            double a0 = Math.Atan2(ay - uy, ax - ux);
            double a1 = Normalize(Math.Atan2(by - uy, bx - ux) - a0);
            double am = Normalize(Math.Atan2(cy - uy, cx - ux) - a0);
            // Counter-clockwise when the point on the arc comes before the end, else clockwise.
            double sweep = am < a1 ? a1 : a1 - 2 * Math.PI;
            return new Arc(center, center.DistanceTo(end0), a0, sweep, end0.Z);
        }

        static double Normalize(double angle)
        {
            while (angle < 0) angle += 2 * Math.PI;
            while (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
            return angle;
        }

        public override double Length => Math.Abs(sweep) * radius;

        public override XYZ GetEndPoint(int index)
        {
            return Evaluate(index, true);
        }

        /// <summary>
        /// A raw parameter is read here as a length along the arc. Revit's raw parameter for an arc
        /// is an angle in radians, so only normalized calls match Revit.
        /// </summary>
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            var t = normalized ? parameter : parameter / Length;
            var angle = startAngle + sweep * t;
            return new XYZ(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle), z);
        }

        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => Evaluate((double)i / n, true)).ToList();
        }
    }

    /// <summary>
    /// Every member throws NotSupportedException and the constructor is private, so no ellipse can
    /// be made or measured in this stub, unlike Revit, where an Ellipse can be created and
    /// evaluated.
    /// </summary>
    public class Ellipse : Curve
    {
        Ellipse()
        {
        }

        public override double Length => throw new NotSupportedException();

        public override XYZ GetEndPoint(int index)
        {
            throw new NotSupportedException();
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            throw new NotSupportedException();
        }

        public override IList<XYZ> Tessellate()
        {
            throw new NotSupportedException();
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();

        public void Append(Curve curve)
        {
            if (curves.Any() && curves.Last().GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 0.00256)
            {
                throw new ArgumentException("The curve does not start where the loop ends.");
            }
            curves.Add(curve);
        }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var curve in curves)
            {
                loop.Append(curve);
            }
            return loop;
        }

        /// <summary>
        /// The loop moved sideways by the distance, along each curve's direction crossed with the
        /// normal, its corners mitred; the loop lies in a horizontal plane and arcs are tessellated.
        /// </summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var points = original.SelectMany(c => c.Tessellate().Skip(1)).ToList();
            int n = points.Count;
            var moved = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                var e0 = points[i].Subtract(points[(i + n - 1) % n]).Normalize();
                var e1 = points[(i + 1) % n].Subtract(points[i]).Normalize();
                var o0 = e0.CrossProduct(normal).Normalize().Multiply(offsetDist);
                var d = e1.CrossProduct(normal).Normalize().Multiply(offsetDist).Subtract(o0);
                // Where the two moved sides meet: o0 + t e0 = o1 + s e1.
                var cross = e0.X * e1.Y - e0.Y * e1.X;
                var t = Math.Abs(cross) < 1e-9 ? 0 : (d.X * e1.Y - d.Y * e1.X) / cross;
                moved.Add(points[i].Add(o0).Add(e0.Multiply(t)));
            }
            return Create(moved.Select((p, i) => (Curve)Line.CreateBound(p, moved[(i + 1) % n])).ToList());
        }

        public bool IsOpen()
        {
            return !curves.Any() || curves.First().GetEndPoint(0).DistanceTo(curves.Last().GetEndPoint(1)) > 0.00256;
        }

        public IEnumerator<Curve> GetEnumerator()
        {
            return curves.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
