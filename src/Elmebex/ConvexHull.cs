using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elmebex
{
    public class ConvexHull
    {
        //return orientation of sets of three points
        public static int Orientation(XYZ p, XYZ q, XYZ r)
        {
            double val = (q.Y - p.Y) * (r.X - q.X) - (q.X - p.X) * (r.Y - q.Y);

            if (val == 0) return 0;
            return (val > 0) ? 1 : 2;
        }

        /// <summary>
        /// Graham scan in the XY plane. A list with fewer than three points comes back as the same
        /// list. Collinear points are popped, and the result is in stack order, last pushed first.
        /// </summary>
        public static List<XYZ> ComputeConvexHull(List<XYZ> points)
        {
            //must have at least 3 points
            if (points.Count < 3) return points;

            //Find the bottom most point
            double ymin = points.Min(p => p.Y);
            // Among points that share the lowest Y, the first in list order is taken.
            XYZ p0 = points.First(p => p.Y == ymin);

            //Sort the points by angle from p0 to each other, the nearer first where angles tie.
            points = points.OrderBy(p => Math.Atan2(p.Y - p0.Y, p.X - p0.X)).ThenBy(p => p.DistanceTo(p0)).ToList();

            //Create an empty stack and push first three points to it. 
            Stack<XYZ> st = new Stack<XYZ>();
            st.Push(points[0]);
            st.Push(points[1]);
            st.Push(points[2]);


            //Process remaining n-3 points
            for (int i = 3; i < points.Count; i++)
            {
                //keep removing top while the angle formed by 
                //points next-to-top, top, and points[i] makes
                //a non-left turn.

                while (st.Count >= 2 && ConvexHull.Orientation(st.ElementAt(1), st.Peek(), points[i]) != 2)
                    st.Pop();
                st.Push(points[i]);
            }


            //return updated stack
            return st.ToList();
        }
    }
}
