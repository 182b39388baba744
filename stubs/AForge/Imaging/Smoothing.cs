// Working replacement for AForge.NET image processing: the neighbourhood filters (blurs,
// smoothing, sharpening). Each channel is filtered on its own; edges repeat the border pixels.

using System;
using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    /// <summary>Blurs with a 5 x 5 binomial kernel (rows and columns weighted 1 4 6 4 1).</summary>
    public class Blur : BaseUsingCopyPartialFilter
    {
        private static readonly double[] Kernel = Binomial();

        private static double[] Binomial()
        {
            double[] w = { 1, 4, 6, 4, 1 };
            var k = new double[25];
            for (int i = 0; i < 25; i++)
                k[i] = w[i / 5] * w[i % 5] / 256;
            return k;
        }

        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.Convolve(source, destination, Kernel);
        }
    }

    /// <summary>Blurs with a Gaussian kernel of the given sigma and size (side 2 * (size / 2) + 1).</summary>
    public class GaussianBlur : BaseUsingCopyPartialFilter
    {
        private readonly double _sigma;
        private readonly int _size;

        public GaussianBlur(double sigma, int size)
        {
            _sigma = sigma;
            _size = size;
        }

        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.Convolve(source, destination, Pixels.GaussianKernel(_sigma, _size));
        }
    }

    /// <summary>
    /// Sharpens by adding back what a Gaussian blur of the given sigma and size takes away: the
    /// kernel is twice the identity minus the Gaussian.
    /// </summary>
    public class GaussianSharpen : BaseUsingCopyPartialFilter
    {
        public double Sigma { get; set; }
        public int Size { get; set; }

        public GaussianSharpen()
        {
            Sigma = 1.4;
            Size = 5;
        }

        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            double[] kernel = Pixels.GaussianKernel(Sigma, Size);
            for (int i = 0; i < kernel.Length; i++)
                kernel[i] = -kernel[i];
            kernel[kernel.Length / 2] += 2;
            Pixels.Convolve(source, destination, kernel);
        }
    }

    /// <summary>Sharpens with the 3 x 3 Laplacian kernel 0 -1 0 / -1 5 -1 / 0 -1 0.</summary>
    public class Sharpen : BaseUsingCopyPartialFilter
    {
        private static readonly double[] Kernel = { 0, -1, 0, -1, 5, -1, 0, -1, 0 };

        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.Convolve(source, destination, Kernel);
        }
    }

    /// <summary>Replaces each value by the median of its 3 x 3 neighbourhood.</summary>
    public class Median : BaseUsingCopyPartialFilter
    {
        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.ForEachWindow(source, destination, 1, (w, n) =>
            {
                Array.Sort(w, 0, n);
                return w[n / 2];
            });
        }
    }

    /// <summary>
    /// Conservative smoothing: a value above the largest or below the smallest of its eight
    /// neighbours is pulled back to that limit, so lone spikes go and edges stay.
    /// </summary>
    public class ConservativeSmoothing : BaseUsingCopyPartialFilter
    {
        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.ForEachWindow(source, destination, 1, (w, n) =>
            {
                byte min = 255, max = 0;
                for (int i = 0; i < n; i++)
                {
                    if (i == n / 2) continue;
                    if (w[i] < min) min = w[i];
                    if (w[i] > max) max = w[i];
                }
                byte centre = w[n / 2];
                return centre > max ? max : centre < min ? min : centre;
            });
        }
    }

    /// <summary>
    /// Bilateral smoothing over a KernelSize x KernelSize window: each neighbour is weighted by
    /// exp(-(d / SpatialFactor)² / 2) for its distance d and exp(-(c / ColorFactor)^ColorPower / 2)
    /// for its difference c from the centre value, so edges are kept while flat areas smooth.
    /// </summary>
    public class BilateralSmoothing : BaseUsingCopyPartialFilter
    {
        public int KernelSize { get; set; }
        public double SpatialFactor { get; set; }
        public double ColorFactor { get; set; }
        public double ColorPower { get; set; }

        public BilateralSmoothing()
        {
            KernelSize = 9;
            SpatialFactor = 10;
            ColorFactor = 50;
            ColorPower = 2;
        }

        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            int r = Math.Max(KernelSize / 2, 0), side = 2 * r + 1;
            var spatial = new double[side * side];
            for (int i = 0; i < spatial.Length; i++)
                spatial[i] = Pixels.Weight(Math.Sqrt((i / side - r) * (i / side - r) + (i % side - r) * (i % side - r)), SpatialFactor, 2);
            var colour = new double[256];
            for (int c = 0; c < 256; c++)
                colour[c] = Pixels.Weight(c, ColorFactor, ColorPower);

            Pixels.ForEachWindow(source, destination, r, (w, n) =>
            {
                int centre = w[n / 2];
                double sum = 0, weights = 0;
                for (int i = 0; i < n; i++)
                {
                    double weight = spatial[i] * colour[Math.Abs(w[i] - centre)];
                    sum += weight * w[i];
                    weights += weight;
                }
                return Pixels.Clamp(sum / weights);
            });
        }
    }
}
