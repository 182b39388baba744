/*
 * Builds a panel of hue, saturation and luminance range sliders, each with value labels and a
 * reset button, plus a "Fill Outside Range" checkbox, and runs an AForge HSLFiltering over each
 * frame passed to ApplyInPlace. The constructor sets FltRack and creates the AForge filter before
 * InitGUI builds the controls and wires their handlers. Dragging a thumb or pressing a reset
 * button updates the labels and notifies the rack through FltRack.OnParamChanged. The filter's
 * ranges are copied from the sliders only when ApplyInPlace runs. GetParams and SetParams move the
 * bypass state, checkbox, six slider positions and six label texts through a fixed-order string
 * list.
 */
#region Imports

using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AForge;
using AForge.Imaging.Filters;

#endregion

namespace Bralator.Filters
{
    /// <summary>
    ///   HSL Filter
    /// </summary>
    public sealed class HSLFiltering : FilterBase
    {
        #region Globals

        /// <summary>
        /// Only LeftPosition and RightPosition of these sliders feed the filter, and ApplyInPlace
        /// reads them again on every call.
        /// </summary>
        private RangeSlider hueSlider;
        private RangeSlider satSlider;
        private RangeSlider lumSlider;

        /// <summary>
        /// Each label pair shows the scaled ends of one slider. Their text is saved and restored
        /// as-is by GetParams and SetParams.
        /// </summary>
        private Label hueLeftLbl;
        private Label hueRightLbl;

        private Label satLeftLbl;
        private Label satRightLbl;

        private Label lumLeftLbl;
        private Label lumRightLbl;

        /// <summary>
        /// Drives _hsl.FillOutsideRange through OuterFltChBChecked, which handles both Checked and
        /// Unchecked.
        /// </summary>
        private CheckBox outerFltChB;

        /// <summary>
        /// One instance is reused for every frame. ApplyInPlace overwrites its three ranges on each
        /// call, while FillOutsideRange changes only when the checkbox handler runs.
        /// </summary>
        private readonly AForge.Imaging.Filters.HSLFiltering _hsl;
        #endregion

        #region Public methods

        /// <summary>
        /// An indeterminate checkbox gives an empty string from bool?.ToString(), which bool.Parse
        /// rejects with FormatException on reload.
        /// </summary>
        public override FilterParams GetParams()
        {
            // The order of Params is the save format read back by index in SetParams; the two
            // lists must change together.
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params =
                               {
                                   bypassChB.IsChecked.ToString(),
                                   outerFltChB.IsChecked.ToString(),
                                   hueSlider.LeftPosition.ToString(),
                                   hueSlider.RightPosition.ToString(),
                                   satSlider.LeftPosition.ToString(),
                                   satSlider.RightPosition.ToString(),
                                   lumSlider.LeftPosition.ToString(),
                                   lumSlider.RightPosition.ToString(),
                                   hueLeftLbl.Content.ToString(),
                                   hueRightLbl.Content.ToString(),
                                   satLeftLbl.Content.ToString(),
                                   satRightLbl.Content.ToString(),
                                   lumLeftLbl.Content.ToString(),
                                   lumRightLbl.Content.ToString()
                               }
                       };
        }

