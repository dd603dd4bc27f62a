// A stand-in for the ClipperLib polygon-clipping library. It keeps the few members that Elmebex
// uses and hands the work on to the Clipper2 package (namespace Clipper2Lib).
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint : IEquatable<IntPoint>
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public bool Equals(IntPoint other)
        {
            return X == other.X && Y == other.Y;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (X.GetHashCode() * 397) ^ Y.GetHashCode();
            }
        }
    }

    public enum PolyType
    {
        ptSubject,
        ptClip
    }

    /// <summary>
    /// Clipper's ClipType also has ctXor, which this stub lacks.
    /// </summary>
    public enum ClipType
    {
        ctIntersection,
        ctUnion,
        ctDifference
    }

    public class PolyNode
    {
        public PolyNode()
        {
            Childs = new List<PolyNode>();
            Contour = new List<IntPoint>();
        }

        public List<PolyNode> Childs { get; private set; }

        public List<IntPoint> Contour { get; private set; }

        public bool IsHole { get; internal set; }

        public int ChildCount
        {
            get { return Childs.Count; }
        }
    }

    public class PolyTree : PolyNode
    {
        internal void Clear()
        {
            Childs.Clear();
            Contour.Clear();
            IsHole = false;
        }
    }

    public class Clipper
    {
        private readonly Paths64 subjects = new Paths64();
        private readonly Paths64 clips = new Paths64();

        // Returns true when at least one polygon (three points or more) was added.
        public bool AddPolygons(List<List<IntPoint>> polys, PolyType type)
        {
            if (polys == null)
            {
                return false;
            }

            Paths64 target = type == PolyType.ptSubject ? subjects : clips;
            bool added = false;
            foreach (List<IntPoint> poly in polys)
            {
                if (poly == null || poly.Count < 3)
                {
                    continue;
                }

                Path64 path = new Path64(poly.Count);
                foreach (IntPoint pt in poly)
                {
                    path.Add(new Point64(pt.X, pt.Y));
                }
                target.Add(path);
                added = true;
            }
            return added;
        }

        // Subject and clip are both filled even-odd, as the old library did by default.
        public bool Execute(ClipType type, PolyTree tree)
        {
            if (tree == null)
            {
                return false;
            }

            tree.Clear();

            Clipper64 clipper = new Clipper64();
            if (subjects.Count > 0)
            {
                clipper.AddSubject(subjects);
            }
            if (clips.Count > 0)
            {
                clipper.AddClip(clips);
            }

            PolyTree64 result = new PolyTree64();
            if (!clipper.Execute(ToClipper2(type), FillRule.EvenOdd, result))
            {
                return false;
            }

            CopyChildren(result, tree);
            return true;
        }

        private static Clipper2Lib.ClipType ToClipper2(ClipType type)
        {
            switch (type)
            {
                case ClipType.ctIntersection:
                    return Clipper2Lib.ClipType.Intersection;
                case ClipType.ctUnion:
                    return Clipper2Lib.ClipType.Union;
                case ClipType.ctDifference:
                    return Clipper2Lib.ClipType.Difference;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        private static void CopyChildren(PolyPath64 source, PolyNode target)
        {
            for (int i = 0; i < source.Count; i++)
            {
                PolyPath64 child = source.Child(i);
                PolyNode node = new PolyNode();
                node.IsHole = child.IsHole;
                if (child.Polygon != null)
                {
                    foreach (Point64 pt in child.Polygon)
                    {
                        node.Contour.Add(new IntPoint(pt.X, pt.Y));
                    }
                }
                target.Childs.Add(node);
                CopyChildren(child, node);
            }
        }
    }
}
