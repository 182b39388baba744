/*
 * Wraps the AForge RotateChannels filter as a rack filter whose only control is a button that
 * cycles a three-state rotation setting. Each click advances _rotation and tells the owning
 * FilterRack through ParamChanged. ApplyInPlace then applies the library filter zero, one or two
 * times to the bitmap in place, according to that setting. GetParams and SetParams carry the
 * bypass flag and the rotation as strings in a fixed order, so the setting can be stored and
 * restored.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Controls;
using AForge.Controls;
using AForge.Imaging;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    public sealed class RotChannels : FilterBase
    {
        /// <summary>
        /// Created once in the constructor and reused on every call; each ApplyInPlace on it
        /// rotates the RGB channels by one step.
        /// </summary>
        RotateChannels _rotChannels;
        /// <summary>
        /// Starts as Rot0, the enum default, until a click or SetParams changes it.
        /// </summary>
        ChannelRotation _rotation;

        private enum ChannelRotation
        {
            Rot0    = 0,
            Rot1    = 1,
            Rot2    = 2
        };

        //---------------------------------------------------------------------
        public override FilterParams GetParams()
        {
            FilterParams pms = new FilterParams();
            pms.FilterName          = this.filterTb.Text;
            pms.State               = this.FltState;
            // SetParams reads these by index, so the order must be kept: index 0 is the bypass
            // flag and index 1 is the rotation number.
            pms.Params.Add(bypassChB.IsChecked.ToString());
            pms.Params.Add(((int)_rotation).ToString());
            return pms;
        }

        //---------------------------------------------------------------------
        public override void SetParams(FilterParams pms)
        {
            try
            {
                this.filterTb.Text     = pms.FilterName;

                bypassChB.IsChecked    = bool.Parse(pms.Params[0]);
                // Any integer is accepted and cast without a range check. ApplyInPlace treats
                // values other than 0 and 1 like Rot2, and the next click moves them to Rot0. Only
                // FormatException is caught, so a list with fewer than two entries throws out of
                // the method.
                _rotation               = (ChannelRotation)int.Parse(pms.Params[1]);
            }
            catch(FormatException)
            {
                Message.Error("Loading Morphology Filter Parameters Failed");
            }
        }

        //---------------------------------------------------------------------
        public RotChannels(FilterRack fr)
        {
            this.FltRack = fr;
            this._rotChannels = new RotateChannels();
            
            InitGUI();
        }

        //---------------------------------------------------------------------
        public override void ApplyInPlace(System.Drawing.Imaging.BitmapData bitmapData)
        {
            // A bypassed filter leaves the bitmap untouched, whatever the rotation.
            if (bypassChB.IsChecked == true) return;
            
            // Rot0 runs one rotation and Rot1 runs two. Rot2 and any other value fall to default
            // and leave the channels as they are. Three single steps bring the channels back to
            // where they began, so these cases give the three distinct orders.
            switch(_rotation) 
            {
                case ChannelRotation.Rot0:
                    _rotChannels.ApplyInPlace(bitmapData);
                    break;
            
                case ChannelRotation.Rot1:
                    _rotChannels.ApplyInPlace(bitmapData);
                    _rotChannels.ApplyInPlace(bitmapData);
                    break;
                    
                default:
                    break;
            }
        }

        //---------------------------------------------------------------------
        protected override void FilterLoaded(Object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        //---------------------------------------------------------------------
        protected override void InitGUI()
        {
            //--WKSP parameters
            filterTb.Text = "Rotate Channels";
            this.Height = 70;

            //--Button
            Button btn      = new Button();
            btn.Width       = 60;
            btn.Height      = 20;
            btn.HorizontalAlignment = HorizontalAlignment.Center;
            btn.VerticalAlignment   = VerticalAlignment.Top;
            btn.Content     = "Rotate";
            btn.Margin      = new Thickness(0, 38, 0, 0);
            // A click changes only the stored setting; the bitmap itself is changed only in
            // ApplyInPlace.
            btn.Click      += RotBtnClick;
            
            filterGrid.Children.Add(btn);
        }

        //-----------------------------------------------
        private void RotBtnClick(Object sender, RoutedEventArgs e)
        {
            // Cycles Rot0 to Rot1 to Rot2 and back to Rot0. The default branch also catches any
            // out-of-range value that SetParams stored.
            switch(_rotation) 
            {
                case ChannelRotation.Rot0:
                    _rotation = ChannelRotation.Rot1;
                    break;
                    
                case ChannelRotation.Rot1:
                    _rotation = ChannelRotation.Rot2;
                    break;

                default:
                    _rotation = ChannelRotation.Rot0;
                    break;
            }
            // The rack is notified after _rotation is updated, so it sees the new value.
            this.ParamChanged(sender, e);
        }

        //---------------------------------------------------------------------
        protected override void ParamChanged(Object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }        
    }
}