        /// <summary>
        /// Expects at least 14 entries in the order GetParams writes them.
        /// </summary>
        public override void SetParams(FilterParams pms)
        {
            // Only FormatException is handled; any other parse or indexing exception propagates to
            // the caller. Fields assigned before the failing entry keep their new values.
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                // A change of value here raises Checked or Unchecked, so _hsl.FillOutsideRange
                // follows the loaded value and the rack is notified. Assigning the value the box
                // already has raises neither event.
                outerFltChB.IsChecked = bool.Parse(pms.Params[1]);
                // Setting positions directly does not run the thumb MouseMove handlers, so the
                // labels are not updated by these lines.
                hueSlider.LeftPosition = int.Parse(pms.Params[2]);
                hueSlider.RightPosition = int.Parse(pms.Params[3]);
                satSlider.LeftPosition = int.Parse(pms.Params[4]);
                satSlider.RightPosition = int.Parse(pms.Params[5]);
                lumSlider.LeftPosition = int.Parse(pms.Params[6]);
                lumSlider.RightPosition = int.Parse(pms.Params[7]);
                // The labels are restored from the saved text rather than recomputed from the
                // slider positions.
                hueLeftLbl.Content = pms.Params[8];
                hueRightLbl.Content = pms.Params[9];
                satLeftLbl.Content = pms.Params[10];
                satRightLbl.Content = pms.Params[11];
                lumLeftLbl.Content = pms.Params[12];
                lumRightLbl.Content = pms.Params[13];
            }
            catch (FormatException)
            {
                // The error is shown after a partial load; entries before the bad one stay
                // applied.
                Message.Error("Loading HSL Filtering Parameters Failed");
            }
        }

        #endregion

        #region Constructor

        public HSLFiltering(FilterRack fr)
        {
            // FltRack and _hsl must exist before InitGUI, because setting outerFltChB.IsChecked
            // there raises Checked, which writes _hsl.FillOutsideRange and calls
            // FltRack.OnParamChanged.
            FltRack = fr;
            _hsl = new AForge.Imaging.Filters.HSLFiltering();
            InitGUI();
        }



        #endregion

        #region Initialise GUI

        /// <summary>
        /// Nothing is created here, because _hsl already exists from the constructor.
        /// </summary>
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        /// <summary>
        /// Slider moves made between calls take effect on the next frame, since the ranges are
        /// rebuilt here each time.
        /// </summary>
        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // Skips filtering only when bypass is explicitly checked; unchecked or indeterminate
            // (null) still filters the frame.
            if (bypassChB.IsChecked.GetValueOrDefault() && bypassChB.IsChecked.HasValue)
                return;

            // Slider positions run 0..255 and are widened to degrees by Hue(), so a full-range
            // slider gives 0..359.
            _hsl.Hue = new IntRange(Hue(hueSlider.LeftPosition), Hue(hueSlider.RightPosition));
            // Saturation and luminance are scaled to 0..1; for example, a position of 128 gives
            // 128 / 255 ≈ 0.50.
            _hsl.Saturation = new Range(satSlider.LeftPosition / 255.0f, satSlider.RightPosition / 255.0f);
            _hsl.Luminance = new Range(lumSlider.LeftPosition / 255.0f, lumSlider.RightPosition / 255.0f);
            // Filters the buffer in place using the FillOutsideRange value last set by the
            // checkbox handler.
            _hsl.ApplyInPlace(bitmapData);
        }

        protected override void InitGUI()
        {
            // The three slider rows sit at top margins 37, 67 and 97 and the checkbox at 125, all
            // inside this height.
            Height = 170;
            
            filterTb.Text = "HSL Filtering";

            //Hue Slider Elements

            Label hueLbl = new Label{ HorizontalAlignment = HorizontalAlignment.Left,VerticalAlignment = VerticalAlignment.Top,
                                                 Margin = new Thickness(175, 24, 0, 0), Content = "Hue"};
            // All controls go into filterGrid. Horizontal position comes only from each control's
            // left margin.
            filterGrid.Children.Add(hueLbl);


            // Every slider's thumbs share the same two handlers, so dragging any one thumb
            // refreshes the labels of all three sliders.
            hueSlider = new RangeSlider();
            filterGrid.Children.Add(hueSlider);
            hueSlider.HorizontalAlignment = HorizontalAlignment.Left;
            hueSlider.VerticalAlignment = VerticalAlignment.Top;
            hueSlider.Margin = new Thickness(55, 40, 0, 0);
            hueSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            hueSlider.rightThumb.MouseMove += RightThumbMouseMove;
            hueSlider.SetColor(Brushes.Black);


            hueLeftLbl =new Label();
            hueLeftLbl.Content= "0";
            hueLeftLbl.Margin = new Thickness(30, 37, 0, 0);
            filterGrid.Children.Add(hueLeftLbl);

            hueRightLbl = new Label();
            // Matches Hue(255) = 359, the value a fully right thumb shows after a drag.
            hueRightLbl.Content = "359";
            hueRightLbl.Margin = new Thickness(320, 37, 0, 0);
            filterGrid.Children.Add(hueRightLbl);


            //Sat Slider Elements

            Label satLbl = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(160, 54, 0, 0),
                Content = "Saturation"
            };
            filterGrid.Children.Add(satLbl);


            satSlider = new RangeSlider();
            filterGrid.Children.Add(satSlider);
            satSlider.HorizontalAlignment = HorizontalAlignment.Left;
            satSlider.VerticalAlignment = VerticalAlignment.Top;
            satSlider.Margin = new Thickness(55, 70, 0, 0);
            satSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            satSlider.rightThumb.MouseMove += RightThumbMouseMove;
            satSlider.SetColor(Brushes.Black);


            satLeftLbl = new Label();
            satLeftLbl.Content = "0";
            satLeftLbl.Margin = new Thickness(30, 67, 0, 0);
            filterGrid.Children.Add(satLeftLbl);

            satRightLbl = new Label();
            // Matches 255 / 255 = 1, the top of the saturation and luminance scale.
            satRightLbl.Content = "1";
            satRightLbl.Margin = new Thickness(320, 67, 0, 0);
            filterGrid.Children.Add(satRightLbl);

            //Lum Slider Elements

            Label lumLbl = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(158, 84, 0, 0),
                Content = "Luminance"
            };
            filterGrid.Children.Add(lumLbl);


            lumSlider = new RangeSlider();
            filterGrid.Children.Add(lumSlider);
            lumSlider.HorizontalAlignment = HorizontalAlignment.Left;
            lumSlider.VerticalAlignment = VerticalAlignment.Top;
            lumSlider.Margin = new Thickness(55, 100, 0, 0);
            lumSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            lumSlider.rightThumb.MouseMove += RightThumbMouseMove;
            lumSlider.SetColor(Brushes.Black);

            lumLeftLbl = new Label();
            lumLeftLbl.Content = "0";
            lumLeftLbl.Margin = new Thickness(30, 97, 0, 0);
            filterGrid.Children.Add(lumLeftLbl);

            lumRightLbl = new Label();
            lumRightLbl.Content = "1";
            lumRightLbl.Margin = new Thickness(320, 97, 0, 0);
            filterGrid.Children.Add(lumRightLbl);

            // Each reset button uses the same top margin as its slider's value labels, so it lines
            // up with that row.
            var hueResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(350, 37,0,0),
                Content = "Reset"
            };
            hueResetBtn.Click += HueResetClick;
            filterGrid.Children.Add(hueResetBtn);

            var satResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(350, 67, 0, 0),
                Content = "Reset"
            };
            satResetBtn.Click += SatResetClick;
            filterGrid.Children.Add(satResetBtn);

            var lumResetBtn = new Button
            {
                Width = 40,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(350, 97, 0, 0),
                Content = "Reset"
            };
            lumResetBtn.Click += LumResetClick;
            filterGrid.Children.Add(lumResetBtn);

            outerFltChB = new CheckBox
                              {
                                  HorizontalAlignment = HorizontalAlignment.Left,
                                  VerticalAlignment = VerticalAlignment.Top,
                                  Content = "Fill Outside Range",
                                  Margin = new Thickness(55, 125, 0, 0)
                              };
            // Both events share one handler, which reads the box's current state rather than which
            // event fired.
            outerFltChB.Checked += OuterFltChBChecked;
            outerFltChB.Unchecked += OuterFltChBChecked;
            // Set after the handlers are attached, so FillOutsideRange starts as true on _hsl as
            // well as on the box.
            outerFltChB.IsChecked = true;
            filterGrid.Children.Add(outerFltChB);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Divides by 255 and formats to two decimals; for example, 128 gives 128 / 255 ≈ 0.502,
        /// shown as "0.50".
        /// </summary>
        private static string RangeToString(int r)
        {
            const float RANGE = 255f;
            return (r / RANGE).ToString("0.00");
        }

        /// <summary>
        /// Maps a 0..255 slider position to 0..359 degrees, truncating; 255 * 1.41 = 359.55 gives
        /// 359, and 128 * 1.41 = 180.48 gives 180.
        /// </summary>
        private static int Hue(int val)
        {
            // The product is a double and the cast truncates it; for example, 100 * 1.41 = 141.0
            // gives 141.
            return (int) (val*1.41);
        }
        #endregion

        #region Events

        private void OuterFltChBChecked(object sender, RoutedEventArgs e)
        {
            // The cast holds because this handler is attached only to outerFltChB.
            var cb = (CheckBox) sender;

            // One handler serves both Checked and Unchecked; an indeterminate state counts as not
            // filling.
            _hsl.FillOutsideRange = cb.IsChecked.GetValueOrDefault() && cb.IsChecked.HasValue;

            // Notifies the rack so the new fill mode is picked up.
            ParamChanged();
        }

        private void RightThumbMouseMove(object sender, MouseEventArgs e)
        {
            // Sliding limits updates to drags, not plain hovering. All three pairs of labels are
            // refreshed whichever slider moved.
            if (hueSlider.Sliding || satSlider.Sliding || lumSlider.Sliding)
            {
                // Values are scaled from the slider positions as ApplyInPlace scales them, so the
                // labels follow the thumbs even while bypass is checked.
                hueRightLbl.Content = Hue(hueSlider.RightPosition);
                // Rounds to two places; for example, 64 / 255 ≈ 0.251 shows as 0.25. After a drag
                // the label holds a number, not a string, but GetParams uses ToString either way.
                satRightLbl.Content = Math.Round(satSlider.RightPosition / 255.0f, 2);
                lumRightLbl.Content = Math.Round(lumSlider.RightPosition / 255.0f, 2);
                ParamChanged();
            }
        }

        private void LeftThumbMouseMove(object sender, MouseEventArgs e)
        {
            if (hueSlider.Sliding || satSlider.Sliding || lumSlider.Sliding)
            {
                // Mirrors the right-thumb handler for the left ends, using the same scaling as
                // ApplyInPlace.
                hueLeftLbl.Content = Hue(hueSlider.LeftPosition);
                satLeftLbl.Content = Math.Round(satSlider.LeftPosition / 255.0f, 2);
                lumLeftLbl.Content = Math.Round(lumSlider.LeftPosition / 255.0f, 2);
                ParamChanged();
            }
        }

        private void HueResetClick(object sender, RoutedEventArgs e)
        {
            // The labels below are set to fixed text rather than read back from the slider after
            // Reset.
            hueSlider.Reset();
            // These defaults must match the initial label text set in InitGUI.
            hueLeftLbl.Content = "0";
            hueRightLbl.Content = "359";
            ParamChanged();
        }

        private void SatResetClick(object sender, RoutedEventArgs e)
        {
            satSlider.Reset();
            // Saturation resets to the full 0..1 text shown at start-up.
            satLeftLbl.Content = "0";
            satRightLbl.Content = "1";
            ParamChanged();
        }

        private void LumResetClick(object sender, RoutedEventArgs e)
        {
            lumSlider.Reset();
            // Luminance resets to the same 0..1 text set in InitGUI.
            lumLeftLbl.Content = "0";
            lumRightLbl.Content = "1";
            ParamChanged();
        }

        /// <summary>
        /// Both overloads hand this filter to FltRack.OnParamChanged. This one takes the
        /// routed-event signature required by the base class.
        /// </summary>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }

        /// <summary>
        /// Used by the GUI handlers that have no routed event to pass on; it does the same as the
        /// override above.
        /// </summary>
        private void ParamChanged()
        {
            // FltRack must be set before this runs. The constructor sets it before InitGUI, whose
            // checkbox assignment already reaches this method.
            FltRack.OnParamChanged(this);
        }


        #endregion
    }
}
