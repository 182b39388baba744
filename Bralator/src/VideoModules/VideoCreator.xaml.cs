/*
 * Builds a video from an ordered list of still images, taken from disk or from the main window's
 * image collection and shown as selectable thumbnails. The user can reorder, remove and preview
 * them, and each preview and output frame passes first through a private FilterRack. The frame
 * size comes from the first image or from the size boxes, with odd values rounded up to even; with
 * keep-ratio on, editing one box recomputes the other. CreateBtnClick writes the frames with
 * AForge's VideoFileWriter on the UI thread. Closing only hides the window, so the list and the
 * rack survive.
 */
#region using directives

using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Bralator.Filters;
using AForge.Video.FFMPEG;
using System.IO;

#endregion

namespace Bralator.VideoModules
{
    public partial class VideoCreator : Window
    {
        #region Declaration

        private MainWindow _mWnd;

        private FilterRack _fltRack;

        /// <summary>
        /// These hold the target frame size and are assigned only through VideoWidth and
        /// VideoHeight, which keep them even and mirror them into the text boxes.
        /// </summary>
        private int    _videoWidth;
        private int    _videoHeight;
        /// <summary>
        /// Full output path built by the latest Create click; LoadBtnClick hands it to the main
        /// window.
        /// </summary>
        private string _fileName;

        /// <summary>
        /// One-shot flag, armed by a key press and cleared by TextBoxIntValidation after one ratio
        /// adjustment, so the text it writes into the other box does not trigger a second
        /// adjustment.
        /// </summary>
        private bool _allowValidation;
        
        #endregion
        
        #region Properties
        
        /// <summary>
        /// Bound to imageSp; the list order is the frame order of the video.
        /// </summary>
        public ObservableCollection<VideoCreatorThumb> ImageList { get; set; }
        
        public int VideoWidth
        {
            get { return _videoWidth; }
            set
            {
                _videoWidth = value;
                // Odd values round up, e.g. 641 becomes 642.
                _videoWidth = MakeMultipleOf2(_videoWidth);
                widthTb.Text = _videoWidth.ToString();
            }
        }

        public int VideoHeight
        {
            get { return _videoHeight; }
            set
            {
                _videoHeight = value;
                _videoHeight = MakeMultipleOf2(_videoHeight);
                heightTb.Text = _videoHeight.ToString();
            }
        }
        
        #endregion
        
        #region Methods
        
        public VideoCreator(MainWindow mw)
        {
            InitializeComponent();
            _mWnd = mw;
            Init();
        }

        private void Init()
        {
            // image list population
            ImageList = new ObservableCollection<VideoCreatorThumb>();
            // Every add, remove or move re-reads the first image's size, so changing which image
            // comes first can change the frame size.
            ImageList.CollectionChanged += ImageListCollectionChanged;            
            imageSp.ItemsSource = ImageList;
            
            // load settings            
            recFolderTb.Text = _mWnd.IOExt.OutputVideoPath;
            
            // options
            _fltRack        = new FilterRack(_mWnd);
            _fltRack.Owner  = _mWnd;
            _fltRack.Visibility = Visibility.Hidden;
        }

        private void ImageListCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            GetFirstFrameResolution();
        }

        private void AddImagesClick(object sender, RoutedEventArgs e)
        {
            var fileNames = _mWnd.IOExt.FileOpen(MediaFileType.Image);
            // Nothing is added when FileOpen returns null.
            if (fileNames == null) return;
            
            foreach (var fileName in fileNames)
            {
                var item = new VideoCreatorThumb();
                item.Width     = 110;
                item.Height    = 80;
                // The whole file is kept in memory; thumbnails, previews and output frames are all
                // decoded from these bytes rather than from the file.
                item.BImage    = File.ReadAllBytes(fileName);
                item.FileName  = fileName;
                item.Margin    = new Thickness(0,0,2,0);
                item.img.Source = HelperClass.ByteToBitmapSource(item.BImage, 0, 50);
                item.MouseLeftButtonDown += VctMouseLeftButtonDown;
                item.ToolTip = HelperClass.GetFileNameOnly(item.FileName);
                
                // Each Add raises CollectionChanged, so the frame size is re-read once per added
                // image.
                ImageList.Add(item);
            }
        }

