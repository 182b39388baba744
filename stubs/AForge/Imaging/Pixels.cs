// Working replacement for AForge.NET image processing: the pixel-loop helpers that every filter
// here shares (point operations, look-up tables, neighbourhood windows, colour-space conversions).

using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace AForge.Imaging
{
    /// <summary>
    /// Pixel access on locked bitmap data. Supported formats are 8 bpp (indexed, read as grey
    /// levels), 24 bpp and 32 bpp; bytes are in memory order B, G, R(, A). The alpha byte of a
    /// 32 bpp pixel is never changed.
    /// </summary>
    internal static unsafe class Pixels
    {
        /// <summary>Works on one pixel; p points at its first byte.</summary>
        internal delegate void PixelOp(byte* p);

        /// <summary>
        /// Computes one output value of one channel from its neighbourhood: window holds count
        /// values row by row, the centre pixel at count / 2.
        /// </summary>
        internal delegate byte WindowOp(byte[] window, int count);

        internal static int PixelSize(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.Format8bppIndexed:
                    return 1;
                case PixelFormat.Format24bppRgb:
                    return 3;
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb:
                    return 4;
                default:
                    throw new ArgumentException("Unsupported pixel format: " + format);
            }
        }

        /// <summary>The number of grey or colour channels (1 or 3) a filter works on.</summary>
        internal static int Channels(BitmapData data)
        {
            return Math.Min(PixelSize(data.PixelFormat), 3);
        }

        internal static void RequireColour(BitmapData data)
        {
            if (PixelSize(data.PixelFormat) < 3)
                throw new ArgumentException("A 24 or 32 bpp colour image is expected.");
        }

        internal static void RequireGray(BitmapData data)
        {
            if (data.PixelFormat != PixelFormat.Format8bppIndexed)
                throw new ArgumentException("An 8 bpp greyscale image is expected.");
        }

        internal static byte Clamp(double v)
        {
            return v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
        }

        /// <summary>Calls op once for every pixel, row by row.</summary>
        internal static void ForEachPixel(BitmapData data, PixelOp op)
        {
            int ps = PixelSize(data.PixelFormat);
            byte* row = (byte*)data.Scan0;
            for (int y = 0; y < data.Height; y++, row += data.Stride)
            {
                byte* p = row;
                for (int x = 0; x < data.Width; x++, p += ps)
                    op(p);
            }
        }

        /// <summary>Replaces each channel value v by luts[channel][v].</summary>
        internal static void MapChannels(BitmapData data, byte[][] luts)
        {
            int channels = Channels(data);
            ForEachPixel(data, p =>
            {
                for (int c = 0; c < channels; c++)
                    p[c] = luts[c][p[c]];
            });
        }

        /// <summary>The same table for every channel.</summary>
        internal static void MapChannels(BitmapData data, Func<int, double> map)
        {
            var lut = new byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = Clamp(map(v));
            MapChannels(data, new[] { lut, lut, lut });
        }

        /// <summary>One 256-bin histogram per channel.</summary>
        internal static int[][] Histograms(BitmapData data)
        {
            int channels = Channels(data);
            var hist = new int[channels][];
            for (int c = 0; c < channels; c++)
                hist[c] = new int[256];
            ForEachPixel(data, p =>
            {
                for (int c = 0; c < channels; c++)
                    hist[c][p[c]]++;
            });
            return hist;
        }

        /// <summary>
        /// For every pixel and channel of dst, fills a (2 * radius + 1)² window from source (a
        /// copy of dst's bytes taken before filtering; edges repeat the border pixels) and stores
        /// op's result.
        /// </summary>
        internal static void ForEachWindow(byte[] source, BitmapData dst, int radius, WindowOp op)
        {
            int ps = PixelSize(dst.PixelFormat);
            int channels = Math.Min(ps, 3);
            int width = dst.Width, height = dst.Height, stride = dst.Stride;
            int size = 2 * radius + 1;
            var window = new byte[size * size];
            byte* d = (byte*)dst.Scan0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        int n = 0;
                        for (int dy = -radius; dy <= radius; dy++)
                        {
                            int row = Math.Min(Math.Max(y + dy, 0), height - 1) * stride + c;
                            for (int dx = -radius; dx <= radius; dx++)
                                window[n++] = source[row + Math.Min(Math.Max(x + dx, 0), width - 1) * ps];
                        }
                        d[y * stride + x * ps + c] = op(window, n);
                    }
                }
            }
        }

        /// <summary>Convolves with a square kernel given row by row (side 2 * radius + 1).</summary>
        internal static void Convolve(byte[] source, BitmapData dst, double[] kernel)
        {
            int radius = ((int)Math.Sqrt(kernel.Length) - 1) / 2;
            ForEachWindow(source, dst, radius, (w, n) =>
            {
                double sum = 0;
                for (int i = 0; i < n; i++)
                    sum += kernel[i] * w[i];
                return Clamp(sum);
            });
        }

        /// <summary>
        /// A normalised Gaussian kernel of side 2 * (size / 2) + 1, row by row.
        /// </summary>
        internal static double[] GaussianKernel(double sigma, int size)
        {
            int r = Math.Max(size / 2, 0);
            int side = 2 * r + 1;
            var k = new double[side * side];
            double sum = 0;
            for (int y = -r, i = 0; y <= r; y++)
                for (int x = -r; x <= r; x++, i++)
                    sum += k[i] = Weight(Math.Sqrt(x * x + y * y), sigma, 2);
            for (int i = 0; i < k.Length; i++)
                k[i] /= sum;
            return k;
        }

        /// <summary>
        /// exp(-(d / factor)^power / 2), and 1 at distance 0 whatever the factor.
        /// </summary>
        internal static double Weight(double d, double factor, double power)
        {
            return d == 0 ? 1 : Math.Exp(-0.5 * Math.Pow(d / factor, power));
        }

        /// <summary>An 8 bpp bitmap whose palette maps index i to grey level i.</summary>
        internal static Bitmap NewGrayBitmap(int width, int height)
        {
            var bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = bmp.Palette;
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);
            bmp.Palette = palette;
            return bmp;
        }

        /// <summary>Linear map of v from one range to another, clamped to the input range.</summary>
        internal static float MapRange(float v, Range from, Range to)
        {
            if (v <= from.Min) return to.Min;
            if (v >= from.Max) return to.Max;
            return to.Min + (v - from.Min) * (to.Max - to.Min) / (from.Max - from.Min);
        }

        #region HSL

        /// <summary>Hue in degrees 0..360, saturation and luminance 0..1.</summary>
        internal static void ToHsl(byte r8, byte g8, byte b8, out float h, out float s, out float l)
        {
            float r = r8 / 255f, g = g8 / 255f, b = b8 / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            l = (max + min) / 2;
            if (max == min)
            {
                h = s = 0;
                return;
            }
            float d = max - min;
            s = l > 0.5f ? d / (2 - max - min) : d / (max + min);
            if (max == r) h = (g - b) / d + (g < b ? 6 : 0);
            else if (max == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h *= 60;
        }

        internal static void FromHsl(float h, float s, float l, byte* p)
        {
            if (s <= 0)
            {
                p[0] = p[1] = p[2] = Clamp(l * 255);
                return;
            }
            float q = l < 0.5f ? l * (1 + s) : l + s - l * s;
            float m = 2 * l - q;
            float hk = h / 360f;
            p[2] = Clamp(HueToChannel(m, q, hk + 1f / 3) * 255);
            p[1] = Clamp(HueToChannel(m, q, hk) * 255);
            p[0] = Clamp(HueToChannel(m, q, hk - 1f / 3) * 255);
        }

        private static float HueToChannel(float m, float q, float t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1f / 6) return m + (q - m) * 6 * t;
            if (t < 0.5f) return q;
            if (t < 2f / 3) return m + (q - m) * (2f / 3 - t) * 6;
            return m;
        }

        #endregion
    }
}
