// Working replacement for AForge.NET image processing: grey-level morphology with a 3 x 3 square,
// each channel on its own.

using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    /// <summary>Each value becomes the smallest in its 3 x 3 neighbourhood: dark areas grow.</summary>
    public class Erosion : BaseUsingCopyPartialFilter
    {
        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.ForEachWindow(source, destination, 1, (w, n) =>
            {
                byte min = 255;
                for (int i = 0; i < n; i++)
                    if (w[i] < min) min = w[i];
                return min;
            });
        }
    }

    /// <summary>Each value becomes the largest in its 3 x 3 neighbourhood: bright areas grow.</summary>
    public class Dilatation : BaseUsingCopyPartialFilter
    {
        protected override void ProcessFilter(byte[] source, BitmapData destination)
        {
            Pixels.ForEachWindow(source, destination, 1, (w, n) =>
            {
                byte max = 0;
                for (int i = 0; i < n; i++)
                    if (w[i] > max) max = w[i];
                return max;
            });
        }
    }

    /// <summary>Erosion then dilatation: removes bright specks smaller than the square.</summary>
    public class Opening : BaseInPlaceFilter
    {
        private readonly Erosion _erosion = new Erosion();
        private readonly Dilatation _dilatation = new Dilatation();

        protected override void ProcessFilter(BitmapData imageData)
        {
            _erosion.ApplyInPlace(imageData);
            _dilatation.ApplyInPlace(imageData);
        }
    }

    /// <summary>Dilatation then erosion: fills dark specks and gaps smaller than the square.</summary>
    public class Closing : BaseInPlaceFilter
    {
        private readonly Erosion _erosion = new Erosion();
        private readonly Dilatation _dilatation = new Dilatation();

        protected override void ProcessFilter(BitmapData imageData)
        {
            _dilatation.ApplyInPlace(imageData);
            _erosion.ApplyInPlace(imageData);
        }
    }
}
