#region Using directives
using AForge;
using AForge.Controls;
using AForge.Imaging;
using AForge.Imaging.Filters;
using AForge.Video;
using AForge.Video.DirectShow;
using AForge.Video.FFMPEG;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Shapes;
using Rectangle = System.Drawing.Rectangle;
using Image = System.Windows.Controls.Image;
using System.Collections.Generic;
#endregion

namespace Bralator.Media
{
    public sealed class Cameracon : Mediacon, IDisposable
    {
        /// <summary>
        /// WPF image that receives every displayed frame; InitVPanel places it inside VBox and
        /// hooks the mouse handlers for colour segmentation.
        /// </summary>
        Image _videoScreen;
        BitmapSourceProvider _bitmapProvider;

        /// <summary>
        /// _timer ticks once a second to compute FPS from _framesReceived, _stopWatch times the
        /// real span between ticks, and _tickCount counts ticks toward the 10-tick average.
        /// </summary>
        DispatcherTimer _timer;
        DispatcherTimer _snapTimer;
        Stopwatch _stopWatch;
        int _tickCount;

        /// <summary>
        /// _framesWritten counts frames in the current file and is turned into recorded time;
        /// _framesReceived counts frames since the last FPS tick and is reset on each tick.
        /// </summary>
        int _framesWritten;
        int _framesReceived;

        /// <summary>
        /// _snapInterval is the pause in ms between snapshots (0 means back-to-back frames),
        /// _snapCount is the number still to take, _snapAux keeps the requested count so the box
        /// can be restored, and _snapping tells the frame handler to capture the next frame.
        /// </summary>
        int _snapInterval;
        int _snapCount;
        int _snapAux;
        bool _snapping;

        /// <summary>
        /// Open only between a successful Record and StopRecording; the frame handler writes only
        /// while it is non-null and open.
        /// </summary>
        VideoFileWriter _videoFileWriter;

        /// <summary>
        /// _recIntTimer sets _frameReady once per interval in interval recording, and
        /// _recBlinkTimer flips the record icon every 400 ms while recording is active.
        /// </summary>
        DispatcherTimer _recIntTimer;
        DispatcherTimer _recBlinkTimer;
        /// <summary>
        /// _fps is the recording frame rate taken from RecOpt in Record; it converts _framesWritten
        /// into recorded time. _recInterval is the interval in ms, 0 for continuous recording.
        /// </summary>
        int _fps;
        int _recInterval;
        string _recFilePath=string.Empty;
        /// <summary>
        /// _elapsedSw measures wall-clock active recording time; _elapsedTimer shows it every 100
        /// ms. _fpsSum sums the per-tick FPS until the 10-tick average is shown.
        /// </summary>
        Stopwatch _elapsedSw;
        DispatcherTimer _elapsedTimer;
        float _fpsSum;

        CameraBar _camBar;
        /// <summary>
        /// _frameReady gates writing: Record sets it, and in interval mode each write clears it
        /// until the next _recIntTimer tick. _iconSwap is the blink phase. _initial is true until
        /// the first frame with a known size arrives.
        /// </summary>
        bool _frameReady;
        bool _iconSwap;
        bool _initial;
        double _controlsOpacity;
        CameraconState _camState;

        /// <summary>
        /// Signs how the stream is read
        /// </summary>
        public CameraType CamType { get; private set; }

        /// <summary>
        /// Opacity of the controls
        /// </summary>        
        public double ControlsOpacity
        {
            // The setter writes into RecOpt and SnapOpt, so both must exist first; Create sets
            // this property only after building both windows.
            get { return _controlsOpacity; }
            set 
            { 
                _controlsOpacity = value;
                RecOpt.backGrid.Opacity = _controlsOpacity;
                SnapOpt.backGrid.Opacity = _controlsOpacity;
            }
        }

        /// <summary>
        /// Monikerstring for the USB camera
        /// </summary>        
        public string MonikerString { get; set; }

        public SnapOptions SnapOpt { get; set; }

        public RecOptions RecOpt { get; set; }

        /// <summary>
        /// Draw a timestamp into the incoming frames
        /// </summary>
        public bool TimestampToBmp { get; set; }

        /// <summary>
        /// Stays true while the first frame is awaited; the frame handler sets it false once
        /// PixelWidth and PixelHeight are known, and that ends loading, pauses the camera in
        /// RecIdlePaused and raises OnMediaLoaded.
        /// </summary>
        public override bool Initial
        {
            get { return _initial; }
            set
            {
                _initial = value;
                // With no thumbnail yet, only the flag changes and none of the loading or pausing
                // steps run.
                if (Thumbnail != null)
                {
                    if (_initial)
                        Thumbnail.StartLoading();
                    else
                    {
                        Thumbnail.EndLoading();
                        Thumbnail.videoPlayBtn.Visibility = Visibility.Visible;
                        CamState = CameraconState.RecIdlePaused;
                        Pause();
                        OnMediaLoaded(this);
                    }
                }
            }
        }

        /// <summary>
        /// Player responsible for video stream input
        /// </summary>
        public VideoSourcePlayer VPlayer { get; private set; }

        /// <summary>
        /// Current state of the camera
        /// </summary>
        public CameraconState CamState
        {
            get { return _camState; }
            set
            {
                // Every assignment refreshes the thumbnail labels through ShowStatus, so Thumbnail
                // must be set before any state change.
                _camState = value;
                ShowStatus();
            }
        }

        /// <summary>
        /// Constructor without directshow
        /// </summary>
        /// <param name="mw"></param>
        public Cameracon(MainWindow mw)
        {
            MWnd = mw;
            InitFilterRack(FilterMode.Movie);
            Init();
        }

        /// <summary>
        /// Show informations and states
        /// </summary>
        void ShowStatus()
        {
            // Maps the state pair onto the camera and recorder labels; RecStopped and
            // RecIdleRunning give the same text, since after a recording ends the camera keeps
            // running.
            string camState= string.Empty;
            string recState = string.Empty;
            switch(_camState)
            {
                case CameraconState.RecIdlePaused:
                    camState = "Paused";
                    recState = "Idle";
                    break;
                case CameraconState.RecActive:
                    camState = "Running";
                    recState = "Active";
                    break;
                case CameraconState.RecIdleRunning:
                    camState = "Running";
                    recState = "Idle";
                    break;
                case CameraconState.RecReady:
                    camState = "Running";
                    recState = "Ready";
                    break;
                case CameraconState.RecStopped:
                    camState = "Running";
                    recState = "Idle";
                    break;
                case CameraconState.Stopped:
                    camState = "Stopped";
                    recState = "Idle";
                    break;
            }
            Thumbnail.vidStateLbl.Content="Camera: " + camState;
            Thumbnail.recStateLbl.Content="Recorder: " + recState;
        }

