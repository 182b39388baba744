/*
 * Wraps an AForge Gaussian sharpen filter as a rack filter panel whose sigma and kernel-size
 * sliders set the filter and whose bypass checkbox skips it. The AForge filter is created only in
 * FilterLoaded, and both slider handlers return early until then. Each slider change updates the
 * filter and its label and is reported to the owning FilterRack.
 */
using System.Drawing.Imaging;
using System.Windows;
using AForge.Imaging.Filters;
using Message = Bralator.Message;

namespace Bralator.Filters.GaussianSharpen {
    public sealed class GaussSharpen : FilterBase {
        private GaussSharpenGUI _gaussSharpenGUI;
        private AForge.Imaging.Filters.GaussianSharpen _sharpen;

        #region Loads parameters into filter

        /// <summary>
        /// Params order is bypass flag, sigma with two decimals ("F"), then the slider kernel value
        /// truncated to int; SetParams reads the same three positions.
        /// </summary>
        public override FilterParams GetParams() {
            return new FilterParams {
									FilterName = filterTb.Text,
									State = FltState,
                                    Params =
                                            {
                                                bypassChB.IsChecked.ToString(),
                                                _gaussSharpenGUI.sigmaSld.Value.ToString("F"),
                                                ((int)_gaussSharpenGUI.kernelSld.Value).ToString()
                                            }
            };
        }

        public override void SetParams(FilterParams pms) {
            // Only a FormatException is caught and reported; setting the sliders fires their
            // ValueChanged handlers, which pass the values to the filter once it exists.
            try {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                _gaussSharpenGUI.sigmaSld.Value = double.Parse(pms.Params[1]);
                _gaussSharpenGUI.kernelSld.Value = int.Parse(pms.Params[2]);
            }
            catch (System.FormatException) {
                Message.Error("Gaussian SharpenFilter Filter Parameters Failed");
            }
        }
        #endregion

        public GaussSharpen(FilterRack fr) {
            FltRack = fr;
            InitGUI();
        }


        public override void ApplyInPlace(BitmapData bitmapData) {
            // When bypassed the bitmap is left untouched.
            if (bypassChB.IsChecked.GetValueOrDefault() && bypassChB.IsChecked != null) 
                return;

            _sharpen.ApplyInPlace(bitmapData);
        }

        protected override void InitGUI() {
            Height = 150;
            filterTb.Text = "Gaussian Sharpen";

            _gaussSharpenGUI = new GaussSharpenGUI();
            filterGrid.Children.Add(_gaussSharpenGUI);
            
            _gaussSharpenGUI.sigmaSld.ValueChanged += SigmaSldValueChanged;
            _gaussSharpenGUI.kernelSld.ValueChanged += KernelSldValueChanged;
        }


        private void KernelSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_sharpen == null) return;

            var value = (int) e.NewValue;
            // Kernel size is forced odd by rounding even values up, e.g. slider 10 becomes 11; the
            // label shows the adjusted size while GetParams stores the slider value.
            if (value%2 == 0) value++;

            _sharpen.Size = value;
            _gaussSharpenGUI.kernelLbl.Content = "Kernel Size: " + value;
            ParamChanged(null, null);
        }


        private void SigmaSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_sharpen == null) return;

            _sharpen.Sigma = e.NewValue;
            _gaussSharpenGUI.sigmaLbl.Content = "Gaussian Sigma " + e.NewValue.ToString("F");
            ParamChanged(null, null);
        }


        protected override void FilterLoaded(object sender, RoutedEventArgs e) {
            base.FilterLoaded(sender, e);

            // The filter must exist before the sliders are set, because both handlers ignore
            // changes while it is null.
            _sharpen = new AForge.Imaging.Filters.GaussianSharpen {Size = 11};

            //Initialize sigma and kenrel size
            _gaussSharpenGUI.sigmaSld.Value = 4;
            _gaussSharpenGUI.kernelSld.Value = 11;
        }


        protected override void ParamChanged(object sender, RoutedEventArgs e) {
            FltRack.OnParamChanged(this);
        }
    }
}
