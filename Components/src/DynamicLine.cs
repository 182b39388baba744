/*
 * Draws one segment with a text label showing its length and the base class's units. Pointer moves
 * go to OnEndPointPositionChanged, which drags the end and the label together, and FinalizeLine
 * then puts the label at the point it is given.
 */
using System.Windows;
using Components;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;

namespace Microsoft.Research.DynamicDataDisplay.DynamicObjects
{
    /// <summary>
    /// A line with its length. The length is shown at the end point; FinalizeLine moves it to the
    /// point it is given.
    /// </summary>
    public class DynamicLine : DynamicObjectBase
    {
        private readonly Segment _line;
        private readonly DraggablePoint _label;

        public DynamicLine(ChartPlotter plotter) : base(plotter)
        {
            _line = AddPart(new Segment());
            _label = AddLabel();
        }

        public Point StartPoint
        {
            get { return _line.StartPoint; }
            set
            {
                // Setting the start leaves the label where it is.
                _line.StartPoint = value;
                Refresh();
            }
        }

        public Point EndPoint
        {
            get { return _line.EndPoint; }
            set
            {
                _line.EndPoint = value;
                _label.Position = value;
                Refresh();
            }
        }

        public double StartX { get { return StartPoint.X; } }
        public double StartY { get { return StartPoint.Y; } }
        public double EndX { get { return EndPoint.X; } }
        public double EndY { get { return EndPoint.Y; } }

        public double Length
        {
            get { return MathHelperX.GetDistance(StartPoint, EndPoint); }
        }

        public void OnEndPointPositionChanged(Point p)
        {
            EndPoint = p;
        }

        public void FinalizeLine(Point labelPosition)
        {
            _label.Position = labelPosition;
        }

        public override void MatchPoints(double ratio)
        {
            // Writes the segment directly, not through EndPoint, so the label keeps its own scaled
            // place. With a ratio of 2, an end at (3,4) moves to (6,8).
            _line.StartPoint = Scale(StartPoint, ratio);
            _line.EndPoint = Scale(EndPoint, ratio);
            _label.Position = Scale(_label.Position, ratio);
            Refresh();
        }

        protected override void Refresh()
        {
            // Shows the number, a space and the units, which stay "pixels" until SetUnits.
            SetText(_label, Length + " " + _units);
        }
    }
}
