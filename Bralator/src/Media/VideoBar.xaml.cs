using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Bralator.Media {
    public partial class VideoBar : UserControl, IDisposable {
        #region Fields and Parameters

        /// <summary>
        /// Set to null by Dispose. Every handler dereferences it, so none of them may run
        /// afterwards.
        /// </summary>
        private Mediacon _mediacon;
        /// <summary>
        /// True while the user holds the seek slider. It stops the timer from moving the thumb out
        /// from under the mouse.
        /// </summary>
        private bool _scrub;
        private DispatcherTimer _playTimer;
        private DispatcherTimer _sliderTimer;
        private PlayTime _playTime;

        /// <summary>
        /// Last visibility chosen for the floating play-time window. It is restored when the bar
        /// becomes visible again.
        /// </summary>
        public Visibility PlayTimeVisible;

        //-------------------------------------------
        // CapturedImgName: defines the captured file header naming
        //-------------------------------------------

        private readonly string CapturedImgName = "frame";

        #endregion

        /// <summary>
        /// Constructor of the VideoBar (playbar) used to control recorded video files.
        /// </summary>
        /// <param name="mc">Mediacon object (DScon or Videocon)</param>
        public VideoBar(Mediacon mc) {
            InitializeComponent();

            _mediacon = mc;
            Init();
        }

        /// <summary>
        /// Constructor of the VideoBar (playbar) used to control recorded video files.
        /// When DirectShow is the video decoder.
        /// </summary>
        /// <param name="vc">DScon object</param>
        public VideoBar(DScon vc) {
            InitializeComponent();

            _mediacon = vc;
            Init();
        }

        /// <summary>
        /// Timers are created only once, so calling Init again never adds a second Tick
        /// subscription. The time label refreshes every 100 ms and the seek thumb every 40 ms.
        /// </summary>
        private void Init() {
            if (_playTimer == null) {
                _playTimer = new DispatcherTimer();
                _playTimer.Tick += PlayTimeTick;
                _playTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            }

            if (_sliderTimer == null) {
                _sliderTimer = new DispatcherTimer();
                _sliderTimer.Tick += SliderTimeTick;
                _sliderTimer.Interval = new TimeSpan(0, 0, 0, 0, 40);
            }

            // The floating play-time window starts hidden and is owned by the main window.
            // PlayTimeVisible records that hidden state.
            _playTime = new PlayTime(this) {Owner = _mediacon.MWnd, Visibility = PlayTimeVisible = Visibility.Hidden };
        }


        /// <summary>
        /// Does nothing after Dispose, because Dispose sets both timers to null.
        /// </summary>
        public void StartTimers() {
            if (_sliderTimer == null || _playTimer == null)
                return;

            _sliderTimer.Start();
            _playTimer.Start();
        }


        public void StopTimers() {
            if (_sliderTimer == null || _playTimer == null)
                return;

            _sliderTimer.Stop();
            _playTimer.Stop();
        }

        private void PlayTimeTick(object sender, EventArgs e) {
            DisplayPlayTime(_mediacon.Position);
        }

        /// <summary>
        /// Example: 1 h 2 min 3.045 s gives "01:02:03.045". Hours is the hours component only (0 to
        /// 23). The bar label and the floating window always show the same text.
        /// </summary>
        public void DisplayPlayTime(TimeSpan timeSpan) {
            var playtime = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", timeSpan.Hours, 
                      timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds);

            playTimeLbl.Content = playtime;
            _playTime.playTimeLbl.Content = playtime;
        }

        /// <summary>
        /// Skipped while scrubbing so the thumb stays where the user drags it. The slider works in
        /// milliseconds of media position.
        /// </summary>
        private void SliderTimeTick(object sender, EventArgs e) {
            if (_scrub)
                return;

            videoSeekSld.Value = _mediacon.Position.TotalMilliseconds;
        }

        /// <summary>
        /// Controls which icon (Pause or Play) would be displayed on Play/Resume button.
        /// </summary>
        /// <param name="play">True of False control</param>
        public void PlayPause(bool play) {
            // true shows the play icon, false shows the pause icon.
            var path = play ? "../Icons/PlayWhite.png" : "../Icons/PauseWhite.png";
            playImg.Source = new BitmapImage(new Uri(path, UriKind.Relative));
        }

        #region Volume Methods

        /// <summary>
        /// Event handler for controlling the value of the volual.
        /// </summary>
        /// <param name="sender">Slider, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VolumeSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The volume is stored only while unmuted. This check sees the mute state from before
            // the change, so muting keeps the last audible volume for later restoring.
            if (!_mediacon.IsMuted)
                _mediacon.Volume = e.NewValue;

            // A slider value of exactly 0 means muted. Any other value unmutes.
            _mediacon.IsMuted = e.NewValue == 0;
            VolumeSwitchIcon();
        }

        /// <summary>
        /// Event handler for the click (unclik) on the sound switch button.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VolumeBtnClick(object sender, RoutedEventArgs e) {
            _mediacon.IsMuted = !_mediacon.IsMuted;
            // Setting the slider raises VolumeSldValueChanged when the value actually changes, and
            // that handler sets IsMuted again from the new value. If the stored volume is 0,
            // unmuting leaves the player muted.
            volumeSld.Value = _mediacon.IsMuted ? 0 : _mediacon.Volume;
            VolumeSwitchIcon();
        }

        /// <summary>
        /// Switches sound icon.
        /// </summary>
        public void VolumeSwitchIcon() {
            var path = _mediacon.IsMuted ? "../Icons/speaker_mute.png" : "../Icons/speaker_volume_control.png";
            volumeImg.Source = new BitmapImage(new Uri(path, UriKind.Relative));
        }

        private void VolumeSldMouseEnter(object sender, MouseEventArgs e) {
            volumeSld.Visibility = Visibility.Visible;
        }

        private void VolumeSldMouseLeave(object sender, MouseEventArgs e) {
            volumeSld.Visibility = Visibility.Hidden;
        }

        private void VolumeBtnMouseEnter(object sender, MouseEventArgs e) {
            volumeSld.Visibility = Visibility.Visible;
        }

        private void VolumeBtnMouseLeave(object sender, MouseEventArgs e) {
            volumeSld.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Event handler to play one frame backward.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoPrevBtnClick(object sender, RoutedEventArgs e) {
            if (_mediacon.MedType == MediaType.MFVideo) {
                // Holds one frame's duration in whole milliseconds. For example, 25 fps gives 40
                // and 29.97 fps gives 33.
                var frameDuration = (int) Math.Round(1000/_mediacon.FrameRate);

                Cursor = Cursors.Wait;
                // Pausing first makes the seek land on a still frame instead of playing on.
                _mediacon.Pause();
                _mediacon.Position = _mediacon.Position.Add(new TimeSpan(0, 0, 0, 0, -frameDuration));
            }
            else {
                // Any non-MFVideo source is cast to DScon. Another type would throw
                // InvalidCastException.
                _mediacon.WaitStop = false;
                ((DScon) _mediacon).StepBackward();
            }
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Event handler to play one frame forward.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoNextBtnClick(object sender, RoutedEventArgs e) {
            Cursor = Cursors.Wait;

            if (_mediacon.MedType == MediaType.MFVideo) {
                var frameDuration = (int) Math.Round(1000/_mediacon.FrameRate);

                _mediacon.Pause();
                _mediacon.Position = _mediacon.Position.Add(new TimeSpan(0, 0, 0, 0, frameDuration));
            }
            else {
                _mediacon.WaitStop = false;
                ((DScon) _mediacon).StepForward();
            }
            Cursor = Cursors.Arrow;
        }
        
        /// <summary>
        /// Event handler for moving the time position slider around.
        /// </summary>
        /// <param name="sender">Slider, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoSeekSldPreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // Setting _scrub first keeps SliderTimeTick from overwriting the dragged value.
            // DirectShow playback pauses for the whole drag. MFVideo instead pauses and seeks on
            // each value change.
            _scrub = true;

            if (_mediacon.MedType == MediaType.DSVideo)
                _mediacon.OnCommand(CamCommand.Pause);
        }

        /// <summary>
        /// Event handler for the mouse up event on the time position slider.
        /// It relocated media player to the specified slider position.
        /// </summary>
        /// <param name="sender">Slider, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoSeekSldPreviewMouseUp(object sender, MouseButtonEventArgs e) {
            // Cleared before seeking so the timer resumes tracking. The slider value is truncated
            // to whole milliseconds. Playback always resumes on release, even if it was paused
            // before the drag.
            _scrub = false;
            _mediacon.Position = TimeSpan.FromMilliseconds((long) videoSeekSld.Value);

            if (_mediacon.MedType == MediaType.MFVideo)
                _mediacon.Start();
            else
                _mediacon.OnCommand(CamCommand.Play);
        }

        /// <summary>
        /// Event handler for the slider value change.
        /// </summary>
        /// <param name="sender">Slider, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoSeekSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // This runs on every value change, timer updates included, so it comes before the
            // scrub test. Duration is compared in the slider's unit, milliseconds, and the last 50
            // ms count as the end.
            if (_mediacon.MedType == MediaType.DSVideo && videoSeekSld.Value >= (_mediacon.Duration - 50))
                ((DScon) _mediacon).EndOfStreamAlmostReached();

            if (!_scrub)
                return;

            // Only MFVideo seeks live while dragging. DirectShow seeks once, on mouse up.
            if (_mediacon.MedType == MediaType.MFVideo) {
                _mediacon.Pause();
                _mediacon.Position = TimeSpan.FromMilliseconds((long) videoSeekSld.Value);
            }
        }

        /// <summary>
        /// Event handler of the Stop button.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoStopBtnClick(object sender, RoutedEventArgs e) {
            if (_mediacon.MedType == MediaType.MFVideo)
                _mediacon.Stop();
            else
                _mediacon.OnCommand(CamCommand.Stop);

            // Resets the thumb to the start at once rather than waiting for the next timer tick.
            videoSeekSld.Value = 0;
        }

        /// <summary>
        /// Event handler for Play button.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void VideoPlayBtnClick(object sender, RoutedEventArgs e) {
            if (_mediacon.MedType == MediaType.MFVideo) {
                if (_mediacon.VideoState == VideoControlState.Running)
                    _mediacon.Pause();
                else
                    _mediacon.Start();
            }
            else
                _mediacon.OnCommand(CamCommand.PlayPause);
        }

        /// <summary>
        /// Event handler for the Repeat button.
        /// Switches repeat and stop mode of the media player.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void RepeatBtnClick(object sender, RoutedEventArgs e) {
            Repeat();
        }

        public void Repeat() {
            _mediacon.RepMode = _mediacon.RepMode == RepeatMode.Repeat ? RepeatMode.Norepeat : RepeatMode.Repeat;
            // A white background marks repeat as on.
            repeatBtn.Background = _mediacon.RepMode == RepeatMode.Repeat ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
        }

        #endregion

        /// <summary>
        /// Event handler for the Image capture button click.
        /// </summary>
        /// <param name="sender">Button, which fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void ImageCaptureBtnClick(object sender, RoutedEventArgs e) {
            // Captures are named from the prefix and the next collection index. With three images
            // already collected, the name is "frame_4".
            var imgName = CapturedImgName == string.Empty ? string.Empty : CapturedImgName + "_";

            // No frame size means there is no frame to capture, so the click is ignored.
            if (_mediacon.PixelWidth == 0 || _mediacon.PixelHeight == 0) 
                return;

            if (_mediacon.MedType == MediaType.MFVideo) {
                var frame = ((Videocon) _mediacon).GetFrame();

                _mediacon.MWnd.MediaCtrl.OnImageAdd(imgName + (_mediacon.MWnd.MediaCtrl.ImageCollection.Count + 1), frame, false, null);
            }
            else {
                _mediacon.TakeSnapshots();
            }
        }

        private void PlayTimeLblOnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Recording the choice lets VideoBarIsVisibleChanged bring the window back after the
            // bar is hidden and shown again.
            _playTime.Visibility = PlayTimeVisible = Visibility.Visible;
        }

        private void VideoBarIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // The floating window hides with the bar, also when a parent or the window hides it.
            // When the bar is shown, it returns to the last chosen state.
            _playTime.Visibility = (bool) e.NewValue ? PlayTimeVisible : Visibility.Hidden;
        }

        public void SwitchPlayTimeOwner(Window owner) {
            _playTime.Owner = owner;
        }

        public void Dispose() {
            // Timers are stopped and their handlers detached before _mediacon is cleared, because
            // both tick handlers read it.
            if (_playTimer != null) {
                _playTimer.Stop();
                _playTimer.Tick -= PlayTimeTick;
                _playTimer = null;
            }
            if (_sliderTimer != null) {
                _sliderTimer.Stop();
                _sliderTimer.Tick -= SliderTimeTick;
                _sliderTimer = null;
            }

            if (_playTime != null) {
                _playTime.Owner = null;
                _playTime.ReadyToClose = true;
                _playTime.Close();
                _playTime = null;
            }
            _mediacon = null;
        }
    }
}
