// Stand-in for AvalonDock's ResizingPanel. It lines its children up along Orientation; across a
// horizontal panel a child with a fixed ResizeWidth gets that width and the others share the rest
// by their star values. Down a vertical panel the children share the height alike. It has no
// splitters.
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
            bool horizontal = Orientation == Orientation.Horizontal;
            double[] lengths = Lengths(horizontal ? availableSize.Width : availableSize.Height);
            var desired = new Size();
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                UIElement child = InternalChildren[i];
                child.Measure(horizontal ? new Size(lengths[i], availableSize.Height) : new Size(availableSize.Width, lengths[i]));
                if (horizontal)
                {
                    desired.Width += double.IsInfinity(lengths[i]) ? child.DesiredSize.Width : lengths[i];
                    desired.Height = Math.Max(desired.Height, child.DesiredSize.Height);
                }
                else
                {
                    desired.Height += double.IsInfinity(lengths[i]) ? child.DesiredSize.Height : lengths[i];
                    desired.Width = Math.Max(desired.Width, child.DesiredSize.Width);
                }
            }
            return desired;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            bool horizontal = Orientation == Orientation.Horizontal;
            double[] lengths = Lengths(horizontal ? finalSize.Width : finalSize.Height);
            double offset = 0;
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                InternalChildren[i].Arrange(horizontal
                    ? new Rect(offset, 0, lengths[i], finalSize.Height)
                    : new Rect(0, offset, finalSize.Width, lengths[i]));
                offset += lengths[i];
            }
            return finalSize;
        }

        /// <summary>
        /// Each child's length along the orientation out of the given space: a fixed length as it
        /// is, and the space left over shared out among the others by their star values (Auto
        /// counts as one star).
        /// </summary>
        private double[] Lengths(double space)
        {
            int count = InternalChildren.Count;
            var widths = new GridLength[count];
            var lengths = new double[count];
            double fixedSum = 0;
            double stars = 0;
            for (int i = 0; i < count; i++)
            {
                widths[i] = Orientation == Orientation.Horizontal
                    ? GetResizeWidth(InternalChildren[i])
                    : new GridLength(1, GridUnitType.Star);
                if (widths[i].IsAbsolute) fixedSum += widths[i].Value;
                else stars += widths[i].IsStar ? widths[i].Value : 1;
            }
            double rest = Math.Max(0, space - fixedSum);
            for (int i = 0; i < count; i++)
            {
                if (widths[i].IsAbsolute) lengths[i] = widths[i].Value;
                else lengths[i] = rest * (widths[i].IsStar ? widths[i].Value : 1) / stars;
            }
            return lengths;
        }
    }
}
