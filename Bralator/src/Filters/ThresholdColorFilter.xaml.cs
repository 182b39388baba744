/*
 * A window whose sliders drive an in-place color tint applied only to pixels with luminance near a
 * chosen threshold. The gang checkbox makes the red slider also set green and blue. ApplyInPlace
 * reads all four slider values once, then walks the buffer one 32-bit pixel at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Bralator.Filters
{
	/// <summary>
	/// Interaction logic for ThresholdColorFilter.xaml
	/// </summary>
	public partial class ThresholdColorFilter : Window
	{
		public ThresholdColorFilter()
		{
			this.InitializeComponent();
		}

		private void RedSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
            // IsChecked is a nullable bool, so only an explicit false skips the copy.
            if (gangChB.IsChecked == false) return;
            blueSld.Value = greenSld.Value = redSld.Value;
		}

		unsafe public void ApplyInPlace(IntPtr buffer, int width, int height)
		{
            double red = redSld.Value, green = greenSld.Value, blue = blueSld.Value, thr = thrSlider.Value;

            // With all three factors zero no channel would change, so the pass is skipped.
            if (red == 0 && green == 0 && blue == 0) return;

            byte r, g, b;
            // The pointer advances once per pixel with no row padding, so the buffer must hold
            // width*height tightly packed ints.
            int* pt = (int*)buffer.ToPointer();
            for (int j = 0; j < height; ++j)
            {
                for (int i = 0; i < width; ++i)
                {
                    r = (byte)((*pt & 0x00FF0000) >> 16);
                    g = (byte)((*pt & 0x0000FF00) >> 8);
                    b = (byte)(*pt & 0x000000FF);

                    // Weighted luminance, e.g. r=g=b=100 gives 100.
                    var lum = (byte)((r * 0.30) + (g * 0.59) + (b * 0.11));

                    // Only pixels with luminance strictly within 20 of the threshold are tinted;
                    // with thr=100, lum 81 through 119 qualify.
                    if (thr + 20 > lum && thr - 20 < lum)
                    {
                        if (red != 0)
                        {
                            if (red > 0)
                            {
                                // A positive factor moves the channel toward 255 by that fraction,
                                // e.g. r=100, red=0.5 adds 77 to give 177.
                                r += (byte)(red * (255 - r));
                            }
                            else
                            {
                                // A negative factor scales by the current value, moving the
                                // channel toward 0.
                                r += (byte)(red * r);
                            }
                        }

                        if (green != 0)
                        {
                            if (green > 0)
                            {
                                g += (byte)(green * (255 - g));
                            }
                            else
                            {
                                g += (byte)(green * g);
                            }
                        }

                        if (blue != 0)
                        {
                            if (blue > 0)
                            {
                                b += (byte)(blue * (255 - b));
                            }
                            else
                            {
                                b += (byte)(blue * b);
                            }
                        }

                        *pt = (r << 16) | (g << 8) | b;
                    }
                    // Pixels outside the band are skipped but still stepped past.
                    ++pt;
                }
            }
		}
	}
}
