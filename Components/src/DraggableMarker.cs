/*
 * Makes a draggable plotter point whose content is a red dot 8 units across. It exposes the
 * position as separate X and Y values and the dot's fill as NormalColor. HighLight grows the dot
 * and keeps its fill.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;

namespace Microsoft.Research.DynamicDataDisplay.DynamicObjects
{
    /// <summary>A marker: a dot at its position, which the mouse can drag.</summary>
    public class DraggableMarker : DraggablePoint
    {
        private readonly Ellipse _dot = new Ellipse { Width = 8, Height = 8, Fill = Brushes.Red };

        public DraggableMarker()
        {
            Content = _dot;
        }

        public int ID { get; set; }
        public string ObjName { get; set; }
        public string Units { get; set; }

        public double X
        {
            get { return Position.X; }
            // Point is a value type, so a new one is built, keeping the old Y.
            set { Position = new Point(value, Position.Y); }
        }

        public double Y
        {
            get { return Position.Y; }
            set { Position = new Point(Position.X, value); }
        }

        public Brush NormalColor
        {
            get { return _dot.Fill; }
            set { _dot.Fill = value; }
        }

        public void HighLight(bool on)
        {
            // Both sizes change together so the dot stays round: 12 when on, 8 when off.
            _dot.Width = _dot.Height = on ? 12 : 8;
        }
    }
}
