/*
 * Holds one still image as encoded bytes and wires it into the workspace as a thumbnail with
 * toolbar, an image-mode filter rack, and a Viewbox-wrapped Image inside a ViewPanel. The
 * constructor sets up the thumbnail and rack, and Create must then be called to supply the bytes.
 * Create reads size and metadata, builds the view, subscribes to rack events and announces the
 * media through OnMediaLoaded. Each render decodes afresh from ByteImage, runs the rack in place,
 * shows the frozen result and feeds the histogram. Parameter changes queue such a render on the
 * thumbnail's dispatcher, and Dispose detaches handlers, closes the rack and drops references.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Bralator.Media;
using Bralator.Filters;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Diagnostics;

namespace Bralator.Media
{
    public sealed class Imagecon : Mediacon, IDisposable
    {
        /// <summary>
        /// Created in Create and released in Dispose.
        /// </summary>
        private BitmapSourceProvider _bitmapProvider;
        public System.Windows.Controls.Image Screen { get; set; }
        /// <summary>
        /// Encoded source bytes that every render starts from, so filters always act on the
        /// original image rather than on an earlier result.
        /// </summary>
        public byte[] ByteImage { get; set; }
        #region Public properties

        /// <summary>
        /// Reflects whether the toolbar's changed marker is visible; the getter returns false when
        /// there is no toolbar, while the setter expects the toolbar to exist.
        /// </summary>
        public bool IsChanged
        {
            get 
            { 
                if(Thumbnail.MediaConTB == null) { return false; }
                if(Thumbnail.MediaConTB.changedTb.Visibility != Visibility.Visible) { return false; }
                else{ return true; }
            }
            set { Thumbnail.MediaConTB.changedTb.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        #endregion

        /// <summary>
        /// Init must run before the rack is built because it creates the Thumbnail that the rest of
        /// the object uses.
        /// </summary>
        public Imagecon(MainWindow mw)
        {
            MWnd = mw;
            Init();
            InitFilterRack(FilterMode.Image);
        }

        private void Init()
        {
            Thumbnail = new Thumb(this);
            Thumbnail.MCon = this;
            Thumbnail.fltRackBtn.Visibility = Visibility.Visible;
        }

        protected override void InitFilterRack(FilterMode mode)
        {
            FltRack = new FilterRack(MWnd, this);
            FltRack.Owner = MWnd;
            // The rack window starts hidden; showing it through the thumbnail button fires
            // FltRackIsVisibleChanged, which supplies its bitmap.
            FltRack.Visibility = Visibility.Hidden;
            FltRack.FltMode = mode;
        }

        public void Create(Byte[] bi)
        {
            ByteImage = bi;

            // This decoded bitmap is used only to measure the image and read metadata, and it is
            // disposed right away.
            using (var btm = HelperClass.BytesToBitmap(bi))
            {
                InfoString = GetImageMetadata(btm, MediaName);
                PixelWidth = btm.Width;
                PixelHeight = btm.Height;
            }

            // Thumbnail init
            Thumbnail.image.Source = HelperClass.ImageSourceFromByte(ByteImage, (int)Thumbnail.border.Width - 20, 0);
            _bitmapProvider = new BitmapSourceProvider(MWnd);

            FltRack.IsVisibleChanged += new DependencyPropertyChangedEventHandler(FltRackIsVisibleChanged);

            // Init screen
            Screen = new System.Windows.Controls.Image();
            Screen.MouseMove += new System.Windows.Input.MouseEventHandler(VideoScreenMouseMove);
            Screen.HorizontalAlignment = HorizontalAlignment.Stretch;
            Screen.VerticalAlignment = VerticalAlignment.Stretch;
            
            VPanel = new ViewPanel();
            VPanel.MediaCon = this;
            VPanel.ID = MediaID;
            VPanel.PanelWidth = PixelWidth;
            VPanel.PanelHeight = PixelHeight;

            VBox = new Viewbox();
            VPanel.VBox = VBox;
            VBox.Child = Screen;
            VBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            VBox.VerticalAlignment = VerticalAlignment.Stretch;
            VPanel.Children.Add(VBox);

            Thumbnail.MediaConTB.inStackChB.Visibility = Visibility.Visible;
            Thumbnail.MediaConTB.nameTb.Margin = new Thickness(40, 4, 10, 0);

            // Subscribed after the screen exists, since RenderImage returns early while Screen is
            // null.
            FltRack.ParamChanged += new ParamChangedEventHandler(FilterChainParamChanged);

            base.OnMediaLoaded(this);
            
            // Scrolls the image stack to the end so the newly added thumbnail is in view.
            MWnd.imageSV.ScrollToEnd(); // For new images in stack
        }

        /// <summary>
        /// The first time the rack becomes visible it receives a clone of a freshly decoded bitmap,
        /// which outlives the using block; later showings keep the Bmp it already has.
        /// </summary>
        private void FltRackIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (FltRack != null && FltRack.Visibility == Visibility.Visible && FltRack.Bmp == null)
            {
                using (var decoded = HelperClass.BytesToBitmap(ByteImage))
                {
                    FltRack.Bmp = (Bitmap)decoded.Clone();
                }
            }
        }

        /// <summary>
        /// The render is posted with BeginInvoke at Background priority instead of running inside
        /// the event, and each parameter change queues one render.
        /// </summary>
        private void FilterChainParamChanged(object sender, ParamChangedEventArgs e)
        {
            Thumbnail.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(_ => RenderImage()), null);
        }

        public override void RenderImage()
        {
            if (ByteImage == null || Screen == null) { return; }

            try
            {
                // Decoding afresh each time means ApplyInPlace may overwrite the bitmap freely
                // without touching ByteImage.
                using (var bmp = HelperClass.BytesToBitmap(ByteImage)) // Better than cloning if there is no beforehand need of the image
                {
                    FltRack.ApplyInPlace(bmp);
                    var bs = (InteropBitmap)HelperClass.ToBitmapSource(bmp);
                    // Freezing makes the bitmap source immutable before it is handed to both the
                    // screen and the histogram.
                    bs.Freeze();
                    Screen.Source = bs;
                    MWnd.Hist.ProcessImage(bs);
                }
            }
            catch (OutOfMemoryException ex)
            {
                // Only out-of-memory and external (GDI+) errors are logged with their stack trace
                // and reported; other exceptions propagate to the caller.
                MWnd.ALog.WriteError(ex.StackTrace);
                Message.Error("Application ran out of memory on image rendering, decrease the number of images loaded.");
            }
            catch (ExternalException ex)
            {
                MWnd.ALog.WriteError(ex.StackTrace);
                Message.Error(ex.Message);
			}
        }

        public override void SetFocus(bool focused, bool toFront)
        {
            base.SetFocus(focused, toFront);

            if (focused) 
            {
                // Places the image in calibrated units, pixel size times Ratio at the panel's
                // position; for example 1000 pixels at ratio 0.5 spans 500 units.
                var vb = new DataRect(VPanel.Position.X, VPanel.Position.Y, PixelWidth * MWnd.CalWnd.Ratio, PixelHeight * MWnd.CalWnd.Ratio);
                ViewportPanel.SetViewportBounds(VBox, vb);

                RenderImage();
                if (toFront)
                    VPanel.BringToFront(MWnd.WSpace.MainPlotter);
                VPanel.InWorkspace = true;
            }
            else 
            {
                // On losing focus the image is unloaded unless its workspace checkbox is checked.
                if (Thumbnail.MediaConTB.ibWspChB.IsChecked == false) { Unload(); }
            }
        }

        private void VideoScreenMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Builds a readable info block with name, size, resolution and pixel format. A Device line
        /// is added from the first property item's raw bytes, whatever its tag, read as ASCII with
        /// control characters other than CR turned into spaces and then every space removed. If
        /// that text is empty once CR is also removed, "Metadata not found" is appended without a
        /// trailing newline. An image with no property items stops after the pixel format line.
        /// </summary>
        private string GetImageMetadata(System.Drawing.Bitmap bmp, string fn)
        {
            string metadata = string.Empty;

            metadata += "Image" + Environment.NewLine;
            metadata += "Complete name : " + fn + Environment.NewLine;
            metadata += "Pixel Width : " + bmp.Width + Environment.NewLine;
            metadata += "Pixel Height : " + bmp.Height + Environment.NewLine;
            metadata += "Horizontal Resolution : " + bmp.HorizontalResolution + " DPI" + Environment.NewLine;
            metadata += "Vertical Resolution : " + bmp.VerticalResolution + " DPI" + Environment.NewLine;
            metadata += "Pixel Format : " + bmp.PixelFormat + Environment.NewLine;
            

            PropertyItem[] pitems = bmp.PropertyItems;
            if (pitems.Length == 0) { return metadata; }
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            string retPR = encoding.GetString(pitems[0].Value);
            retPR = ReplaceNonPrintableCharacters(retPR, ' ');
            retPR = retPR.Replace(" ", string.Empty);

            if (pitems.Length > 0 && retPR.Replace("\r", string.Empty) != string.Empty)
            {
                metadata += "Device : " + retPR + Environment.NewLine;
            }
            else
                metadata += "Metadata not found";

            return metadata;
        }

        /// <summary>
        /// Each char is cast to byte, so only its low eight bits are tested; values below 32 other
        /// than CR are replaced, for example "A\0B" with a space becomes "A B".
        /// </summary>
        private string ReplaceNonPrintableCharacters(string s, char replaceWith)
        {
            StringBuilder stringBuilder = new StringBuilder();

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                byte b = (byte)c;
                if (b < 32 && s[i] != '\r') { stringBuilder.Append(replaceWith); }
                else { stringBuilder.Append(c); }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Rack handlers are removed before the rack is marked ready to close, closed and disposed,
        /// so closing it cannot call back into this object.
        /// </summary>
        public override void Dispose()
        {
            if (VBox != null)
            {
                VBox.Child = null;
                VBox = null;
            }

            if (VPanel != null)
            {
                VPanel = null;
            }

            if (Screen != null)
            {
                Screen.MouseMove -= VideoScreenMouseMove;
                Screen = null;
            }

            ByteImage = null;

            if (Thumbnail != null)
            {
                Thumbnail.image.Source = null;
                Thumbnail = null;
            }

            if (FltRack != null)
            {
                FltRack.IsVisibleChanged -= FltRackIsVisibleChanged;
                FltRack.ParamChanged -= FilterChainParamChanged;
                FltRack.Owner = null;
                FltRack.ReadyToClose = true;
                FltRack.Close();
                FltRack.Dispose();
                FltRack = null;
            }

            if (_bitmapProvider != null) { _bitmapProvider.Dispose(); _bitmapProvider = null; }

            InfoString = null;
        }
    }
}