        /// <summary>
        /// Applies a command according to the current CamState, sets the next state and matches the
        /// device, recorder and play icon to it.
        /// </summary>
        public override void OnCommand(CamCommand command)
        {
            switch (command)
            {
                // Stop is two-stage while recording: from RecReady or RecActive it only closes the
                // file and leaves the camera running in RecStopped, and a second Stop moves to
                // Stopped and halts the device. Trace: RecActive, then Stop gives RecStopped, then
                // Stop gives Stopped.
                case CamCommand.Stop:
                    switch (CamState)
                    {
                        case CameraconState.RecIdlePaused:
                            CamState = CameraconState.Stopped;
                            Stop();
                            SwitchPlayIcon(true);
                            break;
                        case CameraconState.RecIdleRunning:
                            CamState = CameraconState.Stopped;
                            Stop();
                            SwitchPlayIcon(true);
                            break;
                        case CameraconState.RecReady:
                            CamState = CameraconState.RecStopped;
                            StopRecording();
                            SwitchPlayIcon(false);
                            break;
                        case CameraconState.RecActive:
                            CamState = CameraconState.RecStopped;
                            StopRecording();
                            SwitchPlayIcon(false);
                            break;
                        case CameraconState.RecStopped:
                            CamState = CameraconState.Stopped;
                            Stop();
                            SwitchPlayIcon(true);
                            break;
                    }
                    break;
                // In RecReady and RecActive, Play/Pause toggles only whether frames are written
                // through RecordActive; the device keeps running. From Stopped or RecStopped it
                // starts the device.
                case CamCommand.PlayPause:
                    switch (CamState)
                    {
                        case CameraconState.RecIdlePaused:                            
                            CamState = CameraconState.RecIdleRunning;
                            Start();
                            SwitchPlayIcon(false);
                            break;
                        case CameraconState.RecIdleRunning:
                            CamState = CameraconState.RecIdlePaused;
                            Pause();
                            SwitchPlayIcon(true);
                            break;
                        case CameraconState.RecReady:
                            CamState = CameraconState.RecActive;
                            SwitchPlayIcon(false);
                            RecordActive(true);
                            break;
                        case CameraconState.RecActive:
                            CamState = CameraconState.RecReady;
                            SwitchPlayIcon(true);
                            RecordActive(false);
                            break;
                        case CameraconState.RecStopped:
                            CamState = CameraconState.RecIdleRunning;
                            Start();
                            SwitchPlayIcon(false);
                            break;
                        case CameraconState.Stopped:
                            CamState = CameraconState.RecIdleRunning;
                            Start();
                            SwitchPlayIcon(false);
                            break;
                    }
                    break;
                // Record opens the output file first and changes state only on success, starting
                // the device where it was paused or stopped; a failed Record leaves the state
                // unchanged.
                case CamCommand.Record:
                    switch (CamState)
                    {
                        case CameraconState.RecIdlePaused:                            
                            if (Record())
                            {
                                CamState = CameraconState.RecReady;
                                Start();
                                SwitchPlayIcon(true);
                            }
                            break;
                        case CameraconState.RecIdleRunning:
                            if (Record())
                            {
                                CamState = CameraconState.RecReady;
                                SwitchPlayIcon(true);
                            }
                            break;
                        // A recording that is already prepared or active ignores a further Record.
                        case CameraconState.RecReady:
                            break;
                        case CameraconState.RecActive:
                            break;
                        case CameraconState.RecStopped:
                            if (Record())
                            {
                                CamState = CameraconState.RecReady;
                                Start();
                                SwitchPlayIcon(true);
                            }
                            break;
                        case CameraconState.Stopped:
                            if (Record())
                            {
                                CamState = CameraconState.RecReady;
                                Start();
                                SwitchPlayIcon(true);
                            }
                            break;
                    }
                    break;
                // When PlayAll or PauseAll occurs, MediaControl invokes this method on the running
                // videocams to conform the other videocams state in the App
                case CamCommand.AllPlayPause:
                    // PlayAllCameras is the target set by the global command: when true, paused,
                    // stopped or ready cameras move forward (start, or begin writing); when false,
                    // running or active ones are paused; a camera already in the target state is
                    // left alone.
                    switch(CamState)
                    {
                        case CameraconState.RecIdlePaused:
                            if(MWnd.MediaCtrl.PlayAllCameras)
                            {
                                Start();
                                SwitchPlayIcon(false);
                                CamState = CameraconState.RecIdleRunning;
                            }
                            break;
                        case CameraconState.RecReady:
                            if(MWnd.MediaCtrl.PlayAllCameras)
                            {
                                CamState = CameraconState.RecActive;
                                RecordActive(true);
                                SwitchPlayIcon(false);
                            }
                            break;
                        case CameraconState.RecActive:
                            if(!MWnd.MediaCtrl.PlayAllCameras)
                            {
                                CamState = CameraconState.RecReady;
                                SwitchPlayIcon(true);
                                RecordActive(false);
                            }
                            break;
                        // After a finished recording with play-all off, the camera is paused
                        // rather than stopped, which puts it back in RecIdlePaused.
                        case CameraconState.RecStopped:
                            if(!MWnd.MediaCtrl.PlayAllCameras)
                            {
                                Pause();
                                SwitchPlayIcon(true);
                                CamState = CameraconState.RecIdlePaused;
                            }
                            break;
                        case CameraconState.RecIdleRunning:
                            if(!MWnd.MediaCtrl.PlayAllCameras)
                            {
                                Pause();
                                SwitchPlayIcon(true);
                                CamState = CameraconState.RecIdlePaused;
                            }
                            break;
                        case CameraconState.Stopped:
                            if (MWnd.MediaCtrl.PlayAllCameras)
                            {
                                Start();
                                SwitchPlayIcon(false);
                                CamState = CameraconState.RecIdleRunning;
                            }
                            break;
                    }
                break;
            }
        }

        /// <summary>
        /// play=true shows the play icon, which means the camera or recorder is currently held;
        /// false shows the pause icon. The thumbnail and the camera bar always show the same icon,
        /// so _camBar must already exist.
        /// </summary>
        public void SwitchPlayIcon(bool play)
        {
            string playPath = play ? "../Icons/PlayWhite.png" : "../Icons/PauseWhite.png";            
            Thumbnail.playImg.Source = new BitmapImage(new Uri(playPath, UriKind.Relative));
            _camBar.playImg.Source = new BitmapImage(new Uri(playPath, UriKind.Relative));
        }

        /// <summary>
        /// Switch camerabar between main window and fullscreen
        /// </summary>
        /// <param name="fwnd"></param>
        /// <param name="full"></param>
        public override void SwitchControlsOwner(FullscreenWindow fwnd, bool full)
        {
            // Moves the camera bar and the owner of both options windows between the main window
            // and the fullscreen window. A WPF element can have only one parent, so it is removed
            // from one grid before it is added to the other, and the Contains checks make repeated
            // calls harmless.
            if (full)
            {
                RecOpt.Owner = fwnd;
                SnapOpt.Owner = fwnd;
                if (MWnd.wspGrd.Children.Contains(_camBar))
                    MWnd.wspGrd.Children.Remove(_camBar);
                if (!fwnd.fullGrd.Children.Contains(_camBar))
                    fwnd.fullGrd.Children.Add(_camBar);
            }
            else
            {
                RecOpt.Owner = MWnd;
                SnapOpt.Owner = MWnd;
                if (fwnd.fullGrd.Children.Contains(_camBar))
                    fwnd.fullGrd.Children.Remove(_camBar);
                if (!MWnd.wspGrd.Children.Contains(_camBar))
                    MWnd.wspGrd.Children.Add(_camBar);
            }
        }

