/*
 * Wraps AForge's bilateral smoothing filter as a rack filter with four sliders for spatial factor,
 * color factor, color power and kernel size. The constructor calls InitGUI, which builds the
 * slider panel and hooks the sliders, but the AForge filter only exists after FilterLoaded, so
 * slider changes before that are ignored. After load, each slider change copies its value into the
 * filter, updates its label and reports to the FilterRack through ParamChanged. GetParams and
 * SetParams store the bypass flag and the slider values as strings in one fixed order.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using AForge.Imaging;

namespace Bralator.Filters.BilateralSmoothing
{
    public sealed class BilateralSmoothing : FilterBase, IDisposable
    {
        private AForge.Imaging.Filters.BilateralSmoothing _smoothing;
        private BilateralSmoothingGUI _bilateralSmoothingGUI;

        public override FilterParams GetParams()
        {
            // Params are stored in the order bypass, spatial factor, color factor, color power,
            // kernel size, and SetParams reads the same indices. F writes two decimals, and ##
            // writes a rounded whole number, so 7.6 becomes 8.
            return new FilterParams
            {
                FilterName = filterTb.Text,
                State = FltState,
                Params =
                {
                    bypassChB.IsChecked.ToString(),
                    _bilateralSmoothingGUI.spatialFactorSld.Value.ToString("F"),
                    _bilateralSmoothingGUI.colorFactorSld.Value.ToString("F"),
                    _bilateralSmoothingGUI.colorPowerSld.Value.ToString("F"),
                    _bilateralSmoothingGUI.kernelSizeSld.Value.ToString("##")
                }
            };
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                // Setting each slider raises its ValueChanged when the value differs, so the
                // AForge filter and the rack are updated one slider at a time.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);

                _bilateralSmoothingGUI.spatialFactorSld.Value = double.Parse(pms.Params[1]);
                _bilateralSmoothingGUI.colorFactorSld.Value = double.Parse(pms.Params[2]);
                _bilateralSmoothingGUI.colorPowerSld.Value = double.Parse(pms.Params[3]);
                _bilateralSmoothingGUI.kernelSizeSld.Value = double.Parse(pms.Params[4]);
            }
            catch (FormatException)
            {
                // Only a bad number format is caught here; values parsed before it stay applied.
                Message.Error("Loading Bilateral Smoothing Filter Parameters Failed");
            }
        }

        public BilateralSmoothing(FilterRack fr)
        {
            // keep reference
            FltRack = fr;

            InitGUI();
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            // The filter is created here rather than in the constructor; the handlers return early
            // while it is null, and the defaults below then pass through them.
            _smoothing = new AForge.Imaging.Filters.BilateralSmoothing();

            //Set default Values
            _bilateralSmoothingGUI.spatialFactorSld.Value = 10d;
            _bilateralSmoothingGUI.colorFactorSld.Value = 60;
            _bilateralSmoothingGUI.colorPowerSld.Value = .5;
            _bilateralSmoothingGUI.kernelSizeSld.Value = 7;
        }

        protected override void InitGUI()
        {
            Height = 250;
            filterTb.Text = "Bilateral Smoothing";

            _bilateralSmoothingGUI = new BilateralSmoothingGUI();
            filterGrid.Children.Add(_bilateralSmoothingGUI);

            _bilateralSmoothingGUI.spatialFactorSld.ValueChanged += SpatialFactorSldValueChanged;
            _bilateralSmoothingGUI.colorFactorSld.ValueChanged += ColorFactorSldValueChanged;
            _bilateralSmoothingGUI.colorPowerSld.ValueChanged += ColorPowerSldValueChanged;
            _bilateralSmoothingGUI.kernelSizeSld.ValueChanged += KernelSizeSldValueChanged;
        }

        private void KernelSizeSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_smoothing == null) return;

            var nv = (int) e.NewValue;
            // The slider value is truncated, then an even value is raised by one: 8.4 becomes 8
            // and then 9, while 7.9 becomes 7.
            if (nv % 2 == 0) ++nv;

            _smoothing.KernelSize = nv;
            _bilateralSmoothingGUI.kernelSizeLbl.Content = "Kernel Size: " + nv;
            ParamChanged(null, null);
        }

        private void ColorPowerSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_smoothing == null) return;

            _smoothing.ColorPower = e.NewValue;
            _bilateralSmoothingGUI.colorPowerFactorLbl.Content = "Color Power: " + e.NewValue.ToString("F");
            ParamChanged(null, null);
        }

        private void ColorFactorSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_smoothing == null) return;

            // Color and spatial factors are truncated to whole numbers for both the filter and the
            // label.
            _smoothing.ColorFactor = (int) e.NewValue;
            _bilateralSmoothingGUI.colorFactorLbl.Content = "Color Factor: " + (int) e.NewValue;
            ParamChanged(null, null);
        }

        private void SpatialFactorSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_smoothing == null) return;

            _smoothing.SpatialFactor = (int) e.NewValue;
            _bilateralSmoothingGUI.spatialFactorLbl.Content = "Spatial Factor: " + (int) e.NewValue;
            ParamChanged(null, null);
        }

        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // With bypass checked the bitmap is left unchanged; otherwise it is smoothed in place
            // with the current slider settings.
            if (bypassChB.IsChecked == true) return;
            _smoothing.ApplyInPlace(bitmapData);
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // The slider handlers call this with null arguments, and the rack receives this filter
            // as the one that changed.
            FltRack.OnParamChanged(this);
        }

        public override void Dispose()
        {
            // The four slider handlers are detached and the panel reference is dropped; the AForge
            // filter field is left as it is.
            _bilateralSmoothingGUI.spatialFactorSld.ValueChanged -= SpatialFactorSldValueChanged;
            _bilateralSmoothingGUI.colorFactorSld.ValueChanged -= ColorFactorSldValueChanged;
            _bilateralSmoothingGUI.colorPowerSld.ValueChanged -= ColorPowerSldValueChanged;
            _bilateralSmoothingGUI.kernelSizeSld.ValueChanged -= KernelSizeSldValueChanged;
            _bilateralSmoothingGUI = null;
        }
    }
}
