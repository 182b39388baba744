using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Components
{
    public class MathHelperX
    {
        /// <summary>
        /// This method determines the distance between two points in an X, Y axes.
        /// </summary>

        public static double GetDistance(DraggablePoint start, DraggablePoint end)
        {
            double a = Math.Pow(end.Position.X - start.Position.X, 2.0);
            double b = Math.Pow(end.Position.Y - start.Position.Y, 2.0);
            // The result is rounded to 4 decimals, so repeated sums can differ slightly from an
            // exact total.
            return Math.Round(Math.Sqrt(a + b), 4);

        }


        /// <summary>
        /// This method determines the distance between two points in an X, Y axes.
        /// </summary>

        public static double GetDistance(Point start, Point end)
        {
            double a = Math.Pow(end.X - start.X, 2.0);
            double b = Math.Pow(end.Y - start.Y, 2.0);
            return Math.Round(Math.Sqrt(a + b), 4);

        }



        /// <summary>
        /// This method will determine the measure of the angle between 4 points in an XY Axes.
        /// The first 2 points determine the first vector while the last 2 points determine the second vector of the angle.
        /// User may determine if he / she wants to return the degrees or radian value of the angle.
        /// </summary>




        public static double GetAngle(Point p1, Point p2, Point p3, Point p4, bool deg)
        {
            // Each Atan2 lies in (-π, π], so the difference lies in (-2π, 2π) and is not wrapped.
            // For lines at 170° and -170°, this returns 340, not -20.
            if (deg)
                return Math.Round((Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) - Math.Atan2(p4.Y - p3.Y, p4.X - p3.X)) *
                180.0 / Math.PI, 4);
            else
                return Math.Round(Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) - Math.Atan2(p4.Y - p3.Y, p4.X - p3.X), 4);

        }

        /// <summary>
        /// This method calculates the area of the polygon using the shoelace algorithm.
        /// </summary>
        public static double GetPolygonArea(PointCollection polygon)
        {
            int i, j;
            double area = 0;

            for (i = 0; i < polygon.Count; i++)
            {
                // The modulo wraps the last vertex back to the first, which closes the polygon.
                j = (i + 1) % polygon.Count;

                area += polygon[i].X * polygon[j].Y;
                area -= polygon[i].Y * polygon[j].X;
            }

            area /= 2;

            area = Math.Round(area, 4);

            // The sign depends on winding order, so the absolute value is returned. For
            // (0,0),(2,0),(2,2),(0,2) the sum is 8, which gives an area of 4.
            return (area < 0 ? -area : area);
        }

        /// <summary>
        /// This method calculates the perimeter of the polygon using the distance formula.
        /// </summary>
        public static double GetPolygonPerimeter(PointCollection polygon)
        {
            double perimeter = 0;
            for (int i = 1; i < polygon.Count; i++)
            {
                perimeter += GetDistance(polygon[i], polygon[i - 1]);

            }
            // This adds the closing edge from the last vertex back to the first. An empty
            // collection makes polygon[0] throw.
            perimeter += GetDistance(polygon[0], polygon[polygon.Count - 1]);
            return Math.Round(perimeter, 4);
        }

        public static Point GetPolygonCentroid(PointCollection polygon)
        {
            var count = polygon.Count;
            Point[] temp = new Point[count + 1];
            polygon.CopyTo(temp, 0);
            // The first vertex is repeated at the end so that the edge at i + 1 also covers the
            // closing edge.
            temp[count] = polygon[0];

            double cx = 0, cy = 0, signedArea2 = 0;

            var A = GetPolygonArea(polygon);

            for (int i = 0; i < count; i++)
            {
                var cp = (temp[i].X * temp[i + 1].Y - temp[i + 1].X * temp[i].Y);
                cx += (temp[i].X + temp[i + 1].X) * cp;
                cy += (temp[i].Y + temp[i + 1].Y) * cp;
                signedArea2 += cp;

            }
            // A is the rounded absolute area. A degenerate polygon with zero area divides by zero,
            // giving an infinite or NaN result.
            cx /= (6 * A);
            cy /= (6 * A);

            // A clockwise outline gives negative sums, while A is positive, so their signs are
            // turned back.
            if (signedArea2 < 0)
            {
                cx = -cx; cy = -cy;
            }
            return new Point(cx, cy);

        }

        public static double GetEllipseArea(double width, double height)
        {
            return Math.PI * width * height;
        }

        /// <summary>
        /// This method gets an estimation of the perimeter of an Ellipse.
        /// </summary>
        ///<remarks> Source : http://en.wikipedia.org/wiki/Ellipse</remarks>
        /// <param name="width">The width of the bounding rectangle.</param>
        /// <param name="height">The height of the bounding rectangle.</param>
        public static double GetEllipsePerimeter(double width, double height)
        {
            // With width equal to height r, this gives π(3r - r) = 2πr, the circle's
            // circumference.
            return Math.PI * (1.5 * (width + height) - Math.Sqrt(width * height));
        }

        public static Point GetLineCenter(Point a, Point b)
        {
            return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        }

        public static Point GetTransformedPoint(ChartPlotter cp, Point pt, RotateTransform t)
        {
            // The rotation is applied in screen space, between the two conversions, so the turn is
            // measured in pixels rather than in data units, whose X and Y scales can differ.
            pt = cp.Transform.DataToScreen(pt);
            pt=t.Transform(pt);
            return  cp.Transform.ScreenToData(pt); 
        } 


    }
}
