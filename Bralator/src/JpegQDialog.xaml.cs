/*
 * A JPEG quality dialog that previews an image at a chosen quality and then saves it. Init clones
 * the bitmap, shows a preview at quality 100 and remembers the current media. Moving the slider or
 * typing a value re-encodes the preview and shows the encoded size. Save writes the file, or with
 * SaveAllImg set writes every focused snapshot. Closing only hides the dialog so it can be used
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Bralator.Media;

namespace Bralator
    {
    public partial class JpegQDialog
        {
        #region Fields

        private Bitmap _bmp;
        private string _fileName;
        public System.Windows.Controls.Image Screen;
        private BitmapImage _currImage;
        private MainWindow _mWnd;
        // The image being saved; the user may pick other media while the dialog is open.
        private Imagecon _media;
        #endregion

        #region Properties

        public bool SaveAllImg { get; set; }
        public List<Imagecon> SnapList { get; set; }
        public bool CloseAfter { get; set; }
        #endregion

        #region Constructors

        string _oldText = string.Empty;
        public JpegQDialog()
            {
            InitializeComponent();
            }
        #endregion

        #region Methods

        public void Init(Bitmap bmp, string fn, MainWindow mw)
            {
            // Cloned so the dialog owns its copy and can dispose it on save or discard.
            _bmp = (Bitmap)bmp.Clone();
            _fileName = fn;
            jpegQSld.Value = 100;
            PreviewAndSave(100, false);
            // The cast holds because the preview just shown by PreviewAndSave is a BitmapImage; it
            // is put back when the dialog is hidden.
            _currImage = (BitmapImage) Screen.Source;
            _mWnd = mw;
            _media = (Imagecon) mw.MediaCtrl.CurrentMedia;
            }
        public void SaveAll()
            {
            foreach (Imagecon i in SnapList)
                {
                if (i.IsFocused)
                    {
                    if (_bmp != null) _bmp.Dispose();
                    // Copied into a new Bitmap because the decoded one is disposed when the using
                    // block ends.
                    using (var decoded = HelperClass.BytesToBitmap(i.ByteImage)) _bmp = new Bitmap(decoded);
                    _fileName = i.MediaName + ".jpg";
                    // PreviewAndSave disposes _bmp after writing, so each pass loads a fresh
                    // bitmap.
                    PreviewAndSave((long) jpegQSld.Value, true);
                    i.IsChanged = false;
                    Visibility = Visibility.Collapsed;
                    Screen.Source = _currImage;
                    }
                }
            SaveAllImg = false;
            }
        private void PreviewAndSave(long quality, bool save)
            {
            ImageCodecInfo jpegCodec = HelperClass.GetEncoder(ImageFormat.Jpeg);
            Encoder qualityEncoder = Encoder.Quality;
            // Quality is passed as a long through Encoder.Quality, on the 0 to 100 scale that the
            // slider and text box use.
            var encoderParams = new EncoderParameters(1);
            var qualityParam = new EncoderParameter(qualityEncoder, quality);
            encoderParams.Param[0] = qualityParam;
            if (save)
	            {
                _bmp.Save(_fileName, jpegCodec, encoderParams);
                _bmp.Dispose();
                _fileName = string.Empty;
                // SaveAll marks each snapshot it saves; a single save is of the image given to Init.
                if (!SaveAllImg) _media.IsChanged = false;
	            }
            else
	            {
                // The stream stays open as the BitmapImage's source.
                var stream = new MemoryStream();
                _bmp.Save(stream, jpegCodec, encoderParams);
                var image = new BitmapImage();
                // Save leaves the position at the end, and BitmapImage reads from the current
                // position, so it is rewound first.
                stream.Seek(0, SeekOrigin.Begin);
                image.BeginInit();
                image.StreamSource = stream;
                image.EndInit();
                // Shown in kilobytes to two places, e.g. 51200 bytes gives "50 KB".
                sizeLbl.Content = Math.Round(stream.Length / 1024f, 2) + " KB";
                Screen.Source = image;
	            }
            }
        private void JpegSaveBtnClick(object sender, RoutedEventArgs e)
            {
            if(SaveAllImg)
	            {
                // Single-image handling such as CloseAfter is skipped in this path.
                SaveAll();
                return;
	            }
            PreviewAndSave((long) jpegQSld.Value, true);
            _bmp.Dispose();
            Visibility = Visibility.Collapsed;
            Screen.Source = _currImage;
            // Saved on the way to removal (IOExtender.Save with closeAfter): the image goes now.
            if (CloseAfter) _mWnd.MediaCtrl.RemoveMedia(_media);
            }
        private void JpegDiscardBtnClick(object sender, RoutedEventArgs e)
            {
            _bmp.Dispose();
            Visibility = Visibility.Collapsed;
            Screen.Source = _currImage;
            }
        /// <summary>
        /// Re-encodes only when the mouse is released, not on every slider step.
        /// </summary>
        private void JpegQSldMouseUp(object sender, MouseButtonEventArgs e)
            {
            PreviewAndSave((long)jpegQSld.Value, false);
            }
        private void WindowClosing(object sender, CancelEventArgs e)
            {
            // The close is cancelled and the window hidden, so the same dialog instance can be
            // shown again.
            e.Cancel = true;
            if (_bmp!=null)_bmp.Dispose();
            _fileName = string.Empty;
            Visibility = Visibility.Collapsed;
            }
        private void JpegQTxtChanged(object sender, TextChangedEventArgs e)
            {
            try
	            {
                int val = int.Parse(jpegQTxt.Text);
                // Setting Text raises this handler again, and "100" then parses normally.
                if(val>100)jpegQTxt.Text = "100";
                if(_bmp!=null)PreviewAndSave((long) jpegQSld.Value, false);
                _oldText = jpegQTxt.Text;
	            }
            catch (Exception)
	            {
                // Any text that is not a whole number, including an empty box, is replaced by the
                // last valid text.
                jpegQTxt.Text = _oldText;
	            }
            }

        #endregion
        }
    }