        /// <summary>
        /// Set nesessary objects for the camera
        /// </summary>
        public void Init()
        {
            // The thumbnail is built first because the Initial setter and ShowStatus both use it;
            // Initial is set after it so the loading indicator starts.
            Thumbnail = new Thumb(this);
            Thumbnail.MCon = this;
            Thumbnail.fltRackBtn.Visibility = Visibility.Visible;
            Thumbnail.videoPlayBtn.Click += VideoPlayBtnClick;
            Thumbnail.snapOptBtn.Visibility = Visibility.Visible;
            Thumbnail.snapOptBtn.Click += SnapOptBtnClick;
            Thumbnail.recOptBtn.Visibility = Visibility.Visible;
            Thumbnail.recOptBtn.Click += RecOptBtnClick;

            Initial = true;
            // Created here so ShowBar and SwitchPlayIcon can work before Create; ShowBar(false)
            // keeps it collapsed until the camera gets focus.
            _camBar = new CameraBar(this);
            ShowBar(false);

            // The snapshot and record-interval timers get their intervals later from user input in
            // TakeSnapshots and Record.
            _snapTimer = new DispatcherTimer();
            _snapTimer.Tick += SnapTimerTick;

            _recIntTimer = new DispatcherTimer();
            _recIntTimer.Tick += RecordIntervalTimerTick;

            _elapsedTimer = new DispatcherTimer();
            _elapsedTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            _elapsedTimer.Tick += ElapsedTimerTick;

            _recBlinkTimer = new DispatcherTimer();
            _recBlinkTimer.Tick += new EventHandler(RecBlinkTimerTick);
            _recBlinkTimer.Interval = new TimeSpan(0, 0, 0, 0, 400);

            _elapsedSw = new Stopwatch();
        }

        /// <summary>
        /// Show/hide recording options window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void RecOptBtnClick(object sender, RoutedEventArgs e)
        {
            // Besides toggling the recording options window, it makes this camera the current
            // media for the media control.
            RecOpt.Visibility = RecOpt.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            MWnd.MediaCtrl.CurrentMedia = this;
        }
        
        /// <summary>
        /// Show/hide snapshot options window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SnapOptBtnClick(object sender, RoutedEventArgs e)
        {
            SnapOpt.Visibility = SnapOpt.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        public override void ShowBar(bool show)
        {
            // Calls that arrive before Init has created the bar are ignored.
            if (_camBar == null)
                return;
            _camBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Start capturing of the stream
        /// </summary>
        public override void Start()
        {
            // VPlayer is null until a Create overload runs, so Start does nothing before then.
            if (VPlayer == null)
                return;
            // Clearing WaitStop lets the frame handler process frames again after a Pause or Stop.
            WaitStop = false;
            MWnd.ALog.WriteInfo(MediaName + " Attempting to run Video device.....");            
            // A start failure is reported and logged but not rethrown; IsRunning below then shows
            // whether the device actually runs.
            try
            {
                VPlayer.Start();
            }
            catch (Exception e)
            {
                Message.Error(e.Message);
                MWnd.ALog.WriteError(e.StackTrace);
            }
            if (VPlayer.IsRunning)
                MWnd.ALog.WriteInfo(MediaName + " Running.");
            else
                MWnd.ALog.WriteInfo(MediaName + " Start failed.");
            // Starting a camera also brings it into focus in the media control.
            if(!IsFocused)
                MWnd.MediaCtrl.SetFocus(MediaID);
        }

        /// <summary>
        /// Starts, restarts or cancels a snapshot run using the count and interval typed in
        /// SnapOpt; the captures themselves happen in the frame handler.
        /// </summary>
        public override void TakeSnapshots()
        {
            // While interval snapping runs, a call cancels it: with _snapCount at 0 the next
            // capture decrements it below zero and reaches the count-exhausted branch in the frame
            // handler, which restores the box and stops the timer.
            if (_snapTimer.IsEnabled)             
            {
                _snapCount = 0;
                return;
            }
            // Without a running timer, each call toggles snapping. Turning it off restores the
            // frames-left box from _snapAux and ends here, so no timer starts again.
            _snapping = !_snapping;
            if (!_snapping)
            {
                SnapOpt.framesLeftTb.Text = _snapAux.ToString();
                _snapTimer.Stop();
                return;
            }
            // Text that is not a number falls back to a single snapshot.
            try
            {
                _snapCount = int.Parse(SnapOpt.framesLeftTb.Text);
            }
            catch (FormatException) { _snapCount=1; }
            _snapAux = _snapCount;
            // If the interval cannot be read it becomes 0, but _snapping is already true, so
            // snapshots are taken from consecutive frames until the count runs out.
            try
            {
                _snapInterval = int.Parse(SnapOpt.intervalTb.Text);
            }
            catch (Exception)
            {
                _snapInterval = 0;
                return;
            }
            // With interval > 0, the first frame is taken at once and the timer re-arms _snapping
            // per tick; for example count 3 and interval 500 takes a frame now and about 500 ms
            // and 1000 ms later.
            if (_snapInterval > 0)
            {
                _snapTimer.Interval = TimeSpan.FromMilliseconds(_snapInterval);
                _snapTimer.Start();
            }
        }

        /// <summary>
        /// Ends snapping at once and shows the requested count again in the frames-left box.
        /// </summary>
        public override void StopSnapping()
        {
            _snapTimer.Stop();
            SnapOpt.framesLeftTb.Text = _snapAux.ToString();
            _snapping = false;
        }

        /// <summary>
        /// Stop video capturing
        /// </summary>
        public override void Stop()
        {
            // When camera is not exist we have nothing to do
            if (VPlayer == null)
                return;
            MWnd.ALog.WriteInfo(MediaName + " Attempting to stop Video device.....");            
            // WaitStop makes the frame handler drop frames at once; the real stop runs on a
            // BackgroundWorker because WaitForStop can sleep for up to about 4 s.
            WaitStop = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += StopBwDoWork;
            bw.RunWorkerAsync();
        }

        void StopBwDoWork(object sender, DoWorkEventArgs e)
        {
            // Dispose may clear VPlayer and _timer on the UI thread meanwhile, so each is read once.
            VideoSourcePlayer player = VPlayer;
            if (player == null)
                return;
            // Requests the stop first and then calls Stop on the player.
            player.SignalToStop();
            player.Stop();
            // Only USB devices are polled until their capture stops; the stream sources are left
            // to stop on their own.
            if (CamType == CameraType.USB)
                WaitForStop(player);
            if (!player.IsRunning)
                MWnd.ALog.WriteInfo(MediaName + " Stopped.");
            else
                MWnd.ALog.WriteInfo(MediaName + " Stop Failed.");
            // Ends the once-a-second FPS measurement for this camera.
            _timer?.Stop();
        }

        /// <summary>
        /// Stop stream reading, do not release resourses
        /// </summary>
        public override void Pause()
        {
            // Only signals the source to stop and does not wait or release the player, so a later
            // Start resumes with the same VideoSource; WaitStop blocks frames still in flight.
            if (VPlayer == null)
                return;
            MWnd.ALog.WriteInfo(MediaName + " Attempting to pause Video device.....");
            WaitStop = true;
            VPlayer.SignalToStop();  
        }

        /// <summary>
        /// Polls IsRunning up to 5 times with 800 ms sleeps, blocking the calling thread for at
        /// most about 4 s, and returns as soon as the player stops.
        /// </summary>
        void WaitForStop(VideoSourcePlayer player)
        {
            for (int i = 0; i < 5; i++)
            {
                if (!player.IsRunning)
                    break;
                else
                    System.Threading.Thread.Sleep(800);
            }
        }

        void VideoPlayBtnClick(object sender, RoutedEventArgs e)
        {
            // Marks this camera current before toggling, so the media control tracks the camera
            // whose thumbnail was clicked.
            MWnd.MediaCtrl.CurrentMedia = this;    
            OnCommand(CamCommand.PlayPause);
        }

        /// <summary>
        /// Each tick arms exactly one capture; the frame handler clears _snapping after it when an
        /// interval is set.
        /// </summary>
        void SnapTimerTick(object sender, EventArgs e)
        {
            _snapping = true;
        }

        /// <summary>
        /// Displaying the CamCon
        /// </summary>
        /// <param name="vcd"></param>
        public void Create(VideoCaptureDevice vcd)
        {
            // Builds the panel, view box and player for a local capture device, starts streaming
            // at once and starts the FPS timer; the first frame with a size later ends the loading
            // state and pauses the camera.
            CamType = CameraType.USB;
            VPanel = new ViewPanel();
            _videoScreen = new Image();
            VPanel.ID = MediaID;
            VPanel.MediaCon = this;
            VBox = new Viewbox();
            VPanel.VBox = VBox;
            VBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            VBox.VerticalAlignment = VerticalAlignment.Stretch;
            VPanel.Children.Add(VBox);
            VPlayer = new VideoSourcePlayer();
            _bitmapProvider = new BitmapSourceProvider(MWnd);
            VPlayer.NewFrame += VideoSourcePlayerNewFrame;
            VPlayer.VideoSource=vcd;
            // The player starts before any frame size is known; the panel size is set from
            // PixelWidth and PixelHeight as they stand at this point.
            VPlayer.Start();
            InitVPanel();
            VPanel.PanelWidth = PixelWidth;
            VPanel.PanelHeight = PixelHeight;
            Thumbnail.statusLbl.Content = "Connecting USB Device...";
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0,0,0,0,1000);
            _timer.Tick += TimerTick;
            _timer.Start();
            // The default output folder comes from the app settings; Record replaces it with the
            // full file path.
            _recFilePath = MWnd.IOExt.OutputVideoPath;
            MWnd.wspGrd.Children.Add(_camBar);
            Thumbnail.videoPlayBtn.Visibility = Visibility.Visible;
            Thumbnail.vidStateLbl.Visibility = Visibility.Visible;
            Thumbnail.recStateLbl.Visibility = Visibility.Visible;

            // Options windows that already exist are reused and pointed at this camera; the URL
            // overload always builds new ones.
            if (SnapOpt == null)
            {
                SnapOpt = new SnapOptions(this);
            }
            else
                SnapOpt.MedCon = this;
            SnapOpt.Owner = MWnd;
            SnapOpt.Visibility = System.Windows.Visibility.Hidden;
            if (RecOpt == null)
            {
                RecOpt = new RecOptions(this);
            }
            else
                RecOpt.CamCon = this;
            RecOpt.Owner = MWnd;
            RecOpt.Visibility = System.Windows.Visibility.Hidden;
            // Opacity is applied last because its setter writes into both options windows.
            ControlsOpacity = MWnd.ControlsOpacity;
        }

        /// <summary>
        /// Create JPEG, MJPEG CamCon modes from url
        /// </summary>
        /// <param name="url"></param>
        public void Create(string url, CameraType cType)
        {
            // Same setup as the USB overload, but the source is an MJPEG stream for
            // CameraType.MJPEG and a JPEG stream for any other type; it also names the camera bar
            // and titles the options windows.
            CamType = cType;
            VPanel = new ViewPanel();
            _videoScreen = new Image();
            VPanel.ID = MediaID;
            VPanel.MediaCon = this;
            VBox = new Viewbox();
            VPanel.VBox = VBox;
            VBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            VBox.VerticalAlignment = VerticalAlignment.Stretch;
            VPanel.Children.Add(VBox);
            VPlayer = new VideoSourcePlayer();
            if (CamType == CameraType.MJPEG)
            {
                VPlayer.VideoSource = new MJPEGStream(url);
                Thumbnail.statusLbl.Content = "Waiting for MJPEG stream...";
            }
            else
            {
                VPlayer.VideoSource = new JPEGStream(url);
                Thumbnail.statusLbl.Content = "Waiting for JPEG stream...";
            }
            _bitmapProvider = new BitmapSourceProvider(MWnd);
            VPlayer.NewFrame += VideoSourcePlayerNewFrame;
            VPlayer.Start();
            InitVPanel();
            VPanel.PanelWidth = PixelWidth;
            VPanel.PanelHeight = PixelHeight;
            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 0, 1); 
            _timer.Tick += TimerTick;
            _timer.Start();
            _recFilePath = MWnd.IOExt.OutputVideoPath;
            MWnd.wspGrd.Children.Add(_camBar);
            Thumbnail.vidStateLbl.Visibility = Visibility.Visible;
            Thumbnail.recStateLbl.Visibility = Visibility.Visible;
            _camBar.mediaNameTb.Text = MediaName;
            SnapOpt = new SnapOptions(this);
            SnapOpt.Owner = MWnd;
            SnapOpt.Visibility = System.Windows.Visibility.Hidden;
            RecOpt = new RecOptions(this);
            RecOpt.Owner =MWnd;
            RecOpt.Visibility = System.Windows.Visibility.Hidden;

            SnapOpt.titleLbl.Content =HelperClass.GetFileNameOnly(MediaName) + " - Snap Options";
            RecOpt.titleLbl.Content = HelperClass.GetFileNameOnly(MediaName) + " - Recording Options";
            ControlsOpacity = MWnd.ControlsOpacity;
        }
         
