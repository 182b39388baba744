// Working replacement for AForge.NET image processing: the tone and colour filters (greyscale,
// levels, contrast, gamma, histogram, HSL and YCbCr adjustments, colour keying, sepia).

using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// Converts a 24 or 32 bpp image to an 8 bpp grey image: grey = cr * R + cg * G + cb * B.
    /// </summary>
    public class Grayscale
    {
        private readonly double _cr, _cg, _cb;

        public Grayscale(double cr, double cg, double cb)
        {
            _cr = cr;
            _cg = cg;
            _cb = cb;
        }

        /// <summary>Returns a new 8 bpp bitmap with a grey palette.</summary>
        public unsafe Bitmap Apply(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            int ps = Pixels.PixelSize(imageData.PixelFormat);
            Bitmap result = Pixels.NewGrayBitmap(imageData.Width, imageData.Height);
            BitmapData dst = result.LockBits(new Rectangle(0, 0, result.Width, result.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                for (int y = 0; y < imageData.Height; y++)
                {
                    byte* s = (byte*)imageData.Scan0 + y * imageData.Stride;
                    byte* d = (byte*)dst.Scan0 + y * dst.Stride;
                    for (int x = 0; x < imageData.Width; x++, s += ps, d++)
                        *d = Pixels.Clamp(_cr * s[2] + _cg * s[1] + _cb * s[0]);
                }
            }
            finally
            {
                result.UnlockBits(dst);
            }
            return result;
        }
    }

    /// <summary>Stretches each channel's range of values to the full 0..255.</summary>
    public class ContrastStretch : BaseInPlaceFilter
    {
        protected override void ProcessFilter(BitmapData imageData)
        {
            int[][] hist = Pixels.Histograms(imageData);
            var luts = new byte[hist.Length][];
            for (int c = 0; c < hist.Length; c++)
            {
                int min = 0, max = 255;
                while (min < 255 && hist[c][min] == 0) min++;
                while (max > 0 && hist[c][max] == 0) max--;
                luts[c] = new byte[256];
                for (int v = 0; v < 256; v++)
                    luts[c][v] = max > min ? Pixels.Clamp((v - min) * 255.0 / (max - min)) : (byte)v;
            }
            Pixels.MapChannels(imageData, luts);
        }
    }

    /// <summary>Spreads each channel's values so that their cumulative histogram is linear.</summary>
    public class HistogramEqualization : BaseInPlaceFilter
    {
        protected override void ProcessFilter(BitmapData imageData)
        {
            int[][] hist = Pixels.Histograms(imageData);
            int total = imageData.Width * imageData.Height;
            var luts = new byte[hist.Length][];
            for (int c = 0; c < hist.Length; c++)
            {
                luts[c] = new byte[256];
                int cdfMin = 0;
                for (int v = 0; v < 256 && cdfMin == 0; v++)
                    cdfMin = hist[c][v];
                int cdf = 0;
                for (int v = 0; v < 256; v++)
                {
                    cdf += hist[c][v];
                    luts[c][v] = total > cdfMin ? Pixels.Clamp((cdf - cdfMin) * 255.0 / (total - cdfMin)) : (byte)v;
                }
            }
            Pixels.MapChannels(imageData, luts);
        }
    }

    /// <summary>
    /// Raises or lowers contrast around mid-grey. Factor runs -255..255; 0 leaves the image as it
    /// is, positive values raise contrast, negative ones lower it.
    /// </summary>
    public class ContrastCorrection : BaseInPlaceFilter
    {
        public int Factor { get; set; }

        public ContrastCorrection()
        {
        }

        public ContrastCorrection(int factor)
        {
            Factor = factor;
        }

        protected override void ProcessFilter(BitmapData imageData)
        {
            int c = Math.Max(-255, Math.Min(255, Factor));
            double f = 259.0 * (c + 255) / (255.0 * (259 - c));
            Pixels.MapChannels(imageData, v => f * (v - 128) + 128);
        }
    }

    /// <summary>Adds AdjustValue (-255..255) to every channel.</summary>
    public class BrightnessCorrection : BaseInPlaceFilter
    {
        public int AdjustValue { get; set; }

        protected override void ProcessFilter(BitmapData imageData)
        {
            Pixels.MapChannels(imageData, v => v + AdjustValue);
        }
    }

    /// <summary>
    /// Scales each pixel's HSL saturation by 1 + AdjustValue (-1..1): -1 gives grey, 0 leaves the
    /// image as it is, positive values make colours stronger.
    /// </summary>
    public class SaturationCorrection : BaseInPlaceFilter
    {
        public float AdjustValue { get; set; }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            float scale = 1 + AdjustValue;
            Pixels.ForEachPixel(imageData, p =>
            {
                float h, s, l;
                Pixels.ToHsl(p[2], p[1], p[0], out h, out s, out l);
                Pixels.FromHsl(h, Math.Max(0, Math.Min(1, s * scale)), l, p);
            });
        }
    }

    /// <summary>
    /// Gamma correction: v' = 255 * (v / 255)^(1 / Gamma); Gamma above 1 brightens, below 1
    /// darkens.
    /// </summary>
    public class GammaCorrection : BaseInPlaceFilter
    {
        public double Gamma { get; set; }

        public GammaCorrection()
        {
            Gamma = 1;
        }

        protected override void ProcessFilter(BitmapData imageData)
        {
            double exponent = 1 / Gamma;
            Pixels.MapChannels(imageData, v => 255 * Math.Pow(v / 255.0, exponent));
        }
    }

    /// <summary>Shifts every pixel's hue by Hue degrees, keeping saturation and luminance.</summary>
    public class HueModifier : BaseInPlaceFilter
    {
        public int Hue { get; set; }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            Pixels.ForEachPixel(imageData, p =>
            {
                float h, s, l;
                Pixels.ToHsl(p[2], p[1], p[0], out h, out s, out l);
                Pixels.FromHsl(((h + Hue) % 360 + 360) % 360, s, l, p);
            });
        }
    }

    /// <summary>
    /// Keeps the pixels whose hue (degrees 0..359; Min above Max wraps through 0), saturation and
    /// luminance (0..1) lie in the ranges and blackens the others; with FillOutsideRange false
    /// it blackens the pixels inside the ranges instead.
    /// </summary>
    public class HSLFiltering : BaseInPlaceFilter
    {
        public IntRange Hue { get; set; }
        public Range Saturation { get; set; }
        public Range Luminance { get; set; }
        public bool FillOutsideRange { get; set; }

        public HSLFiltering()
        {
            Hue = new IntRange(0, 359);
            Saturation = new Range(0, 1);
            Luminance = new Range(0, 1);
            FillOutsideRange = true;
        }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            IntRange hue = Hue;
            Range sat = Saturation, lum = Luminance;
            Pixels.ForEachPixel(imageData, p =>
            {
                float h, s, l;
                Pixels.ToHsl(p[2], p[1], p[0], out h, out s, out l);
                int hi = (int)h;
                bool hueInside = hue.Min <= hue.Max ? hue.IsInside(hi) : hi >= hue.Min || hi <= hue.Max;
                bool inside = hueInside && sat.IsInside(s) && lum.IsInside(l);
                if (inside != FillOutsideRange)
                    p[0] = p[1] = p[2] = 0;
            });
        }
    }

    /// <summary>
    /// Maps luminance and saturation (0..1) linearly from the In ranges to the Out ranges; values
    /// outside an In range go to the ends of the Out range.
    /// </summary>
    public class HSLLinear : BaseInPlaceFilter
    {
        public Range InLuminance { get; set; }
        public Range OutLuminance { get; set; }
        public Range InSaturation { get; set; }
        public Range OutSaturation { get; set; }

        public HSLLinear()
        {
            InLuminance = OutLuminance = InSaturation = OutSaturation = new Range(0, 1);
        }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            Range inL = InLuminance, outL = OutLuminance, inS = InSaturation, outS = OutSaturation;
            Pixels.ForEachPixel(imageData, p =>
            {
                float h, s, l;
                Pixels.ToHsl(p[2], p[1], p[0], out h, out s, out l);
                Pixels.FromHsl(h, Pixels.MapRange(s, inS, outS), Pixels.MapRange(l, inL, outL), p);
            });
        }
    }

    /// <summary>
    /// Maps Y (0..1) and Cb, Cr (-0.5..0.5; full-range BT.601) linearly from the In ranges to the
    /// Out ranges.
    /// </summary>
    public class YCbCrLinear : BaseInPlaceFilter
    {
        public Range InY { get; set; }
        public Range InCb { get; set; }
        public Range InCr { get; set; }
        public Range OutY { get; set; }
        public Range OutCb { get; set; }
        public Range OutCr { get; set; }

        public YCbCrLinear()
        {
            InY = OutY = new Range(0, 1);
            InCb = InCr = OutCb = OutCr = new Range(-0.5f, 0.5f);
        }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            Range inY = InY, inCb = InCb, inCr = InCr, outY = OutY, outCb = OutCb, outCr = OutCr;
            Pixels.ForEachPixel(imageData, p =>
            {
                float r = p[2] / 255f, g = p[1] / 255f, b = p[0] / 255f;
                float y = Pixels.MapRange(0.299f * r + 0.587f * g + 0.114f * b, inY, outY);
                float cb = Pixels.MapRange(-0.168736f * r - 0.331264f * g + 0.5f * b, inCb, outCb);
                float cr = Pixels.MapRange(0.5f * r - 0.418688f * g - 0.081312f * b, inCr, outCr);
                p[2] = Pixels.Clamp((y + 1.402f * cr) * 255);
                p[1] = Pixels.Clamp((y - 0.344136f * cb - 0.714136f * cr) * 255);
                p[0] = Pixels.Clamp((y + 1.772f * cb) * 255);
            });
        }
    }

    /// <summary>
    /// Keeps the pixels whose red, green and blue all lie in their ranges and fills the others
    /// (with FillOutsideRange false: fills those inside). Filled pixels become black, or, with
    /// FillGrayscale, their own grey level, so only the chosen colours stay coloured.
    /// </summary>
    public class ColorFiltering : BaseInPlaceFilter
    {
        public IntRange Red { get; set; }
        public IntRange Green { get; set; }
        public IntRange Blue { get; set; }
        public bool FillOutsideRange { get; set; }
        public bool FillGrayscale { get; set; }

        public ColorFiltering()
        {
            Red = Green = Blue = new IntRange(0, 255);
            FillOutsideRange = true;
        }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            IntRange red = Red, green = Green, blue = Blue;
            Pixels.ForEachPixel(imageData, p =>
            {
                bool inside = red.IsInside(p[2]) && green.IsInside(p[1]) && blue.IsInside(p[0]);
                if (inside == FillOutsideRange)
                    return;
                p[0] = p[1] = p[2] = FillGrayscale ? Pixels.Clamp(0.299 * p[2] + 0.587 * p[1] + 0.114 * p[0]) : (byte)0;
            });
        }
    }

    /// <summary>Rotates the colour channels once: red takes green's value, green blue's, blue red's.</summary>
    public class RotateChannels : BaseInPlaceFilter
    {
        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            Pixels.ForEachPixel(imageData, p =>
            {
                byte red = p[2];
                p[2] = p[1];
                p[1] = p[0];
                p[0] = red;
            });
        }
    }

    /// <summary>Gives the image the brown tone of old photographs (the usual sepia matrix).</summary>
    public class Sepia : BaseInPlaceFilter
    {
        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireColour(imageData);
            Pixels.ForEachPixel(imageData, p =>
            {
                int r = p[2], g = p[1], b = p[0];
                p[2] = Pixels.Clamp(0.393 * r + 0.769 * g + 0.189 * b);
                p[1] = Pixels.Clamp(0.349 * r + 0.686 * g + 0.168 * b);
                p[0] = Pixels.Clamp(0.272 * r + 0.534 * g + 0.131 * b);
            });
        }
    }
}
