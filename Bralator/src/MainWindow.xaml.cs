/*
 * Runs the application's main window. On load it builds the shared workspace, the file helper and
 * the media controller. It then creates each tool window owned by this window, restores saved
 * positions and opens any files passed at startup, reporting every stage to the splash screen.
 * Each View* property keeps four things in step: a flag, the border of a main-window button, the
 * background of the matching toolbar button and the visibility of the target control. Most click
 * handlers flip those flags or forward to MediaCtrl, WSpace and IOExt. Fullscreen moves the
 * plotter into a separate window, and closing checks running media, saves layout and positions,
 * then ends the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AForge.Video.DirectShow;
using AvalonDock;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;
using Microsoft.Research.DynamicDataDisplay.DynamicObjects;
using Bralator.Filters;
using Bralator.Media;
using Bralator.VideoModules;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;

namespace Bralator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Declarations

        /// <summary>
        /// Used in two ways: as the step count of each splash fade (100 steps) and as the pause in
        /// milliseconds between splash stages in InitPanels when _longSplash is set.
        /// </summary>
        private const int SplashSpeed = 100;
        /// <summary>
        /// True while the plotter sits in _fullWnd. Only SwitchFullScreen flips it, and AxesVisible
        /// and SwitchControlsOwner read it to pick margins and owners.
        /// </summary>
        private bool _fullscreen;
        /// <summary>
        /// Created once in InitPanels and reused for every switch; it is only shown or hidden,
        /// never closed here.
        /// </summary>
        private FullscreenWindow _fullWnd;
        private Connections _connections;
        private USBDevices _usbDevices;
        private About _about;
        private PolygonPoints _polyPoints;
        private RaspiControl _raspiControl;
        /// <summary>
        /// Backing flags for the View* properties. Set them through the properties, not directly,
        /// so that button borders, toolbar backgrounds and control visibility follow.
        /// </summary>
        private bool _viewGSettings, _viewVideoCtrl, _viewAxes, _viewGrid, _viewCCG, _viewACG, _viewMGlass;
        private bool _viewMC, _viewTools, _viewMediaNfo, _viewZoomCtrl;
        /// <summary>
        /// Read-only and never assigned in this class. It gates every extra Thread.Sleep in
        /// InitPanels, including the final 1000 ms pause.
        /// </summary>
        private readonly bool _longSplash;
        /// <summary>
        /// Set as the last step of WindowLoaded. Until then WindowClosing cancels every close, so
        /// the window cannot be closed while it is half built.
        /// </summary>
        private bool _enviroLoaded;
        /// <summary>
        /// Starts fully opaque. The ControlsOpacity setter pushes each new value to all the control
        /// panels through SetControlsOpacity.
        /// </summary>
        private double _controlsOpacity = 1.0;

        #endregion

        /// <summary>
        /// The splash fades in before the window has loaded. The call takes 100 steps of 25 ms and
        /// blocks the UI thread for about 2.5 s.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            FadeSplash(SplashSpeed, 25, false);
        }

        #region Splash Screen

        /// <summary>
        /// Changes the splash opacity by 0.02 per step for len steps, sleeping speed milliseconds
        /// after each step on the calling thread, so one call blocks for about len × speed ms. A
        /// fade-in counts up from 0.0 and a fade-out counts down from 1.0. For example, the close
        /// fade in WindowLoaded uses len 100 and speed 15, which blocks for about 1.5 s.
        /// </summary>
        private void FadeSplash(int len, int speed, bool fadeOut)
        {
            if (fadeOut)
            {
                var op = 1.0;
                for (var i = len; i > 0; i--)
                {
                    op -= 0.02;
                    Splash.SetOpacity(op);
                    System.Threading.Thread.Sleep(speed);
                }
            }
            else
            {
                var op = 0.0;
                for (var i = 0; i < len; i++)
                {
                    op += 0.02;
                    Splash.SetOpacity(op);
                    System.Threading.Thread.Sleep(speed);
                }
            }
        }

        #endregion

        #region Controls General

        /// <summary>
        /// The order of these steps matters. ALog must exist before InitPanels writes to it and
        /// before OpenFiles logs a failure. InitClasses must create WSpace, IOExt and MediaCtrl
        /// before InitPanels reads positions through IOExt and before startup files are handed to
        /// MediaCtrl. _enviroLoaded is set only after all of this, so WindowClosing refuses to
        /// close during startup.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // The audit log starts hidden and owned by this window. ViewAuditlogClick toggles it
            // later.
            ALog = new Auditlog {Owner = this, Visibility = Visibility.Hidden};
            InitClasses();
            InitPanels();
            OpenFiles();
            // Fades the splash out once everything is built. It takes 100 steps of 15 ms each.
            FadeSplash(SplashSpeed, 15, true);
            _enviroLoaded = true;
            Splash.EndDisplay();
        }

        /// <summary>
        /// Opens the files given on the command line. An exception is shown as an error and its
        /// stack trace is logged, so a bad argument does not abort the rest of startup.
        /// </summary>
        private void OpenFiles()
        {
            try
            {
                var args = App.StartupArgs;
                // With no arguments there is nothing to open. Unlike the menu handlers, which pass
                // null, this method passes the argument array to FileOpen.
                if (args == null || args.Length == 0) return;
                MediaCtrl.FileOpen(args, MediaFileType.All);
            }
            catch (Exception ex)
            {
                Message.Error(ex.Message);
                ALog.WriteError(ex.StackTrace);
            }
        }

        /// <summary>
        /// Links both singletons back to this window before any other code uses them. The plotter
        /// and the zoom control are set up before the workspace becomes the DataContext, which
        /// makes XAML bindings in this window resolve against it.
        /// </summary>
        private void InitClasses()
        {
            WSpace = Workspace.Instance;
            WSpace.MWnd = this;
            WSpace.InitPlotter();
            WSpace.InitZoomControl();
            DataContext = WSpace;
            IOExt = IOExtender.Instance;
            IOExt.MWnd = this;
            MediaCtrl = new MediaController(this);
        }

        /// <summary>
        /// These are null until InitClasses runs in WindowLoaded. That is why ZoomSldValueChanged
        /// checks WSpace before using it.
        /// </summary>
        public Workspace WSpace { get; private set; }
        public IOExtender IOExt { get; private set; }
        public MediaController MediaCtrl { get; set; }
        public CalibrationWindow CalWnd { get; set; }
        public ModeControl ModeCtrl { get; set; }
        public ToolBar TBar { get; set; }
        public GlobalSettings GSettings { get; set; }
        public MediaInfo MediaNfo { get; private set; }
        public JpegQDialog JpegDlg { get; set; }
        public Histogram Hist { get; set; }
        public Auditlog ALog { get; set; }
        public OverlayColorPicker OvlColorPicker { get; set; }
        public VideoCreator VCreator { get; set; }
        public FilterToVideo FltVid { get; set; }

        /// <summary>
        /// The setter requires InitPanels to have created the toolbar, the mode control and the
        /// media info window, because SetControlsOpacity touches all of them.
        /// </summary>
        public double ControlsOpacity
        {
            get { return _controlsOpacity; }
            set
            {
                _controlsOpacity = value;
                SetControlsOpacity(_controlsOpacity);
            }
        }

        /// <summary>
        /// Every View* setter follows one pattern: it stores the flag, gives the main-window button
        /// a white border, gives the toolbar button a white background, then shows or hides the
        /// target. The setter touches TBar and GSettings, so it is only usable after InitPanels.
        /// </summary>
        public bool ViewGSettings
        {
            get { return _viewGSettings; }
            set
            {
                _viewGSettings = value;
                gSettingsBtn.BorderBrush = _viewGSettings ? Brushes.White : Brushes.Transparent;
                TBar.gSettingsBtn.Background = _viewGSettings ? Brushes.White : Brushes.Transparent;
                GSettings.Visibility = _viewGSettings ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Only focused media have their bar changed; unfocused ones keep their current state. A
        /// video bar is collapsed, so it takes no layout space, while cameras go through ShowBar.
        /// </summary>
        public bool ViewVideoCtrl
        {
            get { return _viewVideoCtrl; }
            set
            {
                _viewVideoCtrl = value;
                videoCtrlBtn.BorderBrush = _viewVideoCtrl ? Brushes.White : Brushes.Transparent;
                TBar.viewVideoCtrl.Background = _viewVideoCtrl ? Brushes.White : Brushes.Transparent;
                foreach (var vc in MediaCtrl.VideoCollection)
                {
                    if (!vc.IsFocused) continue;
                    vc.VidBar.Visibility = _viewVideoCtrl ? Visibility.Visible : Visibility.Collapsed;
                }
                foreach (var vc in MediaCtrl.DShowCollection)
                {
                    if (!vc.IsFocused) continue;
                    vc.VidBar.Visibility = _viewVideoCtrl ? Visibility.Visible : Visibility.Collapsed;
                }
                foreach (var cc in MediaCtrl.CameraCollection)
                {
                    if (!cc.IsFocused) continue;
                    cc.ShowBar(_viewVideoCtrl);
                }
            }
        }

        /// <summary>
        /// AxesVisible runs before the media check, so the fullscreen margin follows the flag even
        /// when nothing is loaded. The plotter's axes change only while some media is current.
        /// </summary>
        public bool ViewAxes
        {
            get { return _viewAxes; }
            set
            {
                _viewAxes = value;
                axesBtn.BorderBrush = _viewAxes ? Brushes.White : Brushes.Transparent;
                TBar.viewAxes.Background = _viewAxes ? Brushes.White : Brushes.Transparent;
                AxesVisible();
                // With no current media the flag and both buttons still change, but the plotter
                // keeps its previous axis visibility.
                if (MediaCtrl.CurrentMedia == null) return;
                WSpace.MainPlotter.MainHorizontalAxisVisibility = _viewAxes ? Visibility.Visible : Visibility.Hidden;
                WSpace.MainPlotter.MainVerticalAxisVisibility = _viewAxes ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// As with the axes, the grid itself changes only when there is current media. The flag is
        /// still stored, so later code that reads ViewGrid sees the new value.
        /// </summary>
        public bool ViewGrid
        {
            get { return _viewGrid; }
            set
            {
                _viewGrid = value;
                gridBtn.BorderBrush = _viewGrid ? Brushes.White : Brushes.Transparent;
                TBar.viewGrid.Background = _viewGrid ? Brushes.White : Brushes.Transparent;
                if (MediaCtrl.CurrentMedia == null) return;
                WSpace.MainPlotter.AxisGrid.Visibility = _viewGrid ? Visibility.Visible : Visibility.Hidden;

            }
        }

        /// <summary>
        /// The workspace is told only when there is current media. The same guard applies to
        /// ViewACG and ViewMGlass below.
        /// </summary>
        public bool ViewCCG
        {
            get { return _viewCCG; }
            set
            {
                _viewCCG = value;
                ccgBtn.BorderBrush = _viewCCG ? Brushes.White : Brushes.Transparent;
                TBar.viewCursorCoordinate.Background = _viewCCG ? Brushes.White : Brushes.Transparent;
                if (MediaCtrl.CurrentMedia == null) return;
                WSpace.ShowCCG(_viewCCG);
            }
        }

        public bool ViewACG
        {
            get { return _viewACG; }
            set
            {
                _viewACG = value;
                acgBtn.BorderBrush = _viewACG ? Brushes.White : Brushes.Transparent;
                TBar.viewAxisCursor.Background = _viewACG ? Brushes.White : Brushes.Transparent;
                if (MediaCtrl.CurrentMedia == null) return;
                WSpace.ShowACG(_viewACG);
            }
        }

        public bool ViewMGlass
        {
            get { return _viewMGlass; }
            set
            {
                _viewMGlass = value;
                mGlassBtn.BorderBrush = _viewMGlass ? Brushes.White : Brushes.Transparent;
                TBar.viewMGlass.Background = _viewMGlass ? Brushes.White : Brushes.Transparent;
                if (MediaCtrl.CurrentMedia == null) return;
                WSpace.ShowMGlass(_viewMGlass);
            }
        }

        /// <summary>
        /// There is no main-window button for this view. The flag is mirrored into the settings
        /// checkbox instead, which SwitchFullScreen also reads when entering fullscreen.
        /// </summary>
        public bool ViewMC
        {
            get { return _viewMC; }
            set
            {
                _viewMC = value;
                GSettings.showMCChB.IsChecked = _viewMC;
                ModeCtrl.Visibility = _viewMC ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Like ViewMC, this mirrors its flag into a GlobalSettings checkbox. The toolbar
        /// visibility set here is overridden by SwitchFullScreen while fullscreen is on.
        /// </summary>
        public bool ViewTools
        {
            get { return _viewTools; }
            set
            {
                _viewTools = value;
                GSettings.showToolsChB.IsChecked = _viewTools;
                TBar.Visibility = _viewTools ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// The image info button and the video info button share this single flag and the single
        /// MediaNfo window.
        /// </summary>
        public bool ViewMediaNfo
        {
            get { return _viewMediaNfo; }
            set
            {
                _viewMediaNfo = value;
                imageInfoBtn.BorderBrush = _viewMediaNfo ? Brushes.White : Brushes.Transparent;
                videoInfoBtn.BorderBrush = _viewMediaNfo ? Brushes.White : Brushes.Transparent;
                MediaNfo.Visibility = _viewMediaNfo ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// The zoom control belongs to the workspace. SwitchFullScreen recomputes its visibility
        /// from the settings checkboxes, not from this flag.
        /// </summary>
        public bool ViewZoomCtrl
        {
            get { return _viewZoomCtrl; }
            set
            {
                _viewZoomCtrl = value;
                GSettings.showZCChB.IsChecked = _viewZoomCtrl;
                WSpace.ZoomCtrl.Visibility = _viewZoomCtrl ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Creates every auxiliary window owned by this window, most of them hidden, and reports
        /// each stage to the splash. Positions are read near the end, only after every window they
        /// target exists. ALog.WriteInfo depends on the log created in WindowLoaded before this
        /// method is called.
        /// </summary>
        private void InitPanels()
        {
            Splash.SetOwner(this);
            Splash.Loading("load calibrations...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load calibrations.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            // The calibration window is created Visible and set Hidden on the next line, so it is
            // shown once before being hidden.
            CalWnd = new CalibrationWindow(this) { Owner = this, Visibility = Visibility.Visible };
            CalWnd.Visibility = Visibility.Hidden;
            Splash.Loading("load mode control...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load mode control.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            // The plotter starts in Zoom mode. The matching zoomPanBtn is highlighted directly on
            // the next line so the main window agrees with ModeCtrl.
            ModeCtrl = new ModeControl { MWnd = this, Owner = this, Mode = PlotterMode.Zoom };
            zoomPanBtn.BorderBrush = Brushes.White;
            Splash.Loading("load tool bar...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load tool bar.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            TBar = new ToolBar { MWnd = this, Owner = this };
            // The workspace panel becomes the dock manager's document. It cannot be closed or
            // docked elsewhere, so the plotter always has a host.
            wspPanel.ShowAsDocument(dockManager);
            wspPanel.IsCloseable = false;
            wspPanel.DockableStyle = DockableStyle.None;
            Splash.Loading("load global settings...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load global settings.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            GSettings = new GlobalSettings(this) { Owner = this };
            Splash.Loading("load video control...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load video control.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load media info...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load media info.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            MediaNfo = new MediaInfo(this) { Owner = this };
            // Setting the property right after creation clears both info button borders and hides
            // the window, so the flag and the UI agree from the start.
            ViewMediaNfo = false;
            Splash.Loading("load recording options...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load recording options.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load snap options...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load snap options.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load fullscreen...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            // The fullscreen window is shown and hidden once here. SwitchFullScreen afterwards
            // only toggles its Visibility.
            _fullWnd = new FullscreenWindow(this) { Owner = this };
            _fullWnd.Show();
            _fullWnd.Hide();
            Splash.Loading("load fullscreen.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load connections...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            _connections = new Connections(this) { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load connections.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load USB devices...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            _usbDevices = new USBDevices(this) { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load USB devices.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            _polyPoints = new PolygonPoints { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load color picker...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            OvlColorPicker = new OverlayColorPicker { Owner = this, Visibility = Visibility.Hidden };
            // A change of the picker's colour recolours the selected overlay objects of the active
            // object tab (see OvlColorPickerSelectedColorChanged).
            OvlColorPicker.ovlColorPicker.SelectedColorChanged += OvlColorPickerSelectedColorChanged;
            Splash.Loading("load color picker.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load JPEG saving dialog...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            JpegDlg = new JpegQDialog { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load JPEG saving dialog.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load raspberry pi extension...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            _raspiControl = new RaspiControl(this) { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load raspberry pi extension.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            _about = new About { Owner = this };
            // The About window's default-layout button reloads the dock layout with true.
            // DockManagerLoaded passes false instead.
            _about.defLayoutBtn.Click += DefLayoutBtnClick;
            _about.Visibility = Visibility.Hidden;
            Splash.Loading("load histogram...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Hist = new Histogram { Owner = this, Visibility = Visibility.Hidden };
            Hist.IsVisibleChanged += HistIsVisibleChanged;
            Splash.Loading("load histogram.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load video creator...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            VCreator = new VideoCreator(this) { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load video creator.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load filter2video");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            FltVid = new FilterToVideo(this) { Owner = this, Visibility = Visibility.Hidden };
            Splash.Loading("load filter2video.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("reading positions...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            // The window state is restored before the main window's position. Each key here must
            // match the key WindowClosing writes with WritePosition. The boolean is true for
            // MainWindow, MediaInfo and Histogram and false for the others. CalWnd, the polygon
            // points, JPEG, video-creator, filter-to-video and About windows have no stored
            // position.
            IOExt.ReadViewSettings(this);
            WindowState = IOExt.ReadWindowState();
            IOExt.ReadPosition(this, "MainWindow", true);
            IOExt.ReadPosition(GSettings, "Settings", false);
            IOExt.ReadPosition(TBar, "ToolBar", false);
            IOExt.ReadPosition(ModeCtrl, "ModeControl", false);
            IOExt.ReadPosition(MediaNfo, "MediaInfo", true);
            IOExt.ReadPosition(WSpace.ZoomCtrl, "ZoomControl", false);
            IOExt.ReadPosition(Hist, "Histogram", true);
            IOExt.ReadPosition(OvlColorPicker, "OvlColorPicker", false);
            IOExt.ReadPosition(_raspiControl, "RaspiControl", false);
            IOExt.ReadPosition(_connections, "Connections", false);
            IOExt.ReadPosition(_usbDevices, "USBDevices", false);            
            Splash.Loading("reading positions.....OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load auditlog...");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            ALog.WriteInfo("App Inited OK");
            if (_longSplash) System.Threading.Thread.Sleep(SplashSpeed);
            Splash.Loading("load auditlog.....OK");
            // Logs the operating system version string, or "Unknown" when it cannot be read.
            ALog.WriteInfo(GetWinVersion());
            Splash.Loading("***READY***");
            if (_longSplash) System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Reads Environment.OSVersion. Any exception while reading it is swallowed and replaced
        /// with "Unknown", so logging never fails on this call.
        /// </summary>
        private string GetWinVersion()
        {
            var os = string.Empty;
            try
            {
                os = Environment.OSVersion.VersionString;
            }
            catch (Exception)
            {
                os = "Unknown";
            }
            return os;
        }

        /// <summary>
        /// Same call as DockManagerLoaded but with true, which is what this button passes.
        /// </summary>
        void DefLayoutBtnClick(object sender, RoutedEventArgs e)
        {
            IOExt.ReadLayout(dockManager, true);
        }
        /// <summary>
        /// Restores the dock layout with false when the dock manager finishes loading. The layout
        /// written by SaveLayout in WindowClosing is read back through the same IOExt helper.
        /// </summary>
        void DockManagerLoaded(object sender, RoutedEventArgs e)
        {
            IOExt.ReadLayout(dockManager, false);
        }

        /// <summary>
        /// This toggle and the similar ones below test a single state. For example, a Collapsed
        /// window is not Visible here, so it becomes Visible.
        /// </summary>
        private void RaspiControlBtnClick(object sender, RoutedEventArgs e)
        {
            _raspiControl.Visibility = _raspiControl.Visibility == Visibility.Visible
                                           ? Visibility.Hidden
                                           : Visibility.Visible;
        }

        private void MIPClick(object sender, RoutedEventArgs e)
        {
            Message.Info("ASAP");
        }

        /// <summary>
        /// VCreator tests for Hidden first, so any state other than Hidden, Collapsed included,
        /// turns into Hidden.
        /// </summary>
        private void CreateVideoClick(object sender, RoutedEventArgs e)
        {
            VCreator.Visibility = VCreator.Visibility == Visibility.Hidden
                                      ? Visibility.Visible
                                      : Visibility.Hidden;
        }

        private void FilterToVideoFileClick(object sender, RoutedEventArgs e)
        {
            FltVid.Visibility = FltVid.Visibility == Visibility.Hidden
                                    ? Visibility.Visible
                                    : Visibility.Hidden;
        }

        private void ViewAuditlogClick(object sender, RoutedEventArgs e)
        {
            ALog.Visibility = ALog.Visibility == Visibility.Hidden
                                  ? Visibility.Visible
                                  : Visibility.Hidden;
        }

        /// <summary>
        /// If ClearMedia reports that the cameras were not removed, the method stops and the
        /// workspace, units and title stay as they are. Images and videos have already been removed
        /// by then.
        /// </summary>
        private void CloseBtnClick(object sender, RoutedEventArgs e)
        {
            if (!ClearMedia()) return;
            // Nothing is left to be current, so no removed media stays current in the status bar.
            MediaCtrl.CurrentMedia = null;
            WSpace.ClearWorkspace();
            // Calls ResetToPixels after clearing, the same call CalibrationBtnClick makes before
            // opening the calibration window.
            WSpace.ResetToPixels();
            Title = "Bralator";
        }

        /// <summary>
        /// Passing null instead of paths is how every menu and button open handler calls FileOpen.
        /// Only OpenFiles passes real arguments.
        /// </summary>
        private void OpenClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.FileOpen(null, MediaFileType.All);
        }

        /// <summary>
        /// Saves through IOExt with false and all media types. RemoveImageBtnClick passes true when
        /// it saves before removal.
        /// </summary>
        private void ImageSaveBtnClick(object sender, RoutedEventArgs e)
        {
            IOExt.Save(this, false, MediaFileType.All);
        }

        /// <summary>
        /// Each mode handler tells ModeCtrl which of its buttons was pressed, then tells MediaCtrl
        /// whether move mode is on. Only MoveBtnClick passes true.
        /// </summary>
        private void ZoomPanBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnZoomPanClick(ModeCtrl.zoomPanBtn);
            MediaCtrl.OnMoveModeChanged(false);
        }

        private void SelectionBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnSelectionClick(ModeCtrl.selectionBtn);
            MediaCtrl.OnMoveModeChanged(false);
        }

        private void MoveBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnZoomMoveClick(ModeCtrl.zoomMoveBtn);
            MediaCtrl.OnMoveModeChanged(true);
        }

        private void MarkerBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnMarkerClick(ModeCtrl.markerBtn);
            // The drawing modes also select their object-manager tab, so the list of the type
            // being drawn is shown. OnObjectsDelete and the colour picker act on that same tab.
            markerObjTi.IsSelected = true;
            MediaCtrl.OnMoveModeChanged(false);
        }

        private void LineBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnLineClick(ModeCtrl.lineBtn);
            lineObjTi.IsSelected = true;
            MediaCtrl.OnMoveModeChanged(false);
        }

        private void AngleBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnAngleClick(ModeCtrl.angleBtn);
            angleObjTi.IsSelected = true;
            MediaCtrl.OnMoveModeChanged(false);
        }

        private void PolygonBtnClick(object sender, RoutedEventArgs e)
        {
            ModeCtrl.OnPolygonClick(ModeCtrl.polygonBtn);
            polygonObjTi.IsSelected = true;
            MediaCtrl.OnMoveModeChanged(false);
        }

        /// <summary>
        /// Does nothing before InitPanels has created the About window.
        /// </summary>
        private void HelpBtnClick(object sender, RoutedEventArgs e)
        {
            if (_about != null) _about.Visibility = _about.Visibility == Visibility.Hidden
                                                     ? Visibility.Visible
                                                     : Visibility.Hidden;
        }

        /// <summary>
        /// Applies one opacity to the toolbar, mode control, zoom control and media info
        /// backgrounds, and to every camera. Images and videos are not changed here.
        /// </summary>
        public void SetControlsOpacity(double opacity)
        {
            TBar.backGrid.Opacity = opacity;
            ModeCtrl.backGrid.Opacity = opacity;
            WSpace.SetZCOpacity(opacity);
            MediaNfo.backGrid.Opacity = opacity;
            foreach (var cc in MediaCtrl.CameraCollection)
            {
                cc.ControlsOpacity = opacity;
            }
        }

        /// <summary>
        /// Clears the border of all seven mode buttons, then marks btn with AliceBlue. If btn is
        /// one of them, exactly one mode button is highlighted afterwards.
        /// </summary>
        public void SetModeBtnBackground(Button btn)
        {
            zoomPanBtn.BorderBrush = Brushes.Transparent;
            moveBtn.BorderBrush = Brushes.Transparent;
            selectionBtn.BorderBrush = Brushes.Transparent;
            markerBtn.BorderBrush = Brushes.Transparent;
            lineBtn.BorderBrush = Brushes.Transparent;
            angleBtn.BorderBrush = Brushes.Transparent;
            polygonBtn.BorderBrush = Brushes.Transparent;
            btn.BorderBrush = Brushes.AliceBlue;
        }

        /// <summary>
        /// These view toggles go through the properties, so buttons and targets update together.
        /// </summary>
        private void ViewGridClick(object sender, RoutedEventArgs e)
        {
            ViewGrid = !ViewGrid;
        }

        private void ViewCCGClick(object sender, RoutedEventArgs e)
        {
            ViewCCG = !ViewCCG;
        }

        private void ViewACGClick(object sender, RoutedEventArgs e)
        {
            ViewACG = !ViewACG;
        }

        private void ViewAxesClick(object sender, RoutedEventArgs e)
        {
            ViewAxes = !ViewAxes;
        }

        private void ViewMGlassClick(object sender, RoutedEventArgs e)
        {
            ViewMGlass = !ViewMGlass;
        }

        /// <summary>
        /// GSettings is null until InitPanels runs, and the ViewGSettings setter would touch it.
        /// </summary>
        private void GSettingsBtnClick(object sender, RoutedEventArgs e)
        {
            if (GSettings == null) return;
            ViewGSettings = !ViewGSettings;
        }

        private void ViewVideoControl(object sender, RoutedEventArgs e)
        {
            ViewVideoCtrl = !ViewVideoCtrl;
        }

        /// <summary>
        /// Hist is created hidden in InitPanels. A Collapsed histogram counts as not Hidden here
        /// and becomes Hidden.
        /// </summary>
        private void HistBtnClick(object sender, RoutedEventArgs e)
        {
            Hist.Visibility = Hist.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }
        private void HistIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Opening the calibration window first returns the workspace to pixels and calls Fill.
        /// Hiding does nothing else. A Collapsed window takes the else branch and becomes Hidden.
        /// </summary>
        private void CalibrationBtnClick(object sender, RoutedEventArgs e)
        {
            var vis = CalWnd.Visibility;
            if (vis == Visibility.Hidden)
            {
                WSpace.ResetToPixels();
                CalWnd.Fill();
                CalWnd.Visibility = Visibility.Visible;
            }
            else CalWnd.Visibility = Visibility.Hidden;
        }

        private void OpenImageClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.FileOpen(null, MediaFileType.Image);
        }

        /// <summary>
        /// Same call as OpenImageClick, for the tree's context menu.
        /// </summary>
        private void OpenImageFromTreeClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.FileOpen(null, MediaFileType.Image);
        }

        /// <summary>
        /// The same call, with false, is made by ClearMedia and by WindowClosing.
        /// </summary>
        private void RemoveAllImagesClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.OnSnapsDelete(false);
        }

        private void InvImageSelBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.InvertImgSel();
        }

        private void InvStackSelBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.InvertStackSel();
        }

        private void RemoveAllVideosClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.OnVideosDelete();
        }

        /// <summary>
        /// The cursor is reset to Arrow in finally, so it is restored even when deletion throws.
        /// Errors are shown and logged here instead of being passed on.
        /// </summary>
        private void RemoveAllIPCamerasClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = Cursors.Wait;
                HelperClass.DoEvents();
                MediaCtrl.OnIPCamerasDelete();
            }
            catch (Exception ex)
            {
                Message.Error(ex.Message);
                ALog.WriteError(ex.StackTrace);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Acts only when the current media is an Imagecon. Cancel keeps it, No removes the current
        /// media, and Yes saves with true and returns without calling RemoveMedia here. Any other
        /// result falls through and does nothing.
        /// </summary>
        private void RemoveImageBtnClick(object sender, RoutedEventArgs e)
        {
            if (!(MediaCtrl.CurrentMedia is Imagecon)) return;
            switch (MediaCtrl.AskForSave((Imagecon)MediaCtrl.CurrentMedia))
            {
                case MessageBoxResult.Cancel: return;
                case MessageBoxResult.No:
                    MediaCtrl.RemoveMedia(null);
                    return;
                case MessageBoxResult.Yes:
                    IOExt.Save(this, true, MediaFileType.Image);
                    return;
            }
        }

        private void ImageSaveClick(object sender, RoutedEventArgs e)
        {
            IOExt.Save(this, false, MediaFileType.Image);
        }

        private void ShiftImageUpBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.ShiftImgUp();
        }

        private void ShiftImageDownBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.ShiftImgDown();
        }

        private void ViewMediaInfoBtnClick(object sender, RoutedEventArgs e)
        {
            ViewMediaNfo = !ViewMediaNfo;
        }

        /// <summary>
        /// Ignored when no image is loaded. IsChecked == true turns an indeterminate (null)
        /// checkbox into false.
        /// </summary>
        private void AllImgInWspChBClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.ImageCollection.Count == 0) return;
            var cb = (CheckBox)sender;
            MediaCtrl.AllImagesInWorkspace(cb.IsChecked == true);
        }

        private void AllImgInStackChBClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.ImageCollection.Count == 0) return;
            var cb = (CheckBox)sender;
            MediaCtrl.AllImagesInStack(cb.IsChecked == true);
        }

        /// <summary>
        /// A slideshow needs at least two images. With zero or one image the click does nothing and
        /// SlideShow keeps its value.
        /// </summary>
        private void SlideShowBtnClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.ImageCollection.Count < 2) return;
            MediaCtrl.SlideShow = !MediaCtrl.SlideShow;
        }

        private void OpenVideoClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.FileOpen(null, MediaFileType.Video);
        }

        private void OpenVideoFromTreeClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.FileOpen(null, MediaFileType.Video);
        }

        /// <summary>
        /// RemoveMediaNull is not used; RemoveMedia(null) is the same call RemoveCameraBtnClick
        /// makes.
        /// </summary>
        private void RemoveVideoBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.RemoveMedia(null);
        }

        private void ShiftVideoUpBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.ShiftVideoUp();
        }

        private void ShiftVideoDownBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.ShiftVideoDown();
        }

        /// <summary>
        /// Returns early only when both the DirectShow and the other video collections are empty.
        /// </summary>
        private void AllVidInWspChBClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.VideoCollection.Count == 0 && MediaCtrl.DShowCollection.Count == 0) return;
            var cb = (CheckBox)sender;
            MediaCtrl.AllVideosInWorkspace(cb.IsChecked == true);
        }

        private void InvertVidSelBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.InvertVidSel();
        }

        /// <summary>
        /// Scans MediaCollection for the first video, of either MediaType.DSVideo or
        /// MediaType.MFVideo, that is focused or has its workspace checkbox ticked. It flips
        /// PlayAllVideos once at most. For example, if the first video is unfocused and unticked
        /// and the second is ticked, the first is skipped and the flag flips on the second. With no
        /// match, nothing changes.
        /// </summary>
        private void AllPlayBtnClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.VideoCollection.Count == 0 && MediaCtrl.DShowCollection.Count == 0) return;
            foreach (var media in MediaCtrl.MediaCollection)
            {
                if (media.MedType != MediaType.DSVideo && media.MedType != MediaType.MFVideo) continue;
                if (!media.IsFocused)
                {
                    var inWsp = media.Thumbnail.MediaConTB.ibWspChB.IsChecked;
                    if (inWsp == false || inWsp == null) continue;
                }
                MediaCtrl.PlayAllVideos = !MediaCtrl.PlayAllVideos;
                break;
            }
        }

        /// <summary>
        /// Only Return applies the text. Every '%' is stripped, so "150%" becomes 150. double.Parse
        /// follows the current culture's number format. Setting the slider coerces an out-of-range
        /// number to Minimum or Maximum, and the explicit call then passes the coerced slider value
        /// rather than the parsed number.
        /// </summary>
        private void ZoomTbKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            try
            {
                var value = zoomTb.Text;
                value = value.Replace("%", string.Empty);
                zoomSld.Value = double.Parse(value);
                // Setting zoomSld.Value above already raised ZoomSldValueChanged while Zooming was
                // false. Zooming is true only around this direct call, so the workspace applies
                // the zoom here.
                WSpace.Zooming = true;
                WSpace.OnZoomSldValueChanged(zoomSld.Value);
                WSpace.Zooming = false;
            }
            catch (Exception ex)
            {
                // A parse failure turns the text red and logs the stack trace. ZoomTbTextChanged
                // makes it white again on the next edit.
                zoomTb.Foreground = Brushes.Red;
                ALog.WriteError(ex.StackTrace);
            }
        }

        private void ZoomTbTextChanged(object sender, TextChangedEventArgs e)
        {
            zoomTb.Foreground = Brushes.White;
        }

        /// <summary>
        /// Zooming stays true from mouse down to mouse up on the slider. During a drag,
        /// ZoomSldValueChanged therefore reaches a workspace that is zooming.
        /// </summary>
        private void ZoomSldPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            WSpace.Zooming = true;
        }

        private void ZoomSldPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            WSpace.Zooming = false;
        }

        private void ZoomSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's Minimum moves its value while InitializeComponent runs, before
            // InitClasses has made the workspace. It zooms only while dragged (WSpace.Zooming).
            if (WSpace == null) return;
            WSpace.OnZoomSldValueChanged(e.NewValue);
        }

        private void ZoomToFillBtnClick(object sender, RoutedEventArgs e)
        {
            WSpace.ZoomToFill();
        }

        private void ZoomToRealBtnClick(object sender, RoutedEventArgs e)
        {
            WSpace.ZoomToReal();
        }

        /// <summary>
        /// Marks every key as handled, so the keyboard never moves the slider. Only the mouse and
        /// the zoom text box change it.
        /// </summary>
        private void ZoomSldPreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The button and the menu item both toggle the same connections window.
        /// </summary>
        private void IPCameraBtnClick(object sender, RoutedEventArgs e)
        {
            OnIPCamConnectionDlg();
        }

        private void IPCameraMenuClick(object sender, RoutedEventArgs e)
        {
            OnIPCamConnectionDlg();
        }

        private void OnIPCamConnectionDlg()
        {
            _connections.Visibility = _connections.Visibility == Visibility.Hidden
                                ? Visibility.Visible
                                : Visibility.Hidden;
        }

        private void AddUSBCameraBtnClick(object sender, RoutedEventArgs e)
        {
            _usbDevices.Visibility = _usbDevices.Visibility == Visibility.Hidden
                                 ? Visibility.Visible
                                 : Visibility.Hidden;
        }

        private void ShiftCameraUpBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.ShiftCameraUp();
        }

        private void ShiftCameraDownBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.ShiftCameraDown();
        }

        private void RemoveCameraBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.RemoveMedia(null);
        }

        private void AllCamInWspChBClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.CameraCollection.Count == 0) return;
            var cb = (CheckBox)sender;
            MediaCtrl.AllICamsInWorkspace(cb.IsChecked == true);
        }

        private void InvCameraSelBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.InvertCamSel();
        }

        /// <summary>
        /// Uses the same first-match scan as AllPlayBtnClick, but over CameraCollection. The icon
        /// is updated after the loop even when no camera matched, so it always reflects the current
        /// PlayAllCameras flag.
        /// </summary>
        private void AllCamPlayBtnClick(object sender, RoutedEventArgs e)
        {
            if (MediaCtrl.CameraCollection.Count == 0) return;
            foreach (var media in MediaCtrl.CameraCollection)
            {
                if (!media.IsFocused)
                {
                    var inWsp = media.Thumbnail.MediaConTB.ibWspChB.IsChecked;
                    if (inWsp == false || inWsp == null) continue;
                }
                MediaCtrl.PlayAllCameras = !MediaCtrl.PlayAllCameras;
                break;
            }
            PlayAllCamerasIconSwap(!MediaCtrl.PlayAllCameras);
        }

        /// <summary>
        /// true shows the play icon and false the pause icon. The caller passes the negated flag,
        /// so running cameras show pause.
        /// </summary>
        public void PlayAllCamerasIconSwap(bool play)
        {
            var icon = play
                           ? "Icons/PlayWhite.png"
                           : "Icons/PauseWhite.png";
            allCamPlayImg.Source = new BitmapImage(new Uri(icon, UriKind.Relative));
        }

        private void AllCamStopBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.StopAllCameras();
        }

        /// <summary>
        /// Removes cameras only; images and videos stay. ClearMedia makes the same call and uses
        /// its result.
        /// </summary>
        private void AllCamRemBtnClick(object sender, RoutedEventArgs e)
        {
            MediaCtrl.OnIPCamerasDelete();
        }

        #endregion

        #region Controls Workspace

        /// <summary>
        /// Only F11 and F1 are acted on. No key is marked handled, so other key handlers still see
        /// every key.
        /// </summary>
        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F11:
                    SwitchFullScreen();
                    break;

                case Key.F1:
                    // The help file lies beside the exe and opens with the shell's default
                    // handler.
                    System.Diagnostics.Process.Start(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"help\vmqstart.html"));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The plotter is removed from its current grid before it is added to the other, because a
        /// WPF element can have only one parent. Entering fullscreen shows each of the zoom
        /// control, mode control and toolbar if either its fullscreen or its normal checkbox is
        /// ticked. On leaving, the zoom control follows showZCChB, and the mode control and toolbar
        /// follow _viewMC and _viewTools.
        /// </summary>
        public void SwitchFullScreen()
        {
            _fullscreen = !_fullscreen;
            if (_fullscreen)
            {
                _fullWnd.Visibility = Visibility.Visible;
                wspGrd.Children.Remove(WSpace.MainPlotter);
                _fullWnd.fullGrd.Children.Add(WSpace.MainPlotter);
                // For example, with only showMCFullChB ticked, the mode control is shown in
                // fullscreen. When fullscreen ends, it is hidden again if _viewMC is false.
                WSpace.ZoomCtrl.Visibility = GSettings.showZCFullChB.IsChecked == true || GSettings.showZCChB.IsChecked == true
                                                 ? Visibility.Visible
                                                 : Visibility.Hidden;
                ModeCtrl.Visibility = GSettings.showMCFullChB.IsChecked == true || GSettings.showMCChB.IsChecked == true
                                          ? Visibility.Visible
                                          : Visibility.Hidden;
                TBar.Visibility = GSettings.showToolsFullChB.IsChecked == true || GSettings.showToolsChB.IsChecked == true
                                      ? Visibility.Visible
                                      : Visibility.Hidden;
            }
            else
            {
                _fullWnd.Visibility = Visibility.Hidden;
                _fullWnd.fullGrd.Children.Remove(WSpace.MainPlotter);
                wspGrd.Children.Add(WSpace.MainPlotter);
                WSpace.ZoomCtrl.Visibility = GSettings.showZCChB.IsChecked == true
                                                 ? Visibility.Visible
                                                 : Visibility.Hidden;
                ModeCtrl.Visibility = _viewMC ? Visibility.Visible : Visibility.Hidden;
                TBar.Visibility = _viewTools ? Visibility.Visible : Visibility.Hidden;
            }
            // AxesVisible runs after the switch because it reads _fullscreen. SwitchControlsOwner
            // then re-parents the tool windows to whichever window now hosts the plotter.
            AxesVisible();
            SwitchControlsOwner();
        }

        /// <summary>
        /// Sets the Owner of the mode control, toolbar, settings, zoom control, media info,
        /// histogram and every filter rack to the window that holds the plotter, so they stay above
        /// it. Each media object always receives _fullWnd, with a flag for the direction. The
        /// calibration, connections and other dialogs keep this window as owner.
        /// </summary>
        public void SwitchControlsOwner()
        {
            if (_fullscreen)
            {
                ModeCtrl.Owner = _fullWnd;
                TBar.Owner = _fullWnd;
                GSettings.Owner = _fullWnd;
                WSpace.ZoomCtrl.Owner = _fullWnd;
                MediaNfo.Owner = _fullWnd;
                Hist.Owner = _fullWnd;
                foreach (var mc in MediaCtrl.MediaCollection)
                {
                    if (mc.FltRack != null) mc.FltRack.Owner = _fullWnd;
                    mc.SwitchControlsOwner(_fullWnd, true);
                }
            }
            else
            {
                ModeCtrl.Owner = this;
                TBar.Owner = this;
                GSettings.Owner = this;
                WSpace.ZoomCtrl.Owner = this;
                MediaNfo.Owner = this;
                Hist.Owner = this;
                foreach (var mc in MediaCtrl.MediaCollection)
                {
                    if (mc.FltRack != null) mc.FltRack.Owner = this;
                    mc.SwitchControlsOwner(_fullWnd, false);
                }
            }
        }

        /// <summary>
        /// When axes are hidden in fullscreen, fullGrd gets negative left and bottom margins equal
        /// to the vertical axis's width and the horizontal axis's height. For example, a 40-wide
        /// axis and a 25-high axis give Thickness(-40, 0, 0, -25). In every other case the margin
        /// is 0. The sizes come from ActualWidth and ActualHeight, the values of the last layout
        /// pass.
        /// </summary>
        public void AxesVisible()
        {
            _fullWnd.fullGrd.Margin = !ViewAxes
                                          ? _fullscreen
                                                ? new Thickness(-(WSpace.MainPlotter.MainVerticalAxis.ActualWidth), 0, 0, -(WSpace.MainPlotter.MainHorizontalAxis.ActualHeight))
                                                : new Thickness(0)
                                          : new Thickness(0);
        }

        /// <summary>
        /// Overlay save and load both go through IOExt with this window, which gives access to the
        /// workspace's objects.
        /// </summary>
        private void SaveOverlayClick(object sender, RoutedEventArgs e)
        {
            IOExt.SaveOverlay(this);
        }

        private void OpenOverlayClick(object sender, RoutedEventArgs e)
        {
            IOExt.ReadOverlay(this);
        }

        private void DeleteObjectsBtnClick(object sender, RoutedEventArgs e)
        {
            OnObjectsDelete();
        }

        /// <summary>
        /// Reads the selected tab, copies the ID of each selected row in that tab's grid into an
        /// array and passes it to the matching WSpace delete method. The case strings must match
        /// the TabItem names. An empty selection passes an empty array. The IDs are collected
        /// before deleting, so the grid is not changed while it is being read.
        /// </summary>
        private void OnObjectsDelete()
        {
            var tab = objManTc.SelectedItem as TabItem;
            switch (tab.Name)
            {
                case "markerObjTi":
                    var mids = new int[markersDg.SelectedItems.Count];
                    for (var i = 0; i < markersDg.SelectedItems.Count; i++)
                    {
                        var dm = (DraggableMarker)markersDg.SelectedItems[i];
                        mids[i] = dm.ID;
                    }
                    WSpace.DeleteMarkers(mids);
                    break;

                case "lineObjTi":
                    var ids = new int[linesDg.SelectedItems.Count];
                    for (var i = 0; i < linesDg.SelectedItems.Count; i++)
                    {
                        var dl = (DynamicLine)linesDg.SelectedItems[i];
                        ids[i] = dl.ID;
                    }
                    WSpace.DeleteLines(ids);
                    break;

                case "angleObjTi":
                    var aids = new int[anglesDg.SelectedItems.Count];
                    for (var i = 0; i < anglesDg.SelectedItems.Count; i++)
                    {
                        var da = (DynamicAngle)anglesDg.SelectedItems[i];
                        aids[i] = da.ID;
                    }
                    WSpace.DeleteAngles(aids);
                    break;

                case "polygonObjTi":
                    var pids = new int[polygonsDg.SelectedItems.Count];
                    for (var i = 0; i < polygonsDg.SelectedItems.Count; i++)
                    {
                        var dp = (DynamicPolygon)polygonsDg.SelectedItems[i];
                        pids[i] = dp.ID;
                    }
                    WSpace.DeletePolygons(pids);
                    break;
            }
        }

        /// <summary>
        /// The button's Tag must hold a boxed int polygon ID. An ID with no matching polygon does
        /// nothing. Otherwise the points window is shown, titled with the polygon's name and bound
        /// to its point collection.
        /// </summary>
        private void PointsCollectionBtnClick(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            var id = (int)btn.Tag;
            var poly = WSpace.Polygons.FirstOrDefault(d => d.ID == id);
            if (poly == null) return;
            _polyPoints.Visibility = Visibility.Visible;
            _polyPoints.Title = poly.ObjName;
            _polyPoints.pointsDg.ItemsSource = poly.DynPointCol;
        }

        /// <summary>
        /// Toggles between Visible and Hidden; a Collapsed picker becomes Visible.
        /// </summary>
        private void ColorPickerBtnClick(object sender, RoutedEventArgs e)
        {
            if (OvlColorPicker.Visibility == Visibility.Visible)
            {
                OvlColorPicker.Visibility = Visibility.Hidden;
            }
            else
            {
                OvlColorPicker.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears the highlight on every marker, then highlights each selected one. The picker
        /// takes the colour of the last selected item, so each NormalColor must be a
        /// SolidColorBrush. With nothing selected, the picker keeps its colour.
        /// </summary>
        private void MarkersDgSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var d in WSpace.Markers)
            {
                d.HighLight(false);
            }
            foreach (var item in markersDg.SelectedItems)
            {
                var marker = (DraggableMarker)item;
                marker.HighLight(true);
            }
            if (markersDg.SelectedItems.Count == 0) return;
            var last = (DraggableMarker)markersDg.SelectedItems[markersDg.SelectedItems.Count - 1];
            OvlColorPicker.ovlColorPicker.SelectedColor = ((SolidColorBrush)last.NormalColor).Color;
        }

        /// <summary>
        /// Unlike the marker and angle handlers, lines also set HighLightedBySel, clearing it on
        /// every line before setting it on the selected ones.
        /// </summary>
        private void LinesDgSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var d in WSpace.Lines)
            {
                d.HighLight(false);
                d.HighLightedBySel = false;
            }
            foreach (var line in linesDg.SelectedItems.Cast<DynamicLine>())
            {
                line.HighLight(true);
                line.HighLightedBySel = true;
            }
            if (linesDg.SelectedItems.Count == 0) return;
            var last = (DynamicLine)linesDg.SelectedItems[linesDg.SelectedItems.Count - 1];
            OvlColorPicker.ovlColorPicker.SelectedColor = ((SolidColorBrush)last.NormalColor).Color;
        }

        /// <summary>
        /// Same steps as the marker handler: clear all highlights, highlight the selection, and
        /// copy the last selected angle's colour to the picker.
        /// </summary>
        private void AnglesDgSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var d in WSpace.Angles)
            {
                d.HighLight(false);
            }
            foreach (var item in anglesDg.SelectedItems)
            {
                var angle = (DynamicAngle)item;
                angle.HighLight(true);
            }
            if (anglesDg.SelectedItems.Count == 0) return;
            var last = (DynamicAngle)anglesDg.SelectedItems[anglesDg.SelectedItems.Count - 1];
            OvlColorPicker.ovlColorPicker.SelectedColor = ((SolidColorBrush)last.NormalColor).Color;
        }

        /// <summary>
        /// Polygons, like lines, also keep HighLightedBySel in step with the grid selection.
        /// </summary>
        private void PolygonsDgSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var d in WSpace.Polygons)
            {
                d.HighLight(false);
                d.HighLightedBySel = false;
            }
            foreach (var item in polygonsDg.SelectedItems)
            {
                var poly = (DynamicPolygon)item;
                poly.HighLight(true);
                poly.HighLightedBySel = true;
            }
            if (polygonsDg.SelectedItems.Count == 0) return;
            var last = (DynamicPolygon)polygonsDg.SelectedItems[polygonsDg.SelectedItems.Count - 1];
            OvlColorPicker.ovlColorPicker.SelectedColor = ((SolidColorBrush)last.NormalColor).Color;
        }

        /// <summary>
        /// Gives every selected item of the active tab a new SolidColorBrush of the chosen colour,
        /// then highlights it again so the new colour shows. With no tab selected, nothing changes.
        /// </summary>
        void OvlColorPickerSelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color> e)
        {
            var tab = objManTc.SelectedItem as TabItem;
            if (tab == null) return;
            switch (tab.Name)
            {
                case "markerObjTi":
                    foreach (var item in markersDg.SelectedItems)
                    {
                        var marker = (DraggableMarker)item;
                        marker.NormalColor = new SolidColorBrush(e.NewValue);
                        marker.HighLight(true);
                    }
                    break;
                case "lineObjTi":
                    foreach (var item in linesDg.SelectedItems)
                    {
                        var line = (DynamicLine)item;
                        line.NormalColor = new SolidColorBrush(e.NewValue);
                        line.HighLight(true);
                    }
                    break;
                case "angleObjTi":
                    foreach (var item in anglesDg.SelectedItems)
                    {
                        var angle = (DynamicAngle)item;
                        angle.NormalColor = new SolidColorBrush(e.NewValue);
                        angle.HighLight(true);
                    }
                    break;
                case "polygonObjTi":
                    foreach (var item in polygonsDg.SelectedItems)
                    {
                        var poly = (DynamicPolygon)item;
                        poly.NormalColor = new SolidColorBrush(e.NewValue);
                        poly.HighLight(true);
                    }
                    break;
            }
        }

        /// <summary>
        /// The Delete key in any overlay grid goes through the same delete path as the button. The
        /// event is not marked handled.
        /// </summary>
        private void OverlayDatagridOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete) OnObjectsDelete();
        }

        /// <summary>
        /// Each click adds a label at the fixed point (10, 10).
        /// </summary>
        private void LabelBtn_OnClick(object sender, RoutedEventArgs e)
        {
            WSpace.AddLabel(new Point(10,10));
        }

        #endregion

        #region Clear And End Of App

        /// <summary>
        /// Closes each of the three content panels that still exists and sets its field to null. A
        /// second call finds them null and does nothing.
        /// </summary>
        private void ClosePanels()
        {
            if (imageContent != null) imageContent.Close(true);
            imageContent = null;
            if (cameraContent != null) cameraContent.Close(true);
            cameraContent = null;
            if (fileContent != null) fileContent.Close(true);
            fileContent = null;
        }

        /// <summary>
        /// Removes images, then cameras, then videos, and resets MediaID to 0. Only the camera
        /// removal's result is returned, so images and videos are gone even when it returns false.
        /// The initial true is always replaced.
        /// </summary>
        public bool ClearMedia()
        {
            var removed = true;
            MediaCtrl.OnSnapsDelete(false);
            removed = MediaCtrl.OnIPCamerasDelete();
            MediaCtrl.OnVideosDelete();
            MediaCtrl.MediaID = 0;
            return removed;
        }

        /// <summary>
        /// Builds the prompt in info and returns whether closing may go ahead without asking. It
        /// starts from the camera check's result, which may add to info. Each running video forces
        /// false, and a connected _raspiControl adds a note and forces false. "Close anyway?" is
        /// always appended, but the caller shows info only when the result is false.
        /// </summary>
        private bool RunningMediaCheck(ref string info)
        {
            var videos = 0;
            var safe = MediaCtrl.CheckBeforeCamRemove(ref info, false);
            foreach (var m in MediaCtrl.MediaCollection)
            {
                if (m.MedType != MediaType.MFVideo && m.MedType != MediaType.DSVideo) continue;
                if (m.VideoState != VideoControlState.Running) continue;
                videos++;
                safe = false;
            }
            // For example, with two running videos the text "Running videos: 2. " is added before
            // the closing question.
            if (videos > 0) info += "Running videos: " + videos + ". ";

            if (_raspiControl != null && _raspiControl.IsConnected)
            {
                info += "There is a Raspberry Pi still connected via SSH, if you quit, the camera will probably keep running. ";
                safe = false;
            }
            info += "Close anyway?";
            return safe;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Before InitClasses has created MediaCtrl, the close goes ahead with no checks and no
            // saving.
            if (MediaCtrl == null) return;
            // During startup every close is cancelled, because _enviroLoaded is set only at the
            // end of WindowLoaded.
            if (!_enviroLoaded) { e.Cancel = true; return; }
            // This is checked before the media prompts, so a refused close removes no images.
            // While the Filter2Video module runs, closing is refused with an error.
            if (FltVid.Processing)
            {
                Message.Error("Filter2Video module in process, stop it first or wait for processing finished.");
                e.Cancel = true;
                return;
            }
            var info = string.Empty;
            // The user is asked only when something is still running, and answering No cancels the
            // close. Nothing has been removed or saved at this point.
            if (RunningMediaCheck(ref info) == false)
            {
                if (Message.WarningQuestion(info) == MessageBoxResult.No) { e.Cancel = true; return; }
            }
            // A false result from image removal cancels the close. Cameras and videos are not
            // removed on this path.
            if (!MediaCtrl.OnSnapsDelete(false)) { e.Cancel = true; return; }
            try
            {
                // Writes the layout, view settings and positions using the same keys that
                // InitPanels reads. If any write throws, the rest are skipped, the error is shown
                // and logged, and the process still exits.
                IOExt.SaveLayout(dockManager);
                IOExt.WriteViewSettings(this);
                IOExt.WritePosition(GSettings, "Settings");
                IOExt.WritePosition(TBar, "ToolBar");
                IOExt.WritePosition(ModeCtrl, "ModeControl");
                IOExt.WritePosition(MediaNfo, "MediaInfo");
                IOExt.WritePosition(WSpace.ZoomCtrl, "ZoomControl");
                // The main window's position is written only in the Normal state, so maximized or
                // minimized bounds never replace the stored ones. The state itself is written
                // separately below.
                if (WindowState == WindowState.Normal) IOExt.WritePosition(this, "MainWindow");
                IOExt.WritePosition(Hist, "Histogram");
                IOExt.WritePosition(OvlColorPicker, "OvlColorPicker");
                IOExt.WritePosition(_raspiControl, "RaspiControl");
                IOExt.WritePosition(_connections, "Connections");
                IOExt.WritePosition(_usbDevices, "USBDevices");
                IOExt.WritePath();
                IOExt.WriteWindowState(WindowState);
                GSettings.WriteControls();
                GSettings.WriteBrushes();
                ClosePanels();
            }
            catch (Exception ex)
            {
                Message.Error(ex.ToString());
                ALog.WriteError(ex.StackTrace);
            }
            finally
            {
                // Runs after the saves whether they succeeded or not. It ends the whole process
                // with exit code 1, so no code after the close runs.
                Environment.Exit(1);
            }
        }

        #endregion
    }
}