        /// <summary>
        /// Tries to set resolution and frame rate FPS, and shows them in statusLbl
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void TimerTick(object sender, EventArgs e)
        {
            // Skipped until the options window exists, because it writes the FPS labels there.
            if(RecOpt==null)
                return;
            // The first tick only starts the stopwatch; later ticks compute FPS over the real time
            // since the previous tick.
            if (_stopWatch == null)
            {
                _stopWatch = new Stopwatch();
                _stopWatch.Start();
            }
            else
            {
                _stopWatch.Stop();
                // Frames received since the last tick scaled to per-second: 24 frames over 1000 ms
                // gives 24.00, and 24 frames over 1200 ms gives 20.00.
                float fps = (1000.0f * _framesReceived) / _stopWatch.ElapsedMilliseconds;
                _fpsSum += fps;
                _tickCount++;
                // Every 10th tick the sum of 10 per-tick values is averaged and shown, then the
                // sum and counter restart.
                if (_tickCount >= 10)
                {
                    RecOpt.avgFpsLbl.Content = "Average FPS: " + (_fpsSum / 10).ToString("F2");
                    _fpsSum = 0;
                    _tickCount = 0;
                }
                // A size of zero means no frame has arrived yet, so the connecting or waiting
                // message stays in place of the rate.
                if (PixelWidth == 0 || PixelHeight == 0)
                {
                    switch (CamType)
                    {
                        case CameraType.MJPEG:
                            Thumbnail.statusLbl.Content = "Waiting for MJPEG stream...";
                            break;
                        case CameraType.JPEG:
                            Thumbnail.statusLbl.Content = "Waiting for JPEG stream...";
                            break;
                        default:
                            Thumbnail.statusLbl.Content = "Connecting USB Device...";
                            break;
                    }
                }
                else
                {
                    Thumbnail.statusLbl.Content = fps.ToString("F2") + " FPS, " + PixelWidth + " x " + PixelHeight + " pixels";
                    RecOpt.currFpsLbl.Content = "Current FPS: " + fps.ToString("F2");
                }

                _stopWatch.Reset();
                _stopWatch.Start();
            }
            // Reset on every tick, the first included, so each measurement counts only frames
            // since the stopwatch restarted.
            _framesReceived = 0;
        }

