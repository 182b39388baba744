// Stand-in for the DynamicDataDisplay (D3) plotting library: a point on the plotter that shows its
// content centred on its data position and can be dragged with the mouse.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Microsoft.Research.DynamicDataDisplay.Charts.Shapes
{
    public class DraggablePoint : ContentControl, IPlotterElement
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(Point), typeof(DraggablePoint),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsArrange));

        private ChartPlotter _plotter;

        public Point Position
        {
            get { return (Point)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public void OnPlotterAttached(ChartPlotter plotter)
        {
            _plotter = plotter;
            InvalidateArrange();
        }

        // The point spans the plotter's central area, so its own coordinates are the screen's.
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_plotter != null && VisualChildrenCount > 0)
            {
                var child = (UIElement)GetVisualChild(0);
                Point at = _plotter.Transform.DataToScreen(Position);
                child.Arrange(new Rect(new Point(at.X - child.DesiredSize.Width / 2, at.Y - child.DesiredSize.Height / 2), child.DesiredSize));
            }
            return finalSize;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (IsMouseCaptured)
                Position = _plotter.Transform.ScreenToData(e.GetPosition(this));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
        }
    }
}
