using System;
using System.Windows;
using System.Windows.Input;
using Components;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;

namespace Microsoft.Research.DynamicDataDisplay.DynamicObjects
{
    /// <summary>
    /// An angle between two arms, each a vector from its start to its end point, shown in degrees
    /// at Position. Drawn from the point it is made at: the first arm follows the pointer until a
    /// single click on the plotter fixes it, then the second arm follows until FinalizeAngle.
    /// </summary>
    public class DynamicAngle : DynamicObjectBase
    {
        private readonly Segment _arm1;
        private readonly Segment _arm2;
        private readonly DraggablePoint _label;
        private bool _firstArmSet;

        public DynamicAngle(ChartPlotter plotter, Point start) : base(plotter)
        {
            _arm1 = AddPart(new Segment { StartPoint = start, EndPoint = start });
            _arm2 = AddPart(new Segment { StartPoint = start, EndPoint = start });
            _label = AddLabel();
            Position = start;
            Plotter.PreviewMouseLeftButtonDown += OnPlotterMouseDown;
        }

        public Point Position
        {
            get { return _label.Position; }
            set { _label.Position = value; }
        }

        public double StartX1 { get { return _arm1.StartPoint.X; } set { _arm1.StartPoint = new Point(value, StartY1); } }
        public double StartY1 { get { return _arm1.StartPoint.Y; } set { _arm1.StartPoint = new Point(StartX1, value); } }
        public double EndX1 { get { return _arm1.EndPoint.X; } set { _arm1.EndPoint = new Point(value, EndY1); } }
        public double EndY1 { get { return _arm1.EndPoint.Y; } set { _arm1.EndPoint = new Point(EndX1, value); } }
        public double StartX2 { get { return _arm2.StartPoint.X; } set { _arm2.StartPoint = new Point(value, StartY2); } }
        public double StartY2 { get { return _arm2.StartPoint.Y; } set { _arm2.StartPoint = new Point(StartX2, value); } }
        public double EndX2 { get { return _arm2.EndPoint.X; } set { _arm2.EndPoint = new Point(value, EndY2); } }
        public double EndY2 { get { return _arm2.EndPoint.Y; } set { _arm2.EndPoint = new Point(EndX2, value); } }

        public void OnCurrPointPositionChanged(Point p)
        {
            if (_firstArmSet)
                _arm2.EndPoint = p;
            else
                _arm1.EndPoint = p;
            Refresh();
        }

        public void FinalizeAngle()
        {
            Plotter.PreviewMouseLeftButtonDown -= OnPlotterMouseDown;
            Refresh();
        }

        public override void Dispose()
        {
            Plotter.PreviewMouseLeftButtonDown -= OnPlotterMouseDown;
            base.Dispose();
        }

        public override void MatchPoints(double ratio)
        {
            _arm1.StartPoint = Scale(_arm1.StartPoint, ratio);
            _arm1.EndPoint = Scale(_arm1.EndPoint, ratio);
            _arm2.StartPoint = Scale(_arm2.StartPoint, ratio);
            _arm2.EndPoint = Scale(_arm2.EndPoint, ratio);
            Position = Scale(Position, ratio);
            Refresh();
        }

        // The arm's end is where the pointer last moved, so the click only fixes it. The clicks of
        // a double-click (ClickCount 2) start and finish the angle and are left alone.
        private void OnPlotterMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1) _firstArmSet = true;
        }

        // GetAngle gives the signed turn between the arms; the angle between them is its size,
        // folded into 0..180 degrees.
        protected override void Refresh()
        {
            double a = Math.Abs(MathHelperX.GetAngle(_arm1.StartPoint, _arm1.EndPoint, _arm2.StartPoint, _arm2.EndPoint, true));
            SetText(_label, (a > 180 ? 360 - a : a) + "°");
        }
    }
}
