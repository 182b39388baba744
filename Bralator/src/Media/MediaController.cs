/*
 * Keeps the main window's loaded images, videos and cameras in step across several places:
 * MediaCollection, a typed list per kind, a thumbnail panel and a tree branch. It also tracks
 * which container is current. Each loader creates a container, raises MediaID and gives the new
 * value to it. It then wires the thumbnail and view-panel handlers and adds the container to
 * MediaCollection, the typed list, the panel and the tree; the remove paths undo these steps.
 * Setting CurrentMedia drives highlight, status text, tree selection and workspace focus through
 * OnCurrentMediaChanged and SetFocus. Tree rows find their container only by the MediaID stored in
 * their Tag.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Research.DynamicDataDisplay;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using AForge.Video.DirectShow;
using Bralator.Filters;

namespace Bralator.Media
{
    /// <summary>
    /// Holds the MainWindow and reads and writes its named controls directly: panels, tree
    /// branches, progress bar and check boxes. Its methods touch WPF controls, so they belong on
    /// the dispatcher thread. The two video loaders put their work there themselves with
    /// Dispatcher.Invoke.
    /// </summary>
    public class MediaController
    {
        #region Fields
        /// <summary>
        /// One in-workspace check box for each tree row, added by CreateTreeViewItem. Its Tag holds
        /// the MediaID of its media, which is how clicks, TreeViewMatch and the remove paths match
        /// a box to a container.
        /// </summary>
        private List<CheckBox> _treeViewItemChBCollection;
        /// <summary>
        /// Every tree row made for a media, tagged with its MediaID. Callers add rows here after
        /// CreateTreeViewItem. The rows sit under different branches, so this list is the one place
        /// to search them all.
        /// </summary>
        private List<TreeViewItem> _tviCollection;
        private MainWindow _mWnd;
        /// <summary>
        /// Backing field for CurrentMedia; null means no media is active.
        /// </summary>
        private Mediacon _currentMedia;
        /// <summary>
        /// Set when a left press in Move mode starts a drag and cleared on mouse up; MouseMove does
        /// nothing while it is false.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// After a press this holds the offset, in plotter data coordinates, from the panel's
        /// position to the grab point, so the panel keeps that offset from the cursor while
        /// dragged.
        /// </summary>
        private Point _mouseDown;
        /// <summary>
        /// Red outline around the current media in Move mode. CreateHighlightFrame makes it and
        /// DeleteHighlightFrame disposes it. It is null when there is no frame.
        /// </summary>
        private Selection _activeHighlightFrame;
        private bool _playAllVideos;
        private bool _slideShow;
        /// <summary>
        /// Drives the image slide show; created once in Init, and its interval is replaced from the
        /// settings combo box on every start.
        /// </summary>
        private DispatcherTimer _slideShowTimer;
        private bool _playAllCameras;
        /// <summary>
        /// Flipped by each OnRecordAllCameras call; no property exposes it.
        /// </summary>
        private bool _recordAllCameras;
        #endregion
        #region Collections
        /// <summary>
        /// Every container of every kind. The typed lists below each hold a subset, so every add or
        /// remove has to update both this list and the matching typed list.
        /// </summary>
        public List<Mediacon> MediaCollection { get; private set; }
        public List<Videocon> VideoCollection { get; private set; }
        public List<DScon> DShowCollection { get; private set; }
        public List<Cameracon> CameraCollection { get; private set; }
        public List<Imagecon> ImageCollection { get; private set; }
        #endregion
        #region Properties
        /// <summary>
        /// Counter of the last id handed out. Loaders increment it before reading it, so the first
        /// media gets 1, and nothing in this class lowers it, so ids are not reused after removal.
        /// </summary>
        public int MediaID { get; set; }
        
        /// <summary>
        /// The setter always runs OnCurrentMediaChanged, even when the value is unchanged.
        /// Assigning the same media again therefore refocuses the workspace again. Assigning null
        /// unloads every media.
        /// </summary>
        public Mediacon CurrentMedia
        {
            get { return _currentMedia; }
            set
            { 
                _currentMedia = value;
                OnCurrentMediaChanged();
            }
        }
        
        /// <summary>
        /// The setter swaps the shared icon (pause image while playing, play image otherwise) and
        /// then starts or pauses the chosen videos. Setting false when already false still pauses
        /// them.
        /// </summary>
        public bool PlayAllVideos
        {
            get { return _playAllVideos; }
            set
            {
                _playAllVideos = value;
                string r = !_playAllVideos ? "../Icons/PlayWhite.png" : "../Icons/PauseWhite.png";
                _mWnd.allPlayImg.Source = new BitmapImage(new Uri(r, UriKind.Relative));
                OnPlayAllVideos();
            }
        }
        
        /// <summary>
        /// Same pattern as PlayAllVideos, with its own icon and OnPlayAllCameras.
        /// </summary>
        public bool PlayAllCameras
        {
            get { return _playAllCameras; }
            set
            {
                _playAllCameras = value;
                string r = !_playAllCameras ? "../Icons/PlayWhite.png" : "../Icons/PauseWhite.png";
                _mWnd.allCamPlayImg.Source = new BitmapImage(new Uri(r, UriKind.Relative));
                OnPlayAllCameras();
            }
        }
        
        /// <summary>
        /// Same icon pattern; OnSlideShow then starts or stops the timer.
        /// </summary>
        public bool SlideShow
        {
            get { return _slideShow; }
            set
            {
                _slideShow = value;
                string r = !_slideShow ? "../Icons/PlayWhite.png" : "../Icons/PauseWhite.png";
                _mWnd.slidePlayImg.Source = new BitmapImage(new Uri(r, UriKind.Relative));
                OnSlideShow();
            }
        }
        #endregion
        #region Dynamic view

        /// <summary>
        /// The window's named controls must already exist, because Init sets the play and
        /// slide-show icons through the properties.
        /// </summary>
        public MediaController(MainWindow mw)
        {
            _mWnd = mw;
            Init();
        }
        #endregion
        #region Initialisation

        /// <summary>
        /// Builds empty lists, makes the timer and puts the video and slide-show toggles in their
        /// off state. PlayAllCameras is left at its default here.
        /// </summary>
        private void Init()
        {
            InitCollections();
            // The null check keeps a single timer and a single Tick subscription if Init runs more
            // than once.
            if (_slideShowTimer == null)
            {
                _slideShowTimer = new DispatcherTimer();
                _slideShowTimer.Tick += SlideShowTimerTick;
                // Placeholder of 1000 ms; OnSlideShow replaces it with the combo box value before
                // each start.
                _slideShowTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            }
            // Going through the properties, not the fields, sets the play icons and stops the
            // timer; with empty lists the play-all pass touches nothing.
            PlayAllVideos = false;
            SlideShow = false;
        }

        /// <summary>
        /// Replaces every list with a new empty one without detaching handlers or removing
        /// thumbnails, so it only suits a controller that holds nothing yet.
        /// </summary>
        private void InitCollections()
        {
            MediaCollection = new List<Mediacon>();
            VideoCollection = new List<Videocon>();
            DShowCollection = new List<DScon>();
            CameraCollection = new List<Cameracon>();
            ImageCollection = new List<Imagecon>();
            _treeViewItemChBCollection = new List<CheckBox>();
            _tviCollection = new List<TreeViewItem>();
        }

        #endregion
        #region File Open/Save
        /// <summary>
        /// Loads a batch of files and chooses the loader by extension. With fNames null the
        /// window's open dialog for the given type supplies the list. A null or empty list returns
        /// before the cursor or progress bar changes.
        /// </summary>
        public void FileOpen(string[] fNames, MediaFileType type)
        {
            if (fNames == null)
            {
                fNames = _mWnd.IOExt.FileOpen(type);
            }

            if (fNames == null || fNames.Length == 0)
            {
                return;
            }

            _mWnd.Cursor = Cursors.Wait;
            // Each file's share of the bar in whole numbers. With 3 files prog is 33, so the bar
            // ends at 99. With more than 100 files prog is 0 and the bar stays at 0 until it is
            // hidden.
            int prog = 100 / fNames.Length;
            _mWnd.mainPb.Visibility = Visibility.Visible;
            _mWnd.mainPb.Value = 0;
            foreach(string f in fNames)
            {
                HelperClass.DoEvents();
                _mWnd.mainPbTb.Text = "Loading " + HelperClass.GetShortFileName(f, 20);
                // The extension is the text after the last dot. A name with no dot gives back the
                // whole name, which normally matches no case below.
                string ext = f.Substring(f.LastIndexOf('.') + 1);
                ext = ext.ToLower();
                _mWnd.mainPb.Value += prog;
                // Extensions not listed fall through the switch and are skipped without a message.
                switch (ext)
                {
                    case "bmp":
                    case "jpg":
                    case "jpeg":
                    case "png":
                    case "gif":
                    case "tiff":
                        OnImageAdd(f);
                        break;
                    case "wmv":
                    case "dvr-ms":
                    case "mpeg":
                    case "mpg":
                    case "mp4":
                    case "avi":
                        // AdHoc reaches the default branch of OnVideoFileAdd, where the window's
                        // dShowChB decides which player is used.
                        OnVideoFileAdd(f, MediaType.AdHoc);
                        break;
                    case "vmwsp":
                        // Workspace files go to IOExt and rename the window title after the file.
                        _mWnd.IOExt.ReadWorkspace(f);
                        _mWnd.Title = "Bralator - " + HelperClass.GetFileNameOnly(f);
                        break;
                }
                HelperClass.DoEvents();
            }
            // Restores the cursor and hides and resets the bar after the last file.
            _mWnd.Cursor = Cursors.Arrow;
            _mWnd.mainPb.Visibility = Visibility.Hidden;
            _mWnd.mainPb.Value = 0;
            _mWnd.mainPbTb.Text = string.Empty;
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Wires the five handlers every container needs, and RemoveMediaConEvents detaches the
        /// same five. The video thumb enter/leave handlers and the clone button handlers are wired
        /// in the loaders and are not part of this pair.
        /// </summary>
        private void SetMediaConEvents(Mediacon mCon)
        {
            mCon.Thumbnail.MouseLeftButtonDown += MediaContainerMouseLeftButtonDown;
            mCon.Thumbnail.MediaConTB.ibWspChB.Click += MediaContainerActiveChBClick;
            mCon.VPanel.MouseLeftButtonDown += MediaViewPanelMouseLeftButtonDown;
            mCon.VPanel.MouseMove += MediaViewPanelMouseMove;
            mCon.VPanel.MouseUp += MediaViewPanelMouseUp;
        }

        private void RemoveMediaConEvents(Mediacon mCon)
        {
            mCon.Thumbnail.MouseLeftButtonDown -= MediaContainerMouseLeftButtonDown;
            mCon.Thumbnail.MediaConTB.ibWspChB.Click -= MediaContainerActiveChBClick;
            mCon.VPanel.MouseLeftButtonDown -= MediaViewPanelMouseLeftButtonDown;
            mCon.VPanel.MouseMove -= MediaViewPanelMouseMove;
            mCon.VPanel.MouseUp -= MediaViewPanelMouseUp;
        }

        #endregion
        #region Handling of Media Container Events

        /// <summary>
        /// MFVideo and DSVideo force one loader. Any other type asks dShowChB: only an unchecked
        /// box (false) picks AddMFVideo, so checked or indeterminate (null) picks AddDSVideo.
        /// </summary>
        public Mediacon OnVideoFileAdd(string fn, MediaType mType)
        {
            switch (mType)
            {
                case MediaType.MFVideo:
                    return AddMFVideo(fn);
                case MediaType.DSVideo:
                    return AddDSVideo(fn);
                default:
                    return _mWnd.dShowChB.IsChecked == false ? AddMFVideo(fn) : AddDSVideo(fn);
            }
        }

        /// <summary>
        /// Loads one file into a DScon. Dispatcher.Invoke runs the action synchronously at
        /// Background priority and returns only after it has finished, so dCon is final when
        /// returned. Failures are reported through Message.Error instead of thrown. A missing file
        /// returns null.
        /// </summary>
        private Mediacon AddDSVideo(string fn)
        {
            DScon dCon = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {

                    try
                    {
                        if (!File.Exists(fn))
                        {
                            throw new Exception("File " + fn + " not exists and therefore can not be loaded!");
                        }
                        dCon = new DScon(_mWnd);
                        dCon.MediaName = fn;
                        dCon.Thumbnail.ToolTip = fn;
                        dCon.MedType = MediaType.DSVideo;
                        dCon.Thumbnail.image.Source = new BitmapImage(new Uri("Icons/video.png", UriKind.Relative));
                        dCon.Thumbnail.image.Stretch = Stretch.None;
                        // Create runs before any id or registration. If it fails, the exception
                        // skips every step below, and the file gets no id, thumbnail, list entry
                        // or tree row.
                        if (!dCon.Create(fn))
                        {
                            throw new Exception("Error loading " + fn + ", probably corrupted file.");
                        }
                        // From here on the container is registered. MediaID is raised before
                        // CreateTreeViewItem reads it, so the tree row and the container share the
                        // same id.
                        DShowCollection.Add(dCon);
                        MediaID++;
                        dCon.MediaID = MediaID;
                        // Hovering a video thumbnail starts the container's own thumbnail slide
                        // show and leaving stops it. This is separate from the controller's image
                        // slide show timer.
                        dCon.Thumbnail.MouseEnter += VideoThumbMouseEnter;
                        dCon.Thumbnail.MouseLeave += VideoThumbMouseLeave;
                        SetMediaConEvents(dCon);

                        _mWnd.fileSP.Children.Add(dCon.Thumbnail);
                        MediaCollection.Add(dCon);
                        // Both video loaders pass MFVideo. For video types CreateTreeViewItem
                        // builds only the Remove menu entry.
                        TreeViewItem tvi = CreateTreeViewItem(fn, MediaType.MFVideo);
                        _tviCollection.Add(tvi);
                        tvi.PreviewMouseDown += MediaTreeViewItemMouseDown;
                        _mWnd.fileTvi.Items.Add(tvi);

                        _mWnd.ALog.WriteInfo("Video Container Created, " + dCon.MediaName + " Width: " + dCon.PixelWidth + ", Height: " + dCon.PixelHeight);

                    }
                    catch (Exception e)
                    {
                        Message.Error(e.Message);
                    }

                }));
            return dCon;
        }

        /// <summary>
        /// Same steps as AddDSVideo for a Videocon, with the same dispatcher call, error reporting
        /// and registration order. The container is set to RepeatMode.Repeat before Create.
        /// </summary>
        private Mediacon AddMFVideo(string fn)
        {
            Videocon vCon = null;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                {

                    try
                    {
                        if (!File.Exists(fn))
                        {
                            throw new Exception("File " + fn + " not exists and therefore can not be loaded!");
                        }
                        vCon = new Videocon(_mWnd);
                        vCon.MediaName = fn;
                        vCon.Thumbnail.ToolTip = fn;
                        vCon.MedType = MediaType.MFVideo;
                        vCon.RepMode = RepeatMode.Repeat;
                        vCon.Thumbnail.image.Source = new BitmapImage(new Uri("Icons/video.png", UriKind.Relative));
                        vCon.Thumbnail.image.Stretch = Stretch.None;
                        if (!vCon.Create(fn))
                        {
                            throw new Exception("Error loading " + fn + ", probably corrupted file.");
                        }
                        // Registration starts only after Create succeeded, as in AddDSVideo.
                        VideoCollection.Add(vCon);
                        MediaID++;
                        vCon.MediaID = MediaID;
                        vCon.Thumbnail.MouseEnter += VideoThumbMouseEnter;
                        vCon.Thumbnail.MouseLeave += VideoThumbMouseLeave;
                        SetMediaConEvents(vCon);

                        _mWnd.fileSP.Children.Add(vCon.Thumbnail);
                        MediaCollection.Add(vCon);
                        TreeViewItem tvi = CreateTreeViewItem(fn, MediaType.MFVideo);
                        _tviCollection.Add(tvi);
                        tvi.PreviewMouseDown += MediaTreeViewItemMouseDown;
                        _mWnd.fileTvi.Items.Add(tvi);

                        _mWnd.ALog.WriteInfo("Video Container Created, " + vCon.MediaName + " Width: " + vCon.PixelWidth + ", Height: " + vCon.PixelHeight);

                    }
                    catch (Exception e)
                    {
                        Message.Error(e.Message);
                    }

                }));
            return vCon;
        }

        public void SetSnap(System.Drawing.Bitmap bmp, string add, bool inStack, System.Drawing.Imaging.ImageFormat imf)
        {
            // The file name is the UTC time down to the millisecond, 17 digits from year to
            // millisecond, then the add suffix. Two snaps taken in the same millisecond get the same name.
            DateTime n = DateTime.UtcNow;
            string fn = n.ToString("yyyyMMddHHmmssfff") + add;
            // The bitmap is encoded in the given format and added as a changed image with no
            // filters. bmp is disposed afterwards, so a caller must not use it after this call.
            OnImageAdd(fn, HelperClass.BitmapToBytes(bmp, imf), inStack, null);
            bmp.Dispose();
        }

        /// <summary>
        /// Loads an image file from disk. A missing file throws here; the method has no catch, so
        /// any failure reaches the caller. Unlike the byte overload, it leaves IsChanged unset and
        /// shows no filter list.
        /// </summary>
        public Imagecon OnImageAdd(string fn)
        {
            if (!File.Exists(fn))
            {
                throw new Exception("File " + fn + " not exists and therefore can not be loaded!");
            }
            byte[] b = File.ReadAllBytes(fn);
            Imagecon iCon = new Imagecon(_mWnd);
            iCon.MediaName = fn;
            iCon.Thumbnail.ToolTip = fn;
            iCon.MedType = MediaType.Image;
            // The image is put into ImageCollection and given its id before Create decodes the
            // bytes, while MediaCollection gets it only at the end.
            ImageCollection.Add(iCon);
            MediaID++;
            iCon.MediaID = MediaID;
            iCon.Create(b);
            b = null;
            SetMediaConEvents(iCon);

            TreeViewItem tvi = CreateTreeViewItem(fn, MediaType.Image);
            _tviCollection.Add(tvi);
            tvi.PreviewMouseDown += MediaTreeViewItemMouseDown;
            _mWnd.imageTvi.Items.Add(tvi);

            _mWnd.imageSP.Children.Add(iCon.Thumbnail);
            // Images show a clone button on their thumbnail, and this overload and the byte
            // overload each wire its click.
            iCon.Thumbnail.cloneBtn.Visibility = Visibility.Visible;
            iCon.Thumbnail.cloneBtn.ToolTip = "Clone Image";
            iCon.Thumbnail.cloneBtn.Click += CloneImageBtnClick;
            MediaCollection.Add(iCon);
            _mWnd.ALog.WriteInfo("Image Container Created, " + iCon.MediaName + " Width: " + iCon.PixelWidth + ", Height: " + iCon.PixelHeight);
            return iCon;
        }

        /// <summary>
        /// Adds an image held only in memory, such as a snapshot or a clone. IsChanged is set, so
        /// AskForSave and OnSnapsDelete treat it as unsaved. Only OutOfMemoryException is caught,
        /// reported and logged; any other failure reaches the caller.
        /// </summary>
        public void OnImageAdd(string fn, byte[] bImage, bool inStack, List<FilterParams> fList)
        {
            try
            {
                Imagecon iCon = new Imagecon(_mWnd);
                iCon.MediaName = fn;
                iCon.Thumbnail.ToolTip = fn;
                iCon.MedType = MediaType.Image;
                ImageCollection.Add(iCon);
                MediaID++;
                iCon.MediaID = MediaID;
                iCon.Create(bImage);
                iCon.IsChanged = true;
                // Carries over the in-stack state the caller asked for, such as the source image's
                // state when cloning.
                iCon.Thumbnail.MediaConTB.inStackChB.IsChecked = inStack;
                if (fList != null && fList.Count > 0)
                {
                    // A non-empty filter list is loaded into the new rack, which is how a clone
                    // inherits the filters of its source.
                    iCon.FltRack.LoadRack(string.Empty, fList);
                }
                SetMediaConEvents(iCon);

                TreeViewItem tvi = CreateTreeViewItem(fn, MediaType.Image);
                _tviCollection.Add(tvi);
                tvi.PreviewMouseDown += MediaTreeViewItemMouseDown;
                _mWnd.imageTvi.Items.Add(tvi);

                _mWnd.imageSP.Children.Add(iCon.Thumbnail);
                iCon.Thumbnail.cloneBtn.Visibility = Visibility.Visible;
                iCon.Thumbnail.cloneBtn.ToolTip = "Clone Image";
                iCon.Thumbnail.cloneBtn.Click += CloneImageBtnClick;
                MediaCollection.Add(iCon);
                _mWnd.ALog.WriteInfo("Image Container Created, " + iCon.MediaName + " Width: " + iCon.PixelWidth + ", Height: " + iCon.PixelHeight);
                // Moves keyboard focus to the image area after the add.
                _mWnd.imageContent.Focus();
            }
            catch(OutOfMemoryException exc)
            {
                Message.Error(exc.Message);
                _mWnd.ALog.WriteError(exc.StackTrace);
            }
        }

        /// <summary>
        /// Walks up from the clone button through Grid, Border and Thumb to reach the container.
        /// Each cast assumes exactly that nesting in the thumbnail and throws an
        /// InvalidCastException if it changes.
        /// </summary>
        private void CloneImageBtnClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            Grid g = (Grid)btn.Parent;
            Border b = (Border)g.Parent;
            Thumb t = (Thumb)b.Parent;
            Imagecon iCon = (Imagecon)t.MCon;
            // The clone's name is built from the source name and passed as MediaName, tooltip and
            // tree label; no file is read for it.
            string fn = "Clone of " + HelperClass.GetFileNameOnly(iCon.MediaName);
            List<FilterParams> p = iCon.FltRack.GetParams();
            // The clone gets the source's ByteImage, current filter params and in-stack state. The
            // byte overload marks it changed.
            OnImageAdd(fn, iCon.ByteImage, iCon.Thumbnail.MediaConTB.inStackChB.IsChecked == true, p);
        }

        /// <summary>
        /// Same parent walk as CloneImageBtnClick, ending at a Cameracon.
        /// </summary>
        private void OnIPCameraCloneClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            Grid g = (Grid)btn.Parent;
            Border b = (Border)g.Parent;
            Thumb t = (Thumb)b.Parent;
            Cameracon cCon = (Cameracon)t.MCon;
            OnIPCameraClone(cCon);
        }

        /// <summary>
        /// Rebuilds a Connection from a live camera. The address is read back from the thumbnail
        /// tooltip, where OnIPCameraAdd put it, and the stream type from CamType. The source's
        /// filter params are passed on to the copy.
        /// </summary>
        private void OnIPCameraClone(Cameracon cCon)
        {
            Connection c = new Connection();
            c.Name = "Clone of " + cCon.MediaName;
            c.Address = cCon.Thumbnail.ToolTip.ToString();
            c.StreamType = (int)cCon.CamType;
            List<FilterParams> p = cCon.FltRack.GetParams();
            OnIPCameraAdd(c, p);
        }

        /// <summary>
        /// Creates and registers a stream camera from a Connection. StreamType is cast straight to
        /// CameraType, so it must hold a valid CameraType value. The Name goes to MediaName and the
        /// tree label; the Address goes to the tooltip and to Create.
        /// </summary>
        public Cameracon OnIPCameraAdd(Connection conn, List<FilterParams> fList)
        {
            Cameracon cCon = new Cameracon(_mWnd);
            cCon.MediaName = conn.Name;
            cCon.Thumbnail.ToolTip = conn.Address;
            MediaID++;
            cCon.MediaID = MediaID;
            // The camera gets its id before Create, and Create runs before it joins any list.
            cCon.Create(conn.Address, (CameraType)conn.StreamType);
            // A clone brings the filters of the camera it was cloned from.
            if (fList != null && fList.Count > 0)
            {
                cCon.FltRack.LoadRack(string.Empty, fList);
            }
            CameraCollection.Add(cCon);
            cCon.Thumbnail.cloneBtn.Visibility = Visibility.Visible;
            cCon.Thumbnail.image.Source = new BitmapImage(new Uri("Icons/video.png", UriKind.Relative));
            // Camera thumbnails show the shared video icon at a fixed width of 128.
            cCon.Thumbnail.image.Width = 128;
            cCon.MedType = MediaType.Camera;
            SetMediaConEvents(cCon);
            _mWnd.cameraSP.Children.Add(cCon.Thumbnail);
            MediaCollection.Add(cCon);
            TreeViewItem tvi = CreateTreeViewItem(conn.Name, MediaType.Camera);
            _tviCollection.Add(tvi);
            tvi.PreviewMouseDown += MediaTreeViewItemMouseDown;
            // Stream cameras go under ipTvi, and USB cameras under localTvi.
            _mWnd.ipTvi.Items.Add(tvi);
            cCon.Thumbnail.cloneBtn.Click += OnIPCameraCloneClick;
            _mWnd.cameraContent.Focus();
            _mWnd.ALog.WriteInfo("MJPEG Camera Container Created, Name: " + cCon.MediaName);
            return cCon;
        }

        /// <summary>
        /// Adds a USB capture device and replaces any camera already registered with the same
        /// moniker. The old camera's filter rack, recording options and snapshot options move to
        /// the new container. Returns null and leaves the old camera in place when that camera is
        /// still running or recording.
        /// </summary>
        public Cameracon OnUSBCameraAdd(VideoCaptureDevice vcd, string name, string moniker)
        {
            FilterRack fr;
            RecOptions rOpt;
            SnapOptions sOpt;

            if (!RemoveUSBDevice(out fr, out rOpt, out sOpt, name, moniker))
            {
                return null;
            }

            Cameracon cCon = new Cameracon(_mWnd);
            cCon.MediaName = name;
            cCon.MonikerString = moniker;

            // SetMcOwner points the moved rack at its new container before the rack is assigned to
            // it.
            if (fr != null)
            {
                fr.SetMcOwner(cCon);
                cCon.FltRack = fr;
            }

            if (rOpt != null)
            {
                cCon.RecOpt = rOpt;
                // The moved window keeps its time-stamp box, which the new camera follows.
                cCon.TimestampToBmp = rOpt.timeStampChB.IsChecked == true;
            }

            if (sOpt != null)
            {
                cCon.SnapOpt = sOpt;
            }

            // USB cameras keep their moniker in the tooltip and in MonikerString, where
            // RemoveUSBDevice looks for duplicates.
            cCon.Thumbnail.ToolTip = moniker;
            MediaID++;
            cCon.MediaID = MediaID;
            cCon.Create(vcd);
            CameraCollection.Add(cCon);
            cCon.Thumbnail.image.Source = new BitmapImage(new Uri("Icons/video.png", UriKind.Relative));
            cCon.Thumbnail.image.Width = 128;
            // The thumbnail clone button is hidden for USB cameras, though their tree row still
            // gets the Clone menu entry.
            cCon.Thumbnail.cloneBtn.Visibility = Visibility.Hidden;
            cCon.MedType = MediaType.Camera;
            SetMediaConEvents(cCon);
            _mWnd.cameraSP.Children.Add(cCon.Thumbnail);
            MediaCollection.Add(cCon);
            TreeViewItem tvi = CreateTreeViewItem(name, MediaType.Camera);
            _tviCollection.Add(tvi);
            tvi.PreviewMouseDown += MediaTreeViewItemMouseDown;
            _mWnd.localTvi.Items.Add(tvi);
            _mWnd.cameraContent.Focus();
            _mWnd.ALog.WriteInfo("USB Camera Container Created, Name: " + cCon.MediaName + ", Moniker String: " + cCon.MonikerString);
            return cCon;
        }

        /// <summary>
        /// Takes the first camera with the same moniker out of every list and hands back its rack
        /// and option windows for reuse. Returns true with all three outputs null when no camera
        /// has this moniker. Returns false, with only a warning shown, when that camera is running
        /// or recording.
        /// </summary>
        private bool RemoveUSBDevice(out FilterRack fRack, out RecOptions rOpt, out SnapOptions sOpt, string name, string moniker)
        {
            fRack = null;
            rOpt = null;
            sOpt = null;

            Cameracon cCon = (from cc in CameraCollection
                              where cc.MonikerString == moniker
                              select cc).FirstOrDefault();

            if (cCon == null)
            {
                return true;
            }
            string s = string.Empty;
            // Checks only this one camera by passing it as cam, not whichever media is current.
            if (!CheckBeforeCamRemove(ref s, true, cCon))
            {
                Message.Warning(s);
                return false;
            }
            // The camera is destroyed before its rack and option windows are read out, and only
            // disposed further down.
            cCon.Destroy();

            fRack = cCon.FltRack;
            rOpt = cCon.RecOpt;
            sOpt = cCon.SnapOpt;
            // Dispose below closes the option windows the container still holds, so they are
            // detached first to move to the new container.
            cCon.RecOpt = null;
            cCon.SnapOpt = null;

            // Any highlight frame is removed, whichever media it outlines.
            DeleteHighlightFrame();

            CameraCollection.Remove(cCon);
            MediaCollection.Remove(cCon);
            TreeViewItem findTvi = null;
            // Removes from localTvi every row tagged with the camera's id. Since ids are unique,
            // this is at most one row, which is then dropped from _tviCollection.
            foreach (TreeViewItem tvi in _tviCollection)
            {
                if ((int)tvi.Tag == cCon.MediaID)
                {
                    _mWnd.localTvi.Items.Remove(tvi);
                    findTvi = tvi;
                }
            }
            _tviCollection.Remove(findTvi);
            _mWnd.cameraSP.Children.Remove(cCon.Thumbnail);
            cCon.Dispose();
            // Current is cleared only when no camera is left.
            if (CameraCollection.Count == 0)
            {
                CurrentMedia = null;
            }
            // The calling thread waits 200 ms before reporting success and letting the new
            // container be built.
            Thread.Sleep(200);
            return true;
        }

        /// <summary>
        /// Starting reads the interval, in milliseconds, from the selected combo box text. For
        /// example, an item of "2000" means 2 s per image. Non-numeric text makes Int32.Parse
        /// throw. With no selection the cast gives null and reading Content throws.
        /// </summary>
        private void OnSlideShow()
        {
            if (_slideShowTimer == null)
            {
                return;
            }
            if (_slideShow)
            {
                string s = (string)((ComboBoxItem)_mWnd.GSettings.slideIntCb.SelectedItem).Content;
                int sInt = Int32.Parse(s);
                _slideShowTimer.Interval = TimeSpan.FromMilliseconds(sInt);
                _slideShowTimer.Start();
            }
            else
            {
                _slideShowTimer.Stop();
            }
        }

        /// <summary>
        /// Acts only on videos whose workspace box is checked or that are focused. Videocon items
        /// are started or paused directly, and DScon items get Play or Pause through OnCommand.
        /// </summary>
        private void OnPlayAllVideos()
        {
            //Videocon
            foreach (Videocon vc in VideoCollection)
            {
                if (vc.Thumbnail.MediaConTB.ibWspChB.IsChecked == true || vc.IsFocused)
                {
                    if (_playAllVideos)
                    {
                        vc.Start();
                    }
                    else
                    {
                        vc.Pause();
                    }
                }
            }
            //DScon
            foreach (DScon dc in DShowCollection)
            {
                if (dc.Thumbnail.MediaConTB.ibWspChB.IsChecked == true || dc.IsFocused)
                {
                    if (_playAllVideos)
                    {
                        dc.OnCommand(CamCommand.Play);
                    }
                    else
                    {
                        dc.OnCommand(CamCommand.Pause);
                    }
                }
            }
        }

        /// <summary>
        /// Every camera that is in the workspace or focused gets the same AllPlayPause command
        /// whatever the new flag value. How it responds is up to Cameracon.
        /// </summary>
        private void OnPlayAllCameras()
        {
            foreach (Cameracon c in CameraCollection)
            {
                if (c.Thumbnail.MediaConTB.ibWspChB.IsChecked == true || c.IsFocused)
                {
                    c.OnCommand(CamCommand.AllPlayPause);
                }
            }
        }

        /// <summary>
        /// Sends Stop to every camera, in the workspace or not. Resetting the flag afterwards also
        /// runs OnPlayAllCameras, so in-workspace or focused cameras then receive AllPlayPause.
        /// </summary>
        public void StopAllCameras()
        {
            foreach (Cameracon c in CameraCollection)
            {
                c.OnCommand(CamCommand.Stop);
            }
            PlayAllCameras = false;
        }

        /// <summary>
        /// Sets every video's workspace box and pauses each video. When showing, each video becomes
        /// current in turn, and each assignment refocuses. The last DScon, or the last Videocon if
        /// there are none, ends up current. When hiding, each video is unloaded and PlayAllVideos
        /// is reset. TreeViewMatch then copies the boxes to the tree.
        /// </summary>
        public void AllVideosInWorkspace(bool display)
        {
            foreach (Videocon vc in VideoCollection)
            {
                vc.Thumbnail.MediaConTB.ibWspChB.IsChecked = display;
                vc.Pause();
                if (display)
                {
                    CurrentMedia = vc;
                }
                else
                {
                    vc.Unload();
                    DeleteHighlightFrame();
                }
            }
            if (!display)
            {
                PlayAllVideos = false;
            }
            //DScon
            foreach (DScon dc in DShowCollection)
            {
                dc.Thumbnail.MediaConTB.ibWspChB.IsChecked = display;
                dc.Pause();
                if (display)
                {
                    CurrentMedia = dc;
                }
                else
                {
                    dc.Unload();
                    DeleteHighlightFrame();
                }
            }
            if (!display)
            {
                PlayAllVideos = false;
            }

            TreeViewMatch();
        }

        /// <summary>
        /// Flips every image's workspace box. The window's all-images box is cleared first because
        /// the set is no longer uniform. Shown images become current one after another and hidden
        /// ones are unloaded. CheckForMediaInWsp clears current if no media of any kind is left in
        /// the workspace. The slide show is stopped.
        /// </summary>
        public void InvertImgSel()
        {
            _mWnd.allImgInWspChB.IsChecked = false;
            foreach (Imagecon ic in ImageCollection)
            {
                // An indeterminate (null) box stays null, because ! on a bool? null gives null. It
                // then fails the == true test below and the image is unloaded.
                ic.Thumbnail.MediaConTB.ibWspChB.IsChecked = !ic.Thumbnail.MediaConTB.ibWspChB.IsChecked;
                if (ic.Thumbnail.MediaConTB.ibWspChB.IsChecked == true)
                {
                    CurrentMedia = ic;
                }
                else
                {
                    ic.Unload();
                }
            }
            CheckForMediaInWsp();
            SlideShow = false;
            TreeViewMatch();
        }

        /// <summary>
        /// Flips only the in-stack boxes; workspace state and current media are untouched.
        /// </summary>
        public void InvertStackSel()
        {
            foreach (Imagecon ic in ImageCollection)
            {
                ic.Thumbnail.MediaConTB.inStackChB.IsChecked = !ic.Thumbnail.MediaConTB.inStackChB.IsChecked;
            }
        }

        /// <summary>
        /// Walks MediaCollection filtered by type, so both video kinds are flipped together in load
        /// order.
        /// </summary>
        public void InvertVidSel()
        {
            _mWnd.allVidInWspChB.IsChecked = false;
            foreach(Mediacon m in MediaCollection)
            {
                if (m.MedType == MediaType.MFVideo ||
                    m.MedType == MediaType.DSVideo)
                {
                    m.Thumbnail.MediaConTB.ibWspChB.IsChecked = !m.Thumbnail.MediaConTB.ibWspChB.IsChecked;
                    if (m.Thumbnail.MediaConTB.ibWspChB.IsChecked == true)
                    {
                        CurrentMedia = m;
                    }
                    else
                    {
                        m.Unload();
                    }
                }
            }
            CheckForMediaInWsp();
            TreeViewMatch();
        }

        /// <summary>
        /// Same flip for cameras, also clearing the window's all-cameras box first.
        /// </summary>
        public void InvertCamSel()
        {
            _mWnd.allCamInWspChB.IsChecked = false;
            foreach (Cameracon cc in CameraCollection)
            {
                cc.Thumbnail.MediaConTB.ibWspChB.IsChecked = !cc.Thumbnail.MediaConTB.ibWspChB.IsChecked;
                if (cc.Thumbnail.MediaConTB.ibWspChB.IsChecked == true)
                {
                    CurrentMedia = cc;
                }
                else
                {
                    cc.Unload();
                }
            }
            CheckForMediaInWsp();
            TreeViewMatch();
        }

        /// <summary>
        /// b stays true unless some media of any kind has its workspace box checked. Only then is
        /// current cleared, and the null setter unloads every media.
        /// </summary>
        private void CheckForMediaInWsp()
        {
            bool b = true;
            foreach (Mediacon m in MediaCollection)
            {
                if (m.Thumbnail.MediaConTB.ibWspChB.IsChecked == true)
                {
                    b = false;
                }
            }
            if (b)
            {
                CurrentMedia = null;
                DeleteHighlightFrame();
            }
        }

        /// <summary>
        /// Like AllVideosInWorkspace for images, but nothing is paused and the slide show flag is
        /// left as it is. When showing, the last image ends as current.
        /// </summary>
        public void AllImagesInWorkspace(bool display)
        {
            foreach (Imagecon ic in ImageCollection)
            {
                ic.Thumbnail.MediaConTB.ibWspChB.IsChecked = display;
                if (display)
                {
                    CurrentMedia = ic;
                }
                else
                {
                    ic.Unload();
                    DeleteHighlightFrame();
                }
            }

            TreeViewMatch();
        }

        /// <summary>
        /// Sets every image's in-stack box without touching the workspace.
        /// </summary>
        public void AllImagesInStack(bool inStack)
        {
            foreach (Imagecon ic in ImageCollection)
            {
                ic.Thumbnail.MediaConTB.inStackChB.IsChecked = inStack;
            }
        }

        /// <summary>
        /// Same as AllImagesInWorkspace for cameras: when showing, the last camera ends current;
        /// when hiding, each is unloaded.
        /// </summary>
        public void AllICamsInWorkspace(bool display)
        {
            foreach (Cameracon cc in CameraCollection)
            {
                cc.Thumbnail.MediaConTB.ibWspChB.IsChecked = display;
                if (display)
                {
                    CurrentMedia = cc;
                }
                else
                {
                    cc.Unload();
                    DeleteHighlightFrame();
                }
            }

            TreeViewMatch();
        }

        public void OnRecordAllCameras()
        {
            // Each call toggles recording of all cameras: on sends PlayPause, off sends Stop.
            _recordAllCameras = !_recordAllCameras;
            foreach (Cameracon c in CameraCollection)
            {
                if (_recordAllCameras)
                {
                    c.OnCommand(CamCommand.PlayPause);
                }
                else
                {
                    c.OnCommand(CamCommand.Stop);
                }
            }
        }

        /// <summary>
        /// A camera whose Initial flag is set ignores the click and does not become current; any
        /// other thumbnail click makes its container current.
        /// </summary>
        private void MediaContainerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Thumb t = (Thumb)sender;
            Cameracon cCon = t.MCon as Cameracon;
            if (cCon != null && cCon.Initial)
            {
                return;
            }
            CurrentMedia = t.MCon;
        }

        /// <summary>
        /// Sets or clears the highlight on every container, so only the one with the matching id is
        /// marked. Its control bar shows only while the window's ViewVideoCtrl is on.
        /// </summary>
        private void HighlightFocus(int id)
        {
            foreach (Mediacon m in MediaCollection)
            {
                m.HighlightFocus(m.MediaID == id);
                m.ShowBar((m.MediaID == id) && _mWnd.ViewVideoCtrl);
            }
        }

        /// <summary>
        /// With null it clears the status text and frame, then unfocuses and unloads every media.
        /// Otherwise it highlights the container, shows its name, selects its tree row, draws the
        /// frame in Move mode, and focuses it through SetFocus.
        /// </summary>
        private void OnCurrentMediaChanged()
        {
            if (CurrentMedia == null)
            {
                _mWnd.currMediaSb.Content = string.Empty;
                DeleteHighlightFrame();
                foreach (Mediacon m in MediaCollection)
                {
                    m.SetFocus(false, false);
                    m.Unload();
                }
                return;
            }
            int id = _currentMedia.MediaID;
            HighlightFocus(id);
            _mWnd.currMediaSb.Content = "Active Media: " + CurrentMedia.MediaName;
            SelectTreeViewItem(CurrentMedia.MediaID);

            if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
            {
                CreateHighlightFrame();
            }

            // With Alt held on a media already in the workspace, the view zooms to it and SetFocus
            // is skipped. The overlay and the other containers' focus are then left as they were.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (_currentMedia.Thumbnail.MediaConTB.ibWspChB.IsChecked == true)
                {
                    _mWnd.WSpace.ZoomToMedia();
                }
                else
                {
                    SetFocus(id);
                }
            }
            else
            {
                SetFocus(id);
            }
        }

        /// <summary>
        /// Public focus step, also used by ContextMiClick with an id. Selects the tree row, focuses
        /// the matching container and unfocuses the rest, stopping their histograms. If
        /// CurrentMedia is still null, it is set here to the match. That re-enters
        /// OnCurrentMediaChanged, and so this method, before this loop continues.
        /// </summary>
        public void SetFocus(int id)
        {
            // Activates the plotter and clears the overlay before focus changes; the overlay is
            // rebuilt at the end.
            _mWnd.WSpace.SetPlotterActive(PlotterActive.True);
            _mWnd.WSpace.ClearOverlay();
            bool notInWsp = false;
            SelectTreeViewItem(id);
            foreach (Mediacon m in MediaCollection)
            {
                if (m.MediaID == id)
                {
                    if (CurrentMedia == null)
                    {
                        CurrentMedia = m;
                    }

                    // notInWsp is true when the panel is not yet in the workspace.
                    // In that case the container is focused with SetFocus(true, true) and the plot
                    // zooms to fill further down. Otherwise the panel is only brought to the
                    // front, and only in Move mode.
                    notInWsp = !m.VPanel.InWorkspace;
                    switch (m.MedType)
                    {
                        default:
                            break;
                        case MediaType.Image:
                            if (notInWsp)
                            {
                                m.SetFocus(true, true);
                            }
                            else
                            {
                                if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
                                {
                                    m.VPanel.BringToFront(_mWnd.WSpace.MainPlotter);
                                }
                                // Only an image already in the workspace is re-rendered here.
                                m.RenderImage();
                            }
                            break;
                        case MediaType.MFVideo:
                            if (notInWsp)
                            {
                                m.SetFocus(true, true);
                            }
                            else
                            {
                                if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
                                {
                                    m.VPanel.BringToFront(_mWnd.WSpace.MainPlotter);
                                }
                            }
                            // The histogram is started only for MFVideo containers, whether or not
                            // they were already in the workspace.
                            m.StartHistogram();
                            break;
                        case MediaType.DSVideo:
                            if (notInWsp)
                            {
                                m.SetFocus(true, true);
                            }
                            else
                            {
                                if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
                                {
                                    m.VPanel.BringToFront(_mWnd.WSpace.MainPlotter);
                                }
                            }
                            break;
                        case MediaType.Camera:
                            if (notInWsp)
                            {
                                m.SetFocus(true, true);
                            }
                            else
                            {
                                if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
                                {                                    
                                    m.VPanel.BringToFront(_mWnd.WSpace.MainPlotter);
                                }
                            }
                            break;
                    }
                }
                else
                {
                    m.SetFocus(false, false);
                    m.StopHistogram();
                }
            }

            // Shows the info text of whatever is current after the loop, which may not be the
            // media with this id.
            if (CurrentMedia != null)
            {
                _mWnd.MediaNfo.infoText.Text = CurrentMedia.InfoString;
            }
            // The plot zooms to fill only when the focused media had not been in the workspace.
            if (notInWsp)
            {
                _mWnd.WSpace.ZoomToFill();
            }
            _mWnd.WSpace.ClearOverlay();
            _mWnd.WSpace.AddOverlay();
        }

        /// <summary>
        /// Walks from the check box up through Grid and Border to MediaConToolBar. It makes that
        /// container current, even on an uncheck, and then copies the new state to the tree check
        /// box with the same id.
        /// </summary>
        private void MediaContainerActiveChBClick(object sender, RoutedEventArgs e)
        {
            CheckBox c = (CheckBox)sender;
            Grid g = (Grid)c.Parent;
            Border b = (Border)g.Parent;
            MediaConToolBar m = (MediaConToolBar)b.Parent;
            CurrentMedia = m.MCon;
            foreach (CheckBox cb in _treeViewItemChBCollection)
            {
                if ((int)cb.Tag == m.MCon.MediaID)
                {
                    cb.IsChecked = c.IsChecked;
                }
            }
        }

        /// <summary>
        /// A press with Ctrl held, or in a mode other than Move, is ignored, so no drag starts and
        /// current does not change.
        /// </summary>
        private void MediaViewPanelMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) ||
                Keyboard.IsKeyDown(Key.RightCtrl))
            {
                return;
            }

            if (_mWnd.ModeCtrl.Mode != PlotterMode.Move)
            {
                return;
            }
            
            ViewPanel vp = (ViewPanel)sender;
            CurrentMedia = vp.MediaCon;
            Point sPt = e.GetPosition(_mWnd.WSpace.MainPlotter);
            // The press point is converted from screen to plotter data coordinates so that it
            // matches vp.Position.
            _mouseDown = _mWnd.WSpace.MainPlotter.Transform.ScreenToData(sPt);
            vp.BringToFront(_mWnd.WSpace.MainPlotter); //Bring element to front, so you can also drag from under other elements
            _mWnd.WSpace.ClearOverlay();
            _mWnd.WSpace.AddOverlay();

            _dragging = true;
            _mWnd.Cursor = Cursors.Hand;

            // Turns the grab point into an offset from the panel's corner. Grabbing at (12, 8) on
            // a panel at (10, 5) stores (2, 3).
            _mouseDown.X -= vp.Position.X;
            _mouseDown.Y -= vp.Position.Y;
            // Capturing the mouse keeps MouseMove and MouseUp coming to this panel when the cursor
            // leaves it.
            vp.CaptureMouse();
        }
        
        /// <summary>
        /// The new position is the cursor in data space minus the stored offset. A cursor at (20,
        /// 14) with offset (2, 3) puts the panel at (18, 11). The calibration ratio goes to
        /// SetPosition and the frame follows.
        /// </summary>
        private void MediaViewPanelMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            if (_mWnd.ModeCtrl.Mode != PlotterMode.Move)
            {
                return;
            }

            ViewPanel vp = (ViewPanel)sender;
            Point ePt = e.GetPosition(_mWnd.WSpace.MainPlotter);
            ePt = _mWnd.WSpace.MainPlotter.Transform.ScreenToData(ePt);
            ePt.X -= _mouseDown.X;
            ePt.Y -= _mouseDown.Y;
            vp.SetPosition(ePt, _mWnd.CalWnd.Ratio);
            UpdateHighlightFrame();
        }
        
        /// <summary>
        /// Ends any drag. Capture is released only while the mode is Move, the mode in which it was
        /// taken.
        /// </summary>
        private void MediaViewPanelMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            _mWnd.Cursor = Cursors.Arrow;
            if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
            {
                ViewPanel vp = (ViewPanel)sender;
                vp.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Redraws the frame from the panel's position to the far corner at pixel size times the
        /// calibration ratio. A 640x480 media at ratio 0.5 placed at (10, 20) gives corner (330,
        /// 260). In Move mode it expects _activeHighlightFrame to exist.
        /// </summary>
        public void UpdateHighlightFrame()
        {
            Mediacon m = CurrentMedia;
            if (m == null)
            {
                return;
            }
            if (_mWnd.ModeCtrl.Mode == PlotterMode.Move)
            {
                _activeHighlightFrame.SetStart(m.VPanel.Position);
                _activeHighlightFrame.OnMouseMove(new Point(m.VPanel.Position.X + (m.PixelWidth * _mWnd.CalWnd.Ratio),
                m.VPanel.Position.Y + (m.PixelHeight * _mWnd.CalWnd.Ratio)));
            }
        }

        /// <summary>
        /// Replaces any frame with a new red Selection around the current media, using the same
        /// corner rule as UpdateHighlightFrame. With nothing current it returns before touching the
        /// old frame.
        /// </summary>
        private void CreateHighlightFrame()
        {
            if (CurrentMedia == null)
            {
                return;
            }
            Mediacon m = CurrentMedia;
            
            DeleteHighlightFrame();
            
            _activeHighlightFrame = new Selection(_mWnd.WSpace.MainPlotter,
                m.VPanel.Position, false);
            _activeHighlightFrame.OnMouseMove(new Point(m.VPanel.Position.X + (m.PixelWidth * _mWnd.CalWnd.Ratio), 
                m.VPanel.Position.Y + (m.PixelHeight * _mWnd.CalWnd.Ratio)));
            _activeHighlightFrame.SetColor(Brushes.Red, 1d, 3d);
        }

        /// <summary>
        /// Safe to call repeatedly. Nulling the field makes later calls and CreateHighlightFrame
        /// skip the disposed frame.
        /// </summary>
        private void DeleteHighlightFrame()
        {
            if (_activeHighlightFrame != null)
            {
                _activeHighlightFrame.Dispose();
                _activeHighlightFrame = null;
            }
        }

        /// <summary>
        /// Stops the container's own thumbnail slide show that VideoThumbMouseEnter started.
        /// </summary>
        private void VideoThumbMouseLeave(object sender, MouseEventArgs e)
        {
            Thumb t = (Thumb)sender;
            t.MCon.StopSlideShow();
        }

        private void VideoThumbMouseEnter(object sender, MouseEventArgs e)
        {
            Thumb t = (Thumb)sender;
            t.MCon.StartSlideShow();
        }

        /// <summary>
        /// Counts only Thumb children, so the index matches a position in the typed collection as
        /// long as panel order equals collection order. Swap rebuilds the image and camera panels
        /// from their collections to keep that true; the video panel holds both video types and
        /// is reordered in place. Returns -1 when nothing is focused or the type has no panel.
        /// </summary>
        private int GetActiveContainerIndex(MediaFileType type)
        {
            int i = 0;
            UIElementCollection uiec = null;
            switch (type)
            {
                case MediaFileType.Image:
                    uiec = _mWnd.imageSP.Children;
                    break;
                case MediaFileType.Video:
                    uiec = _mWnd.fileSP.Children;
                    break;
                case MediaFileType.Camera:
                    uiec = _mWnd.cameraSP.Children;
                    break;
            }
            if (uiec == null)
            {
                return -1;
            }
            foreach (UIElement ui in uiec)
            {
                if (ui is Thumb)
                {
                    // The first focused thumb wins; non-Thumb children are skipped and do not
                    // advance i.
                    if (((Thumb)ui).MCon.IsFocused) return i;
                    i++;
                }
            }
            return -1;
        }

        /// <summary>
        /// source and dest must be valid indexes, and callers pass neighbours. For images and
        /// cameras the list entries are swapped and the panel is cleared and rebuilt from the list,
        /// unfocusing every container. The container that was at source is then refocused.
        /// </summary>
        private void Swap(int source, int dest, MediaFileType type)
        {
            switch (type)
            {
                default:
                    return;
                case MediaFileType.Image:
                    Imagecon ic = ImageCollection[source];
                    ImageCollection[source] = ImageCollection[dest];
                    ImageCollection[dest] = ic;
                    _mWnd.imageSP.Children.Clear();
                    foreach (Imagecon ic1 in ImageCollection)
                    {
                        ic1.SetFocus(false, false);
                        _mWnd.imageSP.Children.Add(ic1.Thumbnail);
                    }
                    // ic is the image that was at source and now sits at dest, so focus follows
                    // the moved image.
                    ic.SetFocus(true, true);
                    break;
                case MediaFileType.Video:
                    // Media Foundation and DirectShow videos share the panel, so the focused
                    // thumbnail is moved there, one place towards dest.
                    UIElement vt = _mWnd.fileSP.Children[source];
                    _mWnd.fileSP.Children.RemoveAt(source);
                    _mWnd.fileSP.Children.Insert(dest, vt);
                    break;
                case MediaFileType.Camera:
                    Cameracon cc = CameraCollection[source];
                    CameraCollection[source] = CameraCollection[dest];
                    CameraCollection[dest] = cc;
                    _mWnd.cameraSP.Children.Clear();
                    foreach (Cameracon cc1 in CameraCollection)
                    {
                        cc1.SetFocus(false, false);
                        _mWnd.cameraSP.Children.Add(cc1.Thumbnail);
                    }
                    cc.SetFocus(true, true);
                    break;
            }
        }

        /// <summary>
        /// i is -1 when no image is focused and 0 when the focused one is first; both leave the
        /// order unchanged.
        /// </summary>
        public void ShiftImgUp()
        {
            if (ImageCollection == null || ImageCollection.Count == 0)
            {
                return;
            }
            int i = GetActiveContainerIndex(MediaFileType.Image);
            if (i > 0)
            {
                this.Swap(i, i-1, MediaFileType.Image);
            }
        }

        /// <summary>
        /// Moves down only for i from 0 to Count - 2. With 3 images, positions 0 and 1 move down,
        /// while 2 and -1 do nothing.
        /// </summary>
        public void ShiftImgDown()
        {
            if (ImageCollection == null || ImageCollection.Count == 0)
            {
                return;
            }
            int i = GetActiveContainerIndex(MediaFileType.Image);
            if (i < ImageCollection.Count - 1 && i >= 0)
            {
                Swap(i, i+1, MediaFileType.Image);
            }
        }

        /// <summary>
        /// Counts both video lists together because both kinds share fileSP.
        /// </summary>
        public void ShiftVideoUp()
        {
            if (VideoCollection.Count + DShowCollection.Count == 0)
            {
                return;
            }
            int i = GetActiveContainerIndex(MediaFileType.Video);
            if (i > 0)
            {
                Swap(i, i - 1, MediaFileType.Video);
            }
        }

        /// <summary>
        /// Upper bound is the combined video count minus one, matching positions in the shared
        /// panel.
        /// </summary>
        public void ShiftVideoDown()
        {
            if (VideoCollection.Count + DShowCollection.Count == 0)
            {
                return;
            }
            int i = GetActiveContainerIndex(MediaFileType.Video);
            if (i < VideoCollection.Count + DShowCollection.Count - 1 && i >= 0)
            {
                Swap(i, i + 1, MediaFileType.Video);
            }
        }

        /// <summary>
        /// Same rule as ShiftImgUp for the camera panel.
        /// </summary>
        public void ShiftCameraUp()
        {
            if (CameraCollection == null || CameraCollection.Count == 0)
            {
                return;
            }
            int i = GetActiveContainerIndex(MediaFileType.Camera);
            if (i > 0)
            {
                Swap(i, i - 1, MediaFileType.Camera);
            }
        }

        /// <summary>
        /// Same bounds as ShiftImgDown, checked against CameraCollection.
        /// </summary>
        public void ShiftCameraDown()
        {
            if (CameraCollection == null || CameraCollection.Count == 0)
            {
                return;
            }
            int i = GetActiveContainerIndex(MediaFileType.Camera);
            if (i < CameraCollection.Count - 1 && i >= 0)
            {
                Swap(i, i + 1, MediaFileType.Camera);
            }
        }
        
        /// <summary>
        /// Returns true when removal may go on. With single set, only cam is checked, or without cam
        /// CurrentMedia when it is a Cameracon. Without single, every camera is checked. info is
        /// assigned a warning for running cameras and gets a warning for recording cameras appended.
        /// </summary>
        public bool CheckBeforeCamRemove(ref string info, bool single, Cameracon cam = null)
        {
            List<string> idle = new List<string>();
            List<string> rec = new List<string>();
            bool b = true;
            if (single)
            {
                // as binds tighter than ??, so this is cam if given, else CurrentMedia when it is
                // a Cameracon, else null. With null nothing is listed and the check passes.
                Cameracon cc = cam ?? CurrentMedia as Cameracon;
                if (cc != null)
                {
                    // RecIdleRunning counts as running, and RecActive or RecReady count as
                    // recording; any other state lets removal go on.
                    if (cc.CamState == CameraconState.RecIdleRunning)
                    {
                        idle.Add(cc.MediaName);
                    }
                    if (cc.CamState == CameraconState.RecActive ||
                        cc.CamState == CameraconState.RecReady)
                    {
                        rec.Add(cc.MediaName);
                    }
                }
            }
            else //remove all
            {
                foreach (Cameracon cc in CameraCollection)
                {
                    if (cc.CamState == CameraconState.RecIdleRunning)
                    {
                        idle.Add(cc.MediaName);
                    }
                    if (cc.CamState == CameraconState.RecActive ||
                        cc.CamState == CameraconState.RecReady)
                    {
                        rec.Add(cc.MediaName);
                    }
                }
            }
            string s = string.Empty;
            // Names are joined with ", ". Two running cameras A and B give "Cameras A, B are still
            // running, ...".
            if (idle.Count > 0)
            {
                for (int j = 0; j < idle.Count; j++)
                {
                    s += idle[j];
                    if (j < idle.Count - 1)
                    {
                        s += ", ";
                    }
                }
                if (idle.Count == 1)
                {
                    info = "Camera " + s +
                        " is still running, is strongly recommended to stop it first! ";
                }
                else
                {
                    info = "Cameras " + s +
                        " are still running, is strongly recommended to stop them first! ";
                }

                b = false;
            }
            if (rec.Count > 0)
            {
                for (int j = 0; j < rec.Count; j++)
                {
                    s += rec[j];
                    if (j < rec.Count - 1)
                    {
                        s += ", ";
                    }
                }
                if (rec.Count == 1)
                {
                    info += "Camera " + s +
                        " is still recording or is recording ready, is strongly recommended to stop it first! ";
                }
                else
                {
                    info += "Cameras " + s +
                       " are still recording or are recording ready, is strongly recommended to stop them first! ";
                }

                b = false;
            }
            return b;
        }

        /// <summary>
        /// Removes one container, by default the current one. For cameras, it first runs
        /// CheckBeforeCamRemove in single mode and stops with a warning if that fails. Then it
        /// picks a neighbour as current, takes the container out of its panel, list, tree and
        /// MediaCollection, detaches handlers and disposes it.
        /// </summary>
        public void RemoveMedia(Mediacon mc)
        {
            if (mc == null)
            {
                mc = CurrentMedia;
            }

            if (mc == null)
            {
                return;
            }
            StackPanel sp;
            switch(mc.MedType)
            {
                // Any kind not named here, images included, is looked for in imageSP.
                default:
                    sp = _mWnd.imageSP;
                    break;
                case MediaType.MFVideo:
                case MediaType.DSVideo:
                    sp = _mWnd.fileSP;
                    break;
                case MediaType.Camera:
                    sp = _mWnd.cameraSP;
                    break;
            }

            if (mc.MedType == MediaType.Camera)
            {
                string s = string.Empty;
                if (!CheckBeforeCamRemove(ref s, true))
                {
                    Message.Warning(s);
                    return;
                }
            }
            DeleteHighlightFrame();
            // Before removal, the next thumbnail in the same panel becomes current, or the
            // previous one when this is last. A lone thumbnail leaves current as it is, for the
            // kind checks below to clear.
            int i = sp.Children.IndexOf(mc.Thumbnail);
            if (i < sp.Children.Count - 1)
            {
                Thumb t = (Thumb)sp.Children[i + 1];
                CurrentMedia = t.MCon;
            }
            else if (sp.Children.Count > 1)
            {
                Thumb t = (Thumb)sp.Children[i - 1];
                CurrentMedia = t.MCon;
            }
            
            // Detached early so the thumb stops reacting right away. RemoveMediaConEvents removes
            // it again below, and removing a handler that is no longer attached has no effect.
            mc.Thumbnail.MouseLeftButtonDown -= MediaContainerMouseLeftButtonDown;
            sp.Children.Remove(mc.Thumbnail);
            mc.Unload();

            // A camera is stopped and, if USB, destroyed before it leaves CameraCollection. Its
            // filter rack is unloaded afterwards.
            if (mc.MedType == MediaType.Camera)
            {
                mc.OnCommand(CamCommand.Stop);
                if (((Cameracon)mc).CamType == CameraType.USB)
                {
                    ((Cameracon)mc).Destroy();
                }
                CameraCollection.Remove((Cameracon)mc);
                if (CameraCollection.Count == 0)
                {
                    CurrentMedia = null;
                }
                mc.UnloadFilterRack();
            }
            // For images, current is cleared once no image is left.
            if (mc.MedType == MediaType.Image)
            {
                ImageCollection.Remove((Imagecon)mc);
                if (ImageCollection.Count == 0 && VideoCollection.Count == 0)
                {
                    CurrentMedia = null;
                }
                mc.UnloadFilterRack();
                if (ImageCollection.Count == 0)
                {
                    CurrentMedia = null;
                }
            }
            if (mc.MedType == MediaType.MFVideo)
            {
                VideoCollection.Remove((Videocon)mc);
                // Both video types share the panel, so current is cleared only with no video left.
                if (VideoCollection.Count + DShowCollection.Count == 0)
                {
                    CurrentMedia = null;
                }
            }
            if (mc.MedType == MediaType.DSVideo)
            {
                DShowCollection.Remove((DScon)mc);
                if (VideoCollection.Count + DShowCollection.Count == 0)
                {
                    CurrentMedia = null;
                }
            }
            
            TreeViewItem findTvi = null;
            // The row is removed from whichever ItemsControl is its parent, so one loop serves
            // every branch.
            foreach (TreeViewItem tvi in _tviCollection)
            {
                if ((int)tvi.Tag == mc.MediaID)
                {
                    ItemsControl parentItem = tvi.Parent as ItemsControl;
                    if (parentItem != null)
                    {
                        parentItem.Items.Remove(tvi);
                    }
                    findTvi = tvi;
                }
            }
            _tviCollection.Remove(findTvi);

            // Breaking right after Remove is needed, because continuing a foreach over a list
            // changed inside it throws.
            foreach (CheckBox cb in _treeViewItemChBCollection)
            {
                if ((int)cb.Tag == mc.MediaID)
                {
                    _treeViewItemChBCollection.Remove(cb);
                    break;
                }
            }

            MediaCollection.Remove(mc);
            RemoveMediaConEvents(mc);
            mc.Dispose();
            mc = null;

            // Once nothing is left at all, the frame goes and the histogram is reset.
            if (MediaCollection.Count == 0)
            {
                DeleteHighlightFrame();
                _mWnd.Hist.Reset();
            }
        }

        /// <summary>
        /// Null gives Cancel. An unchanged image gives No, so it can be removed without a question.
        /// A changed one gives the user's Yes, No or Cancel.
        /// </summary>
        public MessageBoxResult AskForSave(Imagecon ic)
        {
            if (ic == null)
            {
                return MessageBoxResult.Cancel;
            }
            if (ic.IsChanged)
            {
                return Message.QuestionYNC("Save " + ic.MediaName + "?");
            }
            return MessageBoxResult.No;
        }

        /// <summary>
        /// With stack true, deletes only images whose in-stack box is checked, without asking. With
        /// false, deletes every image and asks first when some are changed; for example, 2 changed
        /// images make the question start with "2 unsaved images". Returns false only when the user
        /// answers No.
        /// </summary>
        public bool OnSnapsDelete(bool stack)
        {
            List<Imagecon> iToDel = new List<Imagecon>();
            int unSaved = 0;
            foreach (Imagecon c in ImageCollection)
            {
                if (stack)
                {
                    if (c.Thumbnail.MediaConTB.inStackChB.IsChecked == true)
                    {
                        iToDel.Add(c);
                    }
                }
                else
                {
                    if (c.IsChanged)
                    {
                       unSaved++;
                    }
                    iToDel.Add(c);
                }
            }
            if (unSaved > 0 && Message.QuestionYN(unSaved + " unsaved images will be deleted and their changes will be discarded, continue anyway?")
                == MessageBoxResult.No)
            {
                return false;
            }
            // Deletion runs over the separate iToDel list because ImageCollection itself is
            // changed inside the loop.
            foreach (Imagecon ice in iToDel)
            {
                ImageCollection.Remove(ice);
                _mWnd.imageSP.Children.Remove(ice.Thumbnail);
                // One index j walks both tree lists. This relies on _tviCollection and
                // _treeViewItemChBCollection keeping the same order, as CreateTreeViewItem and the
                // loaders fill them one pair per media.
                for (int j = 0; j < _tviCollection.Count; j++)
                {
                    if ((int)_tviCollection[j].Tag == ice.MediaID)
                    {
                        _mWnd.imageTvi.Items.Remove(_tviCollection[j]);
                        _tviCollection.RemoveAt(j);
                    }
                    if ((int)_treeViewItemChBCollection[j].Tag == ice.MediaID)
                    {
                        _treeViewItemChBCollection.RemoveAt(j);
                    }
                }
                MediaCollection.Remove(ice);
                RemoveMediaConEvents(ice);
                ice.Dispose();
            }
            iToDel.Clear();
            iToDel = null;
            // Clears current if it was among the deleted images, then resets the window's boxes
            // and info text and stops the slide show.
            ForgetRemovedCurrent();
            _mWnd.allInStackChB.IsChecked = false;
            _mWnd.allImgInWspChB.IsChecked = false;
            _mWnd.MediaNfo.infoText.Text = string.Empty;
            DeleteHighlightFrame();
            SlideShow = false;
            return true;
        }

        /// <summary>
        /// Removes every video of both kinds without any unsaved-changes question.
        /// </summary>
        public void OnVideosDelete()
        {
            List<Mediacon> vToDel = new List<Mediacon>();
            foreach (Mediacon m in MediaCollection)
            {
                if (m.MedType == MediaType.MFVideo ||
                    m.MedType == MediaType.DSVideo)
                {
                    vToDel.Add(m);
                }
            }
            foreach (Mediacon vce in vToDel)
            {
                // The as casts give null for the other video kind, and List.Remove(null) finds
                // nothing and returns false, so each container leaves only its own list.
                VideoCollection.Remove(vce as Videocon);
                DShowCollection.Remove(vce as DScon);
                _mWnd.fileSP.Children.Remove(vce.Thumbnail);
                for (int j = 0; j < _tviCollection.Count; j++)
                {
                    if ((int)_tviCollection[j].Tag == vce.MediaID)
                    {
                        _mWnd.fileTvi.Items.Remove(_tviCollection[j]);
                        _tviCollection.RemoveAt(j);
                    }
                    if ((int)_treeViewItemChBCollection[j].Tag == vce.MediaID)
                    {
                        _treeViewItemChBCollection.RemoveAt(j);
                    }
                }
                MediaCollection.Remove(vce);
                RemoveMediaConEvents(vce);
                vce.Dispose();
            }
            vToDel.Clear();
            vToDel = null;
            ForgetRemovedCurrent();
            if (MediaCollection.Count == 0)
            {
                DeleteHighlightFrame();
            }
            _mWnd.allVidInWspChB.IsChecked = false;
            _mWnd.MediaNfo.infoText.Text = string.Empty;
            // Resetting the flag swaps the icon back to play; no videos remain to pause.
            PlayAllVideos = false;
        }

        /// <summary>
        /// Removes every camera in CameraCollection, USB ones included. It first checks all cameras
        /// at once and refuses with a warning if any is running or recording. Each camera is sent
        /// Stop while the deletion list is built. Returns true once all are gone.
        /// </summary>
        public bool OnIPCamerasDelete()
        {
            List<Cameracon> cToDel = new List<Cameracon>();
            string s = string.Empty;
            if (!CheckBeforeCamRemove(ref s, false))
            {
                Message.Warning(s);
                return false;
            }
            foreach (Cameracon c in CameraCollection)
            {
                cToDel.Add(c);
                c.OnCommand(CamCommand.Stop);
            }
            for (int i = 0; i < cToDel.Count; i++)
            {
                Cameracon cce = cToDel[i];
                CameraCollection.Remove(cce);
                _mWnd.cameraSP.Children.Remove(cce.Thumbnail);
                for (int j = 0; j < _tviCollection.Count; j++)
                {
                    if ((int)_tviCollection[j].Tag == cce.MediaID)
                    {
                        // IP and USB cameras sit under different branches.
                        ((ItemsControl)_tviCollection[j].Parent).Items.Remove(_tviCollection[j]);
                        _tviCollection.RemoveAt(j);
                    }

                    if ((int)_treeViewItemChBCollection[j].Tag == cce.MediaID)
                    {
                        _treeViewItemChBCollection.RemoveAt(j);
                    }
                }
                MediaCollection.Remove(cce);
                RemoveMediaConEvents(cce);
                cce.Dispose();
                cce = null;
                // Clearing the slot and then the list drops this method's references to the
                // disposed containers.
                cToDel[i] = null;
            }
            cToDel.Clear();
            cToDel = null;
            ForgetRemovedCurrent();
            if (MediaCollection.Count == 0)
            {
                DeleteHighlightFrame();
            }
            _mWnd.allCamInWspChB.IsChecked = false;
            _mWnd.MediaNfo.infoText.Text = string.Empty;
            PlayAllCameras = false;
            return true;
        }

        /// <summary>
        /// Once media are removed in bulk, a removed media does not stay current.
        /// </summary>
        private void ForgetRemovedCurrent()
        {
            if (CurrentMedia != null && !MediaCollection.Contains(CurrentMedia))
            {
                CurrentMedia = null;
            }
        }

        /// <summary>
        /// Entering Move mode draws the frame for the current media, and leaving Move mode removes
        /// it.
        /// </summary>
        public void OnMoveModeChanged(bool move)
        {
            if (move)
            {
                CreateHighlightFrame();
            }
            else
            {
                DeleteHighlightFrame();
            }
        }

        /// <summary>
        /// Advances through ImageCollection in list order and wraps around. If current is at index
        /// 1 of 3 it moves to index 2; from index 2, index 3 is past the end, so it goes back to 0.
        /// If the current media is not an image, the search runs off the end, i becomes Count + 1,
        /// and the show restarts at index 0.
        /// </summary>
        private void SlideShowTimerTick(object sender, EventArgs e)
        {
            if (CurrentMedia == null)
            {
                if (ImageCollection.Count > 0)
                {
                    // With nothing current, the show starts at the first image; with no images,
                    // the tick does nothing.
                    CurrentMedia = ImageCollection[0];
                }
            }
            // With no images there is nothing to show next.
            else if (ImageCollection.Count > 0)
            {
                int i = 0;
                foreach (Imagecon ic in ImageCollection)
                {
                    if (ic.MediaID == CurrentMedia.MediaID)
                    {
                        break;
                    }
                    i++;
                }
                i++;
                CurrentMedia = i < ImageCollection.Count ?
                    ImageCollection[i] : ImageCollection[0];
            }
        }
        
        /// <summary>
        /// Builds a tree row: a workspace check box and a label with the shortened name, each
        /// tagged with the controller's current MediaID. Callers must therefore raise MediaID
        /// first. The box is registered in _treeViewItemChBCollection here, while callers add the
        /// row to _tviCollection.
        /// </summary>
        private TreeViewItem CreateTreeViewItem(string fn, MediaType mType)
        {
            TreeViewItem tvi = new TreeViewItem();
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;
            CheckBox c = new CheckBox();
            _treeViewItemChBCollection.Add(c);
            c.Name = "InWspChB";
            c.ToolTip = "In Workspace";
            c.Tag = MediaID;
            sp.Children.Add(c);
            c.Click += WspChbClick;
            Label l = new Label();
            l.Content = (HelperClass.GetShortFileName(fn, 20));
            sp.Children.Add(l);
            tvi.Header = sp;
            tvi.Tag = MediaID;
            tvi.ToolTip = fn;
            ContextMenu cm = new ContextMenu();
            cm.Background = Brushes.Black;
            // Image and camera rows get a Filter Rack entry tagged with the id; other kinds skip
            // it.
            if (mType == MediaType.Camera || mType == MediaType.Image)
            {

                MenuItem fI = new MenuItem();
                fI.Icon = new Image() { Source = new BitmapImage(new Uri("Icons/colors-icon.png", UriKind.Relative)) };
                fI.Height = 22;
                fI.Header = "Filter Rack";
                fI.Tag = MediaID;
                fI.Click += FltMiClick;
                cm.Items.Add(fI);
            }
            // Only camera rows get Clone, and CloneMiClick relies on this when it casts to
            // Cameracon.
            if (mType == MediaType.Camera)
            {
                MenuItem ci = new MenuItem();
                ci.Icon = new Image() { Source = new BitmapImage(new Uri("Icons/copy.png", UriKind.Relative)) };
                ci.Height = 22;
                ci.Header = "Clone";
                ci.Tag = MediaID;
                ci.Click += CloneMiClick;
                cm.Items.Add(ci);
            }

            MenuItem m = new MenuItem();
            m.Icon = new Image() { Source = new BitmapImage(new Uri("Icons/delete.png", UriKind.Relative)) };
            m.Height = 22;
            m.Header = "Remove";
            // Remove carries no Tag; ContextMiClick reaches the id through the menu's
            // PlacementTarget row instead.
            m.Click += ContextMiClick;
            cm.Items.Add(m);
            tvi.ContextMenu = cm;
            return tvi;
        }

        /// <summary>
        /// Toggles the filter rack view of the media whose id is in the menu item's Tag, stopping
        /// at the first match.
        /// </summary>
        private void FltMiClick(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            int id = (int)mi.Tag;
            foreach (Mediacon m in MediaCollection)
            {
                if (m.MediaID == id)
                {
                    m.FltRackVisibility();
                    break;
                }
            }
        }

        /// <summary>
        /// Clones the camera with the tagged id through the same path as the thumbnail clone
        /// button.
        /// </summary>
        private void CloneMiClick(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            int id = (int)mi.Tag;
            foreach (Mediacon m in MediaCollection)
            {
                if (m.MediaID == id)
                {
                    OnIPCameraClone((Cameracon)m);
                    break;
                }
            }
        }

        /// <summary>
        /// Finds the row the menu opened on, focuses its media with SetFocus(id), and then acts on
        /// CurrentMedia. Videos and cameras go to RemoveMedia(null). For images AskForSave decides:
        /// Cancel keeps it, No removes it, and Yes saves through IOExt without removing.
        /// </summary>
        private void ContextMiClick(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            ContextMenu cm = (ContextMenu)mi.Parent;
            TreeViewItem tvi = (TreeViewItem)cm.PlacementTarget;
            int mediaID = (int)tvi.Tag;
            SetFocus(mediaID);
            switch (CurrentMedia.MedType)
            {
                default:
                    break;
                case MediaType.MFVideo:
                case MediaType.DSVideo:
                    RemoveMedia(null);
                    break;
                case MediaType.Image:
                    switch (AskForSave((Imagecon)CurrentMedia))
                    {
                        case MessageBoxResult.Cancel:
                            break;
                        case MessageBoxResult.No:
                            RemoveMedia(null);
                            break;
                        case MessageBoxResult.Yes:
                            _mWnd.IOExt.Save(_mWnd, true, MediaFileType.Image);
                            break;
                    }
                    break;
                case MediaType.Camera:
                    RemoveMedia(null);
                    break;
            }
        }

        /// <summary>
        /// Copies the tree box state to the thumbnail box. Setting IsChecked from code does not
        /// raise Click, so MediaContainerActiveChBClick does not run and current stays as it was.
        /// </summary>
        private void WspChbClick(object sender, RoutedEventArgs e)
        {
            CheckBox c = (CheckBox)sender;
            int id = (int)c.Tag;
            foreach (Mediacon m in MediaCollection)
            {
                if (m.MediaID == id)
                {
                    m.Thumbnail.MediaConTB.ibWspChB.IsChecked = c.IsChecked;
                }
            }
        }

        /// <summary>
        /// Selects the first row tagged with this id. Rows without a Tag are skipped, and a
        /// NullReferenceException during selection is logged and ends the search.
        /// </summary>
        private void SelectTreeViewItem(int mediaID)
        {
            foreach (TreeViewItem tv in _tviCollection)
            {
                if (tv.Tag != null && (int)tv.Tag == mediaID)
                {
                    try
                    {
                        tv.IsSelected = true;
                        break;
                    }
                    catch (NullReferenceException ex)
                    {
                        _mWnd.ALog.WriteError(ex.StackTrace);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// One-way sync from each thumbnail's workspace box to the tree boxes with the same id. It
        /// compares every media against every box.
        /// </summary>
        public void TreeViewMatch()
        {
            foreach (Mediacon m in MediaCollection)
            {
                foreach (CheckBox chb in _treeViewItemChBCollection)
                {
                    if ((int)chb.Tag == m.MediaID)
                    {
                        chb.IsChecked = m.Thumbnail.MediaConTB.ibWspChB.IsChecked;
                    }
                }
            }
        }

        /// <summary>
        /// PreviewMouseDown fires for any mouse button, so a right-click that opens the row's menu
        /// also makes its media current first.
        /// </summary>
        private void MediaTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem tvi = (TreeViewItem)sender;
            foreach (Mediacon m in MediaCollection)
            {
                if (m.MediaID == (int)tvi.Tag)
                {
                    CurrentMedia = m;
                    break;
                }
            }
        }
        #endregion
    }
}
