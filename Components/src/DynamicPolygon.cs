using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Components;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;

namespace Microsoft.Research.DynamicDataDisplay.DynamicObjects
{
    /// <summary>A vertex of a polygon, shown as a dot while the polygon shows its points.</summary>
    public class DynamicPoint
    {
        internal readonly DraggablePoint Dot = new DraggablePoint { Content = new Ellipse { Width = 6, Height = 6 }, IsHitTestVisible = false };

        public Point Position
        {
            get { return Dot.Position; }
            set { Dot.Position = value; }
        }
    }

    /// <summary>
    /// A polygon with its area and perimeter, shown at its centroid. While it is drawn each added
    /// point joins the last one and a line follows the pointer; CreateLines closes the outline.
    /// </summary>
    public class DynamicPolygon : DynamicObjectBase
    {
        private readonly List<Segment> _lines = new List<Segment>();
        private readonly DraggablePoint _label;
        private Segment _pending;
        private bool _closed;

        public DynamicPolygon(ChartPlotter plotter) : base(plotter)
        {
            DynPointCol = new List<DynamicPoint>();
            _label = AddLabel();
        }

        public List<DynamicPoint> DynPointCol { get; private set; }

        public void AddPoint(Point p)
        {
            var point = new DynamicPoint { Position = p };
            DynPointCol.Add(point);
            AddPart(point.Dot);
            if (DynPointCol.Count > 1)
                _lines.Add(AddPart(new Segment { StartPoint = DynPointCol[DynPointCol.Count - 2].Position, EndPoint = p }));
        }

        public void OnCurrPointPositionChanged(Point p)
        {
            if (_pending == null) _pending = AddPart(new Segment());
            _pending.StartPoint = DynPointCol[DynPointCol.Count - 1].Position;
            _pending.EndPoint = p;
        }

        /// <summary>Draws the closed outline, each point joined to the next and the last to the first.</summary>
        public void CreateLines()
        {
            _lines.ForEach(RemovePart);
            _lines.Clear();
            for (int i = 0; DynPointCol.Count > 1 && i < DynPointCol.Count; i++)
                _lines.Add(AddPart(new Segment { StartPoint = DynPointCol[i].Position, EndPoint = DynPointCol[(i + 1) % DynPointCol.Count].Position }));
            _closed = DynPointCol.Count > 0;
        }

        public void FinalizePolygon()
        {
            if (_pending != null) RemovePart(_pending);
            _pending = null;
            CreateLines();
            Refresh();
        }

        public void ShowPoints(bool show)
        {
            DynPointCol.ForEach(d => d.Dot.Visibility = show ? Visibility.Visible : Visibility.Collapsed);
        }

        public override void MatchPoints(double ratio)
        {
            DynPointCol.ForEach(d => d.Position = Scale(d.Position, ratio));
            CreateLines();
            Refresh();
        }

        // A polygon without area has no centroid, so its measures are shown at its first point.
        protected override void Refresh()
        {
            if (!_closed) return;
            var polygon = new PointCollection(DynPointCol.Select(d => d.Position));
            double area = MathHelperX.GetPolygonArea(polygon);
            _label.Position = area > 0 ? MathHelperX.GetPolygonCentroid(polygon) : polygon[0];
            SetText(_label, "Area: " + area + " " + _units + "²\nPerimeter: " + MathHelperX.GetPolygonPerimeter(polygon) + " " + _units);
        }
    }
}
