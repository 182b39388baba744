using System;
using System.Drawing.Imaging;
using System.Windows;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    /// <summary>
    /// Controls the application of the blur filter
    /// </summary>
    public sealed class BlurFilter : FilterBase
    {
        /// <summary>
        /// The Aforge Blur Filter object
        /// </summary>
        private Blur _blur;

        /// <summary>
        /// Gets parameters of all relevant UI elements, adds to the FilterParams and returns the object
        /// </summary>
        /// <returns></returns>
        public override FilterParams GetParams()
        {
            // Only the name and state are stored. The bypass check box is not saved, so SetParams
            // cannot restore it.
            return new FilterParams {FilterName = filterTb.Text, State = FltState};
        }
        /// <summary>
        /// Sets parameters within the corresponding UI element
        /// </summary>
        /// <param name="pms"></param>
        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
            }
            catch (FormatException)
            {
                Message.Error("Loading Blur Filter Parameters Failed");
            }
        }

        /// <summary>
        /// Constructor that stores the filter rack the filter belongs to
        /// </summary>
        /// <param name="fr"></param>
        public BlurFilter(FilterRack fr)
        {
            FltRack = fr;
        }
        /// <summary>
        /// EventHandler that creates the GUI and the filter when the filter is loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            // ApplyInPlace uses _blur, so frames must not be applied before this handler has run.
            _blur = new Blur();
            // The GUI is built on load rather than in the constructor.
            InitGUI();
        }
        /// <summary>
        /// Applys the blur to the image
        /// </summary>
        /// <param name="bitmapData"></param>
        public override void ApplyInPlace(BitmapData bitmapData)
        {
            bool? b = bypassChB.IsChecked;
            // Bypass applies only when checked, and null counts as not bypassed.
            if (b.GetValueOrDefault() && b != null) return;
            _blur.ApplyInPlace(bitmapData);
        }
        /// <summary>
        /// Initializes the parts of the UI
        /// </summary>
        protected override void InitGUI()
        {
            Height = 60;
            filterTb.Text = "Blur";
        }
        /// <summary>
        /// Event handler that handles UI change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // Assumes a rack was passed to the constructor.
            FltRack.OnParamChanged(this);
        }
    }
}
