/*
 * Wraps the AForge conservative smoothing filter as a rack filter control with a bypass checkbox.
 * The control's name and bypass state are saved to and restored from FilterParams. The AForge
 * filter is created when the control loads, and ApplyInPlace runs it on the frame's BitmapData
 * unless bypass is checked. Parameter changes are reported to the owning FilterRack.
 */
using System;
using AForge.Imaging.Filters;
using System.Windows;
using System.Drawing.Imaging;

namespace Bralator.Filters
{
    public sealed class ConservativeSmoothing : FilterBase
    {
        AForge.Imaging.Filters.ConservativeSmoothing _smoothing;

        public override FilterParams GetParams()
        {
            return new FilterParams()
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
                // The name is assigned before parsing, so it stays set even when the bypass text
                // fails to parse and the error is shown; only a FormatException is caught here.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Conservative Smoothing Filter Parameters Failed");
            }
        }

        public ConservativeSmoothing(FilterRack fr)
        {
            // The rack is stored before InitGUI; the AForge filter is not created here but in
            // FilterLoaded.
            FltRack = fr;
            InitGUI();
        }
        /* ***********************************************************/
        //  COMMON FUNCTIONS
        /* ***********************************************************/
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            // The AForge filter exists only once the control has loaded, and ApplyInPlace relies on
            // it.
            _smoothing = new AForge.Imaging.Filters.ConservativeSmoothing();
        }
        protected override void InitGUI()
        {
            Height = 60;    //default height for the GUI
            filterTb.Text = "Conservative Smoothing";
        }
        /* ***********************************************************/
        //  PROCESSING
        /* ***********************************************************/
        public override void ApplyInPlace(BitmapData bitmapData)
        {
            // IsChecked is nullable, so only an explicit true bypasses; false or null runs the
            // smoothing.
            if (bypassChB.IsChecked == true) return;
            _smoothing.ApplyInPlace(bitmapData);
        }
        /* ***********************************************************/
        //  EVENTS
        /* ***********************************************************/
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }
    }
}
