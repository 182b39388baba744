using System.Drawing.Imaging;
using System.Windows.Controls;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    /// Median noise filter with one bypass option. Its parameter list holds only the bypass state,
    /// at index 0.
    /// </summary>
    public sealed class MedianFilter : FilterBase
    {
        #region Filter Members

        /// <summary>
        /// Created in FilterLoaded, so it is null until the control has loaded.
        /// </summary>
        private Median _median;

        /// <summary>
        /// Returns the filter parameters to serialize.
        /// </summary>
        public override FilterParams GetParams()
        {
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params = {
                               bypassChB.IsChecked.ToString() }
                       };
        }

        /// <summary>
        /// Get the filter parameters from the structure and set the UI control properties accordingly.
        /// </summary>
        /// <param name="pms">FilterParams structure.</param>
        public override void SetParams(FilterParams pms)
        {
            // Only a FormatException is caught. The name is set before the bypass value is parsed,
            // so it stays even if parsing fails.
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
            }
            catch (System.FormatException)
            {
                Message.Error("Loading Median Filter Parameters Failed");
            }
        }

        /// <summary>
        /// Constructor is responsible for getting reference to the main filter rack
        /// and initializing the filter GUI.
        /// </summary>
        public MedianFilter(FilterRack fr)
        {
            FltRack = fr;
            InitGUI();
        }
        /// <summary>
        /// Initialize filter algorithm.
        /// This is similar to plugins architecture.
        /// </summary>
        protected override void FilterLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            _median = new Median();
        }

        /// <summary>
        /// Applies the filter to the input given.
        /// </summary>
        /// <param name="bitmapData">Input bitmap data.</param>
        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // Returns without touching the pixels only when bypass is checked. An unchecked or
            // indeterminate box applies the filter.
            if (bypassChB.IsChecked.GetValueOrDefault() && bypassChB.IsChecked != null)
                return;
            _median.ApplyInPlace(bitmapData);
        }

        /// <summary>
        /// Initializes the UI componets and layout of the filter.
        /// </summary>
        protected override void InitGUI()
        {
            Height = 60;
            // Text
            filterTb.Text = "Median";
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Raises the FilterRacks Param changed event whenever
        /// a parameter was changed on the UI.
        /// </summary>
        protected override void ParamChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }

        #endregion

    }
}
