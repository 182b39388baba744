/*
 * Loads a video into a WPF MediaPlayer, previews it through a filter rack and re-encodes it frame
 * by frame to a file with AForge's VideoFileWriter. Each frame is rendered from the player into a
 * bitmap and encoded as PNG bytes by GetFrame, turned into a Bitmap by HelperClass, filtered in
 * place by the rack, then shown through a BitmapSourceProvider. During preview a 100 ms
 * DispatcherTimer pulls these frames while the player runs or is paused. For export,
 * CreateBtnClick sets _processing, PrepareProcessing validates the settings and opens the writer,
 * and Process seeks one output frame at a time and writes each filtered frame until the end or
 * until _processing is cleared. Closing the window only hides it, so the player, the rack and the
 * settings are kept.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AForge.Video.FFMPEG;
using Bitmap = System.Drawing.Bitmap;
using MediaInfoNET;
using Point = System.Windows.Point;
using System.ComponentModel;

namespace Bralator.VideoModules
{
    public partial class FilterToVideo
    {
        /// <summary>
        /// Main window that supplies the stored input and output folders, the log, the media info
        /// window and the media control used by LoadBtnClick.
        /// </summary>
        private readonly MainWindow _mWnd;
        /// <summary>
        /// Filter rack window in Creator mode whose ApplyInPlace changes every preview and output
        /// frame. It stays hidden until ShowFltRackBtnClick toggles it.
        /// </summary>
        private Filters.FilterRack _fltRack;
        /// <summary>
        /// Pulls one preview frame per tick. It is started by the preview, by frame stepping and by
        /// slider dragging, and TimerTick stops it when no bitmap provider exists.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        private MediaPlayer _mediaPlayer;
        private TimeSpan _duration;
        /// <summary>
        /// Natural width divided by height, after both are rounded up to even values. Only the
        /// preview height is derived from it.
        /// </summary>
        private double _aspectRatio;
        /// <summary>
        /// Full output path, built by PrepareProcessing as folder, backslash, file name and
        /// extension. The abort prompt and LoadBtnClick reuse it.
        /// </summary>
        private string _outputFileName;
        /// <summary>
        /// Preview frame size. The width is fixed at 480 when media opens, and the height follows
        /// the aspect ratio.
        /// </summary>
        private int _previewWidth;
        private int _previewHeight;
        /// <summary>
        /// Shows frames in screenImg. A null value means nothing is displayed. PreviewRun,
        /// MediaOpened and PrepareProcessing create a new one, while DestroyPlayer, StopBtnClick
        /// and the end of Process dispose it.
        /// </summary>
        private BitmapSourceProvider _bmpProvider;
        /// <summary>
        /// True only between a mouse press and release on the position slider. Slider value changes
        /// seek the player only while it is set.
        /// </summary>
        private bool _scrubbing;
        private VideoFileWriter _videoFileWriter;
        /// <summary>
        /// Toggled by the create button. Process keeps looping while it is true, so clearing it
        /// from the abort branch ends the export.
        /// </summary>
        private bool _processing;
        /// <summary>
        /// Set on key down and cleared by the next TextBoxIntValidation that adjusts the other size
        /// box. When that box's text is set in turn, its own validation does not push a value back.
        /// </summary>
        private bool _allowValidation;
        private string _fileName;
        private bool _previewRun;
        /// <summary>
        /// Output frame size. The properties always store an even value.
        /// </summary>
        private int _videoWidth;
        private int _videoHeight;
        /// <summary>
        /// Source frame rate read from the MediaInfo text. It sets the seek step for the previous
        /// and next frame buttons.
        /// </summary>
        private int _framerate;
        /// <summary>
        /// Expected number of output frames, which is the duration divided by the step. It is shown
        /// in the frames label and used for the time-left estimate.
        /// </summary>
        private int _totalFrames;
        private int _framesProcessed;
        private TimeSpan _timeProcessed, _timeElapsed, _timeLeft;

        private Stopwatch _stopwatch;

        public bool Processing
        {
            get { return _processing; }
        }

        /// <summary>
        /// Shows only the Hours, Minutes and Seconds components, so a span of a day or more shows
        /// its hours modulo 24.
        /// </summary>
        public TimeSpan TimeLeft
        {
            set
            {
                _timeLeft = value;
                timeLeftLbl.Content = string.Format("Time left: {0:D2}:{1:D2}:{2:D2}", _timeLeft.Hours, _timeLeft.Minutes, _timeLeft.Seconds);
            }
        }

        public TimeSpan TimeProcessed
        {
            set
            {
                _timeProcessed = value;
                timeProcLbl.Content = string.Format("Time processed: {0:D2}:{1:D2}:{2:D2}.{3:D3}", _timeProcessed.Hours, _timeProcessed.Minutes, _timeProcessed.Seconds, _timeProcessed.Milliseconds);
            }
        }

        public TimeSpan TimeElapsed
        {
            get { return _timeElapsed; }
            set
            {
                _timeElapsed = value;
                timeElapsedLbl.Content = string.Format("Time elapsed: {0:D2}:{1:D2}:{2:D2}", _timeElapsed.Hours, _timeElapsed.Minutes, _timeElapsed.Seconds);
            }
        }
        
        /// <summary>
        /// The setter refreshes the label with the current _totalFrames. The label therefore shows
        /// whatever total was last computed.
        /// </summary>
        public int FramesProcessed
        {
            get { return _framesProcessed; }
            private set
            {
                _framesProcessed = value;
                framesProcLbl.Content = string.Format("Frames processed: {0} of {1}", _framesProcessed, _totalFrames);
            }
        }

        public string FileName
        {
            get { return _fileName; }
            private set
            {
                _fileName = value;
                fileNameLbl.Content = HelperClass.GetFileName(_fileName);
                fileNameLbl.ToolTip = _fileName;
            }
        }

        /// <summary>
        /// Setting true creates a bitmap provider if none exists, then starts the timer and
        /// playback. Setting false stops the timer and pauses. The null checks let DestroyPlayer
        /// and Process set it whether or not a player exists.
        /// </summary>
        public bool PreviewRun
        {
            get { return _previewRun; }
            private set
            {
                _previewRun = value;

                if(_previewRun)
                {
                    if(_bmpProvider == null) _bmpProvider = new BitmapSourceProvider(_mWnd);
                    previewRunBtn.Content = "Pause Preview";
                    if(_timer != null) _timer.Start();
                    if(_mediaPlayer != null) _mediaPlayer.Play();
                }
                else
                {
                    previewRunBtn.Content = "Start Preview";
                    if(_timer != null) _timer.Stop();
                    if(_mediaPlayer != null) _mediaPlayer.Pause();
                }
                
            }
        }

        /// <summary>
        /// Odd values are rounded up before storing. For example, 641 becomes 642. The result is
        /// written back to widthTb.
        /// </summary>
        public int VideoWidth
        {
            get { return _videoWidth; }
            set
            {
                _videoWidth = value;
                _videoWidth = MakeMultipleOf2(_videoWidth);
                widthTb.Text = _videoWidth.ToString();
            }
        }

        /// <summary>
        /// Same even rounding as VideoWidth, written back to heightTb.
        /// </summary>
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

        public FilterToVideo(MainWindow mw)
        {
            InitializeComponent();
            _mWnd = mw;
            Init();
        }

        /// <summary>
        /// Buttons stay disabled until MediaPlayerMediaOpened enables them for a loaded file.
        /// </summary>
        private void Init()
        {
            // The rack window is owned by the main window and starts hidden.
            _fltRack = new Filters.FilterRack(_mWnd) {Owner = _mWnd, Visibility = Visibility.Hidden};
            _fltRack.FltMode = FilterMode.Creator;
            _timer = new System.Windows.Threading.DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 0, 100)};
            _timer.Tick += TimerTick;

            _stopwatch = new Stopwatch();

            // Goes through the property so that the file name label and its tooltip are cleared
            // too.
            FileName = string.Empty;

            // Restores the output folder that was last saved by PrepareProcessing or
            // CreateBtnClick.
            string outputVideoPath = _mWnd.IOExt.OutputVideoPath;
            if(!string.IsNullOrEmpty(outputVideoPath))
                recFolderTb.Text = outputVideoPath;

            EnableBtns(false);
        }

        /// <summary>
        /// Renders the player's current frame at preview size, filters it and shows it, then moves
        /// the slider to the player position. Setting the slider value raises
        /// PositionSldValueChanged, which updates the play time label.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            // After StopBtnClick, or once processing has disposed the provider, the timer stops
            // itself here instead of drawing.
            if(_bmpProvider == null) 
            {
                _timer.Stop();
                return;
            }

            // The Bitmap is disposed as soon as it has been handed to the provider.
            using(Bitmap bmp = HelperClass.BytesToBitmap(GetFrame(_previewWidth, _previewHeight)))
            {
                _fltRack.ApplyInPlace(bmp);
                _bmpProvider.SetBitmapSource(bmp, screenImg, screenGrd);
            }

            positionSld.Value = _mediaPlayer.Position.TotalMilliseconds;
        }

        /// <summary>
        /// Opens the file muted, with ScrubbingEnabled so that seeks while paused still render a
        /// new frame. Opening is asynchronous, so the handlers attached after Open are still
        /// raised. The wait cursor stays until MediaOpened or MediaFailed resets it.
        /// </summary>
        private void CreatePlayer()
        {
            _mediaPlayer = new MediaPlayer {Volume = 0, ScrubbingEnabled = true};
            _mediaPlayer.Open(new Uri(_fileName));
            _mediaPlayer.MediaOpened += MediaPlayerMediaOpened;
            _mediaPlayer.MediaFailed += MediaPlayerMediaFailed;
            _mediaPlayer.MediaEnded += MediaPlayerMediaEnded;

            Cursor = Cursors.Wait;
        }

        /// <summary>
        /// Rewinds at the end for preview. During processing the loop condition in Process ends the
        /// export instead.
        /// </summary>
        private void MediaPlayerMediaEnded(object sender, EventArgs e)
        {
            if(_processing) return;
            _mediaPlayer.Position = TimeSpan.Zero;
        }


        /// <summary>
        /// Only restores the cursor and reports the error. The buttons stay disabled from
        /// DestroyPlayer.
        /// </summary>
        private void MediaPlayerMediaFailed(object sender, ExceptionEventArgs e)
        {
            Cursor = Cursors.Arrow;
            Message.Error("Loading media failed");
        }

        /// <summary>
        /// Reads the natural size and duration into the output settings, sets the slider and
        /// progress bar maxima in milliseconds, and reads the frame rate from MediaInfo. A fresh
        /// bitmap provider replaces any previous one.
        /// </summary>
        private void MediaPlayerMediaOpened(object sender, EventArgs e)
        {
            if(_bmpProvider != null)
            {
                _bmpProvider.Dispose();
                _bmpProvider = null;
            }

            _bmpProvider = new BitmapSourceProvider(_mWnd);
            EnableBtns(true);

            //video info
            VideoWidth = _mediaPlayer.NaturalVideoWidth;
            // The VideoWidth setter has already written widthTb. This writes the same even value
            // again.
            widthTb.Text = VideoWidth.ToString("0");
            naturalWidthLbl.Content = "Width: " + _videoWidth.ToString("0");
            VideoHeight = _mediaPlayer.NaturalVideoHeight;
            heightTb.Text = _videoHeight.ToString("0");
            naturalHeightLbl.Content = "Height: " + _videoHeight.ToString("0");
            _duration = _mediaPlayer.NaturalDuration.TimeSpan;
            positionSld.Maximum = _duration.TotalMilliseconds;
            mainPb.Maximum = _duration.TotalMilliseconds;
            naturalDurationLbl.Content = "Duration: " + _duration.ToString("c");
            durationLbl.Content = _duration.ToString("c");
            // Both sizes are even here. For 1920 x 1080 the ratio is about 1.778.
            _aspectRatio = (double) _videoWidth/_videoHeight;
            // The ratio label is reduced by the greatest common divisor. For 1920 and 1080 the
            // divisor is 120, giving 16/9.
            int factor = HelperClass.GreatestCommonDivisor(_videoWidth, _videoHeight);
            keepRatioChB.Content = String.Format("Keep Aspect Ratio ({0}/{1})", _videoWidth / factor, _videoHeight / factor);

            // Preview frames are always 480 wide. At 16/9 the height is 480 / 1.778, which gives
            // 270.
            _previewWidth = 480;
            _previewHeight = (int)(_previewWidth / _aspectRatio);

            MediaFile file = new MediaFile(_fileName);
            string mediaInf = file.MediaInfo_Text; //cut framerate value
            // The frame rate is taken as the seven characters in front of the last "fps" in the
            // MediaInfo text. For example, "29.970 fps" yields "29.970 ", which is trimmed and
            // rounded to 30. A result below zero means "fps" is missing or too close to the start,
            // and then _framerate and fpsTb keep their previous values.
            int idx = mediaInf.LastIndexOf("fps", StringComparison.Ordinal) - 7;

            // Double spaces are removed only for the info window. The substring below is cut from
            // the unaltered text that idx was measured on.
            _mWnd.MediaNfo.infoText.Text = mediaInf.Replace("  ", "");
            if(idx < 0)
            {
                Cursor = Cursors.Arrow;
                return;
            }

            string fpsText = file.MediaInfo_Text.Substring(idx, 7).Trim();
            // Parsed with the invariant culture so that the decimal point is read the same in
            // every locale. A chunk that is not a number makes double.Parse throw.
            _framerate = (int)Math.Round(double.Parse(fpsText, CultureInfo.InvariantCulture));
            fpsText = _framerate.ToString("0");
            naturalFrameRateLbl.Content = "Framerate: " + fpsText;
            fpsTb.Text = fpsText;

            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Stops the preview first, while the player still exists, so the timer stops and the
        /// player pauses. It then disposes the provider, closes the player, clears the displays and
        /// resets the info labels. The size, duration and frame rate fields keep their last values.
        /// </summary>
        private void DestroyPlayer()
        {
            PreviewRun = false;

            if(_bmpProvider != null)
            {
                _bmpProvider.Dispose();
                _bmpProvider = null;
            }

            if(_mediaPlayer != null)
            {
                _mediaPlayer.Stop();
                _mediaPlayer.Close();
                _mediaPlayer = null;
            }
            
            screenImg.Source = null;
            _mWnd.MediaNfo.infoText.Text = string.Empty;

            EnableBtns(false);

            //reset video info
            naturalWidthLbl.Content = "Width: N/A";
            naturalHeightLbl.Content = "Height: N/A";
            naturalDurationLbl.Content = "Duration: N/A";
            naturalFrameRateLbl.Content = "Framerate: N/A";
            keepRatioChB.Content = "Keep Aspect Ratio";
        }

        /// <summary>
        /// Runs synchronously from CreateBtnClick after PrepareProcessing succeeded, so the writer
        /// is open and _processing is true. Each pass captures the frame at the current position,
        /// optionally rejects it as a repeat, then filters it, writes it and seeks one step ahead.
        /// Cleanup closes the writer through DestroyWriter.
        /// </summary>
        private void Process()
        {
            PreviewRun = false;
            // Starts the export from the first frame, whatever the preview position was.
            _mediaPlayer.Position = TimeSpan.Zero;

            EnableBtns(false);
            // Must come after EnableBtns(false), because SwitchGUI re-enables the create button so
            // it can serve as the stop button.
            SwitchGUI(true);

            _stopwatch.Reset();
            _stopwatch.Start();

            _mWnd.ALog.WriteInfo("Processing started: " + FileName);

            FramesProcessed = 0;
            // Milliseconds between written frames at the writer's frame rate, which
            // PrepareProcessing has left in fpsTb, rounded. For example, 25 fps gives 40 ms, and
            // 30 fps gives 33 ms.
            int step = (int)Math.Round(1000d/int.Parse(fpsTb.Text));
            // Reference samples for repeat detection: a 10 x 10 grid matching the count of 10
            // passed to FillCheckArray. While it is still all zeros, CompareFrames can only match
            // a frame whose samples are all zero, and it rejects uniform samples, so the first
            // frame is never treated as a repeat.
            byte[] ctrPoints = new byte[100];
            // For example, a 60000 ms video at a 40 ms step gives 1500 frames.
            _totalFrames = (int)_duration.TotalMilliseconds/step;
            // Counts consecutive captures judged to be repeats, which happens when a seek has not
            // yet produced a new picture.
            int tryouts = 0;

            while(_mediaPlayer.Position.TotalMilliseconds < _duration.TotalMilliseconds && _processing)
            {
                // Each pass runs on the dispatcher at Background priority and completes before the
                // loop condition is checked again.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                    {
                        // Captured at the natural size so that the repeat samples are always taken
                        // from same-sized frames. Resizing happens afterwards.
                        using(Bitmap frame = HelperClass.BytesToBitmap(GetFrame(_mediaPlayer.NaturalVideoWidth, _mediaPlayer.NaturalVideoHeight)))
                        {
                            bool repeatedFrame = false;

                            // A repeat leaves the position unchanged, so the next pass captures
                            // the same position again.
                            if(frameCompChB.IsChecked == true)
                                repeatedFrame = CompareFrames(frame, ctrPoints);

                            // Tryouts reaches 11 after eleven consecutive repeats, so the twelfth
                            // capture is written regardless.
                            if(tryouts > 10) repeatedFrame = false; //try to repeat frame only 10 times

                            if(!repeatedFrame) //add to filter rack
                            {
                                tryouts = 0;
                                frameCompPb.Value = 0;

                                // The reference grid is refreshed from the unfiltered natural-size
                                // frame, before resizing or filtering.
                                if(frameCompChB.IsChecked == true)
                                    FillCheckArray(frame, out ctrPoints, 10);

                                // An odd natural size always takes this branch, because the output
                                // size was rounded up to even.
                                if(frame.Width != _videoWidth || frame.Height != _videoHeight)
                                {
                                    // Resize stretches the frame to the output size, so the
                                    // filters run on the output-sized frame.
                                    using(Bitmap newFrame = Resize(frame)) // resize
                                    {
                                        _fltRack.ApplyInPlace(newFrame);
                                        _videoFileWriter.WriteVideoFrame(newFrame);
                                        _bmpProvider.SetBitmapSource(newFrame, screenImg, screenGrd);
                                    }
                                }
                                else
                                {
                                    _fltRack.ApplyInPlace(frame);
                                    _videoFileWriter.WriteVideoFrame(frame);
                                    _bmpProvider.SetBitmapSource(frame, screenImg, screenGrd);
                                }

                                // Moves forward one output frame interval. The loop ends once the
                                // position reaches the duration.
                                _mediaPlayer.Position = _mediaPlayer.Position.Add(new TimeSpan(0, 0, 0, 0, step));
                                mainPb.Value = _mediaPlayer.Position.TotalMilliseconds;

                                //stats
                                double percPos = _mediaPlayer.Position.TotalMilliseconds / _duration.TotalMilliseconds;
                                // The fraction of the duration reached, formatted as a percentage.
                                // For example, 30000 of 60000 ms gives 0.5.
                                mainPbTb.Text = percPos.ToString("P");
                                TimeProcessed = _mediaPlayer.Position;
                                FramesProcessed++;
                                TimeElapsed = _stopwatch.Elapsed;
                                // Average time per written frame, multiplied by the frames
                                // remaining. For example, 10 s for 100 frames is 100 ms each, so
                                // 1400 frames left gives 140 s.
                                double timeFrame = TimeElapsed.TotalMilliseconds/FramesProcessed;
                                int framesLeft = _totalFrames - _framesProcessed;
                                double timeLeft = framesLeft*timeFrame;
                                TimeLeft = TimeSpan.FromMilliseconds(timeLeft);
                            }
                            else
                            {
                                tryouts++;
                                // The retry bar shows how many captures in a row were rejected.
                                frameCompPb.Value = tryouts;
                            }
                        }

                 }));
            }

            // clean
            _mediaPlayer.Position = TimeSpan.Zero;
            // The provider is disposed after the loop. Starting the preview later creates a new
            // one.
            _bmpProvider.Dispose();
            _bmpProvider = null;
            screenImg.Source = null;
            positionSld.Value = 0;
            frameCompPb.Value = 0;

            _mWnd.ALog.WriteInfo("Processing finished");
            // Logged before the counters are reset below, so the log holds the final values.
            _mWnd.ALog.WriteInfo(string.Format("Frames written: {0}, time elapsed: {1}", FramesProcessed, TimeElapsed.ToString("g")));

            TimeElapsed = TimeSpan.Zero;
            TimeLeft = TimeSpan.Zero;
            TimeProcessed = TimeSpan.Zero;
            FramesProcessed = 0;

            EnableBtns(true);
            SwitchGUI(false);

            // Also covers the case where the loop ended by reaching the duration rather than by an
            // abort.
            _processing = false;
            _stopwatch.Stop();

            // The output file is finalised only when the writer is closed here.
            DestroyWriter();
        }

        /// <summary>
        /// Samples the red channel of a count x count grid, where count is the square root of the
        /// array length (10 for 100). The grid starts at pixel (0,0) and steps by width/count and
        /// height/count. It returns true only when every sample equals the stored one and the
        /// samples are not all identical, so uniform frames such as solid black are never counted
        /// as repeats. It stops at the first mismatch. For 1920 x 1080 the columns step by 192 and
        /// the rows by 108.
        /// </summary>
        private bool CompareFrames(Bitmap bmp, byte[] array)
        {
            int width = bmp.Width;
            int height = bmp.Height;

            int count = (int)Math.Sqrt(array.Length);
            int rowStep = height/count;
            int colStep = width/count;

            int col = 0;
            int row = 0;
            bool allSame = true;
            byte first = 0; byte pix = 0;
            int idx = 0;

            for(int i = 0; i < count; i++)
            {
                for(int j = 0; j < count; j++)
                {
                    pix = bmp.GetPixel(col, row).R;
                    if(idx == 0) first = pix;
                    else if(first != pix) allSame = false;

                    if(array[idx] != pix)
                        return false;

                    col += colStep;
                    idx++;
                }
                col = 0;
                row += rowStep;
            }
            if(allSame) return false;

            return true;
        }

        /// <summary>
        /// Builds the reference grid with the same layout as CompareFrames. The count must be the
        /// square root of the array length that CompareFrames later receives. A count of 10 gives
        /// 100 red-channel samples, which replace the caller's array.
        /// </summary>
        private void FillCheckArray(Bitmap bmp, out byte[] array, int count)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            int rowStep = height/count;
            int colStep = width/count;

            int col = 0;
            int row = 0;

            array = new byte[count*count];
            int idx = 0;
            for(int i = 0; i < count; i++)
            {
                for(int j = 0; j < count; j++)
                {
                    array[idx] = bmp.GetPixel(col, row).R;
                    col += colStep;
                    idx++;
                }
                col = 0;
                row += rowStep;
            }
        }

        /// <summary>
        /// Does nothing without a writer. Otherwise it closes, disposes and clears the writer, so
        /// it can be called again.
        /// </summary>
        private void DestroyWriter()
        {
            if(_videoFileWriter == null)
                return;

            _videoFileWriter.Close();
            _videoFileWriter.Dispose();
            _videoFileWriter = null;
        }

        /// <summary>
        /// Reads and repairs the frame rate, bitrate and size from their text boxes, builds the
        /// output path, handles overwriting, opens a new writer and creates a fresh bitmap
        /// provider. It returns false, with a message shown, when processing must not start.
        /// </summary>
        private bool PrepareProcessing()
        {
            // Defaults used when a box does not parse. The fallback is written back into the box.
            int framerate = 25;
            int bitrate = 4000;

            try
            {
                framerate = int.Parse(fpsTb.Text);
            }
            catch(FormatException)
            {
                fpsTb.Text = framerate.ToString();
            }
            // A frame rate of zero is replaced by 25. Process later divides by the fpsTb value, so
            // this keeps that divisor non-zero.
            if(framerate == 0)
            {
                framerate = 25;
                fpsTb.Text = framerate.ToString(); ;
            }

            try
            {
                bitrate = int.Parse(kbpsTb.Text);
            }
            catch(FormatException)
            {
                kbpsTb.Text = bitrate.ToString();
            }
            // A zero bitrate becomes 400, while unparseable text falls back to 4000 above.
            if(bitrate == 0)
            {
                bitrate = 400;
                kbpsTb.Text = bitrate.ToString(); ;
            }

            // Applied through the properties, so odd sizes are rounded up to even. Unparseable
            // text keeps the previous size.
            try
            {
                VideoWidth = int.Parse(widthTb.Text);
            }
            catch(FormatException) { }

            try
            {
                VideoHeight = int.Parse(heightTb.Text);
            }
            catch(FormatException) { }

            _outputFileName = recFolderTb.Text;
            if(string.IsNullOrEmpty(_outputFileName))
            {
                Message.Error("No path for output file specified");
                return false;
            }
            // The folder is saved even if the checks below then fail.
            _mWnd.IOExt.OutputVideoPath = _outputFileName; //temp save

            if(!_outputFileName.EndsWith("\\"))
                _outputFileName += "\\";

            string outputFileName = fileNameTb.Text;
            if(string.IsNullOrEmpty(outputFileName))
            {
                Message.Error("No file name specified");
                return false;
            }
            _outputFileName += outputFileName;

            // The extension text of the selected item is appended as is.
            _outputFileName += ((System.Windows.Controls.ComboBoxItem)extCb.SelectedValue).Content.ToString();

            // An existing file is deleted only after the user confirms. If it cannot be deleted,
            // processing is cancelled.
            if(File.Exists(_outputFileName))
            {
                if(Message.WarningQuestion("File " + _outputFileName + " already exists and will be overwritten. Continue anyway?") == MessageBoxResult.No)
                    return false;

                try
                {
                    File.Delete(_outputFileName);
                }
                catch(Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    Message.Error("File " + _outputFileName + " currently in use.");
                    _mWnd.ALog.WriteError(e.StackTrace);
                    return false;
                }
            }
           
            try
            {
                if(_videoFileWriter != null)
                {
                    _videoFileWriter.Close();
                    _videoFileWriter.Dispose();
                    _videoFileWriter = null;
                }

                // Any earlier writer has been closed above, so only one file is held open at a
                // time.
                _videoFileWriter = new VideoFileWriter();
                // The bitrate is entered in kbps, capped at 100000 kbps, and multiplied by 1000
                // here. For example, 4000 kbps becomes 4000000.
                _videoFileWriter.Open(_outputFileName, _videoWidth, _videoHeight, framerate, HelperClass.GetCodec(((System.Windows.Controls.ComboBoxItem)codecCb.SelectedValue).Content.ToString()), (bitrate > 100000 ? 100000 : bitrate) * 1000);
            }
            catch(IOException e)
            {
                Message.Error("File " + _outputFileName + " currently in use.");
                _mWnd.ALog.WriteError(e.StackTrace);

                if(_videoFileWriter != null)
                {
                    _videoFileWriter.Dispose();
                    _videoFileWriter = null;
                }
                return false;
            }
            catch(Exception e)
            {
                Message.Error("Codec error occured, try decrease bitrate! " + e.Message);
                _mWnd.ALog.WriteError(e.StackTrace);
                DestroyWriter();
                return false;
            }

            // Process draws its output through a new provider, separate from the one the preview
            // used.
            if(_bmpProvider != null)
            {
                _bmpProvider.Dispose();
                _bmpProvider = null;
            }
            _bmpProvider = new BitmapSourceProvider(_mWnd);
            return true;
        }

        /// <summary>
        /// Draws the player's current frame scaled into a width x height Pbgra32 bitmap at 96 dpi
        /// and returns it PNG-encoded. Without a player it returns null. The width and height must
        /// be positive for RenderTargetBitmap.
        /// </summary>
        private byte[] GetFrame(int width, int height)
        {
            if(_mediaPlayer == null)
                return null;

            var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            var drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawVideo(_mediaPlayer, new Rect(0, 0, width, height));
            drawingContext.Close();
            bmp.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using(var ms = new MemoryStream())
            {
                encoder.Save(ms);
                // The stream is rewound after Save so that Read copies the whole PNG from the
                // start.
                ms.Position = 0;
                var data = new byte[ms.Length];
                ms.Read(data, 0, (int)ms.Length);
                ms.Close();

                return data;
            }
        }

        /// <summary>
        /// Stretches the whole image to the output size without keeping its aspect ratio, using
        /// bicubic interpolation into a 32bpp RGB bitmap. The caller owns and disposes the result.
        /// </summary>
        public Bitmap Resize(Bitmap image)
        {
            var destImage = new Bitmap(_videoWidth, _videoHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            using(var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                graphics.DrawImage(image, 0, 0, _videoWidth, _videoHeight);
            }
            return destImage;
        }

        #region Events 

        private void OpenFileBtnOnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            if(!string.IsNullOrEmpty(_mWnd.IOExt.InputVideoPath))
                dlg.InitialDirectory = _mWnd.IOExt.InputVideoPath;

            dlg.Multiselect = false;

            bool? result = dlg.ShowDialog(this);
            if(result == true)
            {
                // The old player is torn down before FileName changes, because CreatePlayer opens
                // whatever _fileName holds.
                DestroyPlayer();
                FileName = dlg.FileName;
                CreatePlayer();

                // The folder is remembered as the starting directory for the next open dialog.
                _mWnd.IOExt.InputVideoPath = Path.GetDirectoryName(FileName);
            }
        }

        private void ResetBtnOnClick(object sender, RoutedEventArgs e)
        {
            FileName = string.Empty;
            positionSld.Value = 0;
            // Resetting clears the player and every video label, and disables all buttons except
            // file opening.
            DestroyPlayer();
        }

        private void VideoInfoBtnClick(object sender, RoutedEventArgs e)
        {
            _mWnd.MediaNfo.Visibility = _mWnd.MediaNfo.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        private void RecFolderBtnClick(object sender, RoutedEventArgs e)
        {
            var dia = new System.Windows.Forms.FolderBrowserDialog();
            var result = dia.ShowDialog();
            if(result == System.Windows.Forms.DialogResult.OK)
                recFolderTb.Text = dia.SelectedPath;
        }

        /// <summary>
        /// A single button both starts and aborts. Starting sets _processing, and if
        /// PrepareProcessing fails the flag is cleared again. Otherwise Process runs until it
        /// finishes. The abort branch runs when the flag was already true: Cancel restores it, so
        /// the export continues; No clears it, so Process ends and closes the file; Yes also closes
        /// the writer and deletes the partial file.
        /// </summary>
        private void CreateBtnClick(object sender, RoutedEventArgs e)
        {
            _processing = !_processing;

            if(_processing)
            {
                if(!PrepareProcessing())
                {
                    _processing = false;
                    return;
                }

                Process();
            }
            else //processing abort
            {
                var result = Message.QuestionYNC("You are about to abort processing, the output file was partially created. Do you want to delete it?");

                switch(result)
                {
                    case MessageBoxResult.Cancel:
                        _processing = true;
                        return;
                    case MessageBoxResult.No:
                        _processing = false;
                        break;
                    case MessageBoxResult.Yes:
                        _processing = false;
                        if(File.Exists(_outputFileName))
                        {
                            // The writer is closed before deleting so the file is no longer held
                            // open.
                            DestroyWriter();

                            try
                            {
                                File.Delete(_outputFileName);
                            }
                            catch(Exception ex)
                            {
                                Message.Error(ex.Message);
                                _mWnd.ALog.WriteError(ex.StackTrace);
                            }
                        }
                        break;
                }
            }

            // Not reached on a failed start or a cancelled abort, because those paths return
            // early.
            _mWnd.IOExt.OutputVideoPath = recFolderTb.Text;    //temp save
        }

        private void ShowFltRackBtnClick(object sender, RoutedEventArgs e)
        {
            _fltRack.Visibility = _fltRack.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }

        private void PreviewRunBtnClick(object sender, RoutedEventArgs e)
        {
            PreviewRun = !PreviewRun;
        }

        private void NextFrameBtnClick(object sender, RoutedEventArgs e)
        {
            // One source frame interval, for example 40 ms at 25 fps.
            int step = (int)Math.Round(1000d / _framerate);
            Cursor = Cursors.Wait;
            _mediaPlayer.Pause();
            _mediaPlayer.Position = _mediaPlayer.Position.Add(new TimeSpan(0, 0, 0, 0, step));
            // PreviewRun = false stops the timer, and the Start below restarts it so the paused
            // player keeps being drawn after the seek. Reversing these two lines would leave the
            // timer stopped.
            PreviewRun = false;
            _timer.Start();
            Cursor = Cursors.Arrow;
        }

        private void PrevFrameBtnClick(object sender, RoutedEventArgs e)
        {
            int step = (int)Math.Round(1000d / _framerate);
            Cursor = Cursors.Wait;
            _mediaPlayer.Pause();
            // Same as NextFrameBtnClick, but the seek is one frame interval backwards.
            _mediaPlayer.Position = _mediaPlayer.Position.Add(new TimeSpan(0, 0, 0, 0, -step));
            PreviewRun = false;
            _timer.Start();
            previewRunBtn.Content = "Start Preview";
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Rewinds and clears the display. Disposing the provider also makes the next timer tick
        /// stop the timer. The next PreviewRun = true creates a new provider.
        /// </summary>
        private void StopBtnClick(object sender, RoutedEventArgs e)
        {
            _mediaPlayer.Position = TimeSpan.Zero;
            positionSld.Value = 0;

            PreviewRun = false;
            screenImg.Source = null;

            if(_bmpProvider != null)
            {
                _bmpProvider.Dispose();
                _bmpProvider = null;
            }
        }

        /// <summary>
        /// Sends the most recently built output path to the main media control. Nothing happens
        /// until PrepareProcessing has built a path.
        /// </summary>
        private void LoadBtnClick(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrEmpty(_outputFileName)) return;

            _mWnd.MediaCtrl.OnVideoFileAdd(_outputFileName, MediaType.AdHoc);
        }

        /// <summary>
        /// Cleans the box text with TbCheckForInt32. When Keep Aspect Ratio is checked and a size
        /// is known, it sets the other box from the ratio of the stored sizes, rounded up to even.
        /// For 1920 x 1080, typing width 1280 gives 1280 / 1.778 = 720. Typing height 480 gives 480
        /// / 0.5625 = 853.3, which rounds to 853 and then to 854.
        /// </summary>
        private void TextBoxIntValidation(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var tb = (System.Windows.Controls.TextBox)sender;
            tb.Text = HelperClass.TbCheckForInt32(tb, 10);

            if(keepRatioChB.IsChecked == true && _videoWidth > 0 && _videoHeight > 0)
            {
                if(_allowValidation)
                {
                    // Cleared before the other box is set, so that box's own TextChanged does not
                    // adjust this one back.
                    _allowValidation = false;
                    if(tb.Equals(widthTb))
                    {
                        float aspectRatio = (float)_videoWidth / _videoHeight;
                        int width = int.Parse(widthTb.Text);
                        int heightRatioCorrect = (int)Math.Round(width / aspectRatio);
                        heightRatioCorrect = MakeMultipleOf2(heightRatioCorrect);
                        heightTb.Text = heightRatioCorrect.ToString(CultureInfo.InvariantCulture);
                    }
                    if(tb.Equals(heightTb))
                    {
                        float aspectRatio = (float)_videoHeight / _videoWidth;
                        int height = int.Parse(heightTb.Text);
                        int widthRatioCorrect = (int)Math.Round(height / aspectRatio);
                        widthRatioCorrect = MakeMultipleOf2(widthRatioCorrect);
                        widthTb.Text = widthRatioCorrect.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        //fallback validation on text change - set AllowValidation on key down if another value is typing
        private void WidthTbKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Allows the next validation pass to adjust the paired box.
            _allowValidation = true;
        }

        /// <summary>
        /// Odd values are raised by one. For example, 721 gives 722, and even values are returned
        /// unchanged.
        /// </summary>
        private int MakeMultipleOf2(int val)
        {
            if(val % 2 != 0)
                return val + 1;
            return val;
        }

        /// <summary>
        /// Pauses playback but keeps the timer running so the preview follows each seek while
        /// dragging.
        /// </summary>
        private void PositionSldMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _scrubbing = true;

            PreviewRun = false;
            _timer.Start();
        }

        private void PositionSldMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Playback resumes after a drag even if the preview was paused before it.
            if(_scrubbing)
                PreviewRun = true;
            _scrubbing = false;
        }

        /// <summary>
        /// The label shows the player's position before any seek made below. Seeking happens only
        /// while dragging, so slider updates from TimerTick or Process do not move the player.
        /// </summary>
        private void PositionSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var ts = _mediaPlayer.Position;
            playTimeLbl.Content = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);

           if(!_scrubbing) return;
                _mediaPlayer.Position = TimeSpan.FromMilliseconds(positionSld.Value);
        }

        private void FrameCompChBClick(object sender, RoutedEventArgs e)
        {
            // The retry bar is shown only while frame comparison is enabled.
            frameCompPb.Visibility = frameCompChB.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region GUI stuff

        /// <summary>
        /// Enables or disables the buttons that need a loaded file, and collapses the transport
        /// buttons when disabled. The open file button is not touched here.
        /// </summary>
        private void EnableBtns(bool enable)
        {
            createBtn.IsEnabled = enable;
            loadBtn.IsEnabled = enable;
            positionSld.IsEnabled = enable;
            previewRunBtn.IsEnabled = enable;
            prevFrame.IsEnabled = enable;
            nextFrame.IsEnabled = enable;
            stopBtn.IsEnabled = enable;
            resetBtn.IsEnabled = enable;

            previewRunBtn.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            prevFrame.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            nextFrame.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            stopBtn.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Swaps the slider and time labels for the progress bar and statistics while processing,
        /// and back afterwards. Turning it on re-enables the create button, labelled for stopping,
        /// and disables file opening.
        /// </summary>
        private void SwitchGUI(bool inProc)
        {
            if(inProc)
            {
                createBtn.IsEnabled = true;
                openFileBtn.IsEnabled = false;
                createBtn.Content = "Stop Processing";
                positionSld.Visibility = Visibility.Hidden;
                playTimeLbl.Visibility = Visibility.Hidden;
                durationLbl.Visibility = Visibility.Hidden;

                progressGrd.Visibility = Visibility.Visible;
                framesProcLbl.Visibility = Visibility.Visible;
                timeProcLbl.Visibility = Visibility.Visible;
                timeElapsedLbl.Visibility = Visibility.Visible;
                timeLeftLbl.Visibility = Visibility.Visible;
            }
            else
            {
                openFileBtn.IsEnabled = true;
                createBtn.Content = "Create";
                progressGrd.Visibility = Visibility.Hidden;
                positionSld.Visibility = Visibility.Visible;
                playTimeLbl.Visibility = Visibility.Visible;
                durationLbl.Visibility = Visibility.Visible;
                framesProcLbl.Visibility = Visibility.Hidden;
                timeProcLbl.Visibility = Visibility.Hidden;
                timeElapsedLbl.Visibility = Visibility.Hidden;
                timeLeftLbl.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        /// <summary>
        /// Closing is cancelled and the window is only hidden, so its player, filter rack and
        /// settings are still there when it is shown again.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        
    }
}
