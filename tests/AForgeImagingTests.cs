using System.Drawing;
using System.Drawing.Imaging;
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using Xunit;

namespace Bralator.Tests
{
    /// <summary>
    /// The pixel work of stubs/AForge, in the formats the filters hand it: the rack locks frames at
    /// 32 bpp, the thresholds run on the 8 bpp grey copy that Grayscale makes.
    /// </summary>
    public class AForgeImagingTests
    {
        // A 7 x 5 frame: the left part dark grey (40), the right part light grey (200) from x = 4.
        private static Bitmap TwoLevelFrame()
        {
            var bmp = new Bitmap(7, 5, PixelFormat.Format32bppArgb);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 7; x++)
                    bmp.SetPixel(x, y, x < 4 ? Color.FromArgb(40, 40, 40) : Color.FromArgb(200, 200, 200));
            return bmp;
        }

        private static Bitmap Gray(Bitmap frame)
        {
            BitmapData data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, frame.PixelFormat);
            try
            {
                return new Grayscale(0.299, 0.587, 0.114).Apply(data);
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }

        // The global thresholds split the two levels; 8 bpp pixels read back through the palette.
        [Theory]
        [InlineData(typeof(OtsuThreshold))]
        [InlineData(typeof(SISThreshold))]
        [InlineData(typeof(IterativeThreshold))]
        public void GlobalThresholdsSplitDarkFromLight(System.Type threshold)
        {
            using (Bitmap gray = Gray(TwoLevelFrame()))
            {
                Assert.Equal(PixelFormat.Format8bppIndexed, gray.PixelFormat);
                ((BaseInPlaceFilter)System.Activator.CreateInstance(threshold)).ApplyInPlace(gray);
                Assert.Equal(0, gray.GetPixel(3, 2).R);
                Assert.Equal(255, gray.GetPixel(4, 2).R);
            }
        }

        // Separate regions are separate blobs, each with its bounding box.
        [Fact]
        public void BlobCounterBoundsEachRegion()
        {
            using (var bmp = new Bitmap(10, 8, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Black);
                    g.FillRectangle(Brushes.White, 1, 1, 3, 2);
                    g.FillRectangle(Brushes.White, 6, 4, 2, 3);
                }
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, 10, 8), ImageLockMode.ReadWrite, bmp.PixelFormat);
                var counter = new BlobCounter();
                counter.ProcessImage(data);
                bmp.UnlockBits(data);
                Assert.Equal(new[] { new Rectangle(1, 1, 3, 2), new Rectangle(6, 4, 2, 3) }, counter.GetObjectsRectangles());
            }
        }

        // Pixels outside the range are filled, black or in their own grey; inside ones stay.
        [Fact]
        public void ColorFilteringFillsOutsideTheRange()
        {
            using (var bmp = new Bitmap(2, 1, PixelFormat.Format32bppArgb))
            {
                bmp.SetPixel(0, 0, Color.FromArgb(220, 30, 30));
                bmp.SetPixel(1, 0, Color.FromArgb(30, 30, 220));
                var filter = new ColorFiltering { Red = new IntRange(150, 255) };
                filter.ApplyInPlace(bmp);
                Assert.Equal(Color.FromArgb(220, 30, 30).ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1, 0).ToArgb());

                bmp.SetPixel(1, 0, Color.FromArgb(30, 30, 220));
                filter.FillGrayscale = true;
                filter.ApplyInPlace(bmp);
                Assert.Equal(Color.FromArgb(52, 52, 52).ToArgb(), bmp.GetPixel(1, 0).ToArgb());
            }
        }

        // Erosion removes a lone bright pixel, dilatation grows it to its 3 x 3 square.
        [Fact]
        public void ErosionAndDilatationUseTheThreeByThreeSquare()
        {
            using (var bmp = new Bitmap(5, 5, PixelFormat.Format24bppRgb))
            {
                bmp.SetPixel(2, 2, Color.White);
                using (Bitmap grown = new Dilatation().Apply(bmp))
                using (Bitmap eroded = new Erosion().Apply(bmp))
                {
                    Assert.Equal(255, grown.GetPixel(1, 3).R);
                    Assert.Equal(0, grown.GetPixel(0, 2).R);
                    Assert.Equal(0, eroded.GetPixel(2, 2).R);
                }
            }
        }
    }
}
