/*
 * A gamma correction stage for the filter rack that works on locked bitmap data in either 24-bit
 * or 32-bit form. ApplyInPlace copies the first three bytes of every pixel into a temporary 24-bit
 * bitmap, runs AForge's GammaCorrection on that copy with the slider's current value, and writes
 * the three bytes back, so a fourth byte per pixel is left as it was. The slider and label are
 * built in InitGUI; moving the slider refreshes the label and tells the owning rack through
 * OnParamChanged. GetParams and SetParams save and restore the bypass flag, slider value and label
 * text as strings in that fixed order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using AForge.Imaging.Filters;

namespace Bralator.Filters
    {
    public sealed class GammaCorrectionFilter : FilterBase
        {
        #region Fields
        private GammaCorrection _gamma;
        private Slider gammaSld;
        private Label gammaLbl;

        #endregion

        #region Methods
        /// <summary>
        /// Params order is bypass, slider value, label text; SetParams reads the same indexes, so
        /// both must change together.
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
                                   gammaSld.Value.ToString(),
                                   gammaLbl.Content.ToString()
                               }
                       };
            }
        /// <summary>
        /// Only a FormatException is caught, which shows an error; anything parsed before the bad
        /// entry keeps its new value.
        /// </summary>
        public override void SetParams(FilterParams pms)
            {
            try
                {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                gammaSld.Value = double.Parse(pms.Params[1]);
                gammaLbl.Content = pms.Params[2];
                }
            catch (FormatException)
                {
                Message.Error("Loading Gamma Correction Filter Parameters Failed");
                }
            }

        #endregion

        #region Constructors

        /// <summary>
        /// FltRack is set before InitGUI because the slider handler registered there reports
        /// changes to the rack.
        /// </summary>
        public GammaCorrectionFilter(FilterRack fr)
            {
            FltRack = fr;
            InitGUI();
            _gamma = new GammaCorrection();
            }

        #endregion

        #region Event Handlers

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
            {
            base.FilterLoaded(sender, e);
            }
        #endregion

        public override unsafe void ApplyInPlace(BitmapData bitmapData)
            {
            // When bypass is ticked, the pixel data passes through unchanged.
            if (bypassChB.IsChecked == true) return;

            using (var c = new Bitmap(bitmapData.Width, bitmapData.Height, PixelFormat.Format24bppRgb))
                {
                // Any pixel format other than 24bpp RGB is stepped as 4 bytes per pixel.
                int pixelSize = bitmapData.PixelFormat == PixelFormat.Format24bppRgb ? 3 : 4;
                int width = bitmapData.Width;
                int height = bitmapData.Height;
                // Padding bytes at the end of each source row, e.g. width 10 at 24bpp with stride
                // 32 uses 30 bytes, so 2 are skipped.
                int xOffset = bitmapData.Stride - (bitmapData.Width * pixelSize);
                var src = (byte*)bitmapData.Scan0.ToPointer();
                BitmapData tempData = c.LockBits(new Rectangle(0, 0, c.Width, c.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb); 
                var tempPointer = (byte*)tempData.Scan0.ToPointer();
                for (int y = 0; y < height; y++)
                    {
                    for (int x = 0; x < width; x++)
                        {
                        *tempPointer = *src;
                        *(tempPointer + 1) = *(src + 1);
                        *(tempPointer + 2) = *(src + 2);
                        tempPointer += 3;
                        src += pixelSize;
                        }
                        src += xOffset;
                        // The temporary bitmap's stride is also padded to a multiple of four, so
                        // its own row padding is skipped separately.
                        tempPointer += tempData.Stride - width * 3;
                    }
                 // The gamma is read from the slider on every call, so the next frame uses the
                 // latest setting.
                 _gamma.Gamma = gammaSld.Value;
                _gamma.ApplyInPlace(tempData);

                src = (byte*)bitmapData.Scan0.ToPointer();
                tempPointer = (byte*)tempData.Scan0.ToPointer();
                            //Copies processed data from tempPointer to scr
                             for (int y = 0; y < height; y++)
                                {
                                for (int x = 0; x < width; x++)
                                    {
                                    *src = *tempPointer;
                                    *(src + 1) = *(tempPointer + 1);
                                    *(src + 2) = *(tempPointer + 2);
                                    tempPointer += 3;
                                    src += pixelSize;
                                    }
                                    src += xOffset;
                                    tempPointer += tempData.Stride - width * 3;
                                }
                // Unlocked only after the copy back, because tempPointer points into the locked
                // buffer.
                c.UnlockBits(tempData);
                }
            }
        /// <summary>
        /// Minimum and Value are set before ValueChanged is hooked, so building the slider raises
        /// no parameter change.
        /// </summary>
        protected override void InitGUI()
            {
            filterTb.Text = "Gamma Correction";
            Height = 90;
            
            gammaSld = new Slider();
            gammaSld.HorizontalAlignment = HorizontalAlignment.Center;
            gammaSld.VerticalAlignment = VerticalAlignment.Top;
            gammaSld.Margin = new Thickness(0, 35, 0, 0);
            gammaSld.Minimum = 0.1;
            gammaSld.SmallChange = 0.01;
            gammaSld.Value = 1;
            gammaSld.Maximum = 5;
            gammaSld.Width = 300;
            gammaSld.ValueChanged += ParamChanged;
            filterGrid.Children.Add(gammaSld);

            gammaLbl = new Label();
            gammaLbl.HorizontalAlignment = HorizontalAlignment.Left;
            gammaLbl.VerticalAlignment = VerticalAlignment.Top;
            gammaLbl.Margin = new Thickness(30, 35, 0, 0);
            gammaLbl.Content = "1.0";
            filterGrid.Children.Add(gammaLbl);
            }

        /// <summary>
        /// Formats to two decimals, e.g. 1.5 shows as "1.50".
        /// </summary>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
            {
            gammaLbl.Content = gammaSld.Value.ToString("0.00");
            FltRack.OnParamChanged(this);
            }
        }
    }
