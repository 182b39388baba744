/*
 * Applies a linear levels correction to the Y, Cb and Cr channels with AForge's YCbCrLinear. Six
 * range sliders (input and output for each channel) each hold an integer pair, shown by two
 * labels. ApplyInPlace turns the pairs into float ranges: Y becomes position/255 and Cb/Cr become
 * position/255 − 0.5. GetParams and SetParams exchange a fixed 25-entry string list: bypass,
 * twelve slider positions, then twelve label texts, all in Y, Cb, Cr order. Dragging a thumb or
 * pressing a reset button refreshes the labels and hands this filter to the rack through
 * ParamChanged.
 */
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    ///   Image Levels - Linear Correction
    /// </summary>
    public sealed class YCbCrLevelsLinearFilter : FilterBase
    {
        /// <summary>
        /// Built once in the constructor. Its six ranges are reassigned from the sliders on every
        /// ApplyInPlace call, so it never keeps stale settings between calls.
        /// </summary>
        private YCbCrLinear _ycbcrLin;

        /// <summary>
        /// Input sliders hold integer positions. ApplyInPlace scales them into the ranges
        /// YCbCrLinear maps from.
        /// </summary>
        private RangeSlider yInputSlider;
        private RangeSlider crInputSlider;
        private RangeSlider cbInputSlider;

        /// <summary>
        /// Output sliders hold the integer positions of the target ranges that input values are
        /// mapped onto.
        /// </summary>
        private RangeSlider yOutputSlider;
        private RangeSlider crOutputSlider;
        private RangeSlider cbOutputSlider;

        /// <summary>
        /// Left and right labels show each slider's ends in filter units. Their text is also saved
        /// and restored as part of the parameters.
        /// </summary>
        private Label yInLeftLbl;
        private Label yInRightLbl;
        private Label yOutLeftLbl;
        private Label yOutRightLbl;
        
        private Label crInLeftLbl;
        private Label crInRightLbl;
        private Label crOutLeftLbl;
        private Label crOutRightLbl;

        private Label cbInLeftLbl;
        private Label cbInRightLbl;
        private Label cbOutLeftLbl;
        private Label cbOutRightLbl;

        // Passing together all the current filter's parameters to the rack
        public override FilterParams GetParams()
        {
            // Index layout that SetParams relies on: 0 bypass, 1–12 left/right positions for Y-in,
            // Cb-in, Cr-in, Y-out, Cb-out, Cr-out, and 13–24 the matching labels in the same
            // order. Adding or reordering entries means changing both methods together.
            return new FilterParams
            {
                FilterName = filterTb.Text,
                State = FltState,
                Params =
                {
                    bypassChB.IsChecked.ToString(),
                    yInputSlider.LeftPosition.ToString(),
                    yInputSlider.RightPosition.ToString(),
                    cbInputSlider.LeftPosition.ToString(),
                    cbInputSlider.RightPosition.ToString(),
                    crInputSlider.LeftPosition.ToString(),
                    crInputSlider.RightPosition.ToString(),
                    yOutputSlider.LeftPosition.ToString(),
                    yOutputSlider.RightPosition.ToString(),
                    cbOutputSlider.LeftPosition.ToString(),
                    cbOutputSlider.RightPosition.ToString(),
                    crOutputSlider.LeftPosition.ToString(),
                    crOutputSlider.RightPosition.ToString(),
                    yInLeftLbl.Content.ToString(),
                    yInRightLbl.Content.ToString(),
                    cbInLeftLbl.Content.ToString(),
                    cbInRightLbl.Content.ToString(),
                    crInLeftLbl.Content.ToString(),
                    crInRightLbl.Content.ToString(),
                    yOutLeftLbl.Content.ToString(),
                    yOutRightLbl.Content.ToString(),
                    cbOutLeftLbl.Content.ToString(),
                    cbOutRightLbl.Content.ToString(),
                    crOutLeftLbl.Content.ToString(),
                    crOutRightLbl.Content.ToString(),
                }
            };
        }

        // Setting the parameters from a file
        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;

                // A null IsChecked is saved as an empty string, which bool.Parse rejects with the
                // FormatException handled below.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);

                // Positions were saved with int.ToString and are read back with int.Parse, both
                // using the current culture.
                yInputSlider.LeftPosition = int.Parse(pms.Params[1]);
                yInputSlider.RightPosition = int.Parse(pms.Params[2]);

                cbInputSlider.LeftPosition = int.Parse(pms.Params[3]);
                cbInputSlider.RightPosition = int.Parse(pms.Params[4]);

                crInputSlider.LeftPosition = int.Parse(pms.Params[5]);
                crInputSlider.RightPosition = int.Parse(pms.Params[6]);

                yOutputSlider.LeftPosition = int.Parse(pms.Params[7]);
                yOutputSlider.RightPosition = int.Parse(pms.Params[8]);

                cbOutputSlider.LeftPosition = int.Parse(pms.Params[9]);
                cbOutputSlider.RightPosition = int.Parse(pms.Params[10]);

                crOutputSlider.LeftPosition = int.Parse(pms.Params[11]);
                crOutputSlider.RightPosition = int.Parse(pms.Params[12]);


                // Labels take the saved text as it is rather than being recomputed from the
                // positions. The restored display therefore matches the file even when it was
                // written with different formatting.
                yInLeftLbl.Content = pms.Params[13];
                yInRightLbl.Content = pms.Params[14];
                cbInLeftLbl.Content = pms.Params[15];
                cbInRightLbl.Content = pms.Params[16];
                crInLeftLbl.Content = pms.Params[17];
                crInRightLbl.Content = pms.Params[18];

                yOutLeftLbl.Content = pms.Params[19];
                yOutRightLbl.Content = pms.Params[20];
                cbOutLeftLbl.Content = pms.Params[21];
                cbOutRightLbl.Content = pms.Params[22];
                crOutLeftLbl.Content = pms.Params[23];
                crOutRightLbl.Content = pms.Params[24];
            }
            catch (FormatException)
            {
                // Parsing stops at the first bad entry. Entries before it stay applied and later
                // ones keep their previous values, so the filter can end up partly loaded.
                Message.Error("YCrCb Linear Filtering Parameters Failed");
            }
        }

        // Constructor
        public YCbCrLevelsLinearFilter(FilterRack fr)
        {
            // InitGUI creates every slider and label that GetParams, SetParams and ApplyInPlace
            // dereference, so it must run before any of them can be called.
            FltRack = fr;
            // The filter object is created after the GUI; neither depends on the other during
            // construction.
            InitGUI();
            _ycbcrLin = new YCbCrLinear();
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // Return if no processing is needed
            if (bypassChB.IsChecked == true)
                return;

            // Y maps straight to 0..1. For example, positions 51 and 255 give the range 0.2..1.0.
            _ycbcrLin.InY = new Range(yInputSlider.LeftPosition / 255f, yInputSlider.RightPosition / 255f);
            // Chroma is centred on zero. For example, positions 0 and 255 give −0.5..0.5, and 128
            // gives about 0.002.
            _ycbcrLin.InCr = new Range(crInputSlider.LeftPosition / 255f - 0.5f, crInputSlider.RightPosition / 255f - 0.5f);
            _ycbcrLin.InCb = new Range(cbInputSlider.LeftPosition / 255f - 0.5f, cbInputSlider.RightPosition / 255f - 0.5f);

            _ycbcrLin.OutY = new Range(yOutputSlider.LeftPosition / 255f, yOutputSlider.RightPosition / 255f);
            _ycbcrLin.OutCr = new Range(crOutputSlider.LeftPosition / 255f - 0.5f, crOutputSlider.RightPosition / 255f - 0.5f);
            _ycbcrLin.OutCb = new Range(cbOutputSlider.LeftPosition / 255f - 0.5f, cbOutputSlider.RightPosition / 255f - 0.5f);

            // Works on the caller's bitmap data directly, using the six ranges just set.
            _ycbcrLin.ApplyInPlace(bitmapData);
        }

        // GUI.
        protected override void InitGUI()
        {
            // Setting sizes
            Height = 300;

            // Setting name
            filterTb.Text = "YCbCr Linear Correction";

            // Y input stuff
            Label yInLbl = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(160, 30, 0, 0),
                Content = "Input Y"
            };

            // Each channel row has the same layout: a title above, the slider at x 55, the left
            // value label at x 15, the right value label at x 320 and a reset button at x 360.
            // Input rows sit at y 50/80/110 and output rows at y 170/200/230.
            filterGrid.Children.Add(yInLbl);

            // The slider is added to the grid before its alignment and margin are set.
            yInputSlider = new RangeSlider();
            filterGrid.Children.Add(yInputSlider);
            yInputSlider.HorizontalAlignment = HorizontalAlignment.Left;
            yInputSlider.VerticalAlignment = VerticalAlignment.Top;
            yInputSlider.Margin = new Thickness(55, 50, 0, 0);
            // Both thumbs of every slider share the same two handlers. Those handlers refresh all
            // six sliders' labels, so they never need to know which slider sent the event.
            yInputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            yInputSlider.rightThumb.MouseMove += RightThumbMouseMove;
            yInputSlider.SetColor(Brushes.Black);

            // "0.000" and "1.000" are what RangeToStringY gives for positions 0 and 255.
            yInLeftLbl = new Label { Content = "0.000", Margin = new Thickness(15, 48, 0, 0) };
            filterGrid.Children.Add(yInLeftLbl);

            yInRightLbl = new Label { Content = "1.000", Margin = new Thickness(320, 48, 0, 0) };
            filterGrid.Children.Add(yInRightLbl);

            // Cb input stuff
            Label cbInLbl = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(158, 60, 0, 0),
                Content = "Input Cb"
            };

            filterGrid.Children.Add(cbInLbl);

            cbInputSlider = new RangeSlider();
            filterGrid.Children.Add(cbInputSlider);
            cbInputSlider.HorizontalAlignment = HorizontalAlignment.Left;
            cbInputSlider.VerticalAlignment = VerticalAlignment.Top;
            cbInputSlider.Margin = new Thickness(55, 80, 0, 0);
            cbInputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            cbInputSlider.rightThumb.MouseMove += RightThumbMouseMove;
            cbInputSlider.SetColor(Brushes.Black);

            // "-0.500" and "0.500" are what RangeToStringCbCr gives for positions 0 and 255.
            cbInLeftLbl = new Label { Content = "-0.500", Margin = new Thickness(15, 77, 0, 0) };
            filterGrid.Children.Add(cbInLeftLbl);

            cbInRightLbl = new Label { Content = "0.500", Margin = new Thickness(320, 77, 0, 0) };
            filterGrid.Children.Add(cbInRightLbl);

            // Cr input stuff
            Label crInLbl = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(160, 93, 0, 0),
                Content = "Input Cr"
            };
            filterGrid.Children.Add(crInLbl);

            crInputSlider = new RangeSlider();
            filterGrid.Children.Add(crInputSlider);
            crInputSlider.HorizontalAlignment = HorizontalAlignment.Left;
            crInputSlider.VerticalAlignment = VerticalAlignment.Top;
            crInputSlider.Margin = new Thickness(55, 110, 0, 0);
            crInputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            crInputSlider.rightThumb.MouseMove += RightThumbMouseMove;
            crInputSlider.SetColor(Brushes.Black);

            // Same defaults as the Cb input labels, because both chroma channels use the same
            // scale.
            crInLeftLbl = new Label { Content = "-0.500", Margin = new Thickness(15, 107, 0, 0) };
            filterGrid.Children.Add(crInLeftLbl);

            crInRightLbl = new Label { Content = "0.500", Margin = new Thickness(320, 107, 0, 0) };
            filterGrid.Children.Add(crInRightLbl);

            // Y output stuff

            yOutputSlider = new RangeSlider();
            filterGrid.Children.Add(yOutputSlider);
            yOutputSlider.HorizontalAlignment = HorizontalAlignment.Left;
            yOutputSlider.VerticalAlignment = VerticalAlignment.Top;
            yOutputSlider.Margin = new Thickness(55, 170, 0, 0);
            yOutputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            yOutputSlider.rightThumb.MouseMove += RightThumbMouseMove;
            yOutputSlider.SetColor(Brushes.Black);

            // Output Y labels start from the same defaults as the input Y labels.
            yOutLeftLbl = new Label { Content = "0.000", Margin = new Thickness(15, 168, 0, 0) };
            filterGrid.Children.Add(yOutLeftLbl);

            yOutRightLbl = new Label { Content = "1.000", Margin = new Thickness(320, 168, 0, 0) };
            filterGrid.Children.Add(yOutRightLbl);

            Label yOutLbl = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(155, 153, 0, 0),
                Content = "Output Y"
            };

            filterGrid.Children.Add(yOutLbl);

            // Cb output stuff

            cbOutputSlider = new RangeSlider();
            filterGrid.Children.Add(cbOutputSlider);
            cbOutputSlider.HorizontalAlignment = HorizontalAlignment.Left;
            cbOutputSlider.VerticalAlignment = VerticalAlignment.Top;
            cbOutputSlider.Margin = new Thickness(55, 200, 0, 0);
            cbOutputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            cbOutputSlider.rightThumb.MouseMove += RightThumbMouseMove;
            cbOutputSlider.SetColor(Brushes.Black);

            // Cb output labels start at the full chroma span, like the inputs.
            cbOutLeftLbl = new Label { Content = "-0.500", Margin = new Thickness(15, 198, 0, 0) };
            filterGrid.Children.Add(cbOutLeftLbl);

            cbOutRightLbl = new Label { Content = "0.500", Margin = new Thickness(320, 198, 0, 0) };
            filterGrid.Children.Add(cbOutRightLbl);

            Label cbOutLbl = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(155, 183, 0, 0),
                Content = "Output Cb"
            };

            filterGrid.Children.Add(cbOutLbl);

            // Cr output stuff

            crOutputSlider = new RangeSlider();
            filterGrid.Children.Add(crOutputSlider);
            crOutputSlider.HorizontalAlignment = HorizontalAlignment.Left;
            crOutputSlider.VerticalAlignment = VerticalAlignment.Top;
            crOutputSlider.Margin = new Thickness(55, 230, 0, 0);
            crOutputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            crOutputSlider.rightThumb.MouseMove += RightThumbMouseMove;
            crOutputSlider.SetColor(Brushes.Black);

            // Cr output labels, placed on the y 228 row next to crOutputSlider at y 230.
            crOutLeftLbl = new Label { Content = "-0.500", Margin = new Thickness(15, 228, 0, 0) };
            filterGrid.Children.Add(crOutLeftLbl);

            crOutRightLbl = new Label { Content = "0.500", Margin = new Thickness(320, 228, 0, 0) };
            filterGrid.Children.Add(crOutRightLbl);

            // The Reset buttons
            Button yInResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(360, 45, 0, 0),
                Content = "Reset"
            };
            // Each reset button is tied to the handler for the slider on its own row.
            yInResetBtn.Click += YInputResetClick;
            filterGrid.Children.Add(yInResetBtn);

            Button cbInResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(360, 75, 0, 0),
                Content = "Reset"
            };
            cbInResetBtn.Click += CbInputResetClick;
            filterGrid.Children.Add(cbInResetBtn);

            Button crInResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(360, 105, 0, 0),
                Content = "Reset"
            };
            crInResetBtn.Click += CrInputResetClick;
            filterGrid.Children.Add(crInResetBtn);

            Button yOutResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(360, 166, 0, 0),
                Content = "Reset"
            };
            yOutResetBtn.Click += YOutputResetClick;
            filterGrid.Children.Add(yOutResetBtn);

            // This Cr output button is created before the Cb output one but sits lower, at y 226,
            // level with crOutputSlider.
            Button crOutResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(360, 226, 0, 0),
                Content = "Reset"
            };
            crOutResetBtn.Click += CrOutputResetClick;
            filterGrid.Children.Add(crOutResetBtn);

            Button cbOutResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(360, 196, 0, 0),
                Content = "Reset"
            };
            cbOutResetBtn.Click += CbOutputResetClick;
            filterGrid.Children.Add(cbOutResetBtn);

            // The Cr output title is added last; the order children join the grid does not affect
            // their margin-based placement.
            Label crOutLbl = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(155, 213, 0, 0),
                Content = "Output Cr"
            };
            filterGrid.Children.Add(crOutLbl);
        }

        private void RightThumbMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // MouseMove also fires when the pointer merely hovers over a thumb. The Sliding check
            // limits updates to moves made while some slider is being dragged.
            if (crInputSlider.Sliding || cbInputSlider.Sliding
                || crOutputSlider.Sliding || cbOutputSlider.Sliding
                || yInputSlider.Sliding || yOutputSlider.Sliding)
            {
                // All six right labels are rewritten from their sliders' current positions, not
                // only the one that moved.
                yInRightLbl.Content = RangeToStringY(yInputSlider.RightPosition);
                crInRightLbl.Content = RangeToStringCbCr(crInputSlider.RightPosition);
                crOutRightLbl.Content = RangeToStringCbCr(crOutputSlider.RightPosition);
                cbInRightLbl.Content = RangeToStringCbCr(cbInputSlider.RightPosition);
                yOutRightLbl.Content = RangeToStringY(yOutputSlider.RightPosition);
                cbOutRightLbl.Content = RangeToStringCbCr(cbOutputSlider.RightPosition);
                // Runs on every qualifying mouse move, so one drag sends the rack many
                // notifications.
                ParamChanged();
            }
        }

        private void LeftThumbMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same drag check as the right-thumb handler, so hovering alone does not update
            // anything.
            if (crInputSlider.Sliding || cbInputSlider.Sliding
                || crOutputSlider.Sliding || cbOutputSlider.Sliding
                || yInputSlider.Sliding || yOutputSlider.Sliding)
            {
                // All six left labels are recomputed. Unchanged sliders simply get the same text
                // again.
                yInLeftLbl.Content = RangeToStringY(yInputSlider.LeftPosition);
                crInLeftLbl.Content = RangeToStringCbCr(crInputSlider.LeftPosition);
                crOutLeftLbl.Content = RangeToStringCbCr(crOutputSlider.LeftPosition);
                cbInLeftLbl.Content = RangeToStringCbCr(cbInputSlider.LeftPosition);
                yOutLeftLbl.Content = RangeToStringY(yOutputSlider.LeftPosition);
                cbOutLeftLbl.Content = RangeToStringCbCr(cbOutputSlider.LeftPosition);
                ParamChanged();
            }
        }

        /// <summary>
        /// Formats a slider position as the colour-difference value that ApplyInPlace applies. For
        /// example, 0 gives "-0.500" and 255 gives "0.500". The invariant culture keeps the decimal
        /// point as "." in labels and in saved parameters regardless of the system locale.
        /// </summary>
        private static string RangeToStringCbCr(int r)
        {
            // Example: position 128 gives 128/255 − 0.5 ≈ 0.00196, shown as "0.002".
            return ((r / 255f) - 0.5f).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a slider position as the luma value that ApplyInPlace applies. For example, 51
        /// gives "0.200" and 255 gives "1.000", always with "." as the decimal point.
        /// </summary>
        private static string RangeToStringY(int r)
        {
            // Example: position 128 gives 128/255 ≈ 0.50196, shown as "0.502".
            return (r / 255f).ToString("0.000", CultureInfo.InvariantCulture);
        }

        // Resetting the sliders and their labels
        private void YInputResetClick(object sender, RoutedEventArgs e)
        {
            // The labels are read back from the slider after Reset instead of being hard-coded, so
            // they show whatever positions Reset restores.
            yInputSlider.Reset();
            yInLeftLbl.Content = RangeToStringY(yInputSlider.LeftPosition);
            yInRightLbl.Content = RangeToStringY(yInputSlider.RightPosition);
            ParamChanged();
        }

        private void CbInputResetClick(object sender, RoutedEventArgs e)
        {
            // Cb input reset, following the same pattern as the Y reset but with the chroma
            // formatter.
            cbInputSlider.Reset();
            cbInLeftLbl.Content = RangeToStringCbCr(cbInputSlider.LeftPosition);
            cbInRightLbl.Content = RangeToStringCbCr(cbInputSlider.RightPosition);
            ParamChanged();
        }

        private void CrInputResetClick(object sender, RoutedEventArgs e)
        {
            // Cr input reset; its labels use the chroma scale centred on zero.
            crInputSlider.Reset();
            crInLeftLbl.Content = RangeToStringCbCr(crInputSlider.LeftPosition);
            crInRightLbl.Content = RangeToStringCbCr(crInputSlider.RightPosition);
            ParamChanged();
        }

        private void YOutputResetClick(object sender, RoutedEventArgs e)
        {
            // Y output reset; its labels are formatted on the 0..1 luma scale.
            yOutputSlider.Reset();
            yOutLeftLbl.Content = RangeToStringY(yOutputSlider.LeftPosition);
            yOutRightLbl.Content = RangeToStringY(yOutputSlider.RightPosition);
            ParamChanged();
        }

        private void CrOutputResetClick(object sender, RoutedEventArgs e)
        {
            // Cr output reset, formatted on the chroma scale.
            crOutputSlider.Reset();
            crOutLeftLbl.Content = RangeToStringCbCr(crOutputSlider.LeftPosition);
            crOutRightLbl.Content = RangeToStringCbCr(crOutputSlider.RightPosition);
            ParamChanged();
        }

        private void CbOutputResetClick(object sender, RoutedEventArgs e)
        {
            // Cb output reset, formatted on the chroma scale.
            cbOutputSlider.Reset();
            cbOutLeftLbl.Content = RangeToStringCbCr(cbOutputSlider.LeftPosition);
            cbOutRightLbl.Content = RangeToStringCbCr(cbOutputSlider.RightPosition);
            ParamChanged();
        }


        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // Override with an event signature, used where the base class wires events to it. It
            // sends the same notification as the parameterless overload below.
            FltRack.OnParamChanged(this);
        }

        private void ParamChanged()
        {
            // Overload for this class's own handlers, which have no routed event arguments to pass
            // on.
            FltRack.OnParamChanged(this);
        }
    }
}
