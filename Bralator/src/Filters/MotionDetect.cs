using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using AForge.Imaging;

namespace Bralator.Filters
{
    /// <summary>
    /// Marks what moved between consecutive frames. A pixel moved when its grey level differs from
    /// the previous frame's by more than DifferenceThreshold; the combo box picks how the motion
    /// is shown, one item per MotionProcessingAlgorithm. Reset drops the previous frame, so the
    /// next one only becomes the reference.
    /// </summary>
    public sealed class MotionDetect : FilterBase
    {
        private const int DifferenceThreshold = 15;
        // Grid processing splits the frame into GridSize x GridSize cells and highlights a cell
        // when more than MotionAmountToHighlight of its pixels moved.
        private const int GridSize = 16;
        private const double MotionAmountToHighlight = 0.15;
        // Blob processing frames only moving objects at least this wide and high.
        private const int MinObjectSize = 10;

        private static readonly Color HighlightColor = Color.Red;

        private ComboBox algorithmCb;
        private MotionProcessingAlgorithm _algorithm;
        private BlobCounter _blobCounter = new BlobCounter();

        // Grey levels of the previous frame, null until a frame has been seen since Reset.
        private byte[] _previous;
        private int _width;
        private int _height;

        /// <summary>
        /// Order is bypass, then the algorithm's combo index; SetParams reads the same indices.
        /// </summary>
        public override FilterParams GetParams()
        {
            return new FilterParams
                       {
                           FilterName = filterTb.Text,
                           State = FltState,
                           Params =
                               {
                                   bypassChB.IsChecked.ToString(),
                                   algorithmCb.SelectedIndex.ToString()
                               }
                       };
        }

        public override void SetParams(FilterParams pms)
        {
            try
            {
                filterTb.Text = pms.FilterName;
                bypassChB.IsChecked = bool.Parse(pms.Params[0]);
                algorithmCb.SelectedIndex = int.Parse(pms.Params[1]);
            }
            catch (FormatException)
            {
                Message.Error("Loading Motion Detector Filter Parameters Failed");
            }
        }

        /// <summary>
        /// The rack sets FltRack after construction.
        /// </summary>
        public MotionDetect()
        {
            InitGUI();
        }

        public void Reset()
        {
            _previous = null;
        }

        public override unsafe void ApplyInPlace(BitmapData bitmapData)
        {
            if (bypassChB.IsChecked == true) return;

            int pixelSize = bitmapData.PixelFormat == PixelFormat.Format24bppRgb ? 3 : 4;
            int width = bitmapData.Width;
            int height = bitmapData.Height;

            var current = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                byte* p = (byte*)bitmapData.Scan0 + y * bitmapData.Stride;
                for (int x = 0; x < width; x++, p += pixelSize)
                {
                    // Bytes are in B, G, R order.
                    current[y * width + x] = (byte)(.299 * p[2] + .587 * p[1] + .114 * p[0]);
                }
            }

            // A first frame, or one of another size, is only kept for comparison.
            if (_previous == null || width != _width || height != _height)
            {
                _previous = current;
                _width = width;
                _height = height;
                return;
            }

            var motion = new bool[width * height];
            for (int i = 0; i < motion.Length; i++)
            {
                motion[i] = Math.Abs(current[i] - _previous[i]) > DifferenceThreshold;
            }
            _previous = current;

            switch (_algorithm)
            {
                case MotionProcessingAlgorithm.MotionAreaHighlighting:
                    HighlightArea(bitmapData, pixelSize, motion);
                    break;
                case MotionProcessingAlgorithm.MotionBorderHighlighting:
                    HighlightBorder(bitmapData, pixelSize, motion);
                    break;
                case MotionProcessingAlgorithm.BlobCountingObjectsProcessing:
                    FrameObjects(bitmapData, motion);
                    break;
                case MotionProcessingAlgorithm.GridMotionAreaProcessing:
                    HighlightGrid(bitmapData, pixelSize, motion);
                    break;
            }
        }

        /// <summary>
        /// Colours every second moving pixel, in a checkerboard, so the picture stays visible.
        /// </summary>
        private unsafe void HighlightArea(BitmapData bitmapData, int pixelSize, bool[] motion)
        {
            int width = bitmapData.Width;
            for (int y = 0; y < bitmapData.Height; y++)
            {
                byte* p = (byte*)bitmapData.Scan0 + y * bitmapData.Stride;
                for (int x = 0; x < width; x++, p += pixelSize)
                {
                    if (motion[y * width + x] && (x + y) % 2 == 0) Mark(p);
                }
            }
        }

