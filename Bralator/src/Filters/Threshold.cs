/*
 * Turns each pixel black or white by comparing one chosen colour channel with a slider threshold,
 * and writes the result into the bitmap in place. InitGUI builds the slider, three radio buttons
 * that pick the source channel and an invert check box. Every one of them is wired to
 * ParamChanged, so the owning FilterRack is told of each change. ApplyInPlace reads those controls
 * at the moment it runs. GetParams and SetParams save and restore the same controls as six strings
 * in a fixed order.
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
    public sealed class Threshold : FilterBase
    {
        /// <summary>
        /// Range 0 to 255, starting at 127; ApplyInPlace reads it as the threshold byte.
        /// </summary>
        Slider _thrSld;
        /// <summary>
        /// These radio buttons choose which channel is tested; InitGUI checks red at start.
        /// </summary>
        RadioButton _redRB;
        RadioButton _greenRB;
        RadioButton _blueRB;
        CheckBox _invertChB;

        public override FilterParams GetParams()
        {
            FilterParams pms = new FilterParams();
            pms.FilterName         = this.filterTb.Text;
            pms.State               = this.FltState;
            // SetParams reads these six entries by index, so the order must stay: bypass, invert,
            // red, green, blue, threshold.
            pms.Params.Add(bypassChB.IsChecked.ToString());
            pms.Params.Add(_invertChB.IsChecked.ToString());
            pms.Params.Add(_redRB.IsChecked.ToString());
            pms.Params.Add(_greenRB.IsChecked.ToString());
            pms.Params.Add(_blueRB.IsChecked.ToString());
            pms.Params.Add(_thrSld.Value.ToString());
            return pms;
        }

        //---------------------------------------------------------------------
        public override void SetParams(FilterParams pms)
        {
            try
            {
                this.filterTb.Text     = pms.FilterName;

                // Setting each control raises its Checked, Unchecked or ValueChanged handler, so
                // the rack can be notified several times while one set of parameters loads. Only
                // FormatException is caught. A shorter list throws out of the method, leaving the
                // earlier controls already changed.
                bypassChB.IsChecked    = bool.Parse(pms.Params[0]);
                _invertChB.IsChecked    = bool.Parse(pms.Params[1]);
                _redRB.IsChecked        = bool.Parse(pms.Params[2]);
                _greenRB.IsChecked      = bool.Parse(pms.Params[3]);
                _blueRB.IsChecked       = bool.Parse(pms.Params[4]);
                _thrSld.Value           = double.Parse(pms.Params[5]);
            }
            catch(FormatException)
            {
                Message.Error("Loading Thresholding Filter Parameters Failed");
            }
        }

        //---------------------------------------------------------------------
        public Threshold(FilterRack fr)
        {
            // FltRack must be set before InitGUI, because checking the red button there raises
            // ParamChanged, which calls into the rack.
            this.FltRack           = fr;

            InitGUI();
        }

        //---------------------------------------------------------------------
        protected override void FilterLoaded(Object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            // The rack gives the filter its ID only after construction, so the per-filter group
            // name is set again here; otherwise two Threshold filters in one rack share "group0".
            _redRB.GroupName = _greenRB.GroupName = _blueRB.GroupName = "group" + ID;
        }

        //---------------------------------------------------------------------
        public override unsafe void ApplyInPlace(System.Drawing.Imaging.BitmapData bitmapData)
        {
            if (bypassChB.IsChecked == true) return;

            // The cast drops any fraction, so a slider at 127.8 gives a threshold of 127.
            byte 	thres               = (byte) _thrSld.Value;
            bool    red                 = _redRB.IsChecked   == true;
            bool    green               = _greenRB.IsChecked == true;
            bool    blue                = _blueRB.IsChecked  == true;
            bool    invert              = _invertChB.IsChecked == true;
                    
            // Any format other than 24bpp RGB is walked as four bytes per pixel, and the fourth
            // byte is never written.
            int 	pixelSize 			= (bitmapData.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) ? 3 : 4;
            int 	width 				= bitmapData.Width;
            int 	height 				= bitmapData.Height;
            // These are the padding bytes after each row: the stride minus the bytes used. For a
            // 10-pixel 24bpp row with stride 32, this is 32 - 30 = 2.
            int 	offset 				= bitmapData.Stride - bitmapData.Width * pixelSize;
            byte* 	p 					= (byte*)(bitmapData.Scan0).ToPointer();
                
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++, p += pixelSize)
                {
                    byte val = 0;
                    // The channels sit in memory as blue, green, red, so red is at p+2. The checks
                    // run in this order, so if several flags were true the later one wins. With
                    // none checked, val stays 0 and every pixel turns black, or white when
                    // inverted and the threshold is above 0.
                    if(red)     val = *(p + 2);
                    if(green)   val = *(p + 1);
                    if(blue)    val = *p;

                    // All three colour bytes get the same value, so the output is pure black or
                    // white. The comparisons are strict. With threshold 127, a value of 128 gives
                    // white and 127 gives black normally; when inverted, 126 gives white and 127
                    // gives black. So a value equal to the threshold is black in both modes.
                    if(invert) 
                    {
                        *(p)        = (val < thres) ? (byte)255 : (byte)0;
                        *(p + 1)    = (val < thres) ? (byte)255 : (byte)0;
                        *(p + 2)    = (val < thres) ? (byte)255 : (byte)0;
                    }            
                    else
                    {
                        *(p)        = (val > thres) ? (byte)255 : (byte)0;
                        *(p + 1)    = (val > thres) ? (byte)255 : (byte)0;
                        *(p + 2)    = (val > thres) ? (byte)255 : (byte)0;
                    }
                }
                // Skips the row padding, so p starts the next row at Scan0 plus y times Stride.
                p += offset;
            }
        }

        //---------------------------------------------------------------------
        protected override void InitGUI()
        {
            //--WKSP parameters
            filterTb.Text = "Thresholding";
            this.Height = 130;
            
            //--Build and insert gui elements
            _thrSld = new Slider()
            {
                Margin = new Thickness(50, 35, 0, 0),
                Width = 295,
                Minimum = 0,
                Maximum = 255,
                Value = 127,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The initial Value is set in the initializer before this handler is attached, so
            // creating the slider raises no change.
            _thrSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(_thrSld);

            _redRB = new RadioButton()
            {
                Content = "From Red",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(30, 60, 0, 0)
            };
            // A shared group name makes the three buttons mutually exclusive within this filter.
            _redRB.GroupName = "group" + ID;
            _redRB.Checked += new RoutedEventHandler(ParamChanged);
            // Unchecked is handled too, so switching channel calls ParamChanged twice, once for
            // each button involved.
            _redRB.Unchecked += new RoutedEventHandler(ParamChanged);
            filterGrid.Children.Add(_redRB);

            _greenRB = new RadioButton()
            {
                Content = "From Green",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(155, 60, 0, 0)
            };
            _greenRB.GroupName = "group" + ID;
            _greenRB.Checked += new RoutedEventHandler(ParamChanged);
            _greenRB.Unchecked += new RoutedEventHandler(ParamChanged);
            filterGrid.Children.Add(_greenRB);

            _blueRB = new RadioButton()
            {
                Content = "From Blue",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(275, 60, 0, 0)
            };
            _blueRB.GroupName = "group" + ID;
            _blueRB.Checked += new RoutedEventHandler(ParamChanged);
            _blueRB.Unchecked += new RoutedEventHandler(ParamChanged);
            filterGrid.Children.Add(_blueRB);

            // Red is the default source channel. Since the handlers are already attached, this
            // raises ParamChanged during construction.
            _redRB.IsChecked = true;

            _invertChB = new CheckBox()
            {
                Content = "Invert",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(155, 90, 0, 0)
            };
            _invertChB.Checked += new RoutedEventHandler(ParamChanged);
            _invertChB.Unchecked += new RoutedEventHandler(ParamChanged);
            filterGrid.Children.Add(_invertChB);

        }

        //---------------------------------------------------------------------
        protected override void ParamChanged(Object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }
    }
}