        private void LoadImagesClick(object sender, RoutedEventArgs e)
        {
            if (_mWnd.MediaCtrl.ImageCollection.Count == 0) return;
            
            foreach (var image in _mWnd.MediaCtrl.ImageCollection)
            {
                var item = new VideoCreatorThumb();
                item.Width      = 110;
                item.Height     = 80;
                // The bytes come from the main window's collection rather than from disk.
                item.BImage     = image.ByteImage;
                item.FileName   = image.MediaName;
                item.Margin     = new Thickness(0,0,2,0);
                item.img.Source = HelperClass.ByteToBitmapSource(item.BImage, 0, 50);
                item.MouseLeftButtonDown += VctMouseLeftButtonDown;
                item.ToolTip = HelperClass.GetFileNameOnly(item.FileName);
                
                ImageList.Add(item);
            }
        }

        private void RemoveImageClick(object sender, RoutedEventArgs e) { RemoveImages(); }

        private void RemoveImages()
        {
            var selItems = new List<VideoCreatorThumb>(ImageList.Count);
            // Selected thumbnails are gathered in display order, so the first and last entries
            // bound the selection.
            selItems.AddRange(from VideoCreatorThumb vct in imageSp.Items where vct.IsActive select vct);
            if (selItems.Count == 0) return;

            var lastElIndex = ImageList.IndexOf(selItems[selItems.Count - 1]);
            var firstElIndex = ImageList.IndexOf(selItems[0]);
            VideoCreatorThumb newSlctdItem = null;

            // The item after the last selected one takes the selection; if there is none, the item
            // before the first selected one does. In A B C D, selecting B and C picks D, selecting
            // C and D picks B, and selecting all four picks nothing.
            if (lastElIndex <= ImageList.Count - 2)
                newSlctdItem = ImageList[lastElIndex + 1];
            else if (firstElIndex > 0)
                newSlctdItem = ImageList[firstElIndex - 1];

            if (newSlctdItem != null)
                newSlctdItem.IsActive = true;
            
            foreach (var vct in selItems)
                ImageList.Remove(vct);

            if (ImageList.Count == 0)
            {
                // An empty list leaves nothing to preview, so the image view is cleared.
                imgView.Source = null;
            }
            
            selItems.Clear();
        }

        private void RemoveAllClick(object sender, RoutedEventArgs e)
        {
            // Marking every thumbnail selected lets RemoveImages do the work; with all of them
            // selected, no neighbour remains to take the selection.
            foreach (var vct in ImageList)
                vct.IsActive = true;

            RemoveImages();
        }

        private void ShiftImageLeftClick(object sender, RoutedEventArgs e)
        {
            var selItems = new List<VideoCreatorThumb>(ImageList.Count);
            
            foreach (VideoCreatorThumb vct in ImageList)
            {
                if (vct.IsActive)
                {
                    var idx = ImageList.IndexOf(vct);
                    // If any selected item is already first, the whole move is abandoned and
                    // nothing shifts.
                    if (idx == 0) return;
                    selItems.Add(vct);
                }
            }

            // Moving in list order keeps adjacent selections together: in A B C with B and C
            // selected, moving B gives B A C, then moving C gives B C A.
            foreach (VideoCreatorThumb vct in selItems)
                ShiftLeft(vct);
            
            selItems.Clear();
        }

        private void ShiftLeft(VideoCreatorThumb vct)
        {
            var idx = ImageList.IndexOf(vct);
            // RemoveAt and Insert each raise CollectionChanged.
            ImageList.RemoveAt(idx);
            ImageList.Insert(idx-1, vct);
        }

        private void ShiftImageRightClick(object sender, RoutedEventArgs e)
        {
            var selItems = new List<VideoCreatorThumb>(ImageList.Count);

            foreach (VideoCreatorThumb vct in ImageList)
            {
                if (vct.IsActive)
                {
                    var idx = ImageList.IndexOf(vct);
                    if (idx == ImageList.Count-1)
                    {
                        selItems.Clear();
                        return;
                    }
                    selItems.Add(vct);
                }
            }
            // The list is reversed so the rightmost selected item moves first: in A B C with A and
            // B selected, moving B gives A C B, then moving A gives C A B.
            selItems.Reverse();
            
            foreach (VideoCreatorThumb vct in selItems)
                ShiftRight(vct);

            selItems.Clear();
        }

        private void ShiftRight(VideoCreatorThumb vct) {
            var idx = ImageList.IndexOf(vct);
            ImageList.RemoveAt(idx);
            ImageList.Insert(idx+1, vct);
        }

        private void VctMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var vct = (VideoCreatorThumb) sender;

            // Without Ctrl, every selection is cleared first, so the toggle below always selects
            // the clicked item; with Ctrl, only that item toggles.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                foreach (VideoCreatorThumb tvct in imageSp.Items)
                    tvct.IsActive = false;
            
            vct.IsActive = !vct.IsActive;
            
