/*
 * Runs AForge's grayscale watershed in place on a frame of 4-byte pixels. ApplyInPlace copies the
 * first byte of each pixel into a temporary 8-bit indexed bitmap, applies the watershed with 20
 * labels and 4-neighbour connectivity, and writes the result into the first three bytes of each
 * pixel, leaving the fourth unchanged. The filter objects are created when the control loads, and
 * the bypass checkbox skips processing.
 */
using System;
using System.Windows;
using AForge.Imaging.Filters;
using System.Drawing.Imaging;
using System.Drawing;

namespace Bralator.Filters
{
    public sealed class WatershedFilter : FilterBase
    {
        WatershedGrayscale _watershedGrayscale;
        WatershedPixel _watershedPixel;

        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
            _watershedGrayscale = new WatershedGrayscale();
            _watershedPixel = new WatershedPixel();
            InitGUI();
        }

        public override unsafe void ApplyInPlace(System.Drawing.Imaging.BitmapData bitmapData)
        {
            if (bypassChB.IsChecked == true) return;

            // The temporary 8-bit bitmap matches the frame's size so each source pixel has one
            // gray byte.
            var bmp = new System.Drawing.Bitmap(bitmapData.Width, bitmapData.Height, PixelFormat.Format8bppIndexed);

            try
            {
                var p = (byte*)(void*)bitmapData.Scan0;
                // Source rows are walked as contiguous 4-byte pixels, so the frame's stride must
                // equal Width * 4 for this end address to be right.
                var bytes = bitmapData.Height * bitmapData.Width * 4; //4 bytes per pixel
                var stopAddress = p + bytes;

                var bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);
                IntPtr bmpPtr = bmpData.Scan0;

                var p2 = (byte*)(void*)bmpPtr;

                // Only the first byte of each pixel, blue in 32-bit BGR order, becomes the gray
                // value.
                while (p < stopAddress)
                {
                    *p2 = *p;

                    p += 4;
                    p2 += 1;
                    // The 8-bit rows are padded to a multiple of 4 bytes, which p2 steps over.
                    if ((p2 - (byte*)bmpPtr) % bmpData.Stride == bitmapData.Width) p2 += bmpData.Stride - bitmapData.Width;
                }
                _watershedGrayscale.LabelCount = 20;
                _watershedGrayscale.NumberOfNeighbours = 4;
                // The watershed rewrites the locked 8-bit data, which the second pass reads back.
                _watershedGrayscale.ApplyInPlace(bmpData);

                // Both pointers restart at their buffers' starts so the second pass walks the
                // pixels in the same order.
                p = (byte*)(void*)bitmapData.Scan0;
                p2 = (byte*)(void*)bmpPtr;

                // The watershed value is written to blue, green and red, giving a gray result; the
                // fourth byte is not touched.
                while (p < stopAddress)
                {
                    *p = *p2;
                    *(p + 1) = *p2;
                    *(p + 2) = *p2;
                    p += 4; p2 += 1;
                    if ((p2 - (byte*)bmpPtr) % bmpData.Stride == bitmapData.Width) p2 += bmpData.Stride - bitmapData.Width;
                }


            }
            finally
            {
                // The temporary bitmap is disposed even when the watershed throws.
                if (bmp != null)
                    bmp.Dispose();
            }
        }
        protected override void InitGUI()
        {
            filterTb.Text = "Watershed";
            Height = 90;
        }
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
            FltRack.OnParamChanged(this);
        }
    }
}
