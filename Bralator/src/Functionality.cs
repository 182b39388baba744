/*
 * Merges a list of equally sized bitmaps into one by computing each output pixel from the matching
 * pixels of all inputs, using a plain mean, a gradient-weighted mean or a median. Each public
 * method passes a pixel rule to Stack. Stack checks the sizes, locks the bitmaps and walks every
 * pixel, giving the rule one pointer per input plus the output pixel. Buffers that a rule needs
 * are allocated once per call and captured, so every pixel reuses them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Controls;

namespace Bralator
{
    public class Functionality
    {
        /// <summary>
        /// Per-pixel mean of equally sized bitmaps. Returns null for an empty list or mixed sizes.
        /// </summary>
        public unsafe static Bitmap Average(List<Bitmap> bitmaps, ProgressBar pb)
        {
            return Stack(bitmaps, pb, delegate(byte*[] ptrs, int width, int height, int x, int y, byte* dst)
            {
                for (int c = 0; c < 4; ++c)
                {
                    int sum = 0;
                    for (int k = 0; k < ptrs.Length; ++k)
                    {
                        sum += ptrs[k][c];
                    }
                    // Integer division truncates: the values 10, 11 and 11 sum to 32 and give 10.
                    dst[c] = (byte)(sum / ptrs.Length);
                }
            });
        }

        /// <summary>
        /// Per-pixel mean weighted by each image's local gradient within radius, so the sharpest
        /// image counts most. Where no image has a gradient, the plain mean is taken.
        /// </summary>
        public unsafe static Bitmap WAVG(List<Bitmap> bitmaps, int radius, ProgressBar pb)
        {
            // Allocated once and captured, so every pixel overwrites the same weights; its length
            // equals the count Stack uses for ptrs.
            double[] weights = new double[bitmaps == null ? 0 : bitmaps.Count];
            return Stack(bitmaps, pb, delegate(byte*[] ptrs, int width, int height, int x, int y, byte* dst)
            {
                double total = 0;
                for (int k = 0; k < ptrs.Length; ++k)
                {
                    // A flat neighbourhood weighs 0, so an image with a sharp edge at this pixel
                    // dominates; with weights 0 and 10 the output equals the second image's pixel.
                    weights[k] = GetNormalizedPixelGradient(ptrs[k], width, height, x, y, radius);
                    total += weights[k];
                }
                for (int c = 0; c < 4; ++c)
                {
                    double sum = 0;
                    for (int k = 0; k < ptrs.Length; ++k)
                    {
                        sum += total > 0 ? weights[k] * ptrs[k][c] : ptrs[k][c];
                    }
                    // When total is 0, which includes radius 0, each weight falls back to 1 and
                    // the divisor to the image count.
                    dst[c] = (byte)Math.Round(sum / (total > 0 ? total : ptrs.Length));
                }
            });
        }

        /// <summary>
        /// Per-pixel median of each channel. An even count takes the mean of the two middle values.
        /// </summary>
        public unsafe static Bitmap Median(List<Bitmap> bitmaps, ProgressBar pb)
        {
            // One slot per image, reused for every channel and pixel; Array.Sort orders exactly
            // these n values.
            byte[] values = new byte[bitmaps == null ? 0 : bitmaps.Count];
            return Stack(bitmaps, pb, delegate(byte*[] ptrs, int width, int height, int x, int y, byte* dst)
            {
                int n = ptrs.Length;
                for (int c = 0; c < 4; ++c)
                {
                    for (int k = 0; k < n; ++k)
                    {
                        values[k] = ptrs[k][c];
                    }
                    Array.Sort(values);
                    // For n = 4 the indices are 1 and 2; for n = 3 both are 1, so an odd count
                    // yields the true middle value.
                    dst[c] = (byte)((values[(n - 1) / 2] + values[n / 2]) / 2);
                }
            });
        }

        /// <summary>
        /// Receives one pointer per image at pixel (x, y), the image size for neighbourhood
        /// lookups, and the output pixel to fill; ptrs is reused for the next pixel, so a rule must
        /// not keep it.
        /// </summary>
        private unsafe delegate void PixelMerge(byte*[] ptrs, int width, int height, int x, int y, byte* dst);

        /// <summary>
        /// Locks every bitmap as 32 bits per pixel (rows exactly width*4 bytes, as the gradient
        /// helper needs), merges them pixel by pixel into a new bitmap and moves the progress bar
        /// from 0 to its maximum row by row.
        /// </summary>
        private unsafe static Bitmap Stack(List<Bitmap> bitmaps, ProgressBar pb, PixelMerge merge)
        {
            // An empty list or any size mismatch returns null before anything is locked.
            if (bitmaps == null || bitmaps.Count == 0)
                return null;
            int width = bitmaps[0].Width;
            int height = bitmaps[0].Height;
            foreach (Bitmap b in bitmaps)
            {
                if (b.Width != width || b.Height != height)
                    return null;
            }
            Rectangle rect = new Rectangle(0, 0, width, height);
            Bitmap res = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData resData = res.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            BitmapData[] data = new BitmapData[bitmaps.Count];
            byte*[] ptrs = new byte*[bitmaps.Count];
            try
            {
                for (int k = 0; k < bitmaps.Count; ++k)
                {
                    data[k] = bitmaps[k].LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                }
                pb.Value = 0;
                for (int y = 0; y < height; ++y)
                {
                    // Output rows are addressed through Stride, and each step of x advances 4
                    // bytes, one BGRA pixel.
                    byte* dst = (byte*)resData.Scan0 + y * resData.Stride;
                    for (int x = 0; x < width; ++x, dst += 4)
                    {
                        for (int k = 0; k < data.Length; ++k)
                        {
                            ptrs[k] = (byte*)data[k].Scan0 + y * data[k].Stride + x * 4;
                        }
                        merge(ptrs, width, height, x, y, dst);
                    }
                    // Multiplying before dividing keeps the fraction: a Maximum of 100 and a
                    // height of 200 give 25 after row 49.
                    pb.Value = pb.Maximum * (y + 1) / height;
                    HelperClass.DoEvents();
                }
            }
            finally
            {
                // Only bitmaps whose LockBits succeeded are unlocked, so a failure partway through
                // still releases the earlier locks.
                for (int k = 0; k < data.Length; ++k)
                {
                    if (data[k] != null)
                        bitmaps[k].UnlockBits(data[k]);
                }
                res.UnlockBits(resData);
            }
            return res;
        }

        /// <summary>
        /// Sums the absolute gray differences between the center and up to radius neighbours,
        /// horizontally and vertically, and returns the length of that vector; radius 1, center
        /// 100, left 90, right 100, up 100 and down 130 give totals 10 and 30, about 31.6.
        /// </summary>
        private unsafe static double GetNormalizedPixelGradient(byte* ptr, int width, int height, int x, int y, int radius)
        {
            byte centerColor = 0;
            byte[] dx = new byte[radius];
            byte[] dx1 = new byte[radius];
            byte[] dy = new byte[radius];
            byte[] dy1 = new byte[radius];
            centerColor = GetDirtyGrayValue(ptr);

            for (int i = 0; i < radius; ++i)
            {
                // A neighbour past an edge copies the center value and so adds nothing to the
                // sums.
                if (x < (width - i - 1))
                {
                    dx1[i] = GetDirtyGrayValue(ptr + 4 * (i + 1));
                }
                else
                {
                    dx1[i] = centerColor;
                }
                if (x > i)
                {
                    dx[i] = GetDirtyGrayValue(ptr - 4 * (i + 1));
                }
                else
                {
                    dx[i] = centerColor;
                }
                if (y > i)
                {
                    // Stepping one row as width * 4 bytes relies on the 32-bit lock made by Stack.
                    dy[i] = GetDirtyGrayValue(ptr - width * 4 * (i + 1));
                }
                else
                {
                    dy[i] = centerColor;
                }
                if (y < (height - 1 - i))
                {
                    dy1[i] = GetDirtyGrayValue(ptr + width * 4 * (i + 1));
                }
                else
                {
                    dy1[i] = centerColor;
                }
            }

            int totalx = 0;
            int totaly = 0;
            for (int i = 0; i < radius; ++i)
            {
                totalx += (Math.Abs(centerColor - dx[i]) + Math.Abs(centerColor - dx1[i]));
                totaly += (Math.Abs(centerColor - dy[i]) + Math.Abs(centerColor - dy1[i]));
            }
            return Math.Sqrt(totalx * totalx + totaly * totaly);
        }

        private unsafe static byte GetDirtyGrayValue(byte* ptr)
        {
            // Averages the three color bytes and ignores alpha at offset 3; the int sum cannot
            // overflow before the division.
            return (byte)((ptr[0] + ptr[1] + ptr[2]) / 3);
        }

        private unsafe static void SetWhitePoint(byte* ptr)
        {
            ptr[0] = 255;
            ptr[1] = 255;
            ptr[2] = 255;
        }
    }
}
