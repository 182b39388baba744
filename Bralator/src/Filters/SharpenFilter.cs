using System;

using System.Windows;
using System.Drawing.Imaging;
using System.Windows.Controls;

using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    /// Wraps AForge's Sharpen, which uses a fixed 3 x 3 kernel, so only the name and state are
    /// saved as parameters.
    /// </summary>
    public sealed class SharpenFilter : FilterBase
    {
        #region Private Members

        # region Filter Objects

        private Sharpen _sharpen;

        #endregion //Filter Objects

        #endregion //Private Members

        #region Public Methods

        public override FilterParams GetParams()
        {
            FilterParams pms = new FilterParams();
            pms.FilterName = filterTb.Text;
            pms.State = this.FltState;

            return pms;
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
            }
            catch (FormatException)
            {
                Message.Error("Loading Sharpen Filter Parameters Failed");
            }
        }

        #endregion //Public Methods

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fr">Filter Rack object used to apply this filter</param>
        public SharpenFilter(FilterRack fr)
        {
            this.FltRack = fr;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles initialization of the filter
        /// </summary>
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);

            // The filter is created on load, not in the constructor, so ApplyInPlace called before
            // the control loads finds it null.
            _sharpen = new Sharpen();
            InitGUI();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Applies the Sharpen filter to the given BitmapData object
        /// </summary>
        /// <param name="bitmapData">BitmapData object containing the bits of a given image to apply the filter to</param>
        public override void ApplyInPlace(BitmapData bitmapData)
        {
            //if the bypass check box is checked then ignore this filter
            if(this.bypassChB.IsChecked == true)
                return;

            // Reached unless IsChecked is exactly true, so an indeterminate box does not bypass.
            // AForge sharpens in place and throws for formats other than 8 bit grayscale and 24 or
            // 32 bit colour.
            _sharpen.ApplyInPlace(bitmapData);
        }

        /// <summary>
        /// Initializes the filter GUI
        /// </summary>
        protected override void InitGUI()
        {
            this.Height = 60.0;
            filterTb.Text = "Sharpen";
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }
        #endregion
    }
}
