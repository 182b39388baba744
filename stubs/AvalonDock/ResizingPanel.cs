// Stand-in for AvalonDock's ResizingPanel. It lines its children up from left to right (the one
// Orientation in use is Horizontal): a child with a fixed ResizeWidth gets that width and the
// others share the rest by their star values. It has no splitters.
using System;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock
{
    public class ResizingPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(ResizingPanel),
                new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ResizeWidthProperty =
            DependencyProperty.RegisterAttached("ResizeWidth", typeof(GridLength), typeof(ResizingPanel),
                new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static GridLength GetResizeWidth(DependencyObject element)
        {
            return (GridLength)element.GetValue(ResizeWidthProperty);
        }

        public static void SetResizeWidth(DependencyObject element, GridLength value)
        {
            element.SetValue(ResizeWidthProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double[] widths = Widths(availableSize.Width);
            var desired = new Size();
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                child.Measure(new Size(widths[i], availableSize.Height));
                desired.Width += double.IsInfinity(widths[i]) ? child.DesiredSize.Width : widths[i];
                desired.Height = Math.Max(desired.Height, child.DesiredSize.Height);
            }
            return desired;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double[] widths = Widths(finalSize.Width);
            double offset = 0;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Arrange(new Rect(offset, 0, widths[i], finalSize.Height));
                offset += widths[i];
            }
            return finalSize;
        }

        /// <summary>
        /// Each child's width out of the given space: a fixed width as it is, and the space left
        /// over shared out among the others by their star values (Auto counts as one star).
        /// </summary>
        private double[] Widths(double space)
        {
            int count = InternalChildren.Count;
            var lengths = new GridLength[count];
            var widths = new double[count];
            double fixedSum = 0;
            double stars = 0;
            for (int i = 0; i < count; i++)
            {
                lengths[i] = GetResizeWidth(InternalChildren[i]);
                if (lengths[i].IsAbsolute) fixedSum += lengths[i].Value;
                else stars += lengths[i].IsStar ? lengths[i].Value : 1;
            }
            double rest = Math.Max(0, space - fixedSum);
            for (int i = 0; i < count; i++)
            {
                if (lengths[i].IsAbsolute) widths[i] = lengths[i].Value;
                else widths[i] = rest * (lengths[i].IsStar ? lengths[i].Value : 1) / stars;
            }
            return widths;
        }
    }
}
