// Stand-in for the DynamicDataDisplay (D3) plotting library: mouse navigation (wheel zoom and
// drag panning), and the cursor graphs and magnifying glass, which draw nothing.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Microsoft.Research.DynamicDataDisplay.Charts.Navigation
{
    /// <summary>The wheel zooms about the pointer; a left drag pans.</summary>
    public class MouseNavigation : INotifyPropertyChanged
    {
        private readonly ChartPlotter _plotter;
        private readonly UIElement _area;
        // The data point held under the pointer while panning.
        private Point? _panFrom;

        internal MouseNavigation(ChartPlotter plotter, UIElement area)
        {
            _plotter = plotter;
            _area = area;
            AllowPanning = AllowZooming = true;
            area.MouseWheel += OnMouseWheel;
            area.MouseLeftButtonDown += OnMouseDown;
            area.MouseMove += OnMouseMove;
            area.MouseLeftButtonUp += OnMouseUp;
        }

        public bool AllowPanning { get; set; }
        public bool AllowZooming { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!AllowZooming) return;
            Point at = _plotter.Transform.ScreenToData(e.GetPosition(_area));
            double k = e.Delta > 0 ? 1 / 1.2 : 1.2;
            DataRect v = _plotter.Visible;
            _plotter.Visible = new DataRect(at.X + (v.XMin - at.X) * k, at.Y + (v.YMin - at.Y) * k, v.Width * k, v.Height * k);
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Zoom"));
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A drag that something else has taken (a selection, a media panel) does not pan.
            if (!AllowPanning || Mouse.Captured != null) return;
            _panFrom = _plotter.Transform.ScreenToData(e.GetPosition(_area));
            _area.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_panFrom == null) return;
            Point now = _plotter.Transform.ScreenToData(e.GetPosition(_area));
            DataRect v = _plotter.Visible;
            _plotter.Visible = new DataRect(v.XMin + _panFrom.Value.X - now.X, v.YMin + _panFrom.Value.Y - now.Y, v.Width, v.Height);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_panFrom == null) return;
            _panFrom = null;
            _area.ReleaseMouseCapture();
        }
    }

    public class KeyboardNavigation : INotifyPropertyChanged
    {
#pragma warning disable 67 // no key navigation here, so nothing changes
        public event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore 67
    }

    public class AxisCursorGraph : FrameworkElement, IPlotterElement
    {
        public bool ShowHorizontalLine { get; set; }
        public bool ShowVerticalLine { get; set; }

        public void OnPlotterAttached(ChartPlotter plotter)
        {
        }
    }

    public class CursorCoordinateGraph : Control, IPlotterElement
    {
        public void OnPlotterAttached(ChartPlotter plotter)
        {
        }
    }

    public class MagnifyingGlass : FrameworkElement, IPlotterElement
    {
        public double Magnification { get; set; }

        public void OnPlotterAttached(ChartPlotter plotter)
        {
        }
    }
}
