/*
 * Scales a frame's colour saturation in place by a percentage from one slider that the filter
 * builds into its panel. The constructor stores the rack, builds the panel and makes the AForge
 * filter, and ApplyInPlace converts the slider value on every frame. Moving the slider updates the
 * percent label and notifies the rack. GetParams and SetParams carry the bypass box and the slider
 * value as strings.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    /// Saturation through AForge's SaturationCorrection. The slider runs -100..100 percent: -100
    /// gives grey, 0 leaves the frame unchanged.
    /// </summary>
    public sealed class Saturation : FilterBase
    {
        private SaturationCorrection _saturation;
        private Slider satSld;
        private Label satLbl;

        /// <summary>
        /// Order is bypass, slider value; SetParams reads the same indices.
        /// </summary>
        public override FilterParams GetParams()
        {
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params =
                               {
                                   bypassChB.IsChecked.ToString(),
                                   satSld.Value.ToString()
                               }
                       };
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                // Setting a different value fires ParamChanged, which notifies the rack just as a
                // slider move does.
                satSld.Value = double.Parse(pms.Params[1]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Saturation Filter Parameters Failed");
            }
        }

        public Saturation(FilterRack fr)
        {
            FltRack = fr;
            InitGUI();
            // Made after InitGUI, since only ApplyInPlace uses it.
            _saturation = new SaturationCorrection();
        }

        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // Only a checked box bypasses; an indeterminate one lets the frame be processed.
            if (bypassChB.IsChecked == true) return;

            // Percent to the filter's -1..1.
            _saturation.AdjustValue = (float)(satSld.Value / 100);
            _saturation.ApplyInPlace(bitmapData);
        }

        protected override void InitGUI()
        {
            filterTb.Text = "Saturation";
            Height = 90;

            // The slider is centred, 300 wide, at top 40, with its label above it at top 23.
            satSld = new Slider();
            satSld.HorizontalAlignment = HorizontalAlignment.Center;
            satSld.VerticalAlignment = VerticalAlignment.Top;
            satSld.Margin = new Thickness(0, 40, 0, 0);
            satSld.Width = 300;
            satSld.Minimum = -100;
            satSld.Maximum = 100;
            satSld.Value = 0;
            satSld.SmallChange = 1;
            // Attached after Value is set, because ParamChanged writes satLbl.
            satSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(satSld);

            satLbl = new Label();
            satLbl.HorizontalAlignment = HorizontalAlignment.Center;
            satLbl.VerticalAlignment = VerticalAlignment.Top;
            satLbl.Margin = new Thickness(0, 23, 0, 0);
            satLbl.Content = "0 %";
            filterGrid.Children.Add(satLbl);
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // The label drops the fraction while ApplyInPlace does not: a value of 37.6 shows "37
            // %" but applies 0.376.
            satLbl.Content = (int)satSld.Value + " %";
            FltRack.OnParamChanged(this);
        }
    }
}
