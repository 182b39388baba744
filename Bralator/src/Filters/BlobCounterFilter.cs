/*
 * Counts blobs in a frame with AForge's BlobCounter and outlines in red each blob whose bounding
 * box fits both the width range and the height range set on two range sliders. A large label shows
 * how many blobs matched. ApplyInPlace draws onto the caller's bitmap data directly, so the frame
 * leaves the filter already marked. GetParams and SetParams move the filter's state as a flat
 * string list, and the positions in that list must agree between the two methods. Dragging a
 * slider thumb refreshes the min and max labels and asks the owning FilterRack to re-run through
 * OnParamChanged.
 */
#region using directives

using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AForge.Imaging;

#endregion

namespace Bralator.Filters
{
    public sealed class BlobCounterFilter : FilterBase
    {
        #region fields declaration

        private Label _countLbl;
        private BlobCounter _blobCounter;
        /// <summary>
        /// Holds the bounding rectangles of every blob found in the latest frame, before the size
        /// test; each ApplyInPlace call replaces them.
        /// </summary>
        private Rectangle[] _rects;

        /// <summary>
        /// The left and right positions are the inclusive lower and upper pixel bounds that
        /// ApplyInPlace uses for blob width on this slider and for blob height on the other.
        /// </summary>
        private RangeSlider widthSlider;
        private RangeSlider heightSlider;

        private Label widthLbl;
        private Label heightLbl;

        /// <summary>
        /// These four labels echo the slider bounds; GetParams saves their text verbatim and
        /// SetParams restores it.
        /// </summary>
        private Label maxWidthLbl;
        private Label minWidthLbl;
        private Label maxHeightLbl;
        private Label minHeightLbl;

        #endregion

        #region methods implementation

        /// <summary>
        /// The order is fixed: bypass flag, width left and right, height left and right, then max
        /// width, min width, max height and min height label text. SetParams reads the same
        /// indices, so any change here must be mirrored there.
        /// </summary>
        public override FilterParams GetParams() { return new FilterParams
                                                              {
                                                                  FilterName = filterTb.Text, 
                                                                  State      = FltState,
                                                                  Params = { bypassChB.IsChecked.ToString(),
                                                                             widthSlider.LeftPosition.ToString(),
                                                                             widthSlider.RightPosition.ToString(),
                                                                             heightSlider.LeftPosition.ToString(),
                                                                             heightSlider.RightPosition.ToString(),
                                                                             maxWidthLbl.Content.ToString(),
                                                                             minWidthLbl.Content.ToString(),
                                                                             maxHeightLbl.Content.ToString(),
                                                                             minHeightLbl.Content.ToString()
                                                                           }
                                                              }; }

        public override void SetParams(FilterParams pms) {
            try
            {
                filterTb.Text           = pms.FilterName;
                // Fields are assigned in order, so if a later entry fails to parse, the
                // FormatException handler reports it while the entries before it stay applied.
                bypassChB.IsChecked     = bool.Parse(pms.Params[0]);
                widthSlider.LeftPosition  = int.Parse(pms.Params[1]);
                widthSlider.RightPosition = int.Parse(pms.Params[2]);
                heightSlider.LeftPosition  = int.Parse(pms.Params[3]);
                heightSlider.RightPosition = int.Parse(pms.Params[4]);
                maxWidthLbl.Content      = pms.Params[5];
                minWidthLbl.Content      = pms.Params[6];
                maxHeightLbl.Content     = pms.Params[7];
                minHeightLbl.Content     = pms.Params[8];
            }
            catch (System.FormatException)
            {
                Message.Error("Loading Thresholding Filter Parameters Failed");
            }
        }

        public BlobCounterFilter(FilterRack fr)
        {
            // The rack is stored before InitGUI because the thumb handlers wired there call
            // FltRack.OnParamChanged.
            FltRack = fr;
            InitGUI();
            _blobCounter = new BlobCounter();
        }

        protected override void FilterLoaded(object sender, RoutedEventArgs e) { base.FilterLoaded(sender, e); }

        public override void ApplyInPlace(System.Drawing.Imaging.BitmapData bitmapData)
        {
            // Only an explicitly checked bypass box skips processing; an unchecked or
            // indeterminate box lets the frame through to counting.
            if (bypassChB.IsChecked == true && bypassChB.IsChecked != null) return;

            // ProcessImage labels the connected objects in the frame, and GetObjectsRectangles
            // then returns one bounding box per object.
            _blobCounter.ProcessImage(bitmapData);
            _rects = _blobCounter.GetObjectsRectangles();

            var count = 0;

            foreach (var objectRect in _rects)
            {
                // Both bounds are inclusive. With width 10..50 and height 10..50, a 10 by 10 blob
                // is counted, while a 30 by 60 blob is skipped because 60 exceeds 50.
                if (objectRect.Width >= widthSlider.LeftPosition && objectRect.Width <= widthSlider.RightPosition &&
                    objectRect.Height >= heightSlider.LeftPosition && objectRect.Height <= heightSlider.RightPosition)
                {
                    // Outlines are drawn into the same bitmap data that was analysed, so any
                    // filter that runs on this data afterwards sees the red rectangles as pixels.
                    AForge.Imaging.Drawing.Rectangle(bitmapData, objectRect, System.Drawing.Color.Red);
                    count++;
                }
            }

            // The label shows only the blobs that passed the size test, not the total the counter
            // found.
            _countLbl.Content = count.ToString();
        }

