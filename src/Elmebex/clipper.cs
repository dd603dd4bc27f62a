/*
 * Wraps ClipperLib boolean operations for Revit CurveLoops. The constructor converts the subject
 * loops once into integer polygons, scaling feet by 304.8 and rounding. Intersect, Add and
 * Subtract each pair those polygons with the argument loops, converted the same way, and run one
 * operation into a PolyTree. The tree is then flattened back into loops of straight lines at Z =
 * 0.
 */
using Autodesk.Revit.DB;
using ClipperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;

namespace Elmebex
{
    /// <summary>
    /// CurveLoop을 Intersect, Add, Subtract 시키는 ClipperLib 모듈
    /// </summary>
    public class clipper
    {
        /// <summary>
        /// The list passed to the constructor, kept as given; the operations never read it again
        /// and use Polygons instead.
        /// </summary>
        public List<Autodesk.Revit.DB.CurveLoop> RevitLoops { get; private set; }
        /// <summary>
        /// One polygon per non-null input loop, built once in the constructor and used as the
        /// subject of every operation.
        /// </summary>
        public List<List<ClipperLib.IntPoint>> Polygons { get; private set; }

        /// <summary>
        /// Serves as the magnitude, in feet, below which a coordinate snaps to 0, and as the
        /// shortest edge kept when loops are rebuilt.
        /// </summary>
        const double minLength = 0.000000001;
        const double feetToMilsConversion = 304.79999999999995;

        //load revit curve loop
        public clipper(List<Autodesk.Revit.DB.CurveLoop> curveLoop)
        {
            this.RevitLoops = curveLoop;
            this.Polygons = this.convertToClipperLoops(this.RevitLoops); //convert to clipper
        }

        private static long convertFtToMils(double lnft)
        {
            // Rounds half away from zero, because the cast truncates toward zero: 1 ft gives 304.8
            // + 0.5 = 305.3, cast to 305, and -1 ft gives -305.3, cast to -305. Zero takes the
            // else branch and returns 0.
            if (0 < lnft)
            {
                if (minLength > lnft)
                {
                    return 0;
                }
                else
                {
                    return (long)(feetToMilsConversion * lnft + 0.5);
                }
            }
            else
            {
                if (minLength > -lnft)
                {
                    return 0;
                }
                else
                {
                    return (long)(feetToMilsConversion * lnft - 0.5);
                }
            }
        }

        //convert milimeters to feet
        private double convertMilsToFt(long milimeters)
        {
            // Plain division with no rounding, so a round trip is only as exact as the integer
            // grid: 305 units come back as about 1.0007 ft.
            return milimeters / feetToMilsConversion;
        }

        //convert XYZ to clipper int point
        private ClipperLib.IntPoint convertToIntPoint(Autodesk.Revit.DB.XYZ revitPoint)
        {
            // Z is dropped, so loops at different elevations are clipped as if they lay on one
            // plane.
            return new ClipperLib.IntPoint(
                clipper.convertFtToMils(revitPoint.X), 
                clipper.convertFtToMils(revitPoint.Y));
        }

        //convert Int to XYZ
        private Autodesk.Revit.DB.XYZ convertToXYZ(ClipperLib.IntPoint clipperPoint, double Z = 0)
        {
            return new Autodesk.Revit.DB.XYZ(
                convertMilsToFt(clipperPoint.X),
                convertMilsToFt(clipperPoint.Y),
                Z);
        }

     

        //convert to clipper loops
        private List<List<ClipperLib.IntPoint>> convertToClipperLoops(List<Autodesk.Revit.DB.CurveLoop> loops)
        {
            List<List<ClipperLib.IntPoint>> listOfLoops = new List<List<ClipperLib.IntPoint>>();

            //convert curve segments to single points
            foreach (Autodesk.Revit.DB.CurveLoop loop in loops)
            {

                // Null loops are skipped, so the result can be shorter than the input and its
                // indexes need not match the input's.
                if (loop != null)
                {
                    // The set keeps one copy of each rounded point, so the shared end of one curve
                    // and the start of the next give a single vertex.
                    HashSet<ClipperLib.IntPoint> pointCollection = new HashSet<ClipperLib.IntPoint>();

                    //convert the curve loop to list of int points
                    foreach (Curve line in loop)
                    {

                        foreach (XYZ point in line.Tessellate())
                        {

                            pointCollection.Add(convertToIntPoint(point));

                        }

                    }

                    listOfLoops.Add(pointCollection.ToList());

                }

            }

            return listOfLoops; 
        }

