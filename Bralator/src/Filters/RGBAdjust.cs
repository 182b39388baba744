/*
 * Provides a filter-rack stage that moves each pixel's red, green and blue channels toward 255 or
 * toward 0 by a fraction set on three sliders. InitGUI builds the sliders, labels, read-out text
 * blocks and a Reset button, and wires slider changes to ParamChanged. ParamChanged refreshes the
 * read-outs and then notifies the rack. ApplyInPlace reads the slider values at call time and
 * rewrites the bitmap in place, skipping the work entirely when bypass is checked or all three
 * sliders are at zero. GetParams and SetParams save and restore the same seven values by position.
 */
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bralator.Filters
{
    public sealed class RGBAdjust : FilterBase
    {
        /// <summary>
        /// Each slider value, from -1 to 1, is the fraction used by ApplyInPlace for its channel.
        /// </summary>
        private Slider redSld;
        private Slider greenSld;
        private Slider blueSld;

        private Label redLbl;
        private Label greenLbl;
        private Label blueLbl;

        /// <summary>
        /// Display-only read-outs that map each slider onto 0 to 255. They are saved and restored
        /// as text with the other parameters.
        /// </summary>
        private TextBlock redTb;
        private TextBlock greenTb;
        private TextBlock blueTb;

        private Button resetBtn;

        #region Filter Members

        public RGBAdjust(FilterRack fr)
        {
            FltRack = fr;
            InitGUI();
        }
        
        /// <summary>
        /// Returns the filter parameters to serialize.
        /// </summary>
        public override FilterParams GetParams()
        {
            // The Params order (bypass, red, green and blue slider values, then the three read-out
            // texts) must match the indexes read in SetParams.
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params = {
                               bypassChB.IsChecked.ToString(),
                               redSld.Value.ToString(),
                               greenSld.Value.ToString(),
                               blueSld.Value.ToString(),
                               redTb.Text,
                               greenTb.Text,
                               blueTb.Text }
                       };
        }

        /// <summary>
        /// Get the filter parameters from the structure and set the UI control properties accordingly.
        /// </summary>
        /// <param name="pms">FilterParams structure.</param>
        public override void SetParams(FilterParams pms)
        {
            // Setting a slider value can fire ParamChanged, which rewrites the read-outs, so the
            // stored texts are assigned last. On a FormatException, the fields set before the
            // failing one keep their new values and an error message is shown.
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                redSld.Value = double.Parse(pms.Params[1]);
                greenSld.Value = double.Parse(pms.Params[2]);
                blueSld.Value = double.Parse(pms.Params[3]);
                redTb.Text = pms.Params[4];
                greenTb.Text = pms.Params[5];
                blueTb.Text = pms.Params[6];
            }
            catch (System.FormatException)
            {
                Message.Error("Loading RGB Adjust Filter Parameters Failed");
            }
        }
        /// <summary>
        /// Initialize filter algorithm.
        /// This is similar to plugins architecture.
        /// </summary>
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        /// <summary>
        /// Applies the filter to the input given.
        /// </summary>
        /// <param name="bitmapData">Input bitmap data.</param>
        public override unsafe void ApplyInPlace(BitmapData bitmapData)
        {
            // Only an explicit checked state bypasses the filter; unchecked and null both run it.
            if (bypassChB.IsChecked.GetValueOrDefault() && bypassChB.IsChecked != null)
                return;

            var redAdj = redSld.Value;
            var greenAdj = greenSld.Value;
            var blueAdj = blueSld.Value;

            // With all three fractions at zero no channel would change, so the pixel loop is
            // skipped.
            if (redAdj == 0.0 && greenAdj == 0.0 && blueAdj == 0.0)
                return;

            // 24bpp data has 3 bytes per pixel, and any other format is treated as 4, with the
            // fourth byte left untouched.
            int pixelSize = (bitmapData.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) ? 3 : 4;
            int width = bitmapData.Width;
            int height = bitmapData.Height;
            // This offset counts the padding bytes at the end of each row. For example, a
            // 10-pixel-wide 24bpp image with a stride of 32 has 32 − 30 = 2 bytes skipped per row.
            int offset = bitmapData.Stride - width * pixelSize;

            byte* src = (byte*)bitmapData.Scan0.ToPointer();

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixels are stored in blue, green, red order in memory.
                    byte blue = src[0];
                    byte green = src[1];
                    byte red = src[2];

                    // red
                    if (redAdj != 0)
                    {
                        // A positive fraction adds that share of the remaining headroom to 255. A
                        // negative one removes that share of the current value. Because the
                        // fraction is limited to -1 to 1, the result stays within 0 to 255 without
                        // wrapping. For example, red 100 at 0.5 gets (byte)(0.5 × 155) = 77 added
                        // and becomes 177, and at -0.5 it loses 50 and becomes 50.
                        if (redAdj > 0)
                            red += (byte)(redAdj * (255 - red));
                        else
                            red -= (byte)(-redAdj * red);
                    }
                    // green
                    if (greenAdj != 0)
                    {
                        if (greenAdj > 0)
                            green += (byte)(greenAdj * (255 - green));
                        else
                            green -= (byte)(-greenAdj * green);
                    }
                    // blue
                    if (blueAdj != 0)
                    {
                        if (blueAdj > 0)
                            blue += (byte)(blueAdj * (255 - blue));
                        else
                            blue -= (byte)(-blueAdj * blue);
                    }

                    // Only the three colour bytes are written back.
                    src[0] = blue;
                    src[1] = green;
                    src[2] = red;

                    src += pixelSize;
                }
                // Skips the row padding so the pointer lands on the first pixel of the next row.
                src += offset;
            }
        }

        /// <summary>
        /// Initializes the UI componets and layout of the filter.
        /// </summary>
        protected override void InitGUI()
        {
            Height = 130;

            filterTb.Text = "RGB Color Adjust";

            //
            // Red Slider
            //
            redSld = new Slider();
            redSld.Margin = new Thickness(50, 30, 0, 0);
            redSld.Width = 295;
            // The range -1 to 1 is the fraction used in ApplyInPlace, and 0 means no change.
            redSld.Minimum = -1;
            redSld.Maximum = 1;
            // Zero leaves the channel unchanged. SmallChange sets the slider's small step at
            // 0.008.
            redSld.Value = 0;
            redSld.SmallChange = 0.008;
            redSld.HorizontalAlignment = HorizontalAlignment.Left;
            redSld.VerticalAlignment = VerticalAlignment.Top;
            // Each slider's value change runs ParamChanged, so the read-outs and the rack stay in
            // step with the sliders.
            redSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(redSld);
            // red Lbl
            redLbl = new Label();
            redLbl.Content = "Red";
            redLbl.Margin = new Thickness(16, 27, 0, 0);
            filterGrid.Children.Add(redLbl);
            // red Tb
            redTb = new TextBlock();
            redTb.HorizontalAlignment = HorizontalAlignment.Left;
            redTb.VerticalAlignment = VerticalAlignment.Top;
            redTb.TextAlignment = TextAlignment.Right;
            redTb.Foreground = Brushes.White;
            // Matches the starting slider value of 0 under ParamChanged's mapping, 255 × ((0 + 1)
            // / 2) = 127.5, which is truncated to 127.
            redTb.Text = "127";
            redTb.Width = 50;
            redTb.Height = 20;
            redTb.Margin = new Thickness(340, 27, 0, 0);
            filterGrid.Children.Add(redTb);

            //
            // Green Slider
            //
            greenSld = new Slider();
            greenSld.Margin = new Thickness(50, 55, 0, 0);
            greenSld.Width = 295;
            greenSld.Minimum = -1;
            greenSld.Maximum = 1;
            greenSld.Value = 0;
            greenSld.SmallChange = 0.008;
            greenSld.HorizontalAlignment = HorizontalAlignment.Left;
            greenSld.VerticalAlignment = VerticalAlignment.Top;
            filterGrid.Children.Add(greenSld);
            // green Lbl
            greenLbl = new Label();
            greenLbl.Content = "Green";
            greenLbl.Margin = new Thickness(16, 52, 0, 0);
            greenSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(greenLbl);
            // green Tb
            greenTb = new TextBlock();
            greenTb.HorizontalAlignment = HorizontalAlignment.Left;
            greenTb.VerticalAlignment = VerticalAlignment.Top;
            greenTb.TextAlignment = TextAlignment.Right;
            greenTb.Foreground = Brushes.White;
            greenTb.Text = "127";
            greenTb.Width = 50;
            greenTb.Height = 20;
            greenTb.Margin = new Thickness(340, 52, 0, 0);
            filterGrid.Children.Add(greenTb);

            //
            // Blue Slider
            //
            blueSld = new Slider();
            blueSld.Margin = new Thickness(50, 80, 0, 0);
            blueSld.Width = 295;
            blueSld.Minimum = -1;
            blueSld.Maximum = 1;
            blueSld.Value = 0;
            blueSld.SmallChange = 0.008;
            blueSld.HorizontalAlignment = HorizontalAlignment.Left;
            filterGrid.Children.Add(blueSld);
            // blue Lbl
            blueLbl = new Label();
            blueLbl.Content = "Blue";
            blueLbl.Margin = new Thickness(16, 77, 0, 0);
            blueSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(blueLbl);
            // blue Tb
            blueTb = new TextBlock();
            blueTb.HorizontalAlignment = HorizontalAlignment.Left;
            blueTb.VerticalAlignment = VerticalAlignment.Top;
            blueTb.TextAlignment = TextAlignment.Right;
            blueTb.Foreground = Brushes.White;
            blueTb.Text = "127";
            blueTb.Width = 50;
            blueTb.Height = 20;
            blueTb.Margin = new Thickness(340, 77, 0, 0);
            filterGrid.Children.Add(blueTb);

            //
            // Reset Button
            //
            resetBtn = new Button();
            resetBtn.HorizontalAlignment = HorizontalAlignment.Right;
            resetBtn.VerticalAlignment = VerticalAlignment.Bottom;
            resetBtn.Width = 50;
            resetBtn.Height = 20;
            resetBtn.Content = "Reset";
            resetBtn.Margin = new Thickness(0, 0, 180, 8);
            resetBtn.Click += ResetBtnClick;
            filterGrid.Children.Add(resetBtn);
        }
        #endregion

        #region Event Handlers

        void ResetBtnClick(object sender, RoutedEventArgs e)
        {
            // Setting the sliders fires ParamChanged for any slider whose value actually changes.
            // The explicit call afterwards still refreshes the read-outs and notifies the rack
            // when all three were already zero.
            redSld.Value = greenSld.Value = blueSld.Value = 0;
            ParamChanged(sender, e);
        }
        /// <summary>
        /// Raises the FilterRacks Param changed event whenever
        /// a parameter was changed on the UI.
        /// </summary>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // update textboxes
            redTb.Text = ((int)(255 * ((redSld.Value + 1) / 2))).ToString();
            // The same mapping as red: -1 shows 0, 0 shows 127 and 1 shows 255.
            greenTb.Text = ((int)(255 * ((greenSld.Value + 1) / 2))).ToString();
            blueTb.Text = ((int)(255 * ((blueSld.Value + 1) / 2))).ToString();

            // The rack is notified only after all three read-outs have been refreshed.
            FltRack.OnParamChanged(this);
        }
        #endregion
    }
}
