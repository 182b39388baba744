using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;

namespace Microsoft.Research.DynamicDataDisplay.DynamicObjects
{
    /// <summary>
    /// What the overlay objects share: the plotter elements they are drawn with, their ID, name,
    /// colour, highlight and units. An object is on the plotter from its construction; Unload takes
    /// its elements off and Load puts them back on top.
    /// </summary>
    public abstract class DynamicObjectBase : IDisposable
    {
        protected readonly ChartPlotter Plotter;
        protected string _units = "pixels";
        private readonly List<IPlotterElement> _parts = new List<IPlotterElement>();
        private Brush _normalColor = Brushes.Red;
        private bool _highLighted;
        private bool _loaded = true;

        protected DynamicObjectBase(ChartPlotter plotter)
        {
            Plotter = plotter;
        }

        public int ID { get; set; }
        public string ObjName { get; set; }
        public bool HighLightedBySel { get; set; }

        public Brush NormalColor
        {
            get { return _normalColor; }
            set
            {
                _normalColor = value;
                _parts.ForEach(Paint);
            }
        }

        public void HighLight(bool on)
        {
            _highLighted = on;
            _parts.ForEach(Paint);
        }

        public void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _parts.ForEach(Plotter.Children.Add);
        }

        public void Unload()
        {
            _loaded = false;
            _parts.ForEach(p => Plotter.Children.Remove(p));
        }

        public virtual void Dispose()
        {
            Unload();
        }

        public void SetUnits(string units)
        {
            _units = units;
            Refresh();
        }

        /// <summary>Scales every point about the origin, as a new calibration ratio does.</summary>
        public abstract void MatchPoints(double ratio);

        /// <summary>Recomputes the measure from the points and shows it.</summary>
        protected abstract void Refresh();

        protected T AddPart<T>(T part) where T : IPlotterElement
        {
            _parts.Add(part);
            Paint(part);
            if (_loaded) Plotter.Children.Add(part);
            return part;
        }

        protected void RemovePart(IPlotterElement part)
        {
            _parts.Remove(part);
            Plotter.Children.Remove(part);
        }

        /// <summary>A text shown centred on a data point; it does not take the mouse.</summary>
        protected DraggablePoint AddLabel()
        {
            return AddPart(new DraggablePoint { Content = new TextBlock(), IsHitTestVisible = false });
        }

        protected static void SetText(DraggablePoint label, string text)
        {
            ((TextBlock)label.Content).Text = text;
        }

        protected static Point Scale(Point p, double ratio)
        {
            return new Point(p.X * ratio, p.Y * ratio);
        }

        private void Paint(IPlotterElement part)
        {
            var segment = part as Segment;
            if (segment != null)
            {
                segment.Stroke = _normalColor;
                segment.StrokeThickness = _highLighted ? 3 : 1.5;
            }
            var point = part as DraggablePoint;
            if (point != null)
            {
                point.Foreground = _normalColor;
                point.FontWeight = _highLighted ? FontWeights.Bold : FontWeights.Normal;
                var dot = point.Content as Shape;
                if (dot != null) dot.Fill = _normalColor;
            }
        }
    }
}
