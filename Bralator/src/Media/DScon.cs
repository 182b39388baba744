/*
 * Plays a video file through a DirectShow file source in the workspace, and ties a thumbnail, a
 * control bar and a snapshot options window to that one source. Create reads the frame rate from
 * media info text, builds the view panel and player, and starts a background pass that renders up
 * to ten PNG preview frames with a WPF MediaPlayer. When that pass ends, playback starts, and the
 * first frame of known size ends the loading state and pauses the video. Each decoded frame passes
 * through the frame handler, which counts it for the FPS label, runs the filter rack, takes
 * snapshots while _snapping is set and hands the bitmap on for display. Start, Stop, Pause and
 * stepping run on background workers, and the WaitStop flag they share with the frame handler
 * makes it drop frames once a stop or pause is requested.
 */
using AForge.Controls;
using AForge.Video;
using AForge.Video.DirectShow;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bralator.Filters;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using Color = System.Drawing.Color;
using DrawingContext = System.Windows.Media.DrawingContext;
using DrawingVisual = System.Windows.Media.DrawingVisual;
using Image = System.Windows.Controls.Image;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace Bralator.Media
{
	/// <summary>
	/// Owns the player, the file source and the UI parts built around them. Most members need
	/// Create to have run, since it sets VPlayer, _fileVideoSource, VPanel, VBox, _videoScreen and
	/// SnapOpt.
	/// </summary>
	public class DScon : Mediacon, IDisposable
    {
        /// <summary>
        /// Used twice: as the slide timer period in milliseconds, and as the cap on passes of the
        /// preview frame extraction loop in SlideShowBw.
        /// </summary>
        private const int SlideInterval = 500;

        #region Fields & Properties

        private Image _videoScreen;
        private BitmapSourceProvider _bitmapProvider;

        private DispatcherTimer _timer;

        private DispatcherTimer _snapTimer;
        private Stopwatch _stopWatch;
        private bool _initial;
        private double _controlsOpacity;
        /// <summary>
        /// Raised by the frame handler for each accepted frame and set back to zero by TimerTick
        /// once per second, so it counts frames per timer period.
        /// </summary>
        private int _framesReceived;
        private int _snapInterval;
        /// <summary>
        /// _snapCount is the number of snapshots still to take; _snapAux keeps the count requested
        /// at the start of a run so the text box can be restored when the run ends or is cancelled.
        /// </summary>
        private int _snapCount;
        private int _snapAux;
        /// <summary>
        /// Read by the frame handler: while true, the next frame is captured. It is set by
        /// TakeSnapshots and by each snap timer tick.
        /// </summary>
        private bool _snapping;
        /// <summary>
        /// PNG-encoded preview frames made by SlideShowBw and cycled on the thumbnail by the slide
        /// timer; at most ten are kept.
        /// </summary>
        private List<byte[]> _imgSlide;
        private DispatcherTimer _slideTimer;
        /// <summary>
        /// Index of the next preview frame to show; SlideTimerTick wraps it to zero when it reaches
        /// the list count.
        /// </summary>
        private int _frameNum;
        private FileVideoSource _fileVideoSource;
        /// <summary>
        /// Last position read without error, returned by the Position getter when reading the
        /// source throws.
        /// </summary>
        private long _currentPos;

        public double ControlsOpacity
        {
            get { return _controlsOpacity; }
            // Needs SnapOpt to exist, so Create sets this only after building the snap options
            // window.
            set
            {
                _controlsOpacity = value;
                SnapOpt.backGrid.Opacity = _controlsOpacity;
            }
        }

        #region IMediacon properties

        #region Child Windows

        public SnapOptions SnapOpt { get; set; }

        #endregion

        #region Bitmap Source

        public override TimeSpan Position
        {
            // Returns zero before Create builds the player. A successful read also refreshes
            // _currentPos, so a later failed read yields the last known position instead of
            // throwing.
            get
            {
                if (VPlayer == null)
                    return TimeSpan.Zero;

                TimeSpan res;
                try
                {
                    res = TimeSpan.FromTicks(_fileVideoSource.Position);
                    _currentPos = _fileVideoSource.Position;
                }
                catch (Exception)
                {
                    res = TimeSpan.FromTicks(_currentPos);
                }

                return res;
            }
            set
            {
                // Seeking is only attempted while the player runs; in any other state the new
                // position is ignored, and errors are shown and logged rather than thrown.
                if (_fileVideoSource == null || VPlayer == null || !VPlayer.IsRunning)
                    return;
                try
                {
                    _fileVideoSource.Position = value.Ticks;
                }
                catch (Exception ex)
                {
                    Message.Error(ex.Message);
                    MWnd.ALog.WriteError(ex.StackTrace);
                }
            }
        }

        #endregion

        #region Controls panel

        public VideoBar VidBar { get; private set; }

        public VideoSourcePlayer VPlayer { get; private set; }

        #endregion

        #region Else

        /// <summary>
        /// Setting true shows the thumbnail's loading indicator. Setting false ends it, shows the
        /// play button and raises the media loaded event; the frame handler does this on the first
        /// frame of known size.
        /// </summary>
        public override bool Initial
        {
            get { return _initial; }
            set
            {
                _initial = value;
                if (Thumbnail == null)
                    return;

                if (_initial)
                    Thumbnail.StartLoading();
                else
                {
                    Thumbnail.EndLoading();
                    Thumbnail.videoPlayBtn.Visibility = Visibility.Visible;
                    OnMediaLoaded(this);
                }
            }
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// The filter rack is set up in movie mode before Init builds the thumbnail, control bar
        /// and timers; the player itself is built later by Create.
        /// </summary>
        public DScon(MainWindow mw)
        {
            MWnd = mw;
            InitFilterRack(FilterMode.Movie);
            Init();
        }

        #region CommandStates

        /// <summary>
        /// Maps a command to a state change and a playback action. PlayPause toggles between
        /// running and paused, with Stopped treated like Paused. AllPlayPause follows the shared
        /// PlayAllCameras flag: it starts only when the flag is set and pauses only when it is
        /// cleared, so every media can be brought to the same state.
        /// </summary>
        public override void OnCommand(CamCommand command)
        {
            switch (command)
            {
                // Stop returns after queuing its background work, and that work issues Pause,
                // which also assigns VideoState.
                case CamCommand.Stop:
                    Stop();
                    VideoState = VideoControlState.Stopped;
                    break;
                case CamCommand.PlayPause:
                    switch (VideoState)
                    {
                        case VideoControlState.Stopped:
                        case VideoControlState.Paused:
                            VideoState = VideoControlState.Running;
                            Start();
                            SwitchPlayIcon(false);
                            break;
                        case VideoControlState.Running:
                            VideoState = VideoControlState.Paused;
                            Pause();
                            SwitchPlayIcon(true);
                            break;
                    }
                    break;
                case CamCommand.Pause:
                    VideoState = VideoControlState.Paused;
                    SwitchPlayIcon(true);
                    Pause();
                    break;
                case CamCommand.Play:
                    VideoState = VideoControlState.Running;
                    SwitchPlayIcon(false);
                    Start();
                    break;
                case CamCommand.AllPlayPause:
                    switch (VideoState)
                    {
                        case VideoControlState.Stopped:
                        case VideoControlState.Paused:
                            if (MWnd.MediaCtrl.PlayAllCameras)
                            {
                                Start();
                                SwitchPlayIcon(false);
                                VideoState = VideoControlState.Running;
                            }
                            break;
                        case VideoControlState.Running:
                            if (!MWnd.MediaCtrl.PlayAllCameras)
                            {
                                Pause();
                                SwitchPlayIcon(true);
                                VideoState = VideoControlState.Paused;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// play true shows the play icon, used when playback is paused; false shows the pause icon.
        /// Both the thumbnail and the control bar icons are updated on the thumbnail's dispatcher.
        /// </summary>
        public void SwitchPlayIcon(bool play)
        {
            if (VidBar == null || Thumbnail == null) return;
            var iconstr = play ? "../Icons/PlayWhite.png" : "../Icons/PauseWhite.png";
            Thumbnail.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                {
                    Thumbnail.playImg.Source = new BitmapImage(new Uri(iconstr, UriKind.Relative));
                    VidBar.playImg.Source = new BitmapImage(new Uri(iconstr, UriKind.Relative));
                }), null);
        }

        #endregion

        /// <summary>
        /// Moves the control bar between the main workspace grid and the fullscreen grid and
        /// re-owns the snap options window. Each add and remove is guarded by a Contains check,
        /// since WPF throws when an element that already has a parent is added to another panel.
        /// </summary>
        public override void SwitchControlsOwner(FullscreenWindow fwnd, bool full)
        {
            if (full)
            {
                SnapOpt.Owner = fwnd;
                if (MWnd.wspGrd.Children.Contains(VidBar))
                    MWnd.wspGrd.Children.Remove(VidBar);
                if (!fwnd.fullGrd.Children.Contains(VidBar))
                    fwnd.fullGrd.Children.Add(VidBar);
                VidBar.SwitchPlayTimeOwner(fwnd);
            }
            else
            {
                SnapOpt.Owner = MWnd;
                if (fwnd.fullGrd.Children.Contains(VidBar))
                    fwnd.fullGrd.Children.Remove(VidBar);
                if (!MWnd.wspGrd.Children.Contains(VidBar))
                    MWnd.wspGrd.Children.Add(VidBar);
                VidBar.SwitchPlayTimeOwner(MWnd);
            }
        }

        /// <summary>
        /// Builds the thumbnail, control bar and timers. The snap timer gets its interval later
        /// from TakeSnapshots; the slide timer ticks every SlideInterval milliseconds.
        /// </summary>
        public void Init()
        {
            Thumbnail = new Thumb(this)
                            {
                                MCon = this,
                                fltRackBtn = { Visibility = Visibility.Visible }
                            };
            Thumbnail.videoPlayBtn.Click += VideoPlayBtnClick;
            Thumbnail.snapOptBtn.Visibility = Visibility.Visible;
            Thumbnail.snapOptBtn.Click += SnapOptBtnClick;
            // Shows the loading indicator on the thumbnail until the first frame of known size
            // arrives.
            Initial = true;

            // The repeat button is hidden; this class has no repeat handling.
            VidBar = new VideoBar(this) {repeatBtn = {Visibility = Visibility.Collapsed}};

            ShowBar(false);

            _snapTimer = new DispatcherTimer();
            _snapTimer.Tick += SnapTimerTick;

            _slideTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 0, SlideInterval)};
            _slideTimer.Tick += SlideTimerTick;

            _frameNum = 0;
            _imgSlide = new List<byte[]>();
        }

        /// <summary>
        /// Toggles the snap options window between hidden and visible.
        /// </summary>
        private void SnapOptBtnClick(object sender, RoutedEventArgs e)
        {
            SnapOpt.Visibility = SnapOpt.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        public override void ShowBar(bool show)
        {
            if (VidBar == null) return;
            VidBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Steps one frame on a worker thread and shows the play icon, leaving the media in the
        /// paused state.
        /// </summary>
        public void StepForward()
        {
            SwitchPlayIcon(true);
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += ForwardBwDoWork;
                bw.RunWorkerAsync();
            }
        }

        private void ForwardBwDoWork(object sender, DoWorkEventArgs e)
        {
            _fileVideoSource.StepForward();
            VideoState = VideoControlState.Paused;
        }

        /// <summary>
        /// Steps back one frame on a worker; the icon and state are updated in the completed
        /// handler.
        /// </summary>
        public void StepBackward()
        {
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += BackwardBwDoWork;
                bw.RunWorkerCompleted += BackwardBwRunWorkerCompleted;
                bw.RunWorkerAsync();
            }
        }

        private void BackwardBwDoWork(object sender, DoWorkEventArgs e)
        {
            _fileVideoSource.StepBackward();
        }

        /// <summary>
        /// Runs after the backward step finishes and marks the media as paused with the play icon
        /// shown.
        /// </summary>
        private void BackwardBwRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SwitchPlayIcon(true);
            VideoState = VideoControlState.Paused;
        }

        /// <summary>
        /// Does nothing before Create or after Destroy. Clearing WaitStop first lets the frame
        /// handler accept frames again once the source runs.
        /// </summary>
        public override void Start()
        {
            if (VPlayer == null) return;
            WaitStop = false;
            MWnd.ALog.WriteInfo(MediaName + " Attempting to run Video device.....");
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += StartBwDoWork;
                bw.RunWorkerCompleted += StartBwRunWorkerCompleted;
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// When not focused, this blocks on an empty background-priority call to the plotter's
        /// dispatcher, which returns only after that dispatcher has reached background-priority
        /// work.
        /// </summary>
        private void StartBwRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsFocused) return;
            MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background,
                                                      new SendOrPostCallback(delegate { }), null);
        }

        /// <summary>
        /// Starts the bar timers, the player and the file source in that order. Errors are shown
        /// and logged, and the result is logged from IsRunning, so a failed start is still
        /// reported.
        /// </summary>
        private void StartBwDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                VidBar.StartTimers();
                VPlayer.Start();
                _fileVideoSource.Run();
            }
            catch (Exception ex)
            {
                Message.Error(ex.Message);
                MWnd.ALog.WriteError(ex.StackTrace);
            }
            if (VPlayer.IsRunning)
                MWnd.ALog.WriteInfo(MediaName + " Running.");
            else
                MWnd.ALog.WriteInfo(MediaName + " Start failed.");
        }

        /// <summary>
        /// While the snap timer runs, a call sets the remaining count to zero, so the next capture
        /// brings it to or below zero and ends the run.
        /// </summary>
        public override void TakeSnapshots()
        {
            if (_snapTimer.IsEnabled)
            {
                _snapCount = 0;
                return;
            }
            // Each call flips snapping on or off. Turning it off restores the requested count in
            // the text box, stops the timer and ends here, so the timer is not started again.
            _snapping = !_snapping;
            if (!_snapping)
            {
                SnapOpt.framesLeftTb.Text = _snapAux.ToString();
                _snapTimer.Stop();
                return;
            }
            try
            {
                // The count comes from the text box; text that is not a number gives a single
                // snapshot.
                _snapCount = int.Parse(SnapOpt.framesLeftTb.Text);
            }
            catch (FormatException)
            {
                _snapCount = 1;
            }
            // Keeps the requested count so it can be written back to the text box when the run
            // ends.
            _snapAux = _snapCount;
            try
            {
                // With a zero, negative or unparsable interval the timer is not started but
                // _snapping stays true, so the frame handler captures consecutive frames until the
                // count runs out.
                _snapInterval = int.Parse(SnapOpt.intervalTb.Text);
            }
            catch (Exception)
            {
                _snapInterval = 0;
                return;
            }
            if (_snapInterval <= 0) return;

            // With a positive interval the first frame is taken at once, since _snapping is
            // already true, and each tick then allows one more.
            _snapTimer.Interval = TimeSpan.FromMilliseconds(_snapInterval);
            _snapTimer.Start();
        }

        /// <summary>
        /// Cancels a run at once and puts the requested count back in the text box.
        /// </summary>
        public override void StopSnapping()
        {
            _snapTimer.Stop();
            SnapOpt.framesLeftTb.Text = _snapAux.ToString();
            _snapping = false;
        }

        /// <summary>
        /// Sets WaitStop so the frame handler drops frames and clears the screen image on the UI
        /// thread; seeking to zero and pausing happen on a worker.
        /// </summary>
        public override void Stop()
        {
            if (VPlayer == null) return;
            MWnd.ALog.WriteInfo(MediaName + " Attempting to stop Video device.....");
            WaitStop = true;
            MWnd.Dispatcher.Invoke(DispatcherPriority.Background,
                                   new Action(() => _videoScreen.Source = null));
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += StopBwDoWork;
                bw.RunWorkerAsync();
            }
        }

        private void StopBwDoWork(object sender, DoWorkEventArgs e)
        {
            // Seeking to zero only takes effect while the player is still running; the Pause
            // command then sets the paused state and icon.
            Position = TimeSpan.Zero;
            OnCommand(CamCommand.Pause);
            // The player is only paused, not stopped, so this logs the result from whatever
            // IsRunning reports at this point.
            if (VPlayer != null && !VPlayer.IsRunning)
                MWnd.ALog.WriteInfo(MediaName + " Stopped.");
            else
                MWnd.ALog.WriteInfo(MediaName + " Stop Failed.");
            VidBar?.StopTimers();
        }

        /// <summary>
        /// WaitStop is set before the source is paused so frames still in flight are dropped by the
        /// frame handler.
        /// </summary>
        public override void Pause()
        {
            if (VPlayer == null) return;
            MWnd.ALog.WriteInfo(MediaName + " Attempting to pause Video device.....");
            WaitStop = true;
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += PauseBwDoWork;
                bw.RunWorkerAsync();
            }
        }

        private void PauseBwDoWork(object sender, DoWorkEventArgs e)
        {
            _fileVideoSource?.Pause();
        }

        /// <summary>
        /// Polls the player up to five times at 800 ms, so it waits at most about four seconds for
        /// it to stop.
        /// </summary>
        private void WaitForStop()
        {
            for (int i = 0; i < 5; i++)
            {
                if (!VPlayer.IsRunning)
                    break;
                Thread.Sleep(800);
            }
        }

        /// <summary>
        /// Makes this the current media before toggling play and pause, so media-wide controls act
        /// on it.
        /// </summary>
        private void VideoPlayBtnClick(object sender, RoutedEventArgs e)
        {
            MWnd.MediaCtrl.CurrentMedia = this;
            OnCommand(CamCommand.PlayPause);
        }

        /// <summary>
        /// Each tick allows one capture; the frame handler clears _snapping again after the capture
        /// when an interval is set.
        /// </summary>
        private void SnapTimerTick(object sender, EventArgs e)
        {
            _snapping = true;
        }

        /// <summary>
        /// Shows the next preview frame at 200 pixels and wraps to the first after the last; with
        /// ten frames and a 500 ms period a full cycle takes five seconds.
        /// </summary>
        private void SlideTimerTick(object sender, EventArgs e)
        {
            if (_frameNum == _imgSlide.Count)
                _frameNum = 0;
            Thumbnail.image.Source = HelperClass.ImageSourceFromByte(_imgSlide[_frameNum], 200);
            if (Thumbnail.image.Source == null)
                Message.Error("Error loading " + MediaName);
            _frameNum++;
        }

        /// <summary>
        /// Empty when preview extraction failed or has not finished, in which case the slide show
        /// does not start.
        /// </summary>
        public override void StartSlideShow()
        {
            if (_imgSlide.Count == 0) return;
            _slideTimer.Start();
        }

        public override void StopSlideShow()
        {
            if (_imgSlide.Count == 0) return;
            _slideTimer.Stop();
            // Leaves the thumbnail on the second preview frame when there is one, otherwise on the
            // first.
            Thumbnail.image.Source = HelperClass.ImageSourceFromByte(_imgSlide.Count > 1 ? _imgSlide[1] : _imgSlide[0], 200);
        }

        /// <summary>
        /// Returns false when no frame rate can be found in the media info text. Otherwise it
        /// builds the panel, player, bar and snap options, starts the one-second FPS timer and
        /// starts preview extraction on a worker, returning true before that finishes.
        /// </summary>
        public bool Create(string fn)
        {
            var media = new MediaInfoNET.MediaFile(fn);
            InfoString = media.MediaInfo_Text.Replace("  ", "");
            // The frame rate is taken from the seven characters before the last "fps". For "...
            // 29.970 fps", those are "29.970 " and trimming gives 29.970. Without any "fps",
            // LastIndexOf gives -1, so i is -8 and Create fails.
            int i = media.MediaInfo_Text.LastIndexOf("fps", StringComparison.Ordinal) - 7;
            if (i < 0) return false;
            string strFrameRate = media.MediaInfo_Text.Substring(i, 7).Trim();
            // Invariant culture makes "." the decimal separator whatever the system locale; text
            // that is not a number throws out of Create.
            FrameRate = Double.Parse(strFrameRate, CultureInfo.InvariantCulture);

            VPanel = new ViewPanel();

            _videoScreen = new Image();
            VPanel.ID = MediaID;
            VPanel.MediaCon = this;
            VBox = new Viewbox();

            VPanel.VBox = VBox;
            VBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            VBox.VerticalAlignment = VerticalAlignment.Stretch;
            VPanel.Children.Add(VBox);

            // The player gets frames from the file source; errors from the source and new frames
            // from the player are handled below.
            VPlayer = new VideoSourcePlayer();
            _fileVideoSource = new FileVideoSource(fn);
            VPlayer.VideoSource = _fileVideoSource;
            _fileVideoSource.VideoSourceError += FileVideoSourceVideoSourceError;
            _bitmapProvider = new BitmapSourceProvider(MWnd);
            VPlayer.NewFrame += VideoSourcePlayerNewFrame;

            InitVPanel();
            // Drives the FPS label once per second.
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 0, 1);
            _timer.Tick += TimerTick;
            _timer.Start();
            MWnd.wspGrd.Children.Add(VidBar);
            VidBar.mediaNameTb.Text = HelperClass.GetFileNameOnly(MediaName);
            VidBar.volumeBtn.Visibility = Visibility.Collapsed;
            VidBar.volumeSld.Visibility = Visibility.Collapsed;
            // SnapOpt must exist before ControlsOpacity is set, since that setter writes to its
            // background grid.
            SnapOpt = new SnapOptions(this) {Owner = MWnd, Visibility = Visibility.Hidden, titleLbl = {Content = HelperClass.GetFileNameOnly(MediaName) + " - Snap Options"}};
            ControlsOpacity = MWnd.ControlsOpacity;

            Thumbnail.videoTypeLbl.Content = "Direct Show";
            Thumbnail.videoTypeLbl.Visibility = Visibility.Visible;
            
            // Extracts preview frames and reads size and duration off the UI thread; its
            // completion starts playback.
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += SlideShowDoWork;
                bw.RunWorkerCompleted += BwRunWorkerCompleted;
                bw.RunWorkerAsync();
            }
            return true;
        }

        /// <summary>
        /// On a source error, playback is stopped, and on the UI thread the media is unloaded and
        /// removed, then the user may reopen the same file as a Media Foundation video.
        /// </summary>
        private void FileVideoSourceVideoSourceError(object sender, VideoSourceErrorEventArgs e)
        {
            OnCommand(CamCommand.Stop);
            MWnd.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    Unload();
                    MWnd.MediaCtrl.RemoveMedia(this);
                    if (Message.ErrorQuestion(HelperClass.GetFileNameOnly(MediaName) + "\n" +
                        e.Description + ".\n" + "Video playback using Direct Show failed, open video with Media Foundation instead?") == MessageBoxResult.Yes)
                        MWnd.MediaCtrl.OnVideoFileAdd(MediaName, MediaType.MFVideo);
                }));
        }

        /// <summary>
        /// Resets the seek slider on the calling thread, then stops and seeks to zero on a worker.
        /// </summary>
        public void EndOfStreamAlmostReached()
        {
            using (var bw = new BackgroundWorker())
            {
                bw.DoWork += EosBwDoWork;
                bw.RunWorkerAsync();
                VidBar.videoSeekSld.Value = 0;
            }
        }

        private void EosBwDoWork(object sender, DoWorkEventArgs e)
        {
            OnCommand(CamCommand.Stop);
            Position = TimeSpan.Zero;
        }

        private void SlideShowDoWork(object sender, DoWorkEventArgs e)
        {
            SlideShowBw();
        }

        /// <summary>
        /// Opens the file in a muted WPF MediaPlayer to get frame size and duration and to render
        /// preview frames. Any failure is shown and the media is removed from the media controller;
        /// the player is closed in every case.
        /// </summary>
        private void SlideShowBw()
        {
            var player = new MediaPlayer { Volume = 0, ScrubbingEnabled = true };
            try
            {
                player.Open(new Uri(MediaName, UriKind.RelativeOrAbsolute));
                int duration = 0;
                // Waits in 100 ms steps until the frame size is known, giving up after about ten
                // seconds.
                for (int i = 0; player.NaturalVideoWidth == 0 || player.NaturalVideoHeight == 0; i++)
                {
                    Thread.Sleep(100);
                    if (i >= 100)
                    {
                        player.Close();
                        throw new Exception("Loading media failed, unknown frame size");
                    }
                }
                // Duration comes from the player when it reports one, otherwise from the media
                // info text; with neither, loading fails.
                if (player.NaturalDuration.HasTimeSpan)
                {
                    duration = Duration = (int)player.NaturalDuration.TimeSpan.TotalMilliseconds;
                }
                else if (!String.IsNullOrEmpty(InfoString))
                {
                    duration = HelperClass.GetDurationFromInfo(InfoString);
                    if (duration == 0) throw new Exception("Loading media failed, unknown duration");
                    Duration = duration;
                }
                else
                {
                    throw new Exception("Loading media failed, unknown duration");
                }

                var ts = TimeSpan.FromMilliseconds(Duration);
                // The duration label and the slider maximum belong to the UI thread, so they are
                // set through the main window's dispatcher.
                MWnd.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    VidBar.durationLbl.Content = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
                    VidBar.videoSeekSld.Maximum = Duration;
                }));

                // The frame size found here is what the frame handler checks before leaving the
                // loading state.
                PixelWidth = player.NaturalVideoWidth;
                PixelHeight = player.NaturalVideoHeight;
                VPanel.PanelWidth = PixelWidth;
                VPanel.PanelHeight = PixelHeight;
                int k = 0;
                int j = 0;
                // Previews are 200 pixels high with width kept in proportion: for a 1920 × 1080
                // video the aspect is 1.78, so frames are 355 × 200.
                double aspect = (double)PixelWidth / PixelHeight;
                // Samples ten evenly spaced positions: a 60000 ms video is sampled at 0, 6000, ...
                // 54000 ms. Below 10 ms the step is zero, and the j counter then ends the loop
                // after SlideInterval passes.
                for (int i = 0; i < duration; i += duration / 10)
                {
                    j++;
                    if (j > SlideInterval)
                        return;
                    player.Position = TimeSpan.FromMilliseconds(i);
                    var rtb = new RenderTargetBitmap((int)(200 * aspect), 200, 96, 96, PixelFormats.Pbgra32);
                    var dVis = new DrawingVisual();
                    DrawingContext dc = dVis.RenderOpen();
                    dc.DrawVideo(player, new Rect(0, 0, (int)(200 * aspect), 200));
                    dc.Close();
                    rtb.Render(dVis);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    using (var ms = new MemoryStream())
                    {
                        enc.Save(ms);
                        ms.Position = 0;
                        byte[] binaryFrame = new byte[ms.Length];
                        ms.Read(binaryFrame, 0, (int)ms.Length);
                        // A frame whose PNG has the same byte length as the previous one is
                        // treated as a repeat. For videos over one second, subtracting the step
                        // cancels the loop increment, so the same position is rendered again on
                        // the next pass.
                        if (k > 0)
                        {
                            bool same = binaryFrame.Length == _imgSlide[k - 1].Length;
                            if (same && duration > 1000)
                            {
                                i -= duration / 10;
                                ms.Close();
                                continue;
                            }
                        }
                        _imgSlide.Add(binaryFrame);
                        // Ends extraction once ten frames are stored.
                        if (_imgSlide.Count > 9)
                            break;
                        k++;
                        ms.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Message.Error(ex.StackTrace);
                MWnd.MediaCtrl.RemoveMedia(this);
            }
            finally
            {
                player.Stop();
                player.Close();
                player = null;
            }
        }

        /// <summary>
        /// Runs after extraction, failed or not: it shows a preview frame and starts playback,
        /// which the first sized frame then pauses.
        /// </summary>
        private void BwRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StopSlideShow();
            OnCommand(CamCommand.Play);
        }

        /// <summary>
        /// On the first tick only the stopwatch starts. Later ticks divide the frames counted since
        /// the last tick by the elapsed time: 30 frames in 1000 ms give "30.00 FPS".
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (_stopWatch == null)
            {
                _stopWatch = new Stopwatch();
                _stopWatch.Start();
            }
            else
            {
                _stopWatch.Stop();

                float fps = (1000.0f * _framesReceived) / _stopWatch.ElapsedMilliseconds;
                // The label stays empty until frame size is known.
                Thumbnail.statusLbl.Content = PixelWidth == 0 || PixelHeight == 0 ? string.Empty :
                    string.Format("{0:F2} FPS, {1} x {2} pixels ", fps, PixelWidth, PixelHeight);

                _stopWatch.Reset();
                _stopWatch.Start();
            }

            _framesReceived = 0;
        }

        /// <summary>
        /// Draws the current time in white bold Arial near the bottom-left corner of the bitmap,
        /// using the format and size chosen in the general settings.
        /// </summary>
        private void TimestampToBitmap(Bitmap bmp)
        {
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                System.Drawing.Brush brush = System.Drawing.Brushes.White;
                DateTime time = DateTime.Now;
                var format = string.Empty;
                int size = 12;
                // The synchronous Invoke reads the settings combo boxes on their own thread, so
                // format and size are set before drawing.
                MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                    {
                        format = (String) ((ComboBoxItem) MWnd.GSettings.timeStampFormatCb.SelectedItem).Content;
                        size = Int32.Parse((String) ((ComboBoxItem) MWnd.GSettings.timeStampSizeCb.SelectedItem).Content);
                    }), null);
                var fnt = new Font("Arial", size, System.Drawing.FontStyle.Bold);
                // These standard formats have no milliseconds, so three digits are appended: 7 ms
                // gives ".007".
                bool includeMs = format == "F" || format == "G" || format == "s" || format == "T" || format == "U";
                var timestamp = time.ToString(format);
                if (includeMs) timestamp += "." + time.Millisecond.ToString("000");
                gr.DrawString(timestamp, fnt, brush, 10, bmp.Height - fnt.Height - 5);
            }
        }

        /// <summary>
        /// Runs the filter rack on the thumbnail's dispatcher; the call is synchronous, so the
        /// bitmap is already filtered when the frame handler goes on.
        /// </summary>
        private void ApplyChainInPlace(Bitmap bmp)
        {
            Thumbnail.Dispatcher.Invoke(DispatcherPriority.Background,
                                        new SendOrPostCallback((arg) =>
                                            {
                                                if (FltRack == null) return;
                                                FltRack.ApplyInPlace(bmp);
                                            }), null);
        }

        /// <summary>
        /// Runs for each decoded frame. The order matters: the colour segmenter gets the raw frame,
        /// the filters then change it in place, a snapshot copies the filtered frame, and the
        /// filtered frame is displayed last.
        /// </summary>
        private void VideoSourcePlayerNewFrame(object sender, ref Bitmap bitmap)
        {
            if (WaitStop) return;
            // Serializes frame handling, so the counters and snapshot state are changed by one
            // frame at a time.
            lock (this)
            {
                _framesReceived++;
                if (FltRack != null && FltRack.Visibility == Visibility.Visible && FltRack.ColSeg != null)
                    FltRack.ColSeg.SetBitmap(bitmap);
                if (FltRack != null)
                    ApplyChainInPlace(bitmap);
                if (_snapping)
                {
                    // SetSnap gets a copy of the frame; the copy is disposed once the synchronous
                    // Invoke has returned.
                    using (var bmp = (Bitmap)bitmap.Clone())
                    {
                        MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                        {
                            try
                            {
                                MWnd.MediaCtrl.SetSnap(bmp, string.Empty, true, ImageFormat.Jpeg);
                            }
                            catch (OutOfMemoryException ex)
                            {
                                // On running out of memory the run is cancelled and stacking
                                // options are reset, so no stack is built from a partial set.
                                _snapCount = 0;
                                _snapAux = 0;
                                _snapping = false;
                                _snapTimer.Stop();
                                SnapOpt.stackImages.IsChecked = false;
                                SnapOpt.deleteSource.IsChecked = false;
                                SnapOpt.stackBtn.IsEnabled = true;
                                MWnd.ALog.WriteError(ex.StackTrace);
                                Message.Error("Application ran out of memory on image acquisition, decrease the number of images or their resolution.");
                            }
                            _snapCount--;
                            // With a timer the flag is cleared after each capture and set again by
                            // the next tick; without one it stays set, so consecutive frames are
                            // taken.
                            if (_snapInterval > 0)
                                _snapping = false;
                            // When the count is used up the requested count is restored for
                            // display, the run ends, and the captured images are stacked if that
                            // option is checked.
                            if (_snapCount <= 0)
                            {
                                _snapCount = _snapAux;
                                _snapAux = 0;
                                _snapping = false;
                                _snapTimer.Stop();
                                if (SnapOpt.stackImages.IsChecked == true)
                                    DoStack();
                            }
                            SnapOpt.framesLeftTb.Text = _snapCount.ToString();
                        }), null);
                    }
                }
                // Only the focused media also updates the histogram.
                if (IsFocused)
                    _bitmapProvider.SetBitmapSource(bitmap, _videoScreen, this, MWnd.Hist);
                else
                    _bitmapProvider.SetBitmapSource(bitmap, _videoScreen, this, null);

                // Queued without waiting: the first frame that arrives once the size is known ends
                // the loading state, and the media is paused on that frame.
                MWnd.WSpace.MainPlotter.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                                               new SendOrPostCallback(delegate
                                                                   {
                                                                       if (Initial && PixelWidth > 0 && PixelHeight > 0)
                                                                       {
                                                                           Initial = false;
                                                                           MWnd.ALog.WriteInfo(MediaName + " Inited, Width: " +
                                                                                               PixelWidth + ", Height: " + PixelHeight);
                                                                                            OnCommand(CamCommand.Pause);
                                                                       }
                                                                   }), null);
            }
        }

        public override void ResizeScreen()
        {
            _videoScreen.Width = PixelWidth;
            _videoScreen.Height = PixelHeight;
        }

        /// <summary>
        /// Places the screen image in the view box and sets the panel's viewport bounds from its
        /// position and the frame size; mouse events go to the colour segmenter.
        /// </summary>
        public void InitVPanel()
        {
            ResizeScreen();
            VBox.Child = _videoScreen;
            DataRect r = new DataRect(VPanel.Position.X, VPanel.Position.Y, PixelWidth, PixelHeight).ZoomInToCenter(1);
            ViewportPanel.SetViewportBounds(VBox, r);
            _videoScreen.MouseMove += VideoScreenMouseMove;
            _videoScreen.MouseLeftButtonDown += VideoScreenMouseLeftButtonDown;
        }

        private void VideoScreenMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (FltRack == null || FltRack.ColSeg == null) return;
            FltRack.ColSeg.SetColor(e.GetPosition(_videoScreen));
        }

        private void VideoScreenMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (FltRack == null || FltRack.ColSeg == null) return;
            FltRack.ColSeg.SetPosition(e.GetPosition(_videoScreen));
        }

        /// <summary>
        /// Has no effect while still loading. Losing focus unloads the media unless its workspace
        /// checkbox is checked.
        /// </summary>
        public override void SetFocus(bool focused, bool toFront)
        {
            if (Initial) return;
            if (focused)
            {
                VBox.Child = _videoScreen;
                // The bounds are scaled by MWnd.CalWnd.Ratio: a 1920 × 1080 video with a ratio of
                // 0.5 gets 960 × 540 bounds.
                var r = new DataRect(VPanel.Position.X, VPanel.Position.Y, PixelWidth * MWnd.CalWnd.Ratio, PixelHeight * MWnd.CalWnd.Ratio);
                ViewportPanel.SetViewportBounds(VBox, r);
                _videoScreen.Width = PixelWidth;
                _videoScreen.Height = PixelHeight;
                ViewportPanel.SetViewportBounds(VBox, r);
                VPanel.BringToFront(MWnd.WSpace.MainPlotter);
                VPanel.InWorkspace = true;
                ShowBar(MWnd.ViewVideoCtrl);
            }
            else 
            {
                if (Thumbnail.MediaConTB.ibWspChB.IsChecked == false)
                    Unload();
            }
            base.SetFocus(focused, toFront);
        }

        /// <summary>
        /// Does nothing when no images exist; otherwise stacking is queued.
        /// </summary>
        public override void DoStack()
        {
            if (MWnd.MediaCtrl.ImageCollection.Count == 0) return;
            var bw = new BackgroundWorker();
            bw.DoWork += DoStackOnBackground;
            bw.RunWorkerAsync();
        }

        private void DoStackOnBackground(object sender, DoWorkEventArgs e)
        {
            // The worker only queues the stacking onto the main window's dispatcher, so it runs on
            // the UI thread, where its progress bar and controls live.
            MWnd.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                {
                    var images = new List<Bitmap>();
                    try
                    {
                        MWnd.mainPb.Visibility = Visibility.Visible;
                        MWnd.mainPbTb.Visibility = Visibility.Visible;
                        MWnd.mainPb.Maximum = 100;

                        var contrastCorrection = new AForge.Imaging.Filters.ContrastCorrection(20);       //contrast filter for sharpening
                        var sharpen = new AForge.Imaging.Filters.Sharpen();                                     //sharpen filter for "Weighted Average"
                        foreach (Imagecon item in MWnd.MediaCtrl.ImageCollection)
                        {
                            // Only images whose stack checkbox is not cleared are used; for
                            // weighted average each is sharpened and then contrast-corrected
                            // first.
                            if (item.Thumbnail.MediaConTB.inStackChB.IsChecked != false)
                            {
                                if (SnapOpt.wavgRb.IsChecked == true)                                              //apply for "Weighted Average" 
                                {
                                    MWnd.mainPbTb.Text = "Sharpening...";
                                    images.Add(contrastCorrection.Apply(sharpen.Apply(HelperClass.BytesToBitmap(item.ByteImage))));
                                    // Progress is divided by the size of the whole image
                                    // collection, so the bar reaches 100 only when every image is
                                    // included. DoEvents lets the bar repaint during the loop.
                                    MWnd.mainPb.Value += 100.0 / MWnd.MediaCtrl.ImageCollection.Count;
                                    HelperClass.DoEvents();
                                }
                                else
                                    images.Add(HelperClass.BytesToBitmap(item.ByteImage));
                            }
                        }

                        // Nothing is stacked without images, or when the first image has no width
                        // or height.
                        if (images.Count == 0) return;

                        int w = images[0].Width;
                        int h = images[0].Height;

                        if (w == 0 || h == 0) return;

                        // Every image must match the first image's size, otherwise stacking stops
                        // with an error.
                        if (images.Any(bmp => bmp.Width != w || bmp.Height != h))
                        {
                            MWnd.ALog.WriteError("There are images of different size in selection");
                            Message.Error("There are images of different size in selection");
                            return;
                        }

                        // Each checked mode writes its own result with a suffix of _avg, _wavg or
                        // _med; a null result stops here and the later modes are skipped.
                        if (SnapOpt.avgRb.IsChecked == true)                                              //apply for "Average"
                        {
                            MWnd.mainPbTb.Text = "Average in Progress...";
                            using (Bitmap res = Functionality.Average(images, MWnd.mainPb))
                            {
                                if (res != null)
                                    MWnd.MediaCtrl.SetSnap(res, "_avg", false, ImageFormat.Bmp);
                                else return;
                            }
                        }

                        if (SnapOpt.wavgRb.IsChecked == true)                                             //apply for "Weighted Average"
                        {
                            MWnd.mainPbTb.Text = "Weighted Average in Progress...";
                            // The radius comes from the combo box; on a format error the user may
                            // go on with radius 1, and declining stops stacking.
                            int wr = 1;
                            try
                            {
                                wr = int.Parse(((ComboBoxItem) SnapOpt.wavgRadiusCb.SelectedValue).Content.ToString());
                            }
                            catch (FormatException)
                            {
                                if (Message.WarningQuestion("Weighted Average Radius value not set, 1 will be used.") !=
                                    MessageBoxResult.Yes)
                                {
                                    MWnd.ALog.WriteWarning("Weighted Average Radius value not set, 1 will be used.");
                                    return;
                                }
                            }
                            using (Bitmap res = Functionality.WAVG(images, wr, MWnd.mainPb))
                            {
                                if (res != null)
                                {
                                    // The weighted result is lightly blurred in place before it is
                                    // stored.
                                    var blur = new AForge.Imaging.Filters.GaussianBlur(0.1, 2);     //blur filter for "Weighted Average"
                                    blur.ApplyInPlace(res);
                                    MWnd.MediaCtrl.SetSnap(res, "_wavg", false, ImageFormat.Bmp);
                                }
                                else return;
                            }
                        }

                        if (SnapOpt.medRb.IsChecked == true)                                              //apply for "Median"
                        {
                            MWnd.mainPbTb.Text = "Median in Progress...";
                            using (Bitmap res = Functionality.Median(images, MWnd.mainPb))
                            {
                                if (res != null)
                                    MWnd.MediaCtrl.SetSnap(res, "_med", false, ImageFormat.Bmp);
                                else return;
                            }
                        }

                        // With this option, the images that were just stacked are removed after
                        // the result is stored.
                        if (SnapOpt.deleteSource.IsChecked == true)                                       //clear Stack 
                        {
                            ClearStack();
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        MWnd.ALog.WriteError("Application ran out of memory on preparing bitmaps for stack. Decrease number of selected images.");
                        Message.Error("Application ran out of memory on preparing bitmaps for stack. Decrease number of selected images.");
                    }
                    finally
                    {
                        // Runs on every exit path, including the early returns, so the source
                        // bitmaps are disposed and the progress bar is hidden.
                        for (var i = 0; i < images.Count; i++)
                            images[i].Dispose();
                        MWnd.mainPb.Value = 0;
                        MWnd.mainPbTb.Text = string.Empty;
                        MWnd.mainPb.Visibility = Visibility.Collapsed;
                        MWnd.mainPbTb.Visibility = Visibility.Collapsed;
                        images.Clear();
                        images = null;
                    }
                }), null);
        }

        /// <summary>
        /// Removes every image whose stack checkbox is checked from the image and media collections
        /// and from the image panel, then disposes it. The items are gathered first so the
        /// collection is not changed while it is being enumerated.
        /// </summary>
        public override void ClearStack()
        {
            var destroy = new List<Imagecon>();
            foreach (Imagecon item in MWnd.MediaCtrl.ImageCollection)
            {
                if (item.Thumbnail.MediaConTB.inStackChB.IsChecked == true)
                    destroy.Add(item);
            }
            foreach (Imagecon item in destroy)
            {
                MWnd.MediaCtrl.ImageCollection.Remove(item);
                MWnd.imageSP.Children.Remove(item.Thumbnail);
                MWnd.MediaCtrl.MediaCollection.Remove(item);
                item.Dispose();
            }
            destroy.Clear();
            destroy = null;
        }

        /// <summary>
        /// Signals the player to stop, detaches the frame handler and waits up to about four
        /// seconds. Setting VPlayer to null afterwards makes Start, Stop and Pause return at once.
        /// </summary>
        public void Destroy()
        {
            if (VPlayer == null) return;
            WaitStop = true;
            VPlayer.SignalToStop();
            VPlayer.NewFrame -= VideoSourcePlayerNewFrame;
            WaitForStop();
            if(!VPlayer.IsRunning)
                MWnd.ALog.WriteInfo(MediaName + " Destroyed.");
            VPlayer = null;
        }

        /// <summary>
        /// The control bar is hidden after the base unload.
        /// </summary>
        public override void Unload()
        {
            base.Unload();
            ShowBar(false); 
        }

        /// <summary>
        /// Tears down everything Create and Init built, detaching each handler before the object
        /// that raises it is released, so a released object calls nothing here. Each step is
        /// guarded, so it also works after a failed Create.
        /// </summary>
        public override void Dispose()
        {
            // Playback is signalled to stop before the handlers and controls it uses are released.
            // A failed Create leaves no source.
            _fileVideoSource?.SignalToStop();
            if (VBox != null)
            {
                VBox.Child = null;
                VBox = null;
            }
            if (_snapTimer != null)
            {
                _snapTimer.Stop();
                _snapTimer.Tick -= SnapTimerTick;
                _snapTimer = null;
            }
            if (_slideTimer != null)
            {
                _slideTimer.Stop();
                _slideTimer.Tick -= SlideTimerTick;
                _slideTimer = null;
            }
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= TimerTick;
                _timer = null;
            }
            if (Thumbnail != null)
            {
                Thumbnail.videoPlayBtn.Click -= VideoPlayBtnClick;
                Thumbnail.snapOptBtn.Click -= SnapOptBtnClick;
                Thumbnail.image.Source = null;
                Thumbnail = null;
            }
            if (VPanel != null)
            {
                MWnd.WSpace.MainPlotter.Children.Remove(VPanel);
                VPanel = null;
            }
            if (VPlayer != null)
            {
                VPlayer.NewFrame -= VideoSourcePlayerNewFrame;
                VPlayer = null;
            }
            if(SnapOpt != null)
            {
                // ReadyToClose is set before Close on both windows so they take the closing path.
                SnapOpt.ReadyToClose = true;
                SnapOpt.Close();
                SnapOpt = null;
            }
            if (FltRack != null)
            {
                // The filter rack is detached from its owner before it is closed and disposed.
                FltRack.Owner = null;
                FltRack.ReadyToClose = true;
                FltRack.Close();
                FltRack.Dispose();
                FltRack = null;
            }
            if (_imgSlide != null && _imgSlide.Count > 0)
            {
                for (int i = 0; i < _imgSlide.Count; i++)
                    _imgSlide[i] = null;
                _imgSlide.Clear();
                _imgSlide = null;
            }
            if (_videoScreen != null)
            {
                _videoScreen.MouseMove -= VideoScreenMouseMove;
                _videoScreen.MouseLeftButtonDown -= VideoScreenMouseLeftButtonDown;
                _videoScreen = null;
            }
            if (_bitmapProvider != null)
            {
                _bitmapProvider.Dispose();
                _bitmapProvider = null;
            }
            // The bar is taken out of the workspace grid before it is disposed.
            if (VidBar != null)
            {
                MWnd.wspGrd.Children.Remove(VidBar);
                VidBar.Dispose();
                VidBar = null;
            }
            if (_fileVideoSource != null)
            {
                // The error handler is detached last, after the source was signalled to stop at
                // the start of Dispose.
                _fileVideoSource.VideoSourceError -= FileVideoSourceVideoSourceError;
                _fileVideoSource = null;
            }
        }
    }
}
