/*
 * Pads the first byte of each 4-byte frame pixel into an 8-bit bitmap with power-of-two sides,
 * runs AForge's forward Fourier transform on it, and shows the spectrum in a 380-unit overlay. It
 * then applies a ring-shaped FrequencyFilter and writes a bitmap of the filtered complex image
 * back into the second byte of each frame pixel. Red, green and blue each own a high-pass/low-pass
 * slider pair and a translucent ring over the spectrum, and FColor switches which set is visible.
 * The slider handlers keep each low-pass value above its high-pass value and reshape the ring.
 * Only the red pair notifies the rack and only red factors feed the filter, and ApplyInPlace needs
 * the controls that InitGUI builds on FilterLoaded.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using AForge.Imaging.ComplexFilters;

using Bralator.Media;

using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Bralator.Filters
{
    public class Fourier : FilterBase
    {
        /// <summary>
        /// Side of the square overlay and its rings, and also the width and maximum of every
        /// slider, so a slider value divided by it is a 0..1 fraction of the overlay.
        /// </summary>
        private const double Dimension = 380.0d; 

        private FourierColor _fColor;
        /// <summary>
        /// Setting it recolours the button bar, shows only the chosen colour's slider pair and
        /// ring, and rewrites the shared labels from that colour's factors. InitGUI must already
        /// have created every control, because the setter touches them all.
        /// </summary>
        public FourierColor FColor
        {
            get { return _fColor; }
            set
            {
                _fColor = value;
                switch (value)
                {
                    case FourierColor.Red:
                        {
                            _crBrd.Background = Brushes.Red;

                            _redHiPassSld.Visibility = Visibility.Visible;
                            _redLoPassSld.Visibility = Visibility.Visible;
                            // All three pairs sit at the same margins, so hiding the other two
                            // leaves only the chosen pair on screen to drag.
                            _greenHiPassSld.Visibility = _blueHiPassSld.Visibility = Visibility.Hidden;
                            _greenLoPassSld.Visibility = _blueLoPassSld.Visibility = Visibility.Hidden;
                            _redEllipse.Visibility = Visibility.Visible;
                            _greenEllipse.Visibility = _blueEllipse.Visibility = Visibility.Hidden;

                            _hpLbl.Content = "High-pass: " + RedHiPassFactor.ToString("P");
                            _lpLbl.Content = "Low-pass: " + RedLoPassFactor.ToString("P");
                        }// red
                        break;
                    case FourierColor.Green:
                        {
                            _crBrd.Background = Brushes.Green;

                            _greenHiPassSld.Visibility = Visibility.Visible;
                            _greenLoPassSld.Visibility = Visibility.Visible;
                            _redHiPassSld.Visibility = _blueHiPassSld.Visibility = Visibility.Hidden;
                            _redLoPassSld.Visibility = _blueLoPassSld.Visibility = Visibility.Hidden;
                            _greenEllipse.Visibility = Visibility.Visible;
                            _redEllipse.Visibility = _blueEllipse.Visibility = Visibility.Hidden;

                            _hpLbl.Content = "High-pass: " + GreenHiPassFactor.ToString("P");
                            _lpLbl.Content = "Low-pass: " + GreenLoPassFactor.ToString("P");
                        }// green
                        break;
                    case FourierColor.Blue:
                        {
                            _crBrd.Background = Brushes.Blue;

                            _blueHiPassSld.Visibility = Visibility.Visible;
                            _blueLoPassSld.Visibility = Visibility.Visible;
                            _greenHiPassSld.Visibility = _redHiPassSld.Visibility = Visibility.Hidden;
                            _greenLoPassSld.Visibility = _redLoPassSld.Visibility = Visibility.Hidden;
                            _blueEllipse.Visibility = Visibility.Visible;
                            _redEllipse.Visibility = _greenEllipse.Visibility = Visibility.Hidden;

                            _hpLbl.Content = "High-pass: " + BlueHiPassFactor.ToString("P");
                            _lpLbl.Content = "Low-pass: " + BlueLoPassFactor.ToString("P");
                        }// blue
                        break;
                }
            }
        }

        /// <summary>
        /// Slider value over Dimension, 0.0 to 1.0; e.g. a value of 95 gives 0.25, shown by the
        /// labels as a percentage through the "P" format.
        /// </summary>
        public double RedHiPassFactor { get { return _redHiPassSld.Value / Dimension; } }
        public double RedLoPassFactor { get { return _redLoPassSld.Value / Dimension; } }
        public double GreenHiPassFactor { get { return _greenHiPassSld.Value / Dimension; } }
        public double GreenLoPassFactor { get { return _greenLoPassSld.Value / Dimension; } }
        public double BlueHiPassFactor { get { return _blueHiPassSld.Value / Dimension; } }
        public double BlueLoPassFactor { get { return _blueLoPassSld.Value / Dimension; } }

        private Label _lpLbl;
        private Label _hpLbl;
        private Button _redBtn;
        private Button _greenBtn;
        private Button _blueBtn;
        private Slider _redHiPassSld;
        private Slider _greenHiPassSld;
        private Slider _blueHiPassSld;
        private Slider _redLoPassSld;
        private Slider _greenLoPassSld;
        private Slider _blueLoPassSld;
        private Ellipse _redEllipse;
        private Ellipse _greenEllipse;
        private Ellipse _blueEllipse;
        /// <summary>
        /// Pushes each spectrum bitmap into _fourierImage; built from the rack's MWnd.
        /// </summary>
        private BitmapSourceProvider _bmpProvider;
        private Cameracon _cameracon;
        private Image _fourierImage;
        private Border _crBrd;

        /// <summary>
        /// Only stores references here; the controls are created later, when the filter is loaded.
        /// </summary>
        public Fourier(FilterRack fr, Cameracon cc)
        {
            FltRack = fr;
            _cameracon = cc;
            _bmpProvider = new BitmapSourceProvider(fr.MWnd);
        }

        /// <summary>
        /// Frame pixels are read and written four bytes at a time, so the locked data is expected
        /// to hold 4 bytes per pixel. The bypass check box returns early and leaves the frame
        /// untouched.
        /// </summary>
        unsafe public override void ApplyInPlace(BitmapData bitmapData)
        {
            if (true == bypassChB.IsChecked) { return; }
            int imageWidth = bitmapData.Width;
            int imageHeight = bitmapData.Height;

            // AForge's ComplexImage accepts only power-of-two sides, so each side is rounded up;
            // e.g. 640x480 becomes 1024x512.
            int newX = IsPowerOfTwo(imageWidth) ? imageWidth : GetNearestPowerOfTwo(imageWidth);
            int newY = IsPowerOfTwo(imageHeight) ? imageHeight : GetNearestPowerOfTwo(imageHeight);

            // create new image of required format
            using (Bitmap image = new Bitmap(newX, newY, PixelFormat.Format8bppIndexed))
            {
                // pointer to source image
                byte* srcPointer =(byte*)(void*)bitmapData.Scan0;

                // lock destination bitmap data
                BitmapData gbitmapData =
                    image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                        ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);

                // pointer to destination image
                byte* dstPointer = (byte*)(void*)gbitmapData.Scan0;

                // copy image
                for (int y = 0; y < newY; y++)
                {
                    // Walks the full padded row, so the destination advances for every padded
                    // column, but only columns inside the frame consume a source pixel.
                    for (int x = 0; x < newX; x++)
                    {
                        // Padded cells outside the frame get no write from this loop.
                        if (y < imageHeight && x < imageWidth)
                        {
                            *dstPointer = *srcPointer;
                            // Takes only the first byte of each 4-byte source pixel as the 8-bit
                            // sample.
                            srcPointer += 4;
                        }
                        dstPointer++;
                    }
                    // Each row skips its padding: the frame's past its width, the 8-bit one past newX.
                    srcPointer += bitmapData.Stride - imageWidth * 4;
                    dstPointer += gbitmapData.Stride - newX;
                }

                // Reads from the still-locked bits, so the unlock has to stay after this call.
                ComplexImage cImage = ComplexImage.FromBitmap(gbitmapData);
                image.UnlockBits(gbitmapData);
                // Transforms cImage in place; everything after this point works on the
                // frequency-domain data.
                cImage.ForwardFourierTransform();
                // The spectrum bitmap goes to the overlay image and is disposed as soon as
                // SetBitmapSource returns.
                using (Bitmap fi = cImage.ToBitmap()) _bmpProvider.SetBitmapSource(fi, _fourierImage);

                // apply filter: the sliders are ring diameters on the overlay, across which the
                // longer side of the spectrum is shown, and the filter keeps radii in spectrum
                // pixels from the high-pass up to the low-pass one.
                int side = Math.Max(newX, newY);
                // Worked example for 640x480: side is 1024; a red high-pass value of 38 gives 0.1,
                // so 51 (51.2 truncated); a low-pass value of 380 gives 1.0, so 512. Only the red
                // factors are used, whichever colour is selected.
                FrequencyFilter filter = new FrequencyFilter(new IntRange((int)(RedHiPassFactor * side / 2), (int)(RedLoPassFactor * side / 2)));
                filter.Apply(cImage);

                // get filtered image
                srcPointer = (byte*)(void*)bitmapData.Scan0;
                // Bitmap of the filtered complex image, which has the padded newX by newY size and
                // the 8-bit format read below.
                using (Bitmap finalImage = cImage.ToBitmap())
                {
                    BitmapData bmpData = finalImage.LockBits(new Rectangle(0, 0, finalImage.Width, finalImage.Height), ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);
                    // Output is written straight over the frame that was passed in.
                    dstPointer =(byte*)(void*)bitmapData.Scan0;
                    srcPointer =(byte*)(void*)bmpData.Scan0;
                    // Rows stop at the frame height, so padded rows of the filtered bitmap are
                    // never read.
                    for (int y = 0; y < bitmapData.Height; y++)
                    {
                        // Padded columns are stepped over in the 8-bit source but not in the
                        // frame.
                        for (int x = 0; x < newX; x++)
                        {
                            // Only cells inside the original frame are copied back.
                            if (y < imageHeight && x < imageWidth)
                            {
                                *(dstPointer + 1) = *srcPointer;

                                // The 8-bit value lands in the second byte of each 4-byte frame
                                // pixel, and the other three bytes are kept.
                                dstPointer += 4;
                            }
                            srcPointer++;
                        }
                        // Skips the 8-bit bitmap's row padding past newX and the frame's row
                        // padding past its 4-byte-per-pixel width.
                        srcPointer += bmpData.Stride - newX;
                        dstPointer += bitmapData.Stride - imageWidth * 4;
                    }
                    // Unlock after the last read; the using block then disposes the bitmap.
                    finalImage.UnlockBits(bmpData);
                }
            }
        }

        /// <summary>
        /// Private functions
        /// </summary>
        private bool IsPowerOfTwo(int x)
        {
            // Clearing the lowest set bit leaves zero only when at most one bit is set, e.g. 512 &
            // 511 == 0 but 480 & 479 != 0; zero also returns true.
            return (x & (x - 1)) == 0;
        }

        /// <summary>
        /// Rounds up to the next power of two by copying the highest set bit into every lower bit
        /// and adding one. Example: 480 → 479 (0b111011111) → 511 → 512; a power of two maps to
        /// itself. Zero returns zero, and inputs above 2^30 overflow.
        /// </summary>
        private int GetNearestPowerOfTwo(int x)
        {
            // The decrement keeps an exact power of two from being doubled.
            x--;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        /// <summary>
        /// The controls are built only once the base class has handled loading, so InitGUI runs
        /// after base.FilterLoaded.
        /// </summary>
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            InitGUI();
        }

        /// <summary>
        /// Lays out a colour-button bar at the top, the black 380x380 overlay holding the spectrum
        /// image and three rings, then stacked sliders and labels below. The margins place them
        /// top-down: bar at 35, overlay at 70, labels at 455 and 480, sliders at 470 and 495.
        /// </summary>
        protected override void InitGUI()
        {
            Height = 550.0;
            filterTb.Text = "Fourier";

            var colBtnGrid = new Grid();
            colBtnGrid.Background = Brushes.Transparent;
            _crBrd = new Border()
            {
                Margin = new Thickness(0d, 35d, 0d, 0d),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Width = Dimension,
                Height = 30d,
                CornerRadius = new CornerRadius(5d),
                Child = colBtnGrid
            };
            // The border's background doubles as the indicator of the selected colour; FColor sets
            // it.
            filterGrid.Children.Add(_crBrd);

            _redBtn = new Button()
            {
                Width = 100,
                Height = 22,
                Content = "Red",
                Margin = new System.Windows.Thickness(10d, 0d, 0d, 0d),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _redBtn.Click += ColorBtnClick;
            colBtnGrid.Children.Add(_redBtn);

            _greenBtn = new Button()
            {
                Width = 100,
                Height = 22,
                Content = "Green",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _greenBtn.Click += ColorBtnClick;
            colBtnGrid.Children.Add(_greenBtn);

            _blueBtn = new Button()
            {
                Width = 100,
                Height = 22,
                Content = "Blue",
                Margin = new System.Windows.Thickness(0d, 0d, 10d, 0d),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _blueBtn.Click += ColorBtnClick;
            colBtnGrid.Children.Add(_blueBtn);

            // The spectrum image and the rings share this grid, so each ring is drawn centred over
            // the spectrum at the same scale as the sliders.
            var overlayGrid = new Grid()
            {
                Width = Dimension,
                Height = Dimension,
                Margin = new Thickness(0d, 70d, 0d, 0d),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Black
            };
            filterGrid.Children.Add(overlayGrid);

            _fourierImage = new Image()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            overlayGrid.Children.Add(_fourierImage);

            // High-pass sliders start at 0. The handler is attached after the initializer, so
            // these setup values raise no handler call.
            _redHiPassSld = new Slider()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 470d, 0d, 0d),
                Width = Dimension,
                Maximum = Dimension
            };
            _redHiPassSld.ValueChanged += RedHiPassSldValueChanged;
            filterGrid.Children.Add(_redHiPassSld);

            _greenHiPassSld = new Slider()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 470d, 0d, 0d),
                Width = Dimension,
                Maximum = Dimension
            };
            _greenHiPassSld.ValueChanged += GreenHiPassSldValueChanged;
            filterGrid.Children.Add(_greenHiPassSld);

            _blueHiPassSld = new Slider()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 470d, 0d, 0d),
                Width = Dimension,
                Maximum = Dimension
            };
            _blueHiPassSld.ValueChanged += BlueHiPassSldValueChanged;
            filterGrid.Children.Add(_blueHiPassSld);

            // Low-pass sliders start at Dimension, so with high-pass 0 the starting pass band
            // covers the whole overlay.
            _redLoPassSld = new Slider()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 495d, 0d, 0d),
                Width = Dimension,
                Maximum = Dimension,
                Value = Dimension
            };
            _redLoPassSld.ValueChanged += RedLoPassSldValueChanged;
            filterGrid.Children.Add(_redLoPassSld);

            _greenLoPassSld = new Slider()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 495d, 0d, 0d),
                Width = Dimension,
                Maximum = Dimension,
                Value = Dimension
            };
            _greenLoPassSld.ValueChanged += GreenLoPassSldValueChanged;
            filterGrid.Children.Add(_greenLoPassSld);

            _blueLoPassSld = new Slider()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 495d, 0d, 0d),
                Width = Dimension,
                Maximum = Dimension,
                Value = Dimension
            };
            _blueLoPassSld.ValueChanged += BlueLoPassSldValueChanged;
            filterGrid.Children.Add(_blueLoPassSld);

            // One label pair serves all colours; FColor and the handlers rewrite its text for
            // whichever colour is current.
            _hpLbl = new Label()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 455d, 0d, 0d),
                Content = "High-pass: " + RedHiPassFactor.ToString("P")
            };
            filterGrid.Children.Add(_hpLbl);

            _lpLbl = new Label()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 480d, 0d, 0d),
                Content = "Low-pass: " + RedLoPassFactor.ToString("P")
            };
            filterGrid.Children.Add(_lpLbl);

            // The ring's outer diameter follows the low-pass slider and its stroke thickness is
            // half the low-to-high gap, so the inner hole matches the high-pass diameter. Starting
            // with a thickness equal to the full size fills the whole disc, matching the starting
            // 0 and 380 pair.
            _redEllipse = new Ellipse()
            {
                Width = Dimension,
                Height = Dimension,
                StrokeThickness = Dimension,
                Stroke = Brushes.Red,
                Opacity = 0.2,
            };
            overlayGrid.Children.Add(_redEllipse);

            _greenEllipse = new Ellipse()
            {
                Width = Dimension,
                Height = Dimension,
                StrokeThickness = Dimension,
                Stroke = Brushes.Green,
                Opacity = 0.2,
            };
            overlayGrid.Children.Add(_greenEllipse);

            _blueEllipse = new Ellipse()
            {
                Width = Dimension,
                Height = Dimension,
                StrokeThickness = Dimension,
                Stroke = Brushes.Blue,
                Opacity = 0.2,
            };
            overlayGrid.Children.Add(_blueEllipse);

            // Kept last because the setter shows and hides controls created above and sets the
            // initial labels.
            FColor = FourierColor.Red;
        }

        /// <summary>
        /// Only the thickness changes here: the outer diameter stays tied to the low-pass value
        /// while the hole shrinks or grows. Example: low 380, high 100 gives thickness 140 and an
        /// inner diameter of 380 − 280 = 100. A rejected move is undone by assigning OldValue,
        /// which raises this handler again with the restored, valid pair.
        /// </summary>
        private void BlueHiPassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (false == CheckIntersection(FourierColor.Blue)) { _blueHiPassSld.Value = e.OldValue; return; }

            _blueEllipse.StrokeThickness = _blueLoPassSld.Value / 2d - e.NewValue / 2d;
            _hpLbl.Content = "High-pass: " + BlueHiPassFactor.ToString("P");
        }

        /// <summary>
        /// Resizes the ring to the new low-pass diameter and recomputes the thickness, so the hole
        /// still matches the high-pass value.
        /// </summary>
        private void BlueLoPassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (false == CheckIntersection(FourierColor.Blue)) { _blueLoPassSld.Value = e.OldValue; return; }

            _blueEllipse.StrokeThickness = e.NewValue / 2d - _blueHiPassSld.Value / 2d;
            _blueEllipse.Width = e.NewValue;
            _blueEllipse.Height = e.NewValue;
            _lpLbl.Content = "Low-pass: " + BlueLoPassFactor.ToString("P");
        }

        /// <summary>
        /// Same ring update as the blue pair; the green values change the display only and do not
        /// notify the rack.
        /// </summary>
        private void GreenLoPassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (false == CheckIntersection(FourierColor.Green)) { _greenLoPassSld.Value = e.OldValue; return; }

            _greenEllipse.StrokeThickness = e.NewValue / 2d - _greenHiPassSld.Value / 2d;
            _greenEllipse.Width = e.NewValue;
            _greenEllipse.Height = e.NewValue;
            _lpLbl.Content = "Low-pass: " + GreenLoPassFactor.ToString("P");
        }

        /// <summary>
        /// Thickness update only; like the other green and blue handlers, it does not call
        /// ParamChanged.
        /// </summary>
        private void GreenHiPassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (false == CheckIntersection(FourierColor.Green)) { _greenHiPassSld.Value = e.OldValue; return; }

            _greenEllipse.StrokeThickness = _greenLoPassSld.Value / 2d - e.NewValue / 2d;
            _hpLbl.Content = "High-pass: " + GreenHiPassFactor.ToString("P");
        }

        /// <summary>
        /// Besides updating the ring, it notifies the rack, because the red pair is what
        /// ApplyInPlace reads.
        /// </summary>
        private void RedLoPassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (false == CheckIntersection(FourierColor.Red)) { _redLoPassSld.Value = e.OldValue; return; }

            _redEllipse.StrokeThickness = e.NewValue / 2d - _redHiPassSld.Value / 2d;
            _redEllipse.Width = e.NewValue;
            _redEllipse.Height = e.NewValue;
            _lpLbl.Content = "Low-pass: " + RedLoPassFactor.ToString("P");
            // Passes nulls, which the override ignores.
            ParamChanged(null, null);
        }

        /// <summary>
        /// Reverting through OldValue raises this handler again; that nested call passes the check,
        /// redraws the ring and notifies the rack with the restored value.
        /// </summary>
        private void RedHiPassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (false == CheckIntersection(FourierColor.Red)) { _redHiPassSld.Value = e.OldValue; return; }
            
            _redEllipse.StrokeThickness = _redLoPassSld.Value/2d - e.NewValue/2d;
            _hpLbl.Content = "High-pass: " + RedHiPassFactor.ToString("P");
            // The rack is notified only after the ring and label already show the new high-pass
            // value.
            ParamChanged(null, null);
        }

        /// <summary>
        /// Returns false when the chosen colour's low-pass value is at or below its high-pass
        /// value, e.g. high 200 and low 200. That keeps the band and the ring thickness positive.
        /// Any other colour value passes.
        /// </summary>
        private bool CheckIntersection(FourierColor fc)
        {
            switch (fc)
            {
                case FourierColor.Red:
                    {
                        if (_redLoPassSld.Value <= _redHiPassSld.Value) { return false; }
                    }
                    break;
                case FourierColor.Green:
                    {
                        if (_greenLoPassSld.Value <= _greenHiPassSld.Value) { return false; }
                    }
                    break;
                case FourierColor.Blue:
                    {
                        if (_blueLoPassSld.Value <= _blueHiPassSld.Value) { return false; }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Matches the sender against the three stored buttons; any other sender leaves FColor
        /// unchanged.
        /// </summary>
        private void ColorBtnClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            if (btn.Equals(_redBtn))
            {
                FColor = FourierColor.Red;
            }
            else if(btn.Equals(_greenBtn))
            {
                FColor = FourierColor.Green;
            }
            else if (btn.Equals(_blueBtn))
            {
                FColor = FourierColor.Blue;
            }
          
        }

        /// <summary>
        /// Overridden to report this filter to its rack on every change, whatever sender and
        /// arguments are given.
        /// </summary>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }
    }
}