        //convert to revit loops
        private List<Autodesk.Revit.DB.CurveLoop> convertToLoops(ClipperLib.PolyNode parent, bool excludeHoles = false, bool excludeFaces = false)
        {
            List<Autodesk.Revit.DB.CurveLoop> loops = new List<Autodesk.Revit.DB.CurveLoop>();

            foreach (PolyNode child in parent.Childs)
            {
                // The exclude flags apply only at this level; the recursive call below uses the
                // defaults, so nested holes and islands are always kept.
                if ((child.IsHole && !excludeHoles) || (!child.IsHole && !excludeFaces))
                {
                    loops.Add(convertToLoop(child));

                    //check if primary has nested children so we can append to it once and return back again
                    if (child.ChildCount > 0)
                    {
                        // Nested loops are appended right after their parent, which gives a flat
                        // list in depth-first order with each outline before its holes.
                        loops.AddRange(convertToLoops(child));

                    }
                }       
            }

            return loops;
        }

        //convert loop
        private Autodesk.Revit.DB.CurveLoop convertToLoop(ClipperLib.PolyNode child)
        {
            Autodesk.Revit.DB.CurveLoop loop = new Autodesk.Revit.DB.CurveLoop();


            for (int i = 0; i < child.Contour.Count; i++)
            {
                // 꼭지점 생성
                int i1 = i;
                // The last vertex pairs with index 0, which closes the loop: a four-vertex contour
                // gives edges 0-1, 1-2, 2-3 and 3-0.
                int i2 = i + 1;

                if (i2 == child.Contour.Count)
                {
                    i2 = 0;
                }

                XYZ startPoint = convertToXYZ(child.Contour[i1], 0);
                XYZ endPoint = convertToXYZ(child.Contour[i2], 0);

                //최소길이보다 긴 선분만 추가
                if (startPoint.DistanceTo(endPoint) > minLength)
                {
                    // Distinct grid points lie at least 1/304.8 ft apart, so the length test above
                    // drops only the zero-length edges from repeated vertices.
                    Autodesk.Revit.DB.Curve line = Autodesk.Revit.DB.Line.CreateBound(startPoint, endPoint);
                    loop.Append(line);
                }    
            }
            return loop;
        }

        #region 2. clipper library 기능 이용해서 합집합/교집합 수행

        //make clipper to intersect two loops
        public List<CurveLoop> Intersect(List<Autodesk.Revit.DB.CurveLoop> clip)
        {

            // A fresh Clipper per call leaves Polygons untouched, so one instance can run several
            // operations in any order.
            ClipperLib.Clipper cpr = new ClipperLib.Clipper();

            cpr.AddPolygons(this.Polygons, ClipperLib.PolyType.ptSubject);
            cpr.AddPolygons(convertToClipperLoops(clip), ClipperLib.PolyType.ptClip);

            PolyTree result = new PolyTree();

            // The result is the area covered by both the stored loops and the argument loops.
            cpr.Execute(ClipperLib.ClipType.ctIntersection, result);


            return this.convertToLoops(result);
        }
        
        //Add Clippers
        public List<Autodesk.Revit.DB.CurveLoop> Add( List<Autodesk.Revit.DB.CurveLoop> clip)
        {
            ClipperLib.Clipper cpr = new ClipperLib.Clipper();

            cpr.AddPolygons(this.Polygons, ClipperLib.PolyType.ptSubject);
            cpr.AddPolygons(convertToClipperLoops(clip), ClipperLib.PolyType.ptClip);

            PolyTree result = new PolyTree();

            // The result covers either set of loops; with an empty argument it is just the stored
            // loops.
            cpr.Execute(ClipperLib.ClipType.ctUnion, result);


            return this.convertToLoops(result);
        }


        //Subtract clipper
        public List<Autodesk.Revit.DB.CurveLoop> Subtract( List<CurveLoop> clip)
        {
            ClipperLib.Clipper cpr = new ClipperLib.Clipper();

            cpr.AddPolygons(this.Polygons, ClipperLib.PolyType.ptSubject);
            cpr.AddPolygons(convertToClipperLoops(clip), ClipperLib.PolyType.ptClip);

            PolyTree result = new PolyTree();

            // Order matters here: the argument loops are removed from the stored loops, not the
            // reverse.
            cpr.Execute(ClipperLib.ClipType.ctDifference, result);


            return this.convertToLoops(result);
        }


        #endregion



    }
}
