/*
 * Wraps the AForge contrast stretch filter as a rack control. The constructor stores the owning
 * FilterRack and sets the caption and height, and FilterLoaded creates the AForge filter.
 * ApplyInPlace then runs that filter on the bitmap unless bypass is checked. GetParams and
 * SetParams round-trip the caption and the bypass state, and ParamChanged reports this filter to
 * the rack.
 */
#region Imports

using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using AForge.Imaging.Filters;

#endregion

namespace Bralator.Filters
{
    /// <summary>
    /// Control Contrast Stretch Filter from AForge library
    /// </summary>
    public sealed class ContrastStretch : FilterBase
    {
        #region Globals
        /// <summary>
        /// Created in FilterLoaded, not in the constructor, so ApplyInPlace assumes the control has
        /// already raised Loaded.
        /// </summary>
        private AForge.Imaging.Filters.ContrastStretch _stretch;
       
        #endregion

        #region Public methods

        public override FilterParams GetParams()
        {
            // Params gets a single entry, the bypass check state as text such as "True", which
            // SetParams reads back as Params[0].
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params = { bypassChB.IsChecked.ToString() }
                       };
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                // Text that bool.Parse rejects lands in the catch below, but the caption has
                // already been set by then.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Contrast Stretch Filter Parameters Failed");
            }
        }

        #endregion

        #region Constructor

        public ContrastStretch(FilterRack fr)
        {
            FltRack = fr;
            InitGUI();
        }
        #endregion

        #region Initialise GUI

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);

            _stretch = new AForge.Imaging.Filters.ContrastStretch();
        }

        protected override void InitGUI()
        {
            Height = 60;
            filterTb.Text = "Contrast Stretch";
        }
        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // Bypass happens only when the box is definitely checked; an indeterminate (null)
            // state falls through and the filter runs.
            if (bypassChB.IsChecked.GetValueOrDefault() && bypassChB.IsChecked.HasValue)
                return;

            // The bitmap is changed in place, so later filters in the rack see the stretched
            // pixels.
            _stretch.ApplyInPlace(bitmapData);
        }


        #endregion

        #region Private methods

        #endregion

        #region Events

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // Reports this control to its rack, which was set by the constructor.
            FltRack.OnParamChanged(this);
        }
        #endregion
    }
}