        /// <summary>
        /// Colours the moving pixels that touch a still pixel or the frame's edge.
        /// </summary>
        private unsafe void HighlightBorder(BitmapData bitmapData, int pixelSize, bool[] motion)
        {
            int width = bitmapData.Width;
            int height = bitmapData.Height;
            for (int y = 0; y < height; y++)
            {
                byte* p = (byte*)bitmapData.Scan0 + y * bitmapData.Stride;
                for (int x = 0; x < width; x++, p += pixelSize)
                {
                    int i = y * width + x;
                    if (!motion[i]) continue;
                    if (x == 0 || y == 0 || x == width - 1 || y == height - 1 ||
                        !motion[i - 1] || !motion[i + 1] || !motion[i - width] || !motion[i + width])
                    {
                        Mark(p);
                    }
                }
            }
        }

        /// <summary>
        /// Frames each moving object, found by the blob counter on a mask of the moving pixels.
        /// </summary>
        private unsafe void FrameObjects(BitmapData bitmapData, bool[] motion)
        {
            int width = bitmapData.Width;
            int height = bitmapData.Height;
            using (var mask = new Bitmap(width, height, PixelFormat.Format8bppIndexed))
            {
                BitmapData maskData = mask.LockBits(new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        byte* m = (byte*)maskData.Scan0 + y * maskData.Stride;
                        for (int x = 0; x < width; x++)
                        {
                            m[x] = motion[y * width + x] ? (byte)255 : (byte)0;
                        }
                    }
                    _blobCounter.ProcessImage(maskData);
                }
                finally
                {
                    mask.UnlockBits(maskData);
                }
            }

            foreach (Rectangle rect in _blobCounter.GetObjectsRectangles())
            {
                if (rect.Width >= MinObjectSize && rect.Height >= MinObjectSize)
                {
                    AForge.Imaging.Drawing.Rectangle(bitmapData, rect, HighlightColor);
                }
            }
        }

        /// <summary>
        /// Colours, as a checkerboard, the grid cells in which enough pixels moved.
        /// </summary>
        private unsafe void HighlightGrid(BitmapData bitmapData, int pixelSize, bool[] motion)
        {
            int width = bitmapData.Width;
            int height = bitmapData.Height;
            // Cell sides are rounded up, so the last row and column of cells may be smaller.
            int cellW = (width + GridSize - 1) / GridSize;
            int cellH = (height + GridSize - 1) / GridSize;
            var moving = new int[GridSize, GridSize];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (motion[y * width + x]) moving[y / cellH, x / cellW]++;
                }
            }

            for (int y = 0; y < height; y++)
            {
                byte* p = (byte*)bitmapData.Scan0 + y * bitmapData.Stride;
                int cy = y / cellH;
                int rows = Math.Min(cellH, height - cy * cellH);
                for (int x = 0; x < width; x++, p += pixelSize)
                {
                    int cx = x / cellW;
                    int cellPixels = rows * Math.Min(cellW, width - cx * cellW);
                    if ((x + y) % 2 == 0 && moving[cy, cx] > MotionAmountToHighlight * cellPixels) Mark(p);
                }
            }
        }

        private static unsafe void Mark(byte* p)
        {
            p[0] = HighlightColor.B;
            p[1] = HighlightColor.G;
            p[2] = HighlightColor.R;
        }

        /// <summary>
        /// The items follow MotionProcessingAlgorithm's order, which the index is cast to.
        /// </summary>
        protected override void InitGUI()
        {
            Height = 70;
            filterTb.Text = "Motion Detector";

            algorithmCb = new ComboBox
                              {
                                  VerticalAlignment = VerticalAlignment.Top,
                                  Margin = new Thickness(20, 35, 20, 0)
                              };
            algorithmCb.Items.Add(new ComboBoxItem { Content = "Motion Area Highlighting", IsSelected = true });
            algorithmCb.Items.Add(new ComboBoxItem { Content = "Motion Border Highlighting" });
            algorithmCb.Items.Add(new ComboBoxItem { Content = "Blob Counting Objects Processing" });
            algorithmCb.Items.Add(new ComboBoxItem { Content = "Grid Motion Area Processing" });
            // Attached after the first item is selected; the rack is not set yet at that point.
            algorithmCb.SelectionChanged += AlgorithmCbSelectionChanged;
            filterGrid.Children.Add(algorithmCb);
        }

        private void AlgorithmCbSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _algorithm = (MotionProcessingAlgorithm)algorithmCb.SelectedIndex;
            ParamChanged(sender, e);
        }
    }
}
