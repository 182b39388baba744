// Working replacement for AForge.NET image processing: global and local thresholding of 8 bpp
// grey images to black (0) and white (255).

using System;
using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// A filter that turns an 8 bpp grey image black and white: a pixel becomes white when it is
    /// above the threshold that Threshold(...) picks for it.
    /// </summary>
    public abstract class BaseThreshold : BaseInPlaceFilter
    {
        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireGray(imageData);
            int width = imageData.Width, height = imageData.Height, stride = imageData.Stride;
            byte* scan0 = (byte*)imageData.Scan0;
            var gray = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    gray[y * width + x] = scan0[y * stride + x];

            Func<int, int, double> threshold = Threshold(gray, width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    scan0[y * stride + x] = gray[y * width + x] > threshold(x, y) ? (byte)255 : (byte)0;
        }

        /// <summary>Returns the threshold at (x, y) for the grey levels given row by row.</summary>
        protected abstract Func<int, int, double> Threshold(byte[] gray, int width, int height);

        internal static int[] Histogram(byte[] gray)
        {
            var hist = new int[256];
            foreach (byte v in gray)
                hist[v]++;
            return hist;
        }

        /// <summary>
        /// Integral image of the values (squared if asked): entry (x, y) of a (width + 1) row
        /// holds the sum over all pixels left of x and above y.
        /// </summary>
        internal static double[] Integral(byte[] gray, int width, int height, bool squared)
        {
            var sum = new double[(width + 1) * (height + 1)];
            for (int y = 0; y < height; y++)
            {
                double row = 0;
                for (int x = 0; x < width; x++)
                {
                    double v = gray[y * width + x];
                    row += squared ? v * v : v;
                    sum[(y + 1) * (width + 1) + x + 1] = sum[y * (width + 1) + x + 1] + row;
                }
            }
            return sum;
        }

        /// <summary>The sum over the window of the given size centred on (x, y), cut at the edges.</summary>
        internal static double WindowSum(double[] integral, int width, int height, int x, int y, int windowSize, out int count)
        {
            int r = Math.Max(windowSize, 1) / 2;
            int x0 = Math.Max(x - r, 0), y0 = Math.Max(y - r, 0);
            int x1 = Math.Min(x + r + 1, width), y1 = Math.Min(y + r + 1, height);
            count = (x1 - x0) * (y1 - y0);
            int w = width + 1;
            return integral[y1 * w + x1] - integral[y0 * w + x1] - integral[y1 * w + x0] + integral[y0 * w + x0];
        }
    }

    /// <summary>Otsu's method: the global threshold that maximises the variance between the two classes.</summary>
    public class OtsuThreshold : BaseThreshold
    {
        protected override Func<int, int, double> Threshold(byte[] gray, int width, int height)
        {
            int[] hist = Histogram(gray);
            double total = gray.Length, sumAll = 0;
            for (int v = 0; v < 256; v++)
                sumAll += v * (double)hist[v];

            double sumLow = 0, weightLow = 0, best = -1;
            int t = 0;
            for (int k = 0; k < 256; k++)
            {
                weightLow += hist[k];
                sumLow += k * (double)hist[k];
                double weightHigh = total - weightLow;
                if (weightLow == 0 || weightHigh == 0)
                    continue;
                double diff = sumLow / weightLow - (sumAll - sumLow) / weightHigh;
                double between = weightLow * weightHigh * diff * diff;
                if (between > best)
                {
                    best = between;
                    t = k;
                }
            }
            return (x, y) => t;
        }
    }

    /// <summary>
    /// Simple image statistics: the mean grey level weighted by each pixel's gradient, the
    /// larger of its horizontal and vertical differences.
    /// </summary>
    public class SISThreshold : BaseThreshold
    {
        protected override Func<int, int, double> Threshold(byte[] gray, int width, int height)
        {
            double weights = 0, weighted = 0;
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int i = y * width + x;
                    int ex = Math.Abs(gray[i + 1] - gray[i - 1]);
                    int ey = Math.Abs(gray[i + width] - gray[i - width]);
                    int w = Math.Max(ex, ey);
                    weights += w;
                    weighted += w * (double)gray[i];
                }
            }
            double t = weights > 0 ? weighted / weights : 127;
            return (x, y) => t;
        }
    }

    /// <summary>
    /// The iterative (isodata) method: starting from the mean, the threshold moves to the midpoint
    /// of the means below and above it until it settles.
    /// </summary>
    public class IterativeThreshold : BaseThreshold
    {
        protected override Func<int, int, double> Threshold(byte[] gray, int width, int height)
        {
            int[] hist = Histogram(gray);
            double t = 0;
            for (int v = 0; v < 256; v++)
                t += v * (double)hist[v];
            t /= Math.Max(gray.Length, 1);

            for (int i = 0; i < 256; i++)
            {
                double sumLow = 0, nLow = 0, sumHigh = 0, nHigh = 0;
                for (int v = 0; v < 256; v++)
                {
                    if (v <= t) { sumLow += v * (double)hist[v]; nLow += hist[v]; }
                    else { sumHigh += v * (double)hist[v]; nHigh += hist[v]; }
                }
                double next = ((nLow > 0 ? sumLow / nLow : t) + (nHigh > 0 ? sumHigh / nHigh : t)) / 2;
                bool settled = Math.Abs(next - t) < 0.5;
                t = next;
                if (settled)
                    break;
            }
            double threshold = t;
            return (x, y) => threshold;
        }
    }

    /// <summary>
    /// Bradley's local thresholding: a pixel turns black unless it is brighter than the mean of
    /// the WindowSize x WindowSize window around it lowered by PixelBrightnessDifferenceLimit (a
    /// fraction of that mean).
    /// </summary>
    public class BradleyLocalThresholding : BaseThreshold
    {
        public int WindowSize { get; set; }
        public float PixelBrightnessDifferenceLimit { get; set; }

        public BradleyLocalThresholding()
        {
            WindowSize = 41;
            PixelBrightnessDifferenceLimit = 0.15f;
        }

        protected override Func<int, int, double> Threshold(byte[] gray, int width, int height)
        {
            double[] integral = Integral(gray, width, height, false);
            int size = WindowSize;
            double factor = 1 - PixelBrightnessDifferenceLimit;
            return (x, y) =>
            {
                int count;
                return WindowSum(integral, width, height, x, y, size, out count) / count * factor;
            };
        }
    }

    /// <summary>
    /// Sauvola's local thresholding: the threshold of each pixel is m * (1 + k * (s / 128 - 1)),
    /// with m and s the mean and standard deviation of the WindowSize x WindowSize window around
    /// it and k the WeightingFactor.
    /// </summary>
    public class SauvolaAdaptiveThresholding : BaseThreshold
    {
        public int WindowSize { get; set; }
        public double WeightingFactor { get; set; }

        public SauvolaAdaptiveThresholding()
        {
            WindowSize = 15;
            WeightingFactor = 0.2;
        }

        protected override Func<int, int, double> Threshold(byte[] gray, int width, int height)
        {
            double[] integral = Integral(gray, width, height, false);
            double[] squares = Integral(gray, width, height, true);
            int size = WindowSize;
            double k = WeightingFactor;
            return (x, y) =>
            {
                int count;
                double mean = WindowSum(integral, width, height, x, y, size, out count) / count;
                double variance = WindowSum(squares, width, height, x, y, size, out count) / count - mean * mean;
                double deviation = Math.Sqrt(Math.Max(variance, 0));
                return mean * (1 + k * (deviation / 128 - 1));
            };
        }
    }
}
