/*
 * Shifts a frame's brightness and then stretches its contrast, in place, by amounts from two
 * sliders that the filter builds into its own panel. The constructor stores the rack, builds the
 * panel, then makes the two AForge filters, and ApplyInPlace copies the slider values into them on
 * every frame. Moving either slider rewrites both value labels and notifies the rack. GetParams
 * and SetParams carry the bypass box and both slider values as strings.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    /// Brightness and contrast through AForge's BrightnessCorrection and ContrastCorrection. Both
    /// sliders run -255..255, and 0 leaves the frame unchanged.
    /// </summary>
    public sealed class Brightness : FilterBase
    {
        private BrightnessCorrection _brightness;
        private ContrastCorrection _contrast;

        private Slider brightSld;
        private Slider contrastSld;
        private Label brightLbl;
        private Label contrastLbl;

        /// <summary>
        /// Order is bypass, brightness, contrast; SetParams reads the same indices.
        /// </summary>
        public override FilterParams GetParams()
        {
            // Values are written with ToString under the current culture, which matches the
            // culture-dependent parses in SetParams.
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params =
                               {
                                   bypassChB.IsChecked.ToString(),
                                   brightSld.Value.ToString(),
                                   contrastSld.Value.ToString()
                               }
                       };
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                // Fields are set in order, so a value that fails to parse leaves the earlier ones
                // already applied. Each slider assignment that changes the value fires
                // ParamChanged and so notifies the rack.
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                brightSld.Value = double.Parse(pms.Params[1]);
                contrastSld.Value = double.Parse(pms.Params[2]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Brightness and Contrast Filter Parameters Failed");
            }
        }

        public Brightness(FilterRack fr)
        {
            FltRack = fr;
            InitGUI();
            // Only ApplyInPlace uses the AForge filters, so making them after InitGUI is enough.
            _brightness = new BrightnessCorrection();
            _contrast = new ContrastCorrection();
        }

        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // IsChecked is nullable, and only true bypasses, so an indeterminate box lets the
            // frame be processed.
            if (bypassChB.IsChecked == true) return;

            // Read at apply time; the casts truncate, as the labels show.
            _brightness.AdjustValue = (int)brightSld.Value;
            _contrast.Factor = (int)contrastSld.Value;
            // Brightness goes first, so contrast works on the shifted values. A slider at 12.7
            // gives 12 and one at -12.7 gives -12, because the int cast truncates toward zero.
            _brightness.ApplyInPlace(bitmapData);
            _contrast.ApplyInPlace(bitmapData);
        }

        protected override void InitGUI()
        {
            filterTb.Text = "Brightness and Contrast";
            // Height 100 leaves room for the two rows at tops 35 and 65.
            Height = 100;

            brightSld = AddSlider("Brightness", 35, out brightLbl);
            // ParamChanged writes both labels, yet the brightness handler is attached before
            // contrastLbl exists. This works because neither slider's value changes until both
            // rows are built.
            contrastSld = AddSlider("Contrast", 65, out contrastLbl);
        }

        /// <summary>
        /// One row: name, slider and value label, at the given top margin.
        /// </summary>
        private Slider AddSlider(string name, double top, out Label valueLbl)
        {
            // Labels sit 4 px higher than the slider at the same top. The columns are 10 for
            // names, 90 to 340 for the slider and 345 for the value.
            var nameLbl = new Label
                              {
                                  Content = name,
                                  HorizontalAlignment = HorizontalAlignment.Left,
                                  VerticalAlignment = VerticalAlignment.Top,
                                  Margin = new Thickness(10, top - 4, 0, 0)
                              };
            filterGrid.Children.Add(nameLbl);

            var sld = new Slider
                          {
                              Minimum = -255,
                              Maximum = 255,
                              Value = 0,
                              SmallChange = 1,
                              Width = 250,
                              HorizontalAlignment = HorizontalAlignment.Left,
                              VerticalAlignment = VerticalAlignment.Top,
                              Margin = new Thickness(90, top, 0, 0)
                          };
            // Attached after Value is set, because ParamChanged writes the value labels.
            sld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(sld);

            valueLbl = new Label
                           {
                               Content = "0",
                               HorizontalAlignment = HorizontalAlignment.Left,
                               VerticalAlignment = VerticalAlignment.Top,
                               Margin = new Thickness(345, top - 4, 0, 0)
                           };
            filterGrid.Children.Add(valueLbl);
            return sld;
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            brightLbl.Content = ((int)brightSld.Value).ToString();
            contrastLbl.Content = ((int)contrastSld.Value).ToString();
            FltRack.OnParamChanged(this);
        }
    }
}
