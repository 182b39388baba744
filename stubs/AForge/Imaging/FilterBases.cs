// Working replacement for AForge.NET image processing: the filter bases with the Apply and
// ApplyInPlace overloads the program calls.

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// A filter that changes an image's pixels in place, keeping its size and pixel format.
    /// </summary>
    public abstract class BaseInPlaceFilter
    {
        /// <summary>Returns a filtered copy; the source is left as it is.</summary>
        public Bitmap Apply(Bitmap image)
        {
            Bitmap copy = image.Clone(new Rectangle(0, 0, image.Width, image.Height), image.PixelFormat);
            ApplyInPlace(copy);
            return copy;
        }

        public void ApplyInPlace(Bitmap image)
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                ImageLockMode.ReadWrite, image.PixelFormat);
            try
            {
                ApplyInPlace(data);
            }
            finally
            {
                image.UnlockBits(data);
            }
        }

        public void ApplyInPlace(BitmapData imageData)
        {
            ProcessFilter(imageData);
        }

        protected abstract void ProcessFilter(BitmapData imageData);
    }

    /// <summary>
    /// An in-place filter whose output pixels depend on their neighbours: it reads from a copy
    /// of the image taken before it starts writing.
    /// </summary>
    public abstract class BaseUsingCopyPartialFilter : BaseInPlaceFilter
    {
        protected sealed override void ProcessFilter(BitmapData imageData)
        {
            // A region locked inside a larger bitmap keeps the bitmap's stride, so its last row
            // is copied only up to its own width; past that the bitmap may already end.
            var source = new byte[imageData.Stride * imageData.Height];
            Marshal.Copy(imageData.Scan0, source, 0, imageData.Stride * (imageData.Height - 1) + imageData.Width * Pixels.PixelSize(imageData.PixelFormat));
            ProcessFilter(source, imageData);
        }

        /// <summary>source holds destination's bytes as they were, with the same stride.</summary>
        protected abstract void ProcessFilter(byte[] source, BitmapData destination);
    }
}