        /// <summary>
        /// Inject timestamp
        /// </summary>
        /// <param name="bmp"></param>
        void TimestampToBitmap(Bitmap bmp)
        {
            // Runs on the capture thread, so the format and font size are read from the settings
            // combo boxes through a blocking dispatcher call before drawing.
            using (Graphics g = Graphics.FromImage(bmp))
            {
                System.Drawing.Brush b = System.Drawing.Brushes.White;
                DateTime dtime = DateTime.Now;
                string format = string.Empty;
                int size=12;
                MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background,
                    new System.Threading.SendOrPostCallback(delegate
                    { 
                        format = (string)(MWnd.GSettings.timeStampFormatCb.SelectedItem as ComboBoxItem).Content; 
                        size = int.Parse((string)(MWnd.GSettings.timeStampSizeCb.SelectedItem as ComboBoxItem).Content);
                    }
                ), null);
                Font fnt = new Font("Arial", size, System.Drawing.FontStyle.Bold);
                // For these standard formats milliseconds are appended; for example, with
                // Millisecond 42 the time text ends in ".042".
                bool subSec = format == "F" || format == "G" || format == "s" || format == "T" || format == "U";
                string dtStr = dtime.ToString(format);
                if (subSec)
                    dtStr += "." + dtime.Millisecond.ToString("000");
                // The text sits 10 px from the left and 5 px above the bottom edge, after the font
                // height.
                g.DrawString(dtStr, fnt, b, 10, bmp.Height - fnt.Height-5);
            }
        }

        /// <summary>
        /// Apply filters from fltRack into the picture
        /// </summary>
        /// <param name="bmp"></param>
        void ApplyChainInPlace(Bitmap bmp)
        {
            // Runs the filter rack on the UI thread and waits for it, so the frame is already
            // filtered when the capture thread continues; FltRack is checked again inside because
            // it may change meanwhile.
            Thumbnail.Dispatcher.Invoke(DispatcherPriority.Background,
            new System.Threading.SendOrPostCallback(delegate
            {
                if (FltRack == null)
                    return;
                FltRack.ApplyInPlace(bmp);
            }), null);
        }

