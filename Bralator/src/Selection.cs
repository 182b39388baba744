/*
 * Draws a selection rectangle on a chart plotter out of four line segments and keeps its bounds in
 * chart coordinates. The constructor builds the segments hidden and adds them to the plotter. Each
 * mouse move shows them and stretches them between a fixed start corner and the pointer, and the
 * bounds are then recomputed from the segment endpoints. MatchPoints rescales every endpoint by a
 * ratio, Unload and Load take the segments off and back onto the plotter, and Dispose removes them
 * for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media;

using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;

namespace Bralator
{
    /// <summary>
    /// Plain rectangle of doubles; as filled in by Selection.SetRect, X is the smaller X and Y is
    /// the larger Y, taken as the top edge.
    /// </summary>
    public class DoubleRect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class Selection : IDisposable
    {
        /// <summary>
        /// Fixed corner that OnMouseMove draws from; MatchPoints does not scale it.
        /// </summary>
        private Point _start;
        private Segment _lnLeft;
        private Segment _lnTop;
        private Segment _lnRight;
        private Segment _lnBottom;
        private DoubleRect _rect;
        private double _thickness;
        private ChartPlotter _mainPlotter;

        /// <summary>
        /// Returns the same DoubleRect instance each time, updated in place by SetRect, so a held
        /// reference follows later moves and rescales; it stays all zeros until the first
        /// OnMouseMove or MatchPoints.
        /// </summary>
        public DoubleRect Rect
        {
            get { return _rect; }
        }

        public Selection(ChartPlotter cp, Point p, bool dashed)
        {
            _mainPlotter = cp;
            this._start = p;
            this.Init(dashed);
        }

        public void SetColor(Brush b, double opacity, double thickness)
        {
            _lnLeft.Stroke = b;
            _lnTop.Stroke = b;
            _lnRight.Stroke = b;
            _lnBottom.Stroke = b;
            _lnLeft.Opacity = opacity;
            _lnTop.Opacity = opacity;
            _lnRight.Opacity = opacity;
            _lnBottom.Opacity = opacity;
            _lnLeft.StrokeThickness = thickness;
            _lnTop.StrokeThickness = thickness;
            _lnRight.StrokeThickness = thickness;
            _lnBottom.StrokeThickness = thickness;
            _thickness = thickness;
        }

        public void SetStart(Point pt)
        {
            _start = pt;
        }

        /// <summary>
        /// The segments start hidden so nothing shows before the first mouse move; with dashed true
        /// each gets a 2-on, 2-off dash pattern, otherwise the empty array draws solid lines, and
        /// one DoubleCollection is shared by all four.
        /// </summary>
        private void Init(bool dashed)
        {
            _thickness = 1.0;
            DoubleCollection dashdash = new DoubleCollection();
            if (dashed)
            {
                dashdash.Add(2);
                dashdash.Add(2);
            }
            _lnLeft = new Segment();
            _lnLeft.Stroke = Brushes.White;
            _lnLeft.StrokeThickness = _thickness;
            _lnLeft.Visibility = Visibility.Hidden;
            _lnLeft.StrokeDashArray = dashdash;
            _lnLeft.StrokeDashCap = PenLineCap.Round;

            _lnTop = new Segment();
            _lnTop.Stroke = Brushes.White;
            _lnTop.StrokeThickness = _thickness;
            _lnTop.Visibility = Visibility.Hidden;
            _lnTop.StrokeDashArray = dashdash;
            _lnTop.StrokeDashCap = PenLineCap.Round;

            _lnRight = new Segment();
            _lnRight.Stroke = Brushes.White;
            _lnRight.StrokeThickness = _thickness;
            _lnRight.Visibility = Visibility.Hidden;
            _lnRight.StrokeDashArray = dashdash;
            _lnRight.StrokeDashCap = PenLineCap.Round;

            _lnBottom = new Segment();
            _lnBottom.Stroke = Brushes.White;
            _lnBottom.StrokeThickness = _thickness;
            _lnBottom.Visibility = Visibility.Hidden;
            _lnBottom.StrokeDashArray = dashdash;
            _lnBottom.StrokeDashCap = PenLineCap.Round;

            _rect = new DoubleRect();

            this.Load();
        }

        /// <summary>
        /// The segments are named for the start corner, not the screen side: Left and Top run from
        /// the start point, Right and Bottom from the pointer, and they meet at the other two
        /// corners pt3 and pt2.
        /// </summary>
        public void OnMouseMove(Point pt1)
        {
            _lnLeft.Visibility = Visibility.Visible;
            _lnTop.Visibility = Visibility.Visible;
            _lnRight.Visibility = Visibility.Visible;
            _lnBottom.Visibility = Visibility.Visible;

            Point pt2 = new Point(pt1.X, _start.Y);
            Point pt3 = new Point(_start.X, pt1.Y);

            _lnLeft.StartPoint = _start;
            _lnLeft.EndPoint = pt3;

            _lnRight.StartPoint = pt1;
            _lnRight.EndPoint = pt2;

            _lnTop.StartPoint = _start;
            _lnTop.EndPoint = pt2;

            _lnBottom.StartPoint = pt1;
            _lnBottom.EndPoint = pt3;

            SetRect();
        }

        /// <summary>
        /// Reads only the start points, which are the start corner and the pointer; e.g. start
        /// (2,5) and pointer (6,1) give left 2, right 6, top 5, bottom 1, so X=2, Y=5, Width=4,
        /// Height=4.
        /// </summary>
        private void SetRect()
        {
            double left = Math.Min(_lnLeft.StartPoint.X, _lnRight.StartPoint.X);

            double right = Math.Max(_lnLeft.StartPoint.X, _lnRight.StartPoint.X);

            double top = Math.Max(_lnTop.StartPoint.Y, _lnBottom.StartPoint.Y);

            double bottom = Math.Min(_lnTop.StartPoint.Y, _lnBottom.StartPoint.Y);

            _rect.Width = right - left;
            _rect.Height = top - bottom;
            _rect.X = left;
            _rect.Y = top;
        }

        public void Load()
        {
            _mainPlotter.Children.Add(_lnLeft);
            _mainPlotter.Children.Add(_lnTop);
            _mainPlotter.Children.Add(_lnRight);
            _mainPlotter.Children.Add(_lnBottom);
        }

        /// <summary>
        /// Removes the segments but keeps them, so Load can add them back; Dispose also nulls them,
        /// after which no other member can be used.
        /// </summary>
        public void Unload()
        {
            _mainPlotter.Children.Remove(_lnLeft);
            _mainPlotter.Children.Remove(_lnTop);
            _mainPlotter.Children.Remove(_lnRight);
            _mainPlotter.Children.Remove(_lnBottom);
        }

        /// <summary>
        /// Multiplies every endpoint by ratio and rebuilds the bounds; with ratio 2 the rect above
        /// becomes X=4, Y=10, Width=8, Height=8. The next OnMouseMove still draws from the unscaled
        /// _start unless SetStart is called first.
        /// </summary>
        public void MatchPoints(double ratio)
        {
            Point pt1 = _lnLeft.StartPoint;
            Point pt2 = _lnLeft.EndPoint;

            pt1.X *= ratio;
            pt1.Y *= ratio;

            pt2.X *= ratio;
            pt2.Y *= ratio;

            _lnLeft.StartPoint = pt1;
            _lnLeft.EndPoint = pt2;

            pt1 = _lnRight.StartPoint;
            pt2 = _lnRight.EndPoint;

            pt1.X *= ratio;
            pt1.Y *= ratio;

            pt2.X *= ratio;
            pt2.Y *= ratio;

            _lnRight.StartPoint = pt1;
            _lnRight.EndPoint = pt2;

            pt1 = _lnTop.StartPoint;
            pt2 = _lnTop.EndPoint;

            pt1.X *= ratio;
            pt1.Y *= ratio;

            pt2.X *= ratio;
            pt2.Y *= ratio;

            _lnTop.StartPoint = pt1;
            _lnTop.EndPoint = pt2;

            pt1 = _lnBottom.StartPoint;
            pt2 = _lnBottom.EndPoint;

            pt1.X *= ratio;
            pt1.Y *= ratio;

            pt2.X *= ratio;
            pt2.Y *= ratio;

            _lnBottom.StartPoint = pt1;
            _lnBottom.EndPoint = pt2;

            SetRect();
        }

        public void Dispose()
        {
            _mainPlotter.Children.Remove(_lnLeft);
            _mainPlotter.Children.Remove(_lnTop);
            _mainPlotter.Children.Remove(_lnRight);
            _mainPlotter.Children.Remove(_lnBottom);

            _lnLeft = null;
            _lnTop = null;
            _lnRight = null;
            _lnBottom = null;
        }
    }
}
