/*
 * Wraps the AForge histogram equalization filter as a rack filter that has no settings except its
 * name and a bypass checkbox. The rack reads and restores those two values through GetParams and
 * SetParams. ApplyInPlace rewrites the bitmap data directly unless bypass is checked. Checkbox
 * changes are passed to the rack through ParamChanged.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using System.Windows;

namespace Bralator.Filters
{
    /// <summary>
    /// Histogram equalization
    /// </summary>
    public sealed class HistogramEqFilter : FilterBase
    {
        /// <summary>
        /// Created once in the constructor and reused by every ApplyInPlace call.
        /// </summary>
        private HistogramEqualization _eq;

        // Passing together all the current filter's parameters to the rack
        public override FilterParams GetParams()
        {
            return new FilterParams
            {
                FilterName = filterTb.Text,
                State = FltState,
                Params = {
                    bypassChB.IsChecked.ToString(),
                }
            };
        }

        // Setting the parameters from a file
        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;

                // Params[0] holds the text of a nullable bool. An unchecked-state null becomes an
                // empty string, which bool.Parse rejects with the FormatException caught below.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
            }
            catch (FormatException)
            {
                // The name assignment above has already happened by this point, so a failed load
                // changes the title but leaves bypass as it was.
                Message.Error("Loading Histogram Equalization Filter Parameters Failed");
            }
        }

        // Constructor
        public HistogramEqFilter(FilterRack fr)
        {
            FltRack = fr;
            // InitGUI sets the height and the default title; SetParams may later overwrite that
            // title.
            InitGUI();
            _eq = new HistogramEqualization();
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }
        
        protected override void InitGUI()
        {
            // Setting sizes
            Height = 60;

            // Setting name
            filterTb.Text = "Histogram Equalization";
        }

        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // Return if no processing is needed
            if (bypassChB.IsChecked == true)
                return;

            // The pixels of bitmapData are changed in place, so the caller's buffer holds the
            // result.
            _eq.ApplyInPlace(bitmapData);
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // The rack receives this filter instance, so it can tell which entry in its list
            // changed.
            FltRack.OnParamChanged(this);
        }
    }
}