        /// <summary>
        /// New frame from camera device arrives
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="bitmap"></param>
        void VideoSourcePlayerNewFrame(object sender, ref Bitmap bitmap)
        {
            // Frames that arrive after Pause, Stop or Destroy are dropped before any processing.
            if (WaitStop)
                return;

            // The lock keeps frames from overlapping. Steps run in a fixed order: segmentation
            // gets the raw frame, then filters, then snapshots (filtered, no timestamp), then the
            // timestamp, then the recorder and display, which both get the stamped frame.
            lock (this)
            {
                // Counts every frame that passes WaitStop, recorded or not, for the FPS readout.
                _framesReceived++;
                if (FltRack != null && FltRack.Visibility == System.Windows.Visibility.Visible
                    && FltRack.ColSeg != null)
                {
                    FltRack.ColSeg.SetBitmap(bitmap);
                }
                if (FltRack != null)
                {
                    ApplyChainInPlace(bitmap);
                }
                if (_snapping)
                {
                    // A clone is snapped because the original is disposed at the end of this
                    // handler; Invoke is synchronous, so the clone is released only after SetSnap
                    // returns.
                    using (Bitmap bmp = (Bitmap)bitmap.Clone())
                    {
                        MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background,
                            new System.Threading.SendOrPostCallback(delegate
                            {
                                try
                                {
                                    // Set snapshot of the camera feed on mediacontrol
                                    MWnd.MediaCtrl.SetSnap(bmp, string.Empty, true, ImageFormat.Jpeg);
                                }
                                catch (OutOfMemoryException e)
                                {
                                    // Out of memory cancels the whole run: counts are zeroed, the
                                    // timer stops and stacking options are cleared so no stack
                                    // starts from the partial set.
                                    _snapCount = 0;
                                    _snapAux = 0;
                                    _snapping = false;
                                    _snapTimer.Stop();
                                    SnapOpt.stackImages.IsChecked = false;
                                    SnapOpt.deleteSource.IsChecked = false;
                                    SnapOpt.stackBtn.IsEnabled = true;
                                    MWnd.ALog.WriteError(e.StackTrace);
                                    Message.Error("Application ran out of memory on image acquisition, decrease the number of images or their resolution.");
                                }
                                // With an interval, _snapping goes false after each capture and
                                // the timer re-arms it; with no interval it stays true and the
                                // next frame is taken as well.
                                _snapCount--;
                                if (_snapInterval > 0)
                                {
                                    _snapping = false;
                                }
                                // Count exhausted: the counter goes back to the requested value
                                // for the next run, so the box shows it again, and a stack is
                                // built if stacking is checked.
                                if (_snapCount <= 0)
                                {
                                    _snapCount = _snapAux;
                                    _snapAux=0;
                                    _snapping = false;
                                    _snapTimer.Stop();
                                    if (SnapOpt.stackImages.IsChecked == true)
                                    {
                                        DoStack();
                                    }
                                }
                                SnapOpt.framesLeftTb.Text = _snapCount.ToString();
                            }), null);
                    }
                }

                if (TimestampToBmp)
                {
                    TimestampToBitmap(bitmap);
                }

                // Write the frame to the video recorder
                if (CamState == CameraconState.RecActive && _frameReady)
                {
                    // Written only while RecActive and _frameReady hold; a clone is used because
                    // the write happens on the UI thread and the original is disposed after this
                    // handler.
                    using (Bitmap bmp = (Bitmap)bitmap.Clone())
                    {
                        MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background,
                            new System.Threading.SendOrPostCallback(delegate
                            {
                                if (_videoFileWriter != null && _videoFileWriter.IsOpen)
                                {
                                    _videoFileWriter.WriteVideoFrame(bmp);
                                    _framesWritten++;
                                    if (_recInterval > 0)
                                        _frameReady = false;             

                                    // Recorded time comes from frames written and the recording
                                    // fps, not from the clock; for example 50 frames at 25 fps
                                    // give 2000 ms, shown as 00:00:02.000.
                                    double elTime = (_framesWritten / (double)_fps) * 1000;
                                    TimeSpan tspan=TimeSpan.FromMilliseconds(elTime);
                                    Bralator.Filters.FrameDataItem frameData = new Bralator.Filters.FrameDataItem();
                                    frameData.FrameDate=DateTime.Now;
                                    RecOpt.recTimeLbl.Content = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", tspan.Hours,
                                        tspan.Minutes, tspan.Seconds, tspan.Milliseconds);
                                }
                            }), null);
                    }
                }

                // Update picture on the viewport
                _bitmapProvider.SetBitmapSource(bitmap, _videoScreen, this,
                    IsFocused ? MWnd.Hist : null);

                // Asynchronous, so the capture thread does not wait. The first frame with a known
                // size ends the initial state, which through the Initial setter pauses the device
                // in RecIdlePaused.
                MWnd.WSpace.MainPlotter.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new System.Threading.SendOrPostCallback(delegate
                        {
                            if (Initial && PixelWidth>0 && PixelHeight>0)
                            {
                                Initial = false;
                                MWnd.ALog.WriteInfo(MediaName + " Inited, Width: " + PixelWidth + ", Height: " + PixelHeight);
                                Pause();
                                CamState = CameraconState.RecIdlePaused;
                            }
                        }), null);
            }
            // The frame is disposed here after every step above has returned.
            bitmap.Dispose();
        }
   
        /// <summary>
        /// Sizes the image to the frame's pixel size; the view box then scales it to the viewport
        /// bounds.
        /// </summary>
        public override void ResizeScreen()
        {
            _videoScreen.Width = PixelWidth;
            _videoScreen.Height = PixelHeight;
        }

        /// <summary>
        /// Set camera on viewpanel and show the state
        /// </summary>
        public void InitVPanel()
        {
            // Places the image in the view box at the panel position with bounds equal to the
            // pixel size, and hooks the mouse handlers that feed colour segmentation.
            ResizeScreen();
            VBox.Child = _videoScreen;
            DataRect viewRect = new DataRect(VPanel.Position.X, VPanel.Position.Y, PixelWidth, PixelHeight);
            viewRect = viewRect.ZoomInToCenter(1); 
            ViewportPanel.SetViewportBounds(VBox, viewRect);
            _videoScreen.MouseMove += VideoScreenMouseMove;
            _videoScreen.MouseLeftButtonDown += VideoScreenMouseLeftButtonDown;
        }

        /// <summary>
        /// A left click passes the point, in image coordinates, to colour segmentation to pick a
        /// colour; the handler below passes the pointer position the same way.
        /// </summary>
        void VideoScreenMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (FltRack != null && FltRack.ColSeg != null)
            {
                FltRack.ColSeg.SetColor(e.GetPosition(_videoScreen));
            }
        }
        void VideoScreenMouseMove(object sender, MouseEventArgs e)
        {
            if (FltRack != null && FltRack.ColSeg != null)
            {
                FltRack.ColSeg.SetPosition(e.GetPosition(_videoScreen));
            }
        }

        /// <summary>
        /// Ignored while the camera is still loading, because the frame size is not known yet.
        /// </summary>
        public override void SetFocus(bool focused, bool toFront)
        {
            if (Initial)
                return;
            if (focused)
            {
                // When focused, the viewport bounds are the pixel size scaled by the calibration
                // ratio; for example 640x480 with ratio 0.5 covers 320x240 workspace units.
                DataRect viewRect = new DataRect(VPanel.Position.X,
                    VPanel.Position.Y, PixelWidth * MWnd.CalWnd.Ratio, PixelHeight * MWnd.CalWnd.Ratio);
                ViewportPanel.SetViewportBounds(VBox, viewRect);
                _videoScreen.Width = PixelWidth;
                _videoScreen.Height = PixelHeight;
                if(toFront)
                    VPanel.BringToFront(MWnd.WSpace.MainPlotter);
                VPanel.InWorkspace=true;
                ShowBar(MWnd.ViewVideoCtrl);
            }
            else
            {
                // Losing focus unloads the camera from the workspace unless the thumbnail's
                // workspace checkbox keeps it there.
                if (Thumbnail.MediaConTB.ibWspChB.IsChecked == false)
                    Unload();
            }
            base.SetFocus(focused,toFront);
        }

        #region Recording methods
        /// <summary>
        /// Recording actions start here, returns true on succesfull recording
        /// </summary>
        /// <returns></returns>
        public bool Record()
        {
            // Reads the recording settings, builds the output path, opens the writer and prepares
            // the RecReady state; it returns false on any check or open failure. It needs a known
            // frame size, since the writer is opened at that size.
            if (PixelWidth == 0 || PixelHeight == 0)
                return false;
            //Calculate recording parameters
            int fps = 25;
            int bitrate=4000;
            int recInt = 0;
            // Text that is not a number keeps the default 25 and writes it back into the box; a
            // value of 0 is also replaced by 25.
            try
            {
                fps = int.Parse(RecOpt.fpsTb.Text);
            }
            catch (FormatException)
            {
                RecOpt.fpsTb.Text = fps.ToString();
            }
            if (fps == 0)
            {
                fps = 25;
                RecOpt.fpsTb.Text = fps.ToString();
            }
            _fps = fps;

            // Text that is not a number keeps 4000 kbps, while 0 is replaced by 400; the value is
            // capped at 100000 and multiplied by 1000 when the writer is opened, so 4000 becomes
            // 4,000,000 bit/s.
            try
            {
                bitrate = int.Parse(RecOpt.kbpsTb.Text);
            }
            catch (FormatException)
            {
                RecOpt.kbpsTb.Text = bitrate.ToString();
            }
            if (bitrate == 0)
            {
                bitrate = 400;
                RecOpt.kbpsTb.Text = bitrate.ToString();
            }
            // Text that is not a number leaves the interval at 0, which means every frame is
            // recorded.
            try
            {
                recInt = int.Parse(RecOpt.recIntervalTb.Text);
            }
            catch (FormatException) { }
            if (recInt > 0)
            {
                //Record at specific interval
                _recIntTimer.Interval = TimeSpan.FromMilliseconds(recInt);
                // The ratio label shows the time compression in lowest terms: 25 fps gives a 40 ms
                // frame period, and with a 1000 ms interval the GCD is 40, so the label reads 25:1
                // (one frame a second played back at 25 per second).
                _recIntTimer.Start();
                int framePeriod = 1000 / fps;
                int gcd = HelperClass.GreatestCommonDivisor(framePeriod, recInt);
                RecOpt.recRatioLbl.Content = string.Format("{0}:{1}", recInt / gcd, framePeriod / gcd);
                _recInterval = recInt;
            }
            else
                _recInterval = 0;
            // Calculate path
            _recFilePath = RecOpt.recFileTb.Text;
            // The folder typed by the user also becomes the new default output folder; a trailing
            // backslash is added before the file name and the extension from the combo box.
            if (string.IsNullOrEmpty(_recFilePath))
            {
                Message.Error("No path for output file specified");
                return false;
            }
            MWnd.IOExt.OutputVideoPath = _recFilePath;
            if (!_recFilePath.EndsWith("\\"))
                _recFilePath += "\\";
            string fileName = RecOpt.fileNameTb.Text;
            if (string.IsNullOrEmpty(fileName))
            {
                Message.Error("No file name specified");
                return false;
            }
            _recFilePath += fileName;
            //Extension
            _recFilePath += (RecOpt.extCb.SelectedValue as ComboBoxItem).Content.ToString();

            // An existing file is deleted only after the user confirms; if it is locked or access
            // is denied, recording is not started.
            if (File.Exists(_recFilePath))
            {
                //Overwrite warning
                if (Message.WarningQuestion("File " + _recFilePath
                    + " already exists and will be overwritten. Continue anyway?") == MessageBoxResult.No)
                    return false;
                else
                {
                    try
                    {
                        File.Delete(_recFilePath);
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                    {
                        Message.Error("File " + _recFilePath + " currently in use.");
                        MWnd.ALog.WriteError(e.StackTrace);
                        return false;
                    }
                }
            }
            try
            {
                // Any earlier writer is closed and released before a new one is opened on the
                // path.
                if (_videoFileWriter != null)
                {
                    _videoFileWriter.Close();
                    _videoFileWriter.Dispose();
                    _videoFileWriter = null;
                }
                _videoFileWriter = new VideoFileWriter();
                //Every parameter is calculated, on bad parameters codec will throw an exception
                _videoFileWriter.Open(_recFilePath, PixelWidth, PixelHeight, fps,
                    HelperClass.GetCodec((RecOpt.codecCb.SelectedValue as ComboBoxItem).Content.ToString()),
                    (bitrate > 100000 ? 100000 : bitrate) * 1000);
                MWnd.ALog.WriteInfo("Recording started...");
            }
            catch (IOException e)
            {
                Message.Error("File " + _recFilePath + " currently in use.");
                MWnd.ALog.WriteError(e.StackTrace);
                if (_videoFileWriter != null)
                {
                    _videoFileWriter.Dispose();
                    _videoFileWriter = null;
                }
                return false;
            }
            catch (Exception e)
            {
                Message.Error("Codec error occured, try decrease bitrate! " + e.Message);
                MWnd.ALog.WriteError(e.StackTrace);
                return false;
            }
            // On success the camera is RecReady with _frameReady set, so the first frame after
            // activation is written; the time labels start at zero and the recording settings are
            // locked until StopRecording.
            CamState = CameraconState.RecReady;
            _frameReady = true;
            SwapRecIcon(true);
            _camBar.SwitchRecMode(true);
            MWnd.PlayAllCamerasIconSwap(true);
            ZeroRecTime();
            _elapsedSw.Reset();
            RecOpt.EnableRecAttributes(false);
            SwitchPlayIcon(true);
            return true;
        }

        /// <summary>
        /// Each tick allows one more frame to be written in interval recording.
        /// </summary>
        void RecordIntervalTimerTick(object sender, EventArgs e)
        {
            _frameReady = true;
        }

        /// <summary>
        /// Sets both time labels to 00:00:00.000; StopRecording later parses recTimeLbl, so its
        /// format must remain parseable as a TimeSpan.
        /// </summary>
        void ZeroRecTime()
        {
            TimeSpan zero = TimeSpan.Zero;
            RecOpt.elapsedTimeLbl.Content = RecOpt.recTimeLbl.Content = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}",
                zero.Hours, zero.Minutes, zero.Seconds, zero.Milliseconds);
        }

        /// <summary>
        /// Flips the icon phase on every 400 ms tick while recording is active.
        /// </summary>
        void RecBlinkTimerTick(object sender, EventArgs e)
        {
            _iconSwap = !_iconSwap;
            SwapRecIcon(_iconSwap);
        }

        /// <summary>
        /// Change color of record icon
        /// </summary>
        void SwapRecIcon(bool hot)
        {
            // hot=true shows the RecordHot icon on the options window and the bar. While recording
            // is active the play button turns red on the opposite phase, so it blinks with the
            // icon; in other states it stays transparent.
            Image rIcon = RecOpt.recImg;
            Image rIconBar = _camBar.recImg;
            string hotPath = "../Icons/RecordHot.png";
            string pressedPath = "../Icons/RecordPressed.png";
            ImageSource src = hot ? new BitmapImage(new Uri(hotPath, UriKind.Relative))
                : new BitmapImage(new Uri(pressedPath, UriKind.Relative));
            rIconBar.Source = rIcon.Source = src;
            if (CamState == CameraconState.RecActive)
                Thumbnail.videoPlayBtn.Background = hot ? System.Windows.Media.Brushes.Transparent : System.Windows.Media.Brushes.Red;
            else
                Thumbnail.videoPlayBtn.Background = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Shows wall-clock active time, which can differ from the frame-based recorded time in
        /// recTimeLbl, most of all in interval mode.
        /// </summary>
        void ElapsedTimerTick(object sender, EventArgs e)
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(_elapsedSw.ElapsedMilliseconds);
            RecOpt.elapsedTimeLbl.Content = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", ts.Hours,
                ts.Minutes, ts.Seconds, ts.Milliseconds);
        }

        /// <summary>
        /// Starting the stopwatch resumes it without a reset, since only Record resets it, so time
        /// spent in RecReady between active periods is not counted. Deactivating stops the blink
        /// and leaves the icon hot.
        /// </summary>
        void RecordActive(bool active)
        {
            if (active)
            {
                _elapsedTimer.Start();
                _elapsedSw.Start();
                _recBlinkTimer.Start();
            }
            else
            {
                _elapsedTimer.Stop();
                _elapsedSw.Stop();
                _recBlinkTimer.Stop();
                SwapRecIcon(true);
            }
        }

        /// <summary>
        /// Stop video recorder and inform the elapsed time
        /// </summary>
        public void StopRecording()
        {
            // Does nothing when no writer is open. Otherwise it closes the file, stops every
            // recording timer and unlocks the settings.
            if (_videoFileWriter != null && _videoFileWriter.IsOpen)
            {
                try
                {
                    _videoFileWriter.Close();
                    _framesWritten = 0;
                    _videoFileWriter.Dispose();
                    _videoFileWriter = null;
                    _recBlinkTimer.Stop();
                    _elapsedSw.Stop();
                    _elapsedTimer.Stop();
                    if (_recInterval > 0)
                        _recIntTimer.Stop();
                    _camBar.SwitchRecMode(false);
                    SwapRecIcon(true);
                    RecOpt.EnableRecAttributes(true);
                    RecOpt.intLbl.Content = "Interval (ms)";
                    // The recorded time is read back from the frame-based label; 00:00:00.000
                    // means no frame was written.
                    TimeSpan elapsed = TimeSpan.Parse(RecOpt.recTimeLbl.Content.ToString());
                    if (elapsed != TimeSpan.Zero && MWnd.GSettings.autoloadChB.IsChecked == true)
                    {
                        // Check the recorded file into media list
                        MWnd.MediaCtrl.OnVideoFileAdd(_recFilePath,MediaType.AdHoc);
                    }
                    // A recording with no frame written is deleted
                    else if (elapsed == TimeSpan.Zero && !string.IsNullOrEmpty(_recFilePath))
                    {
                        // The empty file is deleted and the method returns before the finish log
                        // line.
                        File.Delete(_recFilePath);
                        return;
                    }
                    MWnd.ALog.WriteInfo("Recording finished - time recorded: " + elapsed.ToString("g"));
                }
                catch (Exception e)
                {
                    Message.Error(e.Message);
                    MWnd.ALog.WriteError(e.StackTrace);
                }
            }
        }
        #endregion

        #region Stack methods
        /// <summary>
        /// Does nothing when there are no images. The worker only posts the job back to the UI
        /// dispatcher at background priority, so the stacking itself runs on the UI thread after
        /// current work.
        /// </summary>
        public override void DoStack()
        {
            if(MWnd.MediaCtrl.ImageCollection.Count==0)
                return;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += DoStackOnBackground;
            bw.RunWorkerAsync();
        }

        void DoStackOnBackground(object sender, DoWorkEventArgs e)
        {
            MWnd.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new System.Threading.SendOrPostCallback(delegate 
                    {
            List<Bitmap> bitmaps=new List<Bitmap>();
            try
            {
                MWnd.mainPb.Visibility = Visibility.Visible;
                MWnd.mainPbTb.Visibility = Visibility.Visible;
                MWnd.mainPb.Maximum = 100;
                ContrastCorrection ccf = new ContrastCorrection(20);
                Sharpen sr = new Sharpen();

                foreach (Imagecon item in MWnd.MediaCtrl.ImageCollection)
                {
                    // An indeterminate checkbox (null) counts as selected; only an explicit false
                    // excludes the image.
                    if (item.Thumbnail.MediaConTB.inStackChB.IsChecked != false)
                    {
                        // For weighted average, each image is sharpened and contrast-corrected
                        // first, and progress advances by 100 divided by the size of the whole
                        // collection, for example 25 per image with 4 images.
                        if ((bool)SnapOpt.wavgRb.IsChecked)
                        {
                            MWnd.mainPbTb.Text = "Sharpening...";
                            bitmaps.Add(ccf.Apply(sr.Apply(HelperClass.BytesToBitmap(item.ByteImage))));
                            MWnd.mainPb.Value += 100.0 / MWnd.MediaCtrl.ImageCollection.Count;
                            HelperClass.DoEvents();
                        }
                        else
                        {
                            bitmaps.Add(HelperClass.BytesToBitmap(item.ByteImage));
                        }
                    }
                }
                ccf = null;
                sr = null;

                // Without selected images or with a zero size nothing is stacked, and the finally
                // block still resets the progress bar.
                if (bitmaps.Count == 0)
                    return;
                int width = bitmaps[0].Width;
                int height = bitmaps[0].Height;
                if (width == 0 || height == 0)
                    return;
                // Every image must match the first one's size before any stacking method runs.
                if (bitmaps.Any(bmp => bmp.Width != width || bmp.Height != height))
                {
                    MWnd.ALog.WriteError("There are images of different size in selection");
                    Message.Error("There are images of different size in selection");
                    return;
                }
                // Each checked method runs in turn and adds its result as a snapshot with its own
                // suffix; a null result ends the job without the later steps.
                if ((bool)SnapOpt.avgRb.IsChecked)
                {
                    MWnd.mainPbTb.Text = "Average in Progress...";
                    using (Bitmap bmp = Functionality.Average(bitmaps, MWnd.mainPb))
                        if (bmp != null)
                        {
                            MWnd.MediaCtrl.SetSnap(bmp, "_avg",false,ImageFormat.Bmp);
                        }
                        else
                            return;
                }
                if ((bool)SnapOpt.wavgRb.IsChecked)
                {
                    MWnd.mainPbTb.Text = "Weighted Average in Progress...";
                    int radius = 1;
                    // If the radius cannot be read, the user is asked; any answer but Yes cancels,
                    // and Yes goes on with radius 1.
                    try
                    {
                        radius = int.Parse((SnapOpt.wavgRadiusCb.SelectedValue as ComboBoxItem).Content.ToString());
                    }
                    catch (FormatException)
                    {
                        if (Message.WarningQuestion("Weighted Average Radius value not set, 1 will be used.")
                            != MessageBoxResult.Yes)
                        {
                            MWnd.ALog.WriteWarning("Weighted Average Radius value not set, 1 will be used.");
                            return;
                        }
                    }
                    using (Bitmap bmp = Functionality.WAVG(bitmaps, radius, MWnd.mainPb))
                        if (bmp != null)
                        {
                            // The weighted-average result gets a light Gaussian blur (sigma 0.1,
                            // kernel size 2) before it is stored.
                            GaussianBlur gbf = new GaussianBlur(0.1, 2);
                            gbf.ApplyInPlace(bmp);
                            MWnd.MediaCtrl.SetSnap(bmp, "_wavg",false,ImageFormat.Bmp);
                        }
                        else
                            return;
                }
                if ((bool)SnapOpt.medRb.IsChecked)
                {
                    MWnd.mainPbTb.Text = "Median in Progress...";
                    using (Bitmap bmp = Functionality.Median(bitmaps, MWnd.mainPb))
                        if (bmp != null)
                        {
                            MWnd.MediaCtrl.SetSnap(bmp, "_med",false,ImageFormat.Bmp);
                        }
                        else
                            return;
                }                
                // Source snapshots are deleted only after the stacking steps above have finished.
                if ((bool)SnapOpt.deleteSource.IsChecked)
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
                // Runs on success, on early return and after an out-of-memory error, so every
                // bitmap built here is disposed and the progress bar is hidden.
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    bitmaps[i].Dispose();
                    bitmaps[i] = null;
                }
                MWnd.mainPb.Value = 0;
                MWnd.mainPbTb.Text = string.Empty;
                MWnd.mainPb.Visibility = Visibility.Collapsed;
                MWnd.mainPbTb.Visibility = Visibility.Collapsed;
                bitmaps.Clear();
                bitmaps = null;
            }
                    }
                ), null);
        }

        /// <summary>
        /// Deletes the snapshots through the media control.
        /// </summary>
        public override void ClearStack()
        {
            MWnd.MediaCtrl.OnSnapsDelete(true);
        }
        #endregion

        /// <summary>
        /// Destroy the capture of the camera
        /// </summary>
        public void Destroy()
        {
            // Unlike Stop, this runs on the calling thread and may block for about 4 s in
            // WaitForStop; the frame handler is unhooked before waiting and the player is dropped
            // even if it still runs.
            if (VPlayer == null)
                return;
            WaitStop = true;
            VPlayer.SignalToStop();
            VPlayer.NewFrame -= VideoSourcePlayerNewFrame;
            WaitForStop(VPlayer);
            if (!VPlayer.IsRunning)
                MWnd.ALog.WriteInfo(MediaName + " Destroyed.");
            VPlayer = null;
        }

        public override void Unload()
        {
            // After the base unload, the camera bar is hidden as well.
            base.Unload();
            ShowBar(false);
        }

        public override void Dispose()
        {
            // Goes through the state machine: from a recording state this closes the file only,
            // and from an idle state it begins the background stop that may still run while the
            // fields below are cleared.
            OnCommand(CamCommand.Stop);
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
            if (VPlayer != null)
            {
                VPlayer.VideoSource = null;
                VPlayer = null;
            }
            if (_camBar != null)
            {
                MWnd.wspGrd.Children.Remove(_camBar);
                _camBar.Dispose();
                _camBar = null;
            }
            if (SnapOpt != null)
            {
                SnapOpt.ReadyToClose = true;
                SnapOpt.Close();
                SnapOpt = null;
            }
            if (RecOpt != null)
            {
                RecOpt.ReadyToClose = true;
                RecOpt.Close();
                RecOpt = null;
            }
            // The filter rack is closed and disposed here only for URL cameras, not for USB ones.
            if (FltRack != null && CamType!=CameraType.USB)
            {
                FltRack.Owner = null;
                FltRack.ReadyToClose = true;
                FltRack.Close();
                FltRack.Dispose();
                FltRack = null;
            }
            // Event handlers are removed so the thumbnail and timers do not call back into this
            // object after disposal.
            if (Thumbnail != null)
            {
                Thumbnail.videoPlayBtn.Click -= VideoPlayBtnClick;
                Thumbnail.snapOptBtn.Click -= SnapOptBtnClick;
                Thumbnail.recOptBtn.Click -= RecOptBtnClick;
                Thumbnail = null;
            }
            if (_snapTimer != null)
            {
                _snapTimer.Stop();
                _snapTimer.Tick -= SnapTimerTick;
                _snapTimer = null;
            }
            if (_recBlinkTimer != null)
            {
                _recBlinkTimer.Stop();
                _recBlinkTimer.Tick -= RecBlinkTimerTick;
                _recBlinkTimer = null;
            }
            if (_recIntTimer != null)
            {
                _recIntTimer.Stop();
                _recIntTimer.Tick -= RecordIntervalTimerTick;
                _recIntTimer = null;
            }
            if (_elapsedTimer != null)
            {
                _elapsedTimer.Stop();
                _elapsedTimer.Tick -= ElapsedTimerTick;
                _elapsedTimer = null;
            }
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= TimerTick;
                _timer = null;
            }
            if (_videoScreen != null)
            {
                _videoScreen.MouseMove -= VideoScreenMouseMove;
                _videoScreen.MouseLeftButtonDown -= VideoScreenMouseLeftButtonDown;
                _videoScreen = null;
            }
            if (_stopWatch != null)
            {
                _stopWatch.Stop();
                _stopWatch = null;
            }
            if (_bitmapProvider != null)
            {
                _bitmapProvider.Dispose();
                _bitmapProvider = null;
            }
            InfoString = null;
            _recFilePath = null;
        }
    }
}
