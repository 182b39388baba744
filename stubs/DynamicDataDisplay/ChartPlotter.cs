// Stand-in for the DynamicDataDisplay (D3) plotting library: the plotter, its children and its
// data-to-screen transform. Axes and grid take no room and draw nothing.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Navigation;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>An element that lives on a plotter; the plotter calls it when it is added.</summary>
    public interface IPlotterElement
    {
        void OnPlotterAttached(ChartPlotter plotter);
    }

    /// <summary>
    /// A plotter: its Children are drawn in the central area, over which Visible (data units, y
    /// upwards) is spread.
    /// </summary>
    public class ChartPlotter : ContentControl
    {
        private readonly Grid _central = new Grid { Background = System.Windows.Media.Brushes.Transparent, ClipToBounds = true };
        private DataRect _visible = new DataRect(0, 0, 1, 1);

        public ChartPlotter()
        {
            Children = new PlotterChildren(this);
            Restrictions = new Collection<PhysicalProportionsRestriction>();
            AxisGrid = new AxisGrid();
            MainVerticalAxis = new Border();
            MainHorizontalAxis = new Border();
            MouseNavigation = new MouseNavigation(this, _central);
            KeyboardNavigation = new KeyboardNavigation();

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(_central, 1);
            Grid.SetColumn(MainHorizontalAxis, 1);
            Grid.SetRow(MainHorizontalAxis, 1);
            root.Children.Add(MainVerticalAxis);
            root.Children.Add(_central);
            root.Children.Add(MainHorizontalAxis);
            root.SetBinding(Panel.BackgroundProperty, new Binding("Background") { Source = this });
            Content = root;
            _central.SizeChanged += (s, e) => OnViewportChanged();
            // A click gives the plotter the keyboard, so that its KeyDown handlers hear the keys.
            _central.MouseDown += (s, e) => Focus();
        }

        public Collection<IPlotterElement> Children { get; private set; }
        public Collection<PhysicalProportionsRestriction> Restrictions { get; private set; }
        public AxisGrid AxisGrid { get; private set; }
        public FrameworkElement MainVerticalAxis { get; private set; }
        public FrameworkElement MainHorizontalAxis { get; private set; }
        public MouseNavigation MouseNavigation { get; private set; }
        public KeyboardNavigation KeyboardNavigation { get; private set; }

        public Visibility AxisGridVisibility
        {
            get { return AxisGrid.Visibility; }
            set { AxisGrid.Visibility = value; }
        }

        public Visibility MainVerticalAxisVisibility
        {
            get { return MainVerticalAxis.Visibility; }
            set { MainVerticalAxis.Visibility = value; }
        }

        public Visibility MainHorizontalAxisVisibility
        {
            get { return MainHorizontalAxis.Visibility; }
            set { MainHorizontalAxis.Visibility = value; }
        }

        /// <summary>
        /// The data rectangle shown, after the restrictions have fitted it to the central area. A
        /// rectangle without area (such as DataRect.Empty) cannot be shown and is not taken.
        /// </summary>
        public DataRect Visible
        {
            get
            {
                var size = new Size(_central.ActualWidth, _central.ActualHeight);
                return Restrictions.Aggregate(_visible, (r, restriction) => restriction.Apply(r, size));
            }
            set
            {
                if (!(value.Width > 0 && value.Height > 0)) return;
                _visible = value;
                OnViewportChanged();
            }
        }

        /// <summary>Maps between data units and pixels of the central area.</summary>
        public CoordinateTransform Transform
        {
            get { return new CoordinateTransform(Visible, new Size(_central.ActualWidth, _central.ActualHeight)); }
        }

        /// <summary>Shows the bounds of every line graph's points.</summary>
        public void FitToView()
        {
            var pts = Children.OfType<LineGraph>().SelectMany(g => g.DataSource.GetPoints()).ToList();
            if (pts.Count == 0) return;
            double x = pts.Min(p => p.X), y = pts.Min(p => p.Y);
            Visible = new DataRect(x, y, pts.Max(p => p.X) - x, pts.Max(p => p.Y) - y);
        }

        public void RemoveUserElements()
        {
            Children.Clear();
        }

        // Every element redraws through the new transform.
        private void OnViewportChanged()
        {
            foreach (UIElement e in _central.Children)
            {
                e.InvalidateMeasure();
                e.InvalidateArrange();
                e.InvalidateVisual();
            }
        }

        private class PlotterChildren : Collection<IPlotterElement>
        {
            private readonly ChartPlotter _plotter;

            public PlotterChildren(ChartPlotter plotter)
            {
                _plotter = plotter;
            }

            protected override void InsertItem(int index, IPlotterElement item)
            {
                base.InsertItem(index, item);
                _plotter._central.Children.Add((UIElement)item);
                item.OnPlotterAttached(_plotter);
            }

            protected override void RemoveItem(int index)
            {
                _plotter._central.Children.Remove((UIElement)this[index]);
                base.RemoveItem(index);
            }

            protected override void SetItem(int index, IPlotterElement item)
            {
                RemoveItem(index);
                InsertItem(index, item);
            }

            protected override void ClearItems()
            {
                _plotter._central.Children.Clear();
                base.ClearItems();
            }
        }
    }

    /// <summary>Visible (data units, y upwards) against the central area's pixels (y downwards).</summary>
    public class CoordinateTransform
    {
        private readonly DataRect _visible;
        private readonly Size _screen;

        internal CoordinateTransform(DataRect visible, Size screen)
        {
            _visible = visible;
            _screen = screen;
        }

        public Point DataToScreen(Point p)
        {
            return new Point((p.X - _visible.XMin) * _screen.Width / _visible.Width,
                (_visible.YMin + _visible.Height - p.Y) * _screen.Height / _visible.Height);
        }

        public Point ScreenToData(Point p)
        {
            return new Point(_visible.XMin + p.X * _visible.Width / _screen.Width,
                _visible.YMin + _visible.Height - p.Y * _visible.Height / _screen.Height);
        }
    }
}
