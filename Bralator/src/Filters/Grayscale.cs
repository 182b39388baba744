/*
 * Provides a rack filter that turns each pixel of a locked bitmap gray in place, using one of
 * eight methods picked in a combo box that InitGUI builds. A selection change maps the combo index
 * to a GrayscaleType and notifies the owning FilterRack; ApplyInPlace then reads that type for
 * every pixel. GetParams and SetParams carry the bypass flag and the combo index as strings, in
 * that fixed order.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;

namespace Bralator.Filters
{
    public sealed class Grayscale : FilterBase
    {
        /// <summary>
        /// Changed only by GrayTypeCbSelectionChanged; ApplyInPlace reads it for every pixel.
        /// </summary>
        private GrayscaleType _grayscaleType;
        public ComboBox grayTypeCb;

        /// <summary>
        /// Params order matters: SetParams reads index 0 as the bypass flag and index 1 as the
        /// method index.
        /// </summary>
        public override FilterParams GetParams()
        {
            return new FilterParams
            {
                FilterName = filterTb.Text,
                State = FltState,
                Params = {
                    bypassChB.IsChecked.ToString(),
                    grayTypeCb.SelectedIndex.ToString(),
                }
                                   };
        }

        /// <summary>
        /// A bad boolean or integer string shows an error and keeps the current values; setting
        /// SelectedIndex runs the selection handler, which updates the method and notifies the
        /// rack.
        /// </summary>
        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                grayTypeCb.SelectedIndex = int.Parse(pms.Params[1]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Grayscale Filter Parameters Failed");
            }
        }

        public Grayscale(FilterRack fr)
        {
            // FltRack is set before the controls are built, because the selection handler checks
            // it.
            FltRack = fr;
            InitGUI();
        }

        public override unsafe void ApplyInPlace(BitmapData bitmapData)
        {
            if (bypassChB.IsChecked == true) return;

            // Any format other than 24bpp is treated as 4 bytes per pixel; bytes are stored blue,
            // green, red, and the fourth byte is left unchanged.
            var pixelSize = bitmapData.PixelFormat == PixelFormat.Format24bppRgb ? 3 : 4;
            var width = bitmapData.Width;
            var height = bitmapData.Height;
            // Padding bytes at the end of each row. Example: width 10 at 24bpp with stride 32
            // gives 32 - 30 = 2.
            var offset = bitmapData.Stride - bitmapData.Width * pixelSize;
            var scan0 = (byte*) (void*) bitmapData.Scan0;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++, scan0 += pixelSize)
                {
                    var b = *scan0;
                    var g = *(scan0 + 1);
                    var r = *(scan0 + 2);
                    byte gray = 0;

                    switch (_grayscaleType)
                    {
                        case GrayscaleType.QuickDirty:
                            // The sum is at most 765 in int arithmetic, so the average fits a
                            // byte. Example: (30 + 60 + 90) / 3 = 60.
                            gray = (byte) ((b + g + r)/3);
                            break;

                        case GrayscaleType.Luminance:
                            // The weights add up to 1.0, so the result stays within 0 to 255; the
                            // cast truncates. Example: pure red 255 gives 76.245, stored as 76.
                            gray = (byte) (.299*r + .587*g + .114*b);
                            break;

                        case GrayscaleType.RedChannel:
                            gray = r;
                            break;

                        case GrayscaleType.GreenChannel:
                            gray = g;
                            break;

                        case GrayscaleType.BlueChannel:
                            gray = b;
                            break;

                        case GrayscaleType.Desaturation:
                            // Average of the largest and smallest channel. Example: b 10, g 200, r
                            // 100 gives (200 + 10) / 2 = 105.
                            gray = (byte) ((Math.Max(Math.Max(b, g), r) +
                                            Math.Min(Math.Min(b, g), r))/2);
                            break;

                        case GrayscaleType.DecompositionMax:
                            gray = Math.Max(Math.Max(b, g), r);
                            break;

                        case GrayscaleType.DecompositionMin:
                            gray = Math.Min(Math.Min(b, g), r);
                            break;
                    }

                    *scan0 = gray;
                    *(scan0 + 1) = gray;
                    *(scan0 + 2) = gray;
                }
                // Skips the row padding so the next row starts at its first pixel.
                scan0 += offset;
            }
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        /// <summary>
        /// The order of the items added below must match the index cases in
        /// GrayTypeCbSelectionChanged, since the saved parameter is the index, not the name.
        /// </summary>
        protected override void InitGUI()
        {
            Height = 100;
            filterTb.Text = "Grayscale";

            // The top margin of 35 places the combo box below the filter's title text inside the
            // 100-unit-high panel.
            grayTypeCb = new ComboBox
                             {
                                 VerticalAlignment = VerticalAlignment.Top,
                                 Margin = new Thickness(20, 35, 20, 0)
                             };
            grayTypeCb.SelectionChanged += GrayTypeCbSelectionChanged;

            var lumItem = new ComboBoxItem
                              {
                                  Content = "Luminance",
                                  IsSelected = true
                              };
            grayTypeCb.Items.Add(lumItem);
            var qdItem = new ComboBoxItem
                             {
                                 Content = "Quick&Dirty"
                             };
            grayTypeCb.Items.Add(qdItem);
            var desatItem = new ComboBoxItem
                                {
                                    Content = "Desaturation"
                                };
            grayTypeCb.Items.Add(desatItem);
            var decmaxItem = new ComboBoxItem
                                 {
                                     Content = "Decomposition Max"
                                 };
            grayTypeCb.Items.Add(decmaxItem);
            var decminItem = new ComboBoxItem
                                 {
                                     Content = "Decomposition Min"
                                 };
            grayTypeCb.Items.Add(decminItem);
            var rcItem = new ComboBoxItem
                             {
                                 Content = "Red Channel"
                             };
            grayTypeCb.Items.Add(rcItem);
            var gcItem = new ComboBoxItem
                             {
                                 Content = "Green Channel"
                             };
            grayTypeCb.Items.Add(gcItem);
            var bcItem = new ComboBoxItem
                             {
                                 Content = "Blue Channel"
                             };
            grayTypeCb.Items.Add(bcItem);

            filterGrid.Children.Add(grayTypeCb);
        }

        private void GrayTypeCbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index outside 0 to 7, such as -1 for no selection, leaves the current method
            // unchanged.
            switch (grayTypeCb.SelectedIndex)
            {
                case 0:
                    _grayscaleType = GrayscaleType.Luminance;
                    break;

                case 1:
                    _grayscaleType = GrayscaleType.QuickDirty;
                    break;

                case 2:
                    _grayscaleType = GrayscaleType.Desaturation;
                    break;

                case 3:
                    _grayscaleType = GrayscaleType.DecompositionMax;
                    break;

                case 4:
                    _grayscaleType = GrayscaleType.DecompositionMin;
                    break;

                case 5:
                    _grayscaleType = GrayscaleType.RedChannel;
                    break;

                case 6:
                    _grayscaleType = GrayscaleType.GreenChannel;
                    break;

                case 7:
                    _grayscaleType = GrayscaleType.BlueChannel;
                    break;
            }

            // The rack is told only after _grayscaleType is updated, so it sees the new method.
            if (FltRack == null) return;
            FltRack.OnParamChanged(this);
        }
    }
}
