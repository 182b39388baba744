/*
 * Wraps one video file as a workspace media item, driving a MediaPlayer and its thumbnail, video
 * bar and view panel. Create reads the MediaInfo text for the frame rate, builds the player and
 * panel, then starts a background worker. The worker opens a second player to learn size and
 * duration and captures up to ten 200-pixel-high PNG thumbnail frames. When the worker completes,
 * the main player is opened paused, the bar gets the duration and OnMediaLoaded is raised. Two
 * dispatcher timers cycle the thumbnail strip and feed the histogram window from the live frame.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaInfoNET;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;

#endregion

namespace Bralator.Media
{
    public class Videocon : Mediacon, IDisposable
    {
        /// <summary>
        /// Milliseconds between slideshow frames; SlideShowBw also uses it as the cap on
        /// capture-loop passes.
        /// </summary>
        private const int SlideInterval = 500;
        private Grid _videoGrid;
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// Thumbnail strip as encoded PNG bytes, filled by SlideShowBw and read by the slide timer
        /// and StopSlideShow.
        /// </summary>
        private List<byte[]> _imgSlide;
        private DispatcherTimer _slideTimer;
        /// <summary>
        /// Index of the next strip frame to show; SlideTimerTick wraps it to 0 once it reaches the
        /// count.
        /// </summary>
        private int _frameNum;
        private VideoDrawing _videoDrawing;
        private VideoControlState _videoState;
        private DispatcherTimer _histoTimer;
        private BackgroundWorker _createBw;

        /// <summary>
        /// Both accessors go straight to the player, so they need Create to have run first.
        /// </summary>
        public override double Volume
        {
            get { return _mediaPlayer.Volume; }
            set { _mediaPlayer.Volume = value; }
        }

        /// <summary>
        /// The getter reports zero while no player exists (before Create or after Dispose); the
        /// setter needs the player.
        /// </summary>
        public override TimeSpan Position
        {
            get 
            {
                if (_mediaPlayer != null)
                    return _mediaPlayer.Position;
                else
                    return TimeSpan.Zero;
            }
            set { _mediaPlayer.Position = value; }
        }

        public override bool IsMuted
        {
            get { return _mediaPlayer != null && _mediaPlayer.IsMuted; }
            set { _mediaPlayer.IsMuted = value; }
        }

        /// <summary>
        /// Setting the state also syncs the bar's play/pause control (passing true whenever not
        /// Running) and the thumbnail's play or pause icon.
        /// </summary>
        public override VideoControlState VideoState
        {
            get { return _videoState;}
            set
            {
                _videoState = value;
                // Play/Pause Icon
                var imsrc = _videoState == VideoControlState.Running
                   ? @"../Icons/PauseWhite.png"
                   : @"../Icons/PlayWhite.png";

                VidBar.PlayPause(VideoControlState.Running != _videoState);

                Thumbnail.playImg.Source = new BitmapImage(new Uri(imsrc, UriKind.Relative));
            }
        }

        public VideoBar VidBar { get; set; }

        public DrawingBrush DrawingBrush { get; private set; }

        public Videocon(MainWindow mw)
        {
            MWnd = mw;
            Init();
        }

        /// <summary>
        /// Sets up everything that exists before a file is chosen. Initial stays true until
        /// BwRunWorkerCompleted clears it, and the StartLoading here is ended by EndLoading there.
        /// </summary>
        private void Init()
        {
            Initial = true;

            Thumbnail = new Thumb(this) {MCon = this};            

            VidBar = new VideoBar(this);
            // The bar stays hidden until SetFocus shows it according to MWnd.ViewVideoCtrl.
            ShowBar(false);

            _imgSlide = new List<byte[]>();
            _slideTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 0, SlideInterval)};
            _slideTimer.Tick += SlideTimerTick;
            _frameNum = 0;

            RepMode = RepeatMode.Norepeat;

            if (_histoTimer == null)
            {
                _histoTimer = new DispatcherTimer();
                _histoTimer.Tick += HistoTimerTick;
            }

            Thumbnail.videoPlayBtn.Click += VideoPlayBtnClick;

            Thumbnail.StartLoading();
        }

        /// <summary>
        /// 40 ms gives 25 histogram updates per second; the IsEnabled check keeps a running timer
        /// from being restarted.
        /// </summary>
        public override void StartHistogram()
        {
            if (_histoTimer.IsEnabled) return;

            _histoTimer.Interval = new TimeSpan(0,0,0,0,40);
            _histoTimer.Start();
        }

        public override void StopHistogram()
        {
            if (!_histoTimer.IsEnabled) return;

            _histoTimer.Stop();
        }

        /// <summary>
        /// Renders the current player frame at its natural size into a 96-dpi Pbgra32 bitmap,
        /// encodes it as BMP in memory and loads it as a GDI+ bitmap. Returns null before Create.
        /// The caller owns the returned bitmap.
        /// </summary>
        public System.Drawing.Bitmap GetBitmap()
        {
            if (_mediaPlayer == null) return null;

            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(_mediaPlayer.NaturalVideoWidth,
                                                                           _mediaPlayer.NaturalVideoHeight,
                                                                           96d, 96d, PixelFormats.Pbgra32);

            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawVideo(_mediaPlayer,
                                     new Rect(
                                         0, 0,
                                         _mediaPlayer.NaturalVideoWidth,
                                         _mediaPlayer.NaturalVideoHeight));
            drawingContext.Close();

            renderTargetBitmap.Render(drawingVisual);

            // Convert
            using (MemoryStream stream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                enc.Save(stream);

                // GDI+ needs a bitmap's stream for its whole life, so a copy that owns its pixels
                // is returned before the stream is closed.
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(stream))
                    return new System.Drawing.Bitmap(bitmap);

            }
        }

        /// <summary>
        /// Does nothing unless the histogram window is visible and its bypass box is not checked.
        /// Renders at PixelWidth by PixelHeight, the size SlideShowBw stored, JPEG-encodes the
        /// frame and decodes it into a BitmapImage for ProcessImage.
        /// </summary>
        private void HistoTimerTick(object sender, EventArgs e)
        {
            if (MWnd.Hist.Visibility == Visibility.Visible && 
                MWnd.Hist.bypassChB.IsChecked != true)
            {
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(PixelWidth,
                                                                               PixelHeight,
                                                                               96d, 96d, PixelFormats.Pbgra32);

                DrawingVisual drawingVisual = new DrawingVisual();
                DrawingContext drawingContext = drawingVisual.RenderOpen();
                drawingContext.DrawVideo(_mediaPlayer,
                                         new Rect(
                                             0, 0,
                                             PixelWidth,
                                             PixelHeight));
                drawingContext.Close();

                renderTargetBitmap.Render(drawingVisual);

                // Convert
                var enc = new JpegBitmapEncoder();
                var src = new BitmapImage();
                enc.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                using (var stream = new MemoryStream())
                {
                    enc.Save(stream);
                    stream.Position = 0;
                    src.BeginInit();
                    // OnLoad makes EndInit read all pixels at once, so the image stays usable
                    // after the stream is closed.
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.StreamSource = stream;
                    src.EndInit();
                    stream.Close();

                    MWnd.Hist.ProcessImage(src);
                }
            }
        }

        /// <summary>
        /// Shows one strip frame per tick. With ten frames the index runs 0 to 9, and on the tick
        /// where it equals 10 it is reset to 0. A frame that fails to decode reports an error, yet
        /// the index still advances.
        /// </summary>
        private void SlideTimerTick(object sender, EventArgs e)
        {
            if (_imgSlide == null) return;

            if (_frameNum == _imgSlide.Count)
                _frameNum = 0;

            Thumbnail.image.Source = HelperClass.ImageSourceFromByte(_imgSlide[_frameNum],200,0);
            if (Thumbnail.image.Source == null)
                Message.Error("Error loading " + MediaName);

            _frameNum++;
        }

        /// <summary>
        /// Stopped and Paused both start playback; Running pauses.
        /// </summary>
        private void VideoPlayBtnClick(object sender, RoutedEventArgs e)
        {
            switch (VideoState)
            {
                case VideoControlState.Stopped:
                case VideoControlState.Paused:
                    Start();
                    break;
                case VideoControlState.Running:
                    Pause();
                    break;
            }
        }

        /// <summary>
        /// Seeks to the bar's seek slider value in milliseconds before Play, so playback begins
        /// where the slider shows. For example, 1500 starts at 1.5 s. It asks the media control for
        /// focus only when this item lacks it.
        /// </summary>
        public override void Start()
        {
            if (_mediaPlayer == null) return;

            VidBar.StartTimers();

            Position = TimeSpan.FromMilliseconds(VidBar.videoSeekSld.Value);
            _mediaPlayer.Play();

            VideoState = VideoControlState.Running;
            
            // Set main window Focus
            if (!IsFocused)
                MWnd.MediaCtrl.SetFocus(MediaID);
        }

        public override void Pause()
        {
            if (_mediaPlayer == null) return;

            _mediaPlayer.Pause();

            VideoState = VideoControlState.Paused;
        }

        /// <summary>
        /// Rewinds to zero, then stops the histogram, the player and the bar timers. Does nothing
        /// before Create.
        /// </summary>
        public override void Stop()
        {
            if (_mediaPlayer == null) return;

            _mediaPlayer.Position = TimeSpan.Zero;

            StopHistogram();
            _mediaPlayer.Stop();
            VidBar.StopTimers();

            VideoState = VideoControlState.Stopped;
        }

        public override void ShowBar(bool show)
        {
            if (VidBar == null) return;

            VidBar.Visibility = (show) 
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// A WPF element has only one parent, so the bar is removed from one grid before it is
        /// added to the other. The Contains checks keep repeated calls from adding or removing
        /// twice.
        /// </summary>
        public override void SwitchControlsOwner(FullscreenWindow fwnd, bool full)
        {
            if (full)
            {
                if (MWnd.wspGrd.Children.Contains(VidBar))
                    MWnd.wspGrd.Children.Remove(VidBar);
                if (!fwnd.fullGrd.Children.Contains(VidBar))
                    fwnd.fullGrd.Children.Add(VidBar);
            }
            else
            {
                if (fwnd.fullGrd.Children.Contains(VidBar))
                    fwnd.fullGrd.Children.Remove(VidBar);
                if (!MWnd.wspGrd.Children.Contains(VidBar))
                    MWnd.wspGrd.Children.Add(VidBar);
            }
        }

        /// <summary>
        /// A focused item becomes the live view, while an unfocused one is paused and unloaded
        /// unless it is kept in the workspace. base.SetFocus is reached on every path except the
        /// early returns.
        /// </summary>
        public override void SetFocus(bool focused, bool toFront)
        {
            if (focused)
            {
                // _videoDrawing exists only after BwRunWorkerCompleted, so focusing an item still
                // loading returns here without calling base.SetFocus.
                if (_videoDrawing == null) return;

                VBox.Child = _videoGrid;

                // Panel bounds in plot units are the pixel size scaled by the calibration ratio.
                // For example, 640×480 at ratio 0.5 gives 320×240 at the panel's position.
                DataRect datarect = new DataRect(VPanel.Position.X, VPanel.Position.Y, PixelWidth * MWnd.CalWnd.Ratio, PixelHeight * MWnd.CalWnd.Ratio);

                ViewportPanel.SetViewportBounds(VBox, datarect);

                _videoDrawing.Rect = new Rect(0, 0, PixelWidth, PixelHeight);
                // A new brush is built on each focus, and the public DrawingBrush property always
                // holds the latest one.
                DrawingBrush = new DrawingBrush(_videoDrawing);
                _videoGrid.Background = DrawingBrush;

                _videoGrid.Width = PixelWidth;
                _videoGrid.Height = PixelHeight;

                if (toFront)
                    VPanel.BringToFront(MWnd.WSpace.MainPlotter);

                VPanel.InWorkspace = true;

                ShowBar(MWnd.ViewVideoCtrl);

            }
            else
            {
                if (Thumbnail == null) return;

                // Only an explicit false unloads; a null (indeterminate) checkbox keeps the item
                // loaded.
                if (Thumbnail.MediaConTB.ibWspChB.IsChecked == false)
                {
                    Pause();
                    Unload();
                }
            }

            base.SetFocus(focused, toFront);
        }

        /// <summary>
        /// Does nothing while the strip is empty.
        /// </summary>
        public override void StartSlideShow()
        {
            if (_imgSlide.Count == 0) return;

            _slideTimer.Start();
        }

        /// <summary>
        /// Leaves the second strip frame, or the first when there is only one, as the still
        /// thumbnail.
        /// </summary>
        public override void StopSlideShow()
        {
            if (_imgSlide == null || _imgSlide.Count == 0) return;

            _slideTimer.Stop();

            Thumbnail.image.Source = HelperClass.ImageSourceFromByte((_imgSlide.Count > 1) 
                ? _imgSlide[1] : _imgSlide[0],200,0);
        }

        /// <summary>
        /// Returns false when no frame rate can be found. Otherwise it returns true at once, while
        /// loading continues on the worker.
        /// </summary>
        public bool Create(string fn)
        {
            var mediaFile = new MediaFile(fn);
            InfoString = mediaFile.MediaInfo_Text.Replace("  ", "");
            // The frame rate is read from the seven characters just before the last "fps". In "...
            // 25.000 fps" they are "25.000 ", which trims to 25.0. A missing "fps", or one within
            // the first seven characters, gives a negative start.
            int fpsPos = mediaFile.MediaInfo_Text.LastIndexOf("fps", StringComparison.Ordinal) - 7;
            if (fpsPos < 0)
                return false;
            string strFrameRate = mediaFile.MediaInfo_Text.Substring(fpsPos, 7).Trim();

            // Invariant culture reads a dot as the decimal point. double.Parse throws if the
            // trimmed text is not a number.
            FrameRate = double.Parse(strFrameRate, CultureInfo.InvariantCulture);

            // ScrubbingEnabled makes seeks update the shown frame even while paused.
            _mediaPlayer = new MediaPlayer {Volume = 0, ScrubbingEnabled = true};

            _videoGrid = new Grid();

            VPanel = new ViewPanel {ID = MediaID, MediaCon = this};
            VBox = new Viewbox();
            VPanel.VBox = VBox;
            VBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            VBox.VerticalAlignment = VerticalAlignment.Stretch;
            VPanel.Children.Add(VBox);

            // Get slideshow

            _createBw = new BackgroundWorker();
            _createBw.DoWork += SlideShowDoWork;
            _createBw.RunWorkerCompleted += BwRunWorkerCompleted;
            _createBw.RunWorkerAsync();           

            _mediaPlayer.MediaEnded += MpMediaEnded;

            Thumbnail.videoTypeLbl.Content = "Media Foundation";
            Thumbnail.videoTypeLbl.Visibility = System.Windows.Visibility.Visible;

            return true;
        }

        private void MpMediaEnded(object sender, EventArgs e)
        {
            // Only Repeat rewinds here; the player's play or pause state is left as it is.
            if (RepMode == RepeatMode.Repeat)
            {
                _mediaPlayer.Position = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Runs after the worker even when loading failed. EndLoading comes first, and the rest is
        /// skipped once the player is gone, as after Dispose.
        /// </summary>
        private void BwRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Thumbnail.EndLoading();

            if (_mediaPlayer == null) return;

            StopSlideShow();

            Thumbnail.videoPlayBtn.Visibility = System.Windows.Visibility.Visible;

            _mediaPlayer.Open(new Uri(MediaName, UriKind.RelativeOrAbsolute));
            // Opening and then pausing leaves the player ready at the start without playing.
            _mediaPlayer.Pause();

            // The slider works in milliseconds. A Duration of 83456 shows as 00:01:23.456.
            VidBar.videoSeekSld.Maximum = Duration;
            TimeSpan timespan = TimeSpan.FromMilliseconds(Duration);
            VidBar.durationLbl.Content = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}",
                                                     timespan.Hours,
                                                     timespan.Minutes,
                                                     timespan.Seconds,
                                                     timespan.Milliseconds);

            // SetFocus needs this drawing before it will show the video.
            _videoDrawing = new VideoDrawing {Player = _mediaPlayer};

            MWnd.wspGrd.Children.Add(VidBar);

            // Muted is set only now, after the bar is in place and before listeners learn the
            // media is loaded.
            IsMuted = true;
            Initial = false;

            OnMediaLoaded(this);

            VidBar.mediaNameTb.Text = HelperClass.GetFileNameOnly(MediaName);
        }

        private void SlideShowDoWork(object sender, DoWorkEventArgs e)
        {
            SlideShowBw();
        }

        /// <summary>
        /// Uses its own player, so seeking for thumbnails never moves the main player, which is
        /// opened only after this finishes. The size and duration it records are shared state that
        /// the UI-thread methods read later.
        /// </summary>
        private void SlideShowBw()
        {
            var tMp = new MediaPlayer { Volume = 0, ScrubbingEnabled = true };

            try
            {
                tMp.Open(new Uri(MediaName, UriKind.RelativeOrAbsolute));

                //Wait for video def. 10sec
                int j = 0;
                // Runs on the worker thread. Waits up to about ten seconds (101 sleeps of 100 ms)
                // for the video size. On timeout loading fails like an unknown duration below.
                while (tMp.NaturalVideoWidth == 0 || tMp.NaturalVideoHeight == 0)
                {
                    System.Threading.Thread.Sleep(100);
                    j++;
                    if (j > 100)
                        throw new Exception("Loading media failed, unknown size");
                }

                // The player's own duration is preferred, and the MediaInfo text is the fallback.
                // Both store milliseconds in Duration.
                int duration = 0;                

                // Try with what comes with the media

                if (tMp.NaturalDuration.HasTimeSpan)
                {
                    duration = Duration = (int)tMp.NaturalDuration.TimeSpan.TotalMilliseconds;
                }
                else // Try with MediaInfoNET
                {
                    if (!String.IsNullOrEmpty(InfoString))
                    {
                        duration = HelperClass.GetDurationFromInfo(InfoString);
                        if (duration == 0)
                            throw new Exception("Loading media failed, unknown duration");

                        Duration = duration;
                    }
                    else
                        throw new Exception("Loading media failed, unknown duration");
                }
                
                // Stored for panel sizing, focus bounds and histogram rendering.
                PixelWidth = tMp.NaturalVideoWidth;
                PixelHeight = tMp.NaturalVideoHeight;
                VPanel.PanelWidth = PixelWidth;
                VPanel.PanelHeight = PixelHeight;

                // Get the slideshow
                int frames = 0;
                            
                // Thumbnails are 200 pixels high with proportional width. For example, 1920×1080
                // gives an aspect of about 1.778, so each frame is 355×200.
                double aspect = (double)PixelWidth / (double)PixelHeight;
                j = 0;
                // Steps through the video in tenths. A 60000 ms video samples 0, 6000, … 54000. j
                // counts every pass, repeats included, and stops the loop after 500.
                for (int pos = 0; pos < duration; pos += duration/10)
                {
                    j++;
                    if (j > SlideInterval)
                        break;

                    tMp.Position = TimeSpan.FromMilliseconds(pos);
                    RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)(200 * aspect),
                                                                                   200,
                                                                                   96d, 96d, PixelFormats.Pbgra32);

                    DrawingVisual drawingVisual = new DrawingVisual();
                    DrawingContext drawingContext = drawingVisual.RenderOpen();
                    drawingContext.DrawVideo(tMp,
                                             new Rect(
                                                 0, 0,
                                                 (int)(200 * aspect),
                                                 200));
                    drawingContext.Close();

                    renderTargetBitmap.Render(drawingVisual);

                    // Convert
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                    using (var stream = new MemoryStream())
                    {
                        enc.Save(stream);
                        stream.Position = 0;

                        // get the data
                        byte[] binaryFrame = new byte[stream.Length];
                        stream.Read(binaryFrame, 0, (int)stream.Length);

                        // compare with last
                        if (frames > 0)
                        {
                            bool same = binaryFrame.Length == _imgSlide[frames - 1].Length;

                            if (same && duration>1000)
                            {
                                pos -= duration/10;
                                stream.Close();
                                continue;
                            }
                        }

                        _imgSlide.Add(binaryFrame);

                        // The strip holds at most ten frames.
                        if (_imgSlide.Count > 9) break;

                        frames++;

                        stream.Close();
                    }

                    // Clearing the encoder's frame list releases the rendered bitmap before the
                    // next pass.
                    enc.Frames.Clear();
                }
            }
            catch (Exception exc)
            {
                // Any failure while building the strip removes this media from the workspace. The
                // removal touches the panels, so it runs on the UI thread.
                Message.Error(exc.StackTrace);
                MWnd.Dispatcher.Invoke(new Action(() => MWnd.MediaCtrl.RemoveMedia(this)));
            }
            finally
            {
                tMp.Stop();
                tMp.Close();
                tMp = null;
            }
        }

        /// <summary>
        /// Renders the current frame at natural size like GetBitmap, but returns the PNG bytes.
        /// Returns null before Create.
        /// </summary>
        public byte[] GetFrame()
        {
            if (_mediaPlayer == null) return null;

            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(_mediaPlayer.NaturalVideoWidth,
                                                                          _mediaPlayer.NaturalVideoHeight,
                                                                          96d, 96d, PixelFormats.Pbgra32);

            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawVideo(_mediaPlayer,
                                     new Rect(
                                         0, 0,
                                         _mediaPlayer.NaturalVideoWidth,
                                         _mediaPlayer.NaturalVideoHeight));
            drawingContext.Close();

            renderTargetBitmap.Render(drawingVisual);

            // Convert
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

            using (MemoryStream stream = new MemoryStream())
            {
                enc.Save(stream);
                stream.Position = 0;

                // get the data
                byte[] binaryFrame = new byte[stream.Length];
                stream.Read(binaryFrame, 0, (int)stream.Length);

                stream.Close();

                return binaryFrame;
            }

        }

        /// <summary>
        /// Unloading also hides the video bar, which SetFocus shows again.
        /// </summary>
        public override void Unload()
        {            
            base.Unload();

            ShowBar(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Stop runs first while the player still exists, since it returns early once the player is
        /// null. Each later step is null-guarded, and unhooks handlers before dropping references
        /// so timers, the player and the worker no longer call into this object.
        /// </summary>
        public override void Dispose()
        {
            Stop();

            if (VBox != null)
            {
                VBox.Child = null;
                VBox = null;
            }

            if (VPanel != null)
            {
                MWnd.WSpace.MainPlotter.Children.Remove(VPanel);
                VPanel = null;
            }

            if (_mediaPlayer != null)
            {
                _mediaPlayer.Close();
                _mediaPlayer.MediaEnded -= MpMediaEnded;
                _mediaPlayer = null;
            }

            if (VidBar != null)
            {                
                MWnd.wspGrd.Children.Remove(VidBar);
                VidBar.Dispose();
                VidBar = null;
            }

            // Entries are nulled before clearing so no strip bytes stay referenced from the list.
            if (_imgSlide != null && _imgSlide.Count > 0)
            {
                for (int i = 0; i < _imgSlide.Count; i++)
                    _imgSlide[i] = null;

                _imgSlide.Clear();
                _imgSlide = null;
            }

            if (_slideTimer != null)
            {
                _slideTimer.Stop();
                _slideTimer.Tick -= SlideTimerTick;
                _slideTimer = null;
            }

            if (_histoTimer != null)
            {
                _histoTimer.Tick -= HistoTimerTick;
                _histoTimer = null;
            }

            if (Thumbnail != null)
            {
                Thumbnail.videoPlayBtn.Click -= VideoPlayBtnClick;
                Thumbnail.image.Source = null;
                Thumbnail = null;
            }

            // Unhooking the completed handler keeps a worker that finishes later from running
            // BwRunWorkerCompleted on a disposed item.
            if (_createBw != null)
            {
                _createBw.DoWork -= SlideShowDoWork;
                _createBw.RunWorkerCompleted -= BwRunWorkerCompleted;
                _createBw.Dispose();
                _createBw = null;
            }

            _videoDrawing = null;
            _videoGrid = null;            
        }

        #endregion
    }

}
