/*
 * Wraps the AForge sepia filter as one stage of a filter rack, with a bypass checkbox as its only
 * setting. GetParams saves the displayed name and the bypass flag as text, and SetParams restores
 * them in that order. ApplyInPlace changes the bitmap data directly unless bypass is checked. Any
 * settings change is reported to the owning rack.
 */
using System;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    public sealed class Sepia : FilterBase
    {
        AForge.Imaging.Filters.Sepia _sepia;


        public override FilterParams GetParams()
        {
            var _params = new FilterParams()
            {
                FilterName = filterTb.Text,
                State = FltState
            };

            // The bypass flag becomes Params[0], which SetParams reads back with bool.Parse.
            _params.Params.Add(bypassChB.IsChecked.ToString());

            return _params;
        }
        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;

                // A text other than a boolean jumps to the catch, but the name set above stays
                // applied.
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Sepia Filter Parameters Failed");
            }
        }

        public Sepia(FilterRack fr)
        {    
            FltRack = fr;

            InitGUI();          
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);

            // The AForge filter is created only once the control has loaded, and ApplyInPlace uses
            // it.
            _sepia = new AForge.Imaging.Filters.Sepia();
        }
        protected override void InitGUI()
        {
            Height = 60;
            filterTb.Text = "Sepia";
        }

        public override void ApplyInPlace(BitmapData bitmapData)
        {      
            // IsChecked is nullable, so an unset checkbox still runs the filter.
            if(bypassChB.IsChecked == true) return;

            _sepia.ApplyInPlace(bitmapData);
            
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }

    }
}