            // The preview is decoded from the stored bytes and filtered on a fresh bitmap, so the
            // rack never alters the stored image.
            using (var bmp = HelperClass.BytesToBitmap(vct.BImage))
            {
                _fltRack.ApplyInPlace(bmp);
                imgView.Source = HelperClass.ToBitmapSource(bmp);
            }
        }
        
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // do nothig, just hide window
            e.Cancel = true;
            Hide();
            _fltRack.Hide();
        }
        
        private void GetFirstFrameResolution()
        {
            if (ImageList.Count == 0) return;
            // When the first-frame box is off, the size boxes decide the frame size instead.
            if (firstFrameChB.IsChecked == false) return;
            
            // correct video frame size to be multiple 2  
            using (var bmp = HelperClass.BytesToBitmap(ImageList[0].BImage))
            {
                // Assigning through the properties rounds odd sizes up, e.g. a 1023 by 767 image
                // gives 1024 by 768.
                VideoWidth  = bmp.Width;
                VideoHeight = bmp.Height;
            }
        }

        private void RecFolderBtnClick(object sender, RoutedEventArgs e) {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                recFolderTb.Text = folderDialog.SelectedPath;
        }
        
        private void ShowFilterRackClick(object sender, RoutedEventArgs e) {
            _fltRack.Visibility = _fltRack.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }

        void FirstFrameChBClick(object sender, RoutedEventArgs e) {
             Enable(firstFrameChB.IsChecked == true);
        }
        
        private void Enable(bool enable)
        {
            // With first-frame on, keep-ratio is enabled and unchecked; with it off, keep-ratio is
            // disabled and forced on.
            keepRatioChB.IsEnabled  = enable;
            keepRatioChB.IsChecked  = !enable;
        }
        
        private void CreateBtnClick(object sender, RoutedEventArgs e)
        {
            // check images number
            if(ImageList.Count < 2) return;

            var writer = new VideoFileWriter();
            var selectedCI = (ComboBoxItem) codecCb.SelectedValue;
            // The codec is looked up by the caption of the selected combo item.
            var selectedCodec = HelperClass.GetCodec(selectedCI.Content.ToString());

            // checks path
            _fileName = recFolderTb.Text.Trim();
            if (String.IsNullOrEmpty(_fileName))
            {
                Message.Error("Output directory must be specified!"); return;
            }

            var fName = fileNameTb.Text.Trim();
            if (String.IsNullOrEmpty(fName))
            {
                Message.Error("Output file name must be specified!"); return;
            }
            
            // The path is the folder, a backslash, the file name, then the extension combo's
            // caption.
            _fileName += @"\";
            _fileName += fName;
            _fileName += ((ComboBoxItem)extCb.SelectedValue).Content.ToString();

            // set some default values if user provided empty
            int fps;
            // An unparsable frame rate falls back to 25, and the box is updated to show it; the
            // bitrate below falls back to 5000 in the same way.
            try { fps = int.Parse(fpsTb.Text);}
            catch (FormatException) { fps = 25; fpsTb.Text = fps.ToString(); }

            int kbps;
            try { kbps = int.Parse(kbpsTb.Text); }
            catch (FormatException) { kbps = 5000; kbpsTb.Text = kbps.ToString(); }

            // A size that fails to parse keeps the current value; a parsed one passes through the
            // setter and becomes even.
            try { VideoWidth  = int.Parse(widthTb.Text); }
            catch (FormatException) { }
            
            try { VideoHeight = int.Parse(heightTb.Text);}
            catch (FormatException) { }
            
            // create video with the given options
            if (File.Exists(_fileName))
            {
                if (Message.WarningQuestion(String.Format("File {0} already exists and will be overwritten. Continue anyway?", _fileName))
                    == MessageBoxResult.No) return;
                // A file that cannot be deleted aborts the run after a warning and a logged stack
                // trace.
                try { File.Delete(_fileName); }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                {
                    Message.Warning(String.Format("File {0} currently in use.", _fileName));
                    _mWnd.ALog.WriteError(ex.StackTrace); return;
                }
            }

            // The bitrate is passed on in bits per second, e.g. 5000 kbps becomes 5,000,000.
            try { writer.Open(_fileName, _videoWidth, _videoHeight, fps, selectedCodec, kbps*1000); }
            catch (IOException ex)
            {
                Message.Error(String.Format("File {0} currently in use.", _fileName));
                _mWnd.ALog.WriteError(ex.StackTrace); writer.Dispose(); return;
            }
            catch (Exception ex)
            {
                Message.Error("Codec error occured, try decrease bitrate! " + ex.Message);
                _mWnd.ALog.WriteError(ex.StackTrace); writer.Dispose(); return;
            }
            
            var index = 1;
            _mWnd.ALog.WriteInfo(String.Format("Video Creator started with {0} images.", ImageList.Count));
            // The Invoke below lets clicks through, so the window takes none until the video is
            // written and the list cannot change under the loop.
            IsEnabled = false;

            // apply filters
            foreach (var vct in ImageList)
            {
                createBtn.Content = String.Format("Processing image {0} of {1}", index, ImageList.Count);
                index++;
                
                // Each frame is decoded afresh from the stored bytes and filtered in place before
                // encoding.
                using (var bmp = HelperClass.BytesToBitmap(vct.BImage))
                {
                    _fltRack.ApplyInPlace(bmp);
                    
                    // Frames whose size differs from the target are stretched by Resize, and the
                    // resized copy is disposed right after it is written.
                    if (bmp.Width != _videoWidth || bmp.Height != _videoHeight)
                    {
                        using (var rImg = Resize(bmp))
                        {
                            writer.WriteVideoFrame(rImg);
                        }
                    }
                    else
                        writer.WriteVideoFrame(bmp);
                    
                    // Invoking at Background priority lets pending higher-priority work such as
                    // rendering run first, so the preview and progress caption repaint during the
                    // loop. It must happen before the using block disposes bmp.
                    Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback((object a) => { imgView.Source = HelperClass.ToBitmapSource(bmp); }), null);
                }
            }
            
            // Close finalises the file before the writer is released.
            writer.Close();
            writer.Dispose();
            IsEnabled = true;
            _mWnd.ALog.WriteInfo("Video Creator finished....OK");
            createBtn.Content = "Create";
            
            // save last used output directory
            _mWnd.IOExt.OutputVideoPath = recFolderTb.Text.Trim();
        }
        
        public System.Drawing.Bitmap Resize(System.Drawing.Bitmap image) {
            // The image is stretched to exactly the target size without keeping its aspect ratio,
            // e.g. 1000 by 500 drawn into 640 by 480. The caller owns the returned bitmap and must
            // dispose it.
            var destImage = new System.Drawing.Bitmap(_videoWidth, _videoHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            using (var graphics = System.Drawing.Graphics.FromImage(destImage))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode      = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(image, 0, 0, _videoWidth, _videoHeight);
            }

            return destImage;
        }

        void LoadBtnClick(object sender, RoutedEventArgs e) {
            // Nothing is added until a Create click has built a path.
            if (!String.IsNullOrEmpty(_fileName))
                _mWnd.MediaCtrl.OnVideoFileAdd(_fileName, MediaType.MFVideo);
        }

        void TextBoxIntValidation(object sender, TextChangedEventArgs e)
        {
            var tb = (TextBox)sender;
            // The box text is first replaced by the result of HelperClass's integer check.
            tb.Text = HelperClass.TbCheckForInt32(tb, 10);

            // The ratio comes from the stored VideoWidth and VideoHeight, not from the boxes, and
            // both must be positive.
            if (keepRatioChB.IsChecked != true || VideoWidth <= 0 || VideoHeight <= 0 || !_allowValidation) return;
            
            // only allow until key already been down
            _allowValidation = false;
            
            if (tb.Equals(widthTb))
            {
                var ratio = (float) VideoWidth/VideoHeight;
                var currWidth = int.Parse(widthTb.Text);
                // E.g. a stored 640 by 480 gives a ratio of 1.333, so typing 800 yields a height
                // of 600.
                var newHeight = (int)Math.Round(currWidth/ratio);
                newHeight = MakeMultipleOf2(newHeight);
                heightTb.Text = newHeight.ToString(CultureInfo.InvariantCulture);
            }
            
            if (tb.Equals(heightTb))
            {
                var ratio = (float) VideoHeight/VideoWidth;
                var currHeight = int.Parse(heightTb.Text);
                // E.g. a stored 640 by 480 gives a ratio of 0.75, so typing 361 yields 481.33,
                // which rounds to 481 and is then raised to 482.
                var newWidth = (int)Math.Round(currHeight/ratio);
                newWidth = MakeMultipleOf2(newWidth);
                widthTb.Text = newWidth.ToString(CultureInfo.InvariantCulture);
            }
        }
        
        private void WidthTbKeyDown(object sender, KeyEventArgs e)
        {
            // Arms one ratio adjustment in TextBoxIntValidation for the next text change.
            _allowValidation = true;
        }
        
        private int MakeMultipleOf2(int val)
        {
            // Rounds odd values up by one: 7 gives 8, while 8 stays 8.
            if ((val % 2) != 0) return val + 1;
            return val;
        }       
        
        #endregion
    }
}