        protected override void InitGUI() {
            
            // expand filter height
            Height = 130;

            filterTb.Text = "Blob Counter";

            // The count label sits at top margin 90, below the slider rows at 43 and 78; the
            // filter height of 130 makes room for it.
            _countLbl = new Label();
            _countLbl.VerticalAlignment   = VerticalAlignment.Top;
            _countLbl.HorizontalAlignment = HorizontalAlignment.Center;
            _countLbl.FontSize            = 25;
            _countLbl.Content             = 0;
            _countLbl.Width               = 100;
            _countLbl.Height              = 30;
            _countLbl.HorizontalContentAlignment = HorizontalAlignment.Center;
            _countLbl.Margin              = new Thickness(0,90,0,0);
            filterGrid.Children.Add(_countLbl);

            widthLbl = new Label();
            widthLbl.VerticalAlignment   = VerticalAlignment.Top;
            widthLbl.HorizontalAlignment = HorizontalAlignment.Center;
            widthLbl.Content = "Min                                 Blob Width                                  Max";
            widthLbl.Margin = new Thickness(0,25,0,0);
            filterGrid.Children.Add(widthLbl);

            maxWidthLbl = new Label();
            maxWidthLbl.VerticalAlignment   = VerticalAlignment.Top;
            maxWidthLbl.HorizontalAlignment = HorizontalAlignment.Left;
            // These are initial captions only; dragging a thumb replaces them with slider
            // positions, and SetParams can overwrite them.
            maxWidthLbl.Content = "255";
            maxWidthLbl.Margin = new Thickness(350,40,0,0);
            filterGrid.Children.Add(maxWidthLbl);

            minWidthLbl = new Label();
            minWidthLbl.VerticalAlignment   = VerticalAlignment.Top;
            minWidthLbl.HorizontalAlignment = HorizontalAlignment.Left;
            minWidthLbl.Content = "0";
            minWidthLbl.Margin = new Thickness(50,40,0,0);
            filterGrid.Children.Add(minWidthLbl);
            
            // height

            heightLbl = new Label();
            heightLbl.VerticalAlignment   = VerticalAlignment.Top;
            heightLbl.HorizontalAlignment = HorizontalAlignment.Center;
            heightLbl.Content             = "Blob Height";
            heightLbl.Margin              = new Thickness(0,60,0,0);
            filterGrid.Children.Add(heightLbl);

            maxHeightLbl = new Label();
            maxHeightLbl.VerticalAlignment   = VerticalAlignment.Top;
            maxHeightLbl.HorizontalAlignment = HorizontalAlignment.Left;
            maxHeightLbl.Content             = "255";
            maxHeightLbl.Margin              = new Thickness(350,75,0,0);
            filterGrid.Children.Add(maxHeightLbl);

            minHeightLbl = new Label();
            minHeightLbl.VerticalAlignment   = VerticalAlignment.Top;
            minHeightLbl.HorizontalAlignment = HorizontalAlignment.Left;
            minHeightLbl.Content             = "0";
            minHeightLbl.Margin              = new Thickness(50,75,0,0);
            filterGrid.Children.Add(minHeightLbl);

            // sliders
            widthSlider = new RangeSlider();
            // Both sliders share the same two thumb handlers, so a drag on either slider updates
            // both pairs of labels.
            filterGrid.Children.Add(widthSlider);
            widthSlider.HorizontalAlignment = HorizontalAlignment.Center;
            widthSlider.VerticalAlignment   = VerticalAlignment.Top;
            widthSlider.Margin = new Thickness(0,43,0,0);
            widthSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            widthSlider.rightThumb.MouseMove += RightThumbMouseMove;
            widthSlider.SetColor(System.Windows.Media.Brushes.Black);

            heightSlider = new RangeSlider();
            filterGrid.Children.Add(heightSlider);
            heightSlider.HorizontalAlignment = HorizontalAlignment.Center;
            heightSlider.VerticalAlignment   = VerticalAlignment.Top;
            heightSlider.Margin = new Thickness(0,78,0,0);
            heightSlider.leftThumb.MouseMove += LeftThumbMouseMove;
            heightSlider.rightThumb.MouseMove += RightThumbMouseMove;
            heightSlider.SetColor(System.Windows.Media.Brushes.Black);
        }

        /// <summary>
        /// The sender is ignored, and both max labels are refreshed from both sliders. The Sliding
        /// test keeps a plain mouse-over of a thumb from re-running the rack.
        /// </summary>
        void RightThumbMouseMove(object sender, MouseEventArgs e) {
            if (widthSlider.Sliding || heightSlider.Sliding) {
                maxWidthLbl.Content  = widthSlider.RightPosition;
                maxHeightLbl.Content = heightSlider.RightPosition;
                FltRack.OnParamChanged(this);
            }
        }

        /// <summary>
        /// Mirrors RightThumbMouseMove for the lower bounds.
        /// </summary>
        void LeftThumbMouseMove(object sender, MouseEventArgs e) {
            if (widthSlider.Sliding || heightSlider.Sliding) {
                minWidthLbl.Content  = widthSlider.LeftPosition;
                minHeightLbl.Content = heightSlider.LeftPosition;
                FltRack.OnParamChanged(this);
            }
        }

        protected override void ParamChanged(object sender, RoutedEventArgs e) {
            // Outside image mode nothing happens here; in image mode the count is reset to 0
            // before the rack is asked to reprocess.
            if (FltRack.FltMode != FilterMode.Image) return;
            _countLbl.Content = "0";
            FltRack.OnParamChanged(this);
        }

        #endregion
    }
}
