/*
 * Turns each frame into a black-and-white image: it converts it to grayscale, runs one of five
 * thresholding filters picked by radio button, and copies the result back into the caller's
 * bitmap, optionally inverted. InitGUI builds every control inside filterGrid and wires its change
 * events to ParamChanged. ParamChanged refreshes the value labels and moves values between the two
 * shared sliders and the per-method fields. It then tells FltRack that a parameter changed.
 * GetParams and SetParams save and restore the controls as thirteen strings by position, so the
 * two must keep the same order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Drawing.Imaging;

using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    public sealed class AdaptiveThresholding : FilterBase
    {
        /// <summary>Sliders and lables and rbtns</summary>
        private Slider diffSld;
        private Slider wndSizeSld;

        private RadioButton sauvolaRb;
        private RadioButton bradleyRb;
        private RadioButton otsuRb;
        private RadioButton sisRb;
        private RadioButton iterRb;

        private Label diffLbl;
        private Label wndSizeLbl;

        private Label label1;
        private Label label2;

        private CheckBox invertChB;
        /// <summary>
        /// Set while ParamChanged writes stored values into the sliders, so the ValueChanged calls
        /// this causes return early instead of copying the values straight back into the fields.
        /// </summary>
        private bool _noSlide = false;
        #region Saving/Loading parameters
        /// <summary>
        /// The list order is fixed: 0 bypass, 1 invert, 2 to 6 the Bradley, Sauvola, Otsu, SIS and
        /// Iterative radio states, 7 and 8 the two slider values, and 9 to 12 the four label texts.
        /// </summary>
        public override FilterParams GetParams()
        {
            return new FilterParams
            {
                FilterName = filterTb.Text,
                State = FltState,
                Params = 
                { 
                    bypassChB.IsChecked.ToString(), 
                    invertChB.IsChecked.ToString(), 
                    bradleyRb.IsChecked.ToString(),
                    sauvolaRb.IsChecked.ToString(),
                    otsuRb.IsChecked.ToString(),
                    sisRb.IsChecked.ToString(),
                    iterRb.IsChecked.ToString(),
                    diffSld.Value.ToString(),
                    wndSizeSld.Value.ToString(),
                    diffLbl.Content.ToString(),
                    wndSizeLbl.Content.ToString(),
                    label1.Content.ToString(),
                    label2.Content.ToString()
                }
            };
        }

        /// <summary>
        /// Reads entries by the indices GetParams wrote. A FormatException from any parse shows an
        /// error and keeps the controls that were already assigned before it.
        /// </summary>
        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                invertChB.IsChecked = bool.Parse(pms.Params[1]);
                // Setting the radio buttons fires their Checked handlers, and the slider
                // assignments below then fire ValueChanged. So the restored slider values are also
                // stored into the fields of whichever method is checked by then.
                bradleyRb.IsChecked = bool.Parse(pms.Params[2]);
                sauvolaRb.IsChecked = bool.Parse(pms.Params[3]);
                otsuRb.IsChecked = bool.Parse(pms.Params[4]);
                sisRb.IsChecked = bool.Parse(pms.Params[5]);
                iterRb.IsChecked = bool.Parse(pms.Params[6]);
                diffSld.Value = double.Parse(pms.Params[7]);
                wndSizeSld.Value = double.Parse(pms.Params[8]);
                diffLbl.Content = pms.Params[9];
                wndSizeLbl.Content = pms.Params[10];
                label1.Content = pms.Params[11];
                label2.Content = pms.Params[12];
            }
            catch (FormatException)
            {

                Message.Error("Loading Adaptive Thresholding Filter Parameters Failed");
            }
        }

        #endregion

        // Private members
        private BradleyLocalThresholding _bradley = new BradleyLocalThresholding();
        private SauvolaAdaptiveThresholding _sauvola = new SauvolaAdaptiveThresholding();
        private OtsuThreshold _otsu = new OtsuThreshold();
        private SISThreshold _sis = new SISThreshold();
        private IterativeThreshold _iterative = new IterativeThreshold();

        /// <summary>
        /// These are the common luma weights for red, green and blue.
        /// </summary>
        private AForge.Imaging.Filters.Grayscale _grScale = new AForge.Imaging.Filters.Grayscale(0.299, 0.587, 0.114);

        /// <summary>
        /// The two sliders are shared by Bradley and Sauvola. Each method keeps its own limit or
        /// factor and window size here, and ParamChanged swaps them into the sliders when the
        /// method changes.
        /// </summary>
        private double _weightingFactor = 0.05;
        private double _differenceLimit = 0.15;
        private double _windowSizeBradley = 41;
        private double _windowSizeSauvola = 5;

        public AdaptiveThresholding(FilterRack fr)
        {
            FltRack = fr;

            InitGUI();
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }

        /// <summary>
        /// Reads the current control state on every call, so a GUI change affects the next frame
        /// without any extra setup.
        /// </summary>
        public override unsafe void ApplyInPlace(BitmapData bitmapData)
        {            
            // Bypass leaves the caller's bitmap exactly as it came in.
            if ((bool)bypassChB.IsChecked)
                return;
            
            // Clone image to convert it to grayscale

            Bitmap image = _grScale.Apply(bitmapData);

            // Process image with adaptive thresholding in-place
            try
            {
                // The radio buttons share group "1", so normally only one of these branches runs.
                if ((bool)sauvolaRb.IsChecked)
                {
                    _sauvola.WeightingFactor = diffSld.Value;
                    // Sauvola takes the window as a short and Bradley as an int. Both casts
                    // truncate, so a slider value of 41.7 becomes 41.
                    _sauvola.WindowSize = (short)wndSizeSld.Value;
                    _sauvola.ApplyInPlace(image);
                }
                if ((bool)bradleyRb.IsChecked)
                {
                    _bradley.PixelBrightnessDifferenceLimit = (float)diffSld.Value;
                    _bradley.WindowSize = (int)wndSizeSld.Value;
                    _bradley.ApplyInPlace(image);
                }
                if ((bool)otsuRb.IsChecked)
                {
                    _otsu.ApplyInPlace(image);
                }    
                if ((bool)sisRb.IsChecked)
                {
                    _sis.ApplyInPlace(image);
                }
                if ((bool)iterRb.IsChecked)
                {
                    _iterative.ApplyInPlace(image);
                }
                // Lock the processed bitmap
                byte* destination = (byte*)bitmapData.Scan0.ToPointer();

                // The lock asks for the destination's pixel format, so source rows have the same
                // bytes per pixel as the destination and both pointers move in step.
                BitmapData srcData = image.LockBits(
                    new Rectangle(0, 0, image.Width, image.Height),
                    ImageLockMode.ReadWrite, bitmapData.PixelFormat);
                byte* source = (byte*)srcData.Scan0.ToPointer();

                // Any format other than 24-bit is treated as four bytes per pixel.
                int pixelSize = (bitmapData.PixelFormat == PixelFormat.Format24bppRgb) ? 3 : 4;
                // Row padding is skipped after each row. For example, a 101-pixel-wide 24bpp image
                // with a stride of 304 gives 304 - 303 = 1 byte.
                int offset = bitmapData.Stride - bitmapData.Width * pixelSize;
                // Uses the locked copy's own stride, because its padding can differ from the
                // destination's.
                int srcOffset = srcData.Stride - bitmapData.Width * pixelSize;
                int width = bitmapData.Width;
                int height = bitmapData.Height;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++, source += pixelSize, destination += pixelSize)
                    {
                        // The thresholded value in the first byte is written to all three colour
                        // bytes, and a fourth byte, if present, is left alone. With invert, 255
                        // becomes 0 and 0 becomes 255.
                        if (!(bool)invertChB.IsChecked)
                        {
                            destination[0] = source[0];
                            destination[1] = source[0];
                            destination[2] = source[0];
                        }
                        else
                        {
                            destination[0] = (byte)(255 - source[0]);
                            destination[1] = (byte)(255 - source[0]);
                            destination[2] = (byte)(255 - source[0]);
                        }
                    }
                    destination += offset;
                    source += srcOffset;
                }
                // Unlocked before disposal, because a bitmap whose bits are still locked should
                // not be released.
                image.UnlockBits(srcData);
            }finally
            {
                if(image != null)
                    image.Dispose();
            }
        }

        /// <summary>
        /// Each initial value is assigned before its handler is attached, so building the GUI does
        /// not call ParamChanged.
        /// </summary>
        protected override void InitGUI()
        {
            filterTb.Text = "Adaptive Thresholding";  
          
            Height = 180;

            // Thresholding type selection
            bradleyRb = new RadioButton();
            bradleyRb.GroupName = "1";
            bradleyRb.Content = "Bradley";
            bradleyRb.VerticalAlignment = VerticalAlignment.Top;
            bradleyRb.HorizontalAlignment = HorizontalAlignment.Left;
            bradleyRb.Margin = new Thickness(10, 35, 0, 0);
            filterGrid.Children.Add(bradleyRb);
            // Bradley is the starting method, which matches the slider defaults taken from
            // _differenceLimit and _windowSizeBradley below.
            bradleyRb.IsChecked = true;
            bradleyRb.Checked += ParamChanged;
            bradleyRb.Unchecked += ParamChanged;
            

            sauvolaRb = new RadioButton();
            sauvolaRb.GroupName = "1";
            sauvolaRb.Content = "Sauvola";
            sauvolaRb.VerticalAlignment = VerticalAlignment.Top;
            sauvolaRb.HorizontalAlignment = HorizontalAlignment.Left;
            sauvolaRb.Margin = new Thickness(80, 35, 0, 0);
            sauvolaRb.Checked += ParamChanged;
            sauvolaRb.Unchecked += ParamChanged;

            filterGrid.Children.Add(sauvolaRb);


            otsuRb = new RadioButton();
            otsuRb.GroupName = "1";
            otsuRb.Content = "Otsu";
            otsuRb.VerticalAlignment = VerticalAlignment.Top;
            otsuRb.HorizontalAlignment = HorizontalAlignment.Left;
            otsuRb.Margin = new Thickness(150, 35, 0, 0);
            otsuRb.Checked += ParamChanged;
            otsuRb.Unchecked += ParamChanged;
            
            filterGrid.Children.Add(otsuRb);

            sisRb = new RadioButton();
            sisRb.GroupName = "1";
            sisRb.Content = "SIS";
            sisRb.VerticalAlignment = VerticalAlignment.Top;
            sisRb.HorizontalAlignment = HorizontalAlignment.Left;
            sisRb.Margin = new Thickness(210, 35, 0, 0);
            sisRb.Checked += ParamChanged;
            sisRb.Unchecked += ParamChanged;
            
            filterGrid.Children.Add(sisRb);

            iterRb = new RadioButton();
            iterRb.GroupName = "1";
            iterRb.Content = "Iterative";
            iterRb.VerticalAlignment = VerticalAlignment.Top;
            iterRb.HorizontalAlignment = HorizontalAlignment.Left;
            iterRb.Margin = new Thickness(260, 35, 0, 0);
            iterRb.Checked += ParamChanged;
            iterRb.Unchecked += ParamChanged;
            
            filterGrid.Children.Add(iterRb);

            label1 = new Label();
            label1.HorizontalAlignment = HorizontalAlignment.Center;
            label1.VerticalAlignment = VerticalAlignment.Top;
            label1.Margin = new Thickness(0, 60, 0, 0);
            label1.Content = "Pixel Brightness Difference Limit";

            label2 = new Label();
            label2.HorizontalAlignment = HorizontalAlignment.Center;
            label2.VerticalAlignment = VerticalAlignment.Top;
            label2.Margin = new Thickness(0, 95, 0, 0);
            label2.Content = "Window Size";


            filterGrid.Children.Add(label1);
            filterGrid.Children.Add(label2);

            // Difference limit
            diffSld = new Slider();
            diffSld.Margin = new Thickness(50, 80, 0, 0);
            diffSld.Width = 295;
            diffSld.Minimum = 0;
            // The 0 to 1 range serves both Bradley's brightness difference limit and Sauvola's
            // weighting factor.
            diffSld.Maximum = 1;
            diffSld.Value = _differenceLimit;
            diffSld.HorizontalAlignment = HorizontalAlignment.Left;
            diffSld.VerticalAlignment = VerticalAlignment.Top;
            diffSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(diffSld);

            diffLbl = new Label();
            diffLbl.Margin = new Thickness(353, 76, 0, 0);
            diffLbl.Content = Math.Round(diffSld.Value, 2);

            filterGrid.Children.Add(diffLbl);

            // Window size 
            wndSizeSld = new Slider();
            wndSizeSld.Margin = new Thickness(50, 115, 0, 0);
            wndSizeSld.Width = 295;
            wndSizeSld.Minimum = 0;
            // One slider serves both window sizes. The Bradley default is 41 and the Sauvola
            // default is 5.
            wndSizeSld.Maximum = 100;
            wndSizeSld.Value = _windowSizeBradley;
            wndSizeSld.HorizontalAlignment = HorizontalAlignment.Left;
            wndSizeSld.VerticalAlignment = VerticalAlignment.Top;
            wndSizeSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(wndSizeSld);

            wndSizeLbl = new Label();
            wndSizeLbl.Margin = new Thickness(353, 113, 0, 0);
            wndSizeLbl.Content = (int)wndSizeSld.Value;

            filterGrid.Children.Add(wndSizeLbl);

            invertChB = new CheckBox();
            invertChB.HorizontalAlignment = HorizontalAlignment.Center; 
            invertChB.VerticalAlignment = VerticalAlignment.Top;
            invertChB.Margin = new Thickness(0, 143, 0, 0); ;
            invertChB.Content = "Invert";
            invertChB.Checked += ParamChanged;
            invertChB.Unchecked += ParamChanged;

            filterGrid.Children.Add(invertChB);
            
            
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            // The limit shows two decimals, e.g. 0.1534 as 0.15. The window size is truncated the
            // same way as the cast in ApplyInPlace.
            diffLbl.Content = Math.Round(diffSld.Value, 2);
            wndSizeLbl.Content = (int)wndSizeSld.Value;
            // When a slider moved, its values are saved for the checked method. When a radio
            // button or the checkbox changed, that method's saved values are loaded into the
            // sliders.
            if ((bool)bradleyRb.IsChecked)
            {
                if (sender is Slider)
                {
                    // This early return also skips the rack notification below. The outer call
                    // that set _noSlide sends it once instead.
                    if (_noSlide) return;
                    _differenceLimit = diffSld.Value;
                    _windowSizeBradley = wndSizeSld.Value;
                }
                else
                {
                    // The flag brackets both assignments, because each one raises ValueChanged and
                    // re-enters this method.
                    _noSlide = true;
                    diffSld.Value = _differenceLimit;
                    wndSizeSld.Value = _windowSizeBradley;
                    _noSlide = false;
                }
                SlidersVisible(System.Windows.Visibility.Visible);
                label1.Content = "Pixel Brightness Difference Limit";
            }
            if ((bool)sauvolaRb.IsChecked)
            {
                if (sender is Slider)
                {
                    if(_noSlide) return;
                    _weightingFactor = diffSld.Value;
                    _windowSizeSauvola = wndSizeSld.Value;
                }
                else
                {
                    _noSlide = true;
                    diffSld.Value = _weightingFactor;
                    wndSizeSld.Value = _windowSizeSauvola;
                    _noSlide = false;
                }
                SlidersVisible(System.Windows.Visibility.Visible);
                label1.Content = "Weighting Factor";
            }
            // Otsu takes no parameters, so both sliders and their labels are hidden.
            if((bool)otsuRb.IsChecked)
            {
                SlidersVisible(System.Windows.Visibility.Hidden);
            }

            // The rack is notified after every change that reaches this point, including checkbox
            // and bypass-independent changes.
            FltRack.OnParamChanged(this);
        }

        /// <summary>
        /// All six slider-related elements are shown or hidden together, so the caption labels stay
        /// in step with their sliders.
        /// </summary>
        private void SlidersVisible(Visibility v)
        {
            diffSld.Visibility = v;
            wndSizeSld.Visibility = v;
            diffLbl.Visibility = v;
            wndSizeLbl.Visibility = v;
            label1.Visibility = v;
            label2.Visibility = v;
        }
    }
}
