/*
 * Persists the application's state as XML files and restores it: the docking layout, workspaces of
 * images, videos and cameras with their filter racks, options and calibration, drawing overlays,
 * view settings, window positions, brushes, magnifier options, remembered folders, camera
 * connections and filter racks. The constructor of the single static instance derives the folders
 * under the roaming application data folder and reads the remembered paths. ReadWorkspace reads a
 * file twice. The first pass counts visible media and the saved stacking order, and the second
 * creates the media. MediaLoaded counts each one as it loads, and AllMediaLoaded then restacks
 * them through MediaOrder. The workspace, overlay, connection and filter rack readers act on
 * element names as they come, so they depend on the element order their writers produce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Microsoft.Research.DynamicDataDisplay.Charts.Shapes;
using Microsoft.Research.DynamicDataDisplay.DynamicObjects;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Win32;
using Bralator.Filters;
using Bralator.Media;

namespace Bralator
{
	/// <summary>
    /// Handles the application I/O specific tasks
	/// </summary>
	public sealed class IOExtender
	{
        // Public vars
        public MainWindow           MWnd;
        /// <summary>
        /// The EventHandler protocol for all media loaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void        AllMediaLoadedEventHandler(object sender, AllMediaLoadedEventArgs e);
        /// <summary>
        /// Triggered when all media items are loaded
        /// </summary>
        public event                AllMediaLoadedEventHandler AllMediaLoaded;

        // Properties
        public string AppDataPath
        {
            // Set by GetPath to a Bralator folder under the user's roaming application data
            // folder. The layout, settings, connection and filter rack files all live below it, so
            // every path in this class depends on it being set first.
            get; set;
        }
        public string LayoutDataPath
        {
            // AppDataPath plus Layout. ReadLayout and SaveLayout keep two files here: layout.xml,
            // the last saved arrangement, and defLayout.xml, the arrangement captured at the first
            // start.
            get; set;
        }
        public string InputVideoPath    
        { 
            // Folder of the first video picked in FileOpen. WritePath stores it in Path.xml and
            // ReadPath restores it, replacing a folder that no longer exists with DocumentsPath.
            get; set; 
        }
        public string OutputVideoPath    
        { 
            // Stored in and restored from Path.xml like the input folders; within this class only
            // ReadPath assigns it.
            get; set; 
        }
        public string InputImagePath 
        { 
            // Folder of the first image picked in FileOpen. It is also the starting folder of the
            // image save dialog in Save and of the overlay dialog in ReadOverlay.
            get; set; 
        }
        public string OutputImagePath
        { 
            get; set; 
        }
        public string InputWspPath
        { 
            // Folder of the first file picked with MediaFileType.All, whether that file is a
            // workspace, an image or a video. Save also starts its workspace save dialog here.
            get; set; 
        }
        public string OutputWspPath 
        { 
            get; set; 
        }
        public string DocumentsPath 
        { 
            // The user's Personal folder, which Windows shows as Documents. ReadPath falls back to
            // it for each remembered folder that no longer exists.
            get; set;
        }

        // Private vars
        private int _wspMediaToLoad;
        /// <summary>
        /// Counters for the workspace being loaded. _wspMediaToLoad is the number of visible media
        /// found by the first pass of ReadWorkspace, lowered by one for every visible media that
        /// fails. _wspMediaLoaded counts MediaLoaded calls. AllMediaLoaded is raised when the two
        /// become equal, and IOExtenderAllMediaLoaded then resets both to zero. Example: three
        /// visible media with one failing give a target of two, which is reached on the second
        /// load.
        /// </summary>
        private int _wspMediaLoaded;
        /// <summary>
        /// Saved stacking order, one MediaID per view panel, filled from the mediaid elements in
        /// the first pass. MediaOrder replays it and then clears it, and ReadWorkspace clears it
        /// again before each load.
        /// </summary>
        private readonly List<int> _mediaOrder = new List<int>();

        // Constructor
        private IOExtender()
        {
            // Runs once, from the static field initialiser, so the folder paths and the remembered
            // folders are in place before Instance can hand the object to any caller.
            GetPath();
        }

        // Get paths of general directories
        private void GetPath()
        {
            // Paths here are joined with literal backslashes, so they assume Windows separators.
            AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Bralator";
            LayoutDataPath = AppDataPath + "\\Layout";
            DocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // ReadPath has to come after the assignments above: it opens Path.xml under
            // AppDataPath and falls back to DocumentsPath for folders that are gone.
            ReadPath();
        }

        #region ' Construction '

            /// <summary>
            /// The constructor is private, so this field holds the only instance there is, and
            /// Instance returns it.
            /// </summary>
            private static readonly IOExtender _instance = new IOExtender();

			/// <summary>
			/// Public Instance property accessor 
			/// </summary>
			public static IOExtender Instance
			{
				get
				{
					return _instance;
				}
			}
		#endregion

        #region ' Event '

            /// <summary>
            /// Triggers the AllMediaLoaded event
            /// </summary>
            public void OnAllMediaLoaded()
            {
                // Generate event
                AllMediaLoadedEventArgs e = new AllMediaLoadedEventArgs();
                // The check skips the call when nothing has subscribed. ReadWorkspace attaches
                // IOExtenderAllMediaLoaded at its start, so during a workspace load there is at
                // least that handler.
                if (AllMediaLoaded != null)
                {
                    // Handlers run synchronously on the caller's thread, so
                    // IOExtenderAllMediaLoaded has finished restacking before this call returns.
                    AllMediaLoaded(this, e);   // Notify subscribers
                }
            }
        #endregion

        #region ' Layout save and load '

            /// <summary>
            /// Reads layoutt data
            /// </summary>
            public void ReadLayout(AvalonDock.DockingManager dm, bool dflt)
            {
                // Only missing files or folders and malformed XML are handled below; any other
                // exception from the docking manager reaches the caller.
                try
                {
                    // dflt true restores the arrangement captured at the first start, so the user
                    // can go back to the layout the window markup defines.
                    if (dflt)
                    {
                        // defLayout.xml is written only by the other branch, so this relies on at
                        // least one earlier call without dflt.
                        dm.RestoreLayout(LayoutDataPath + "\\defLayout.xml");
                    }
                    else
                    {
                        // At start-up, before a saved layout replaces it, the layout that
                        // MainWindow.xaml gives is kept once as the default.
                        if (!File.Exists(LayoutDataPath + "\\defLayout.xml"))
                        {
                            if (!Directory.Exists(LayoutDataPath)) Directory.CreateDirectory(LayoutDataPath);
                            dm.SaveLayout(LayoutDataPath + "\\defLayout.xml");
                        }
                        // layout.xml is the file SaveLayout writes, so this restores the
                        // arrangement saved last. It does not exist until SaveLayout has run once.
                        dm.RestoreLayout(LayoutDataPath + "\\layout.xml");
                    }
                }
                catch (FileNotFoundException)
                {
                    // Every handled failure only shows a warning and the method returns normally,
                    // so start-up carries on.
                    Message.Warning("Layout loading failed, default will be used.");
                }
                catch (DirectoryNotFoundException)
                {
                    Message.Warning("Layout loading failed, default will be used.");
                }
                catch (XmlException)
                {
                    // Malformed XML is reported with its own message, separate from a missing file
                    // or folder.
                    Message.Warning("Layout XML corrupted, default will be used.");
                }
            }
            /// <summary>
            /// Saves layout data
            /// </summary>
            public void SaveLayout(AvalonDock.DockingManager dm)
            {
                try
                {
                    // Creating the folder first lets the very first save succeed.
                    if (!Directory.Exists(LayoutDataPath)) Directory.CreateDirectory(LayoutDataPath);
                    // Only layout.xml is replaced; defLayout.xml stays as it was captured at
                    // start-up.
                    dm.SaveLayout(LayoutDataPath + "\\layout.xml");
                }
                catch (DirectoryNotFoundException)
                {
                    // Only a missing directory is handled; other errors from the docking manager
                    // reach the caller.
                    Message.Warning("Layout saving failed, missing directory.");
                }
            }
        #endregion  

        #region ' Workspace Handling '

            #region ' Load '
                /// <summary>
                /// Opens a file browser window and returns the selected file name
                /// </summary>
                /// <returns></returns>
                public string[] FileOpen(MediaFileType type)
                {
                    // Multiselect is on for every type, so callers get every chosen path and must
                    // handle more than one.
                    OpenFileDialog d = new OpenFileDialog {Multiselect = true};
                    // Each type sets its own filter and starts in its remembered folder, but only
                    // if that folder is set and still exists; otherwise the dialog picks its own
                    // start.
                    switch (type)
                    {
                        case MediaFileType.Video:
                            d.Filter = "Video Files (*.wmv;*.dvr-ms;*.mpeg;*.mpg;*.mp4;*.avi)|*.wmv;*.dvr-ms;*.mpeg;*.mpg;*.mp4;*.avi;" +
                                       "|All Files (*)|*";
                            if (!string.IsNullOrEmpty(InputVideoPath) && Directory.Exists(InputVideoPath)) d.InitialDirectory = InputVideoPath;
                            break;
                        case MediaFileType.Image:
                            d.Filter = "Image Files (*.bmp;*.jpg;*.jpeg;*.png;*.gif;*.tiff)|*.bmp;*.jpg;*.jpeg;*.png;*.gif;*tiff";
                            if (!string.IsNullOrEmpty(InputImagePath) && Directory.Exists(InputImagePath)) d.InitialDirectory = InputImagePath;
                            break;
                        case MediaFileType.All:
                            // The workspace format is the first filter, so with All the dialog
                            // shows workspaces first. Images and videos can still be picked
                            // through the other filters.
                            d.Filter = "Workspace (*.vmwsp) |*.vmwsp; " +
                                       "|Image Files (*.bmp;*.jpg;*.jpeg;*.png;*.gif;*.tiff)|*.bmp;*.jpg;*.jpeg;*.png;*.gif;*tiff;" +
                                       "|Video Files (*.wmv;*.dvr-ms;*.mpeg;*.mpg;*.mp4;*.avi)|*.wmv;*.dvr-ms;*.mpeg;*.mpg;*.mp4;*.avi;" +
                                       "|All Files (*)|*";
                            if (!string.IsNullOrEmpty(InputWspPath) && Directory.Exists(InputWspPath)) d.InitialDirectory = InputWspPath;
                            break;
                    }
                    // ShowDialog returns a nullable bool; comparing with true treats cancel and
                    // null alike.
                    if (d.ShowDialog()==true)
                    {
                        // Only the folder of the first selected file is remembered, since the
                        // dialog returns all selections from one folder.
                        switch (type)
                        {
                            case MediaFileType.Image:
                                InputImagePath = HelperClass.GetDirectory(d.FileNames[0]);
                                break;
                            case MediaFileType.Video:
                                InputVideoPath = HelperClass.GetDirectory(d.FileNames[0]);
                                break;
                            case MediaFileType.All:
                                InputWspPath = HelperClass.GetDirectory(d.FileNames[0]);
                                break;
                        }
                        // Full paths in dialog order. Cancel returns null, which callers must
                        // check for.
                        return d.FileNames;
                    }
                    else return null;
                }

                /// <summary>
                /// Reads workspace data from the specified file
                /// </summary>
                /// <param name="fn">File name</param>
                public void ReadWorkspace(string fn)
                {
                    // When ClearMedia returns false the load stops before anything is changed, so
                    // the current media stay.
                    if (!MWnd.ClearMedia()) return;
                    // Cleared here as well as in MediaOrder, because a load in which every visible
                    // media failed never calls MediaOrder.
                    _mediaOrder.Clear();
                    // The handler must be attached before the second pass, which can raise
                    // AllMediaLoaded from within this method.
                    AllMediaLoaded += IOExtenderAllMediaLoaded;

                    // Both steps run before any panel is placed. Positions were divided by the
                    // calibration ratio when saved, and the calibration elements come last in the
                    // file, so panels are placed before the calibration is read back.
                    MWnd.WSpace.ClearWorkspace();
                    MWnd.WSpace.ResetToPixels();

                    // A null XmlResolver keeps the reader from fetching external DTDs or entities
                    // named in the file. Each pass opens its own reader on the same file.
                    XmlTextReader reader = new XmlTextReader(fn);
                    reader.XmlResolver = null;
                    // A failure on the first Read is logged and shown, but the method goes on with
                    // the same reader.
                    try
                    {
                        // Init the XMLReader class
                        reader.Read();
                    }
                    catch (Exception ex)
                    {
                        MWnd.ALog.WriteError(ex.StackTrace);
                        Message.Error(ex.Message);
                    }

                    // Find out how many media are in the workspace file
                    while (reader.Read())
                    {
                        // The first pass only counts. Each imginwsp, vidinwsp or ipcaminwsp
                        // holding True adds one expected load, and each mediaid adds one entry to
                        // the saved order. Example: a hidden image, a visible image and a visible
                        // camera add 2 to _wspMediaToLoad.
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "imginwsp" || reader.Name == "vidinwsp" || reader.Name == "ipcaminwsp")
                        {
                            // bool.Parse accepts True or False in any letter case, as
                            // bool.ToString wrote them. Any other text throws, and nothing in this
                            // method catches it.
                            bool vpVis = bool.Parse(reader.ReadString());
                            if (vpVis) _wspMediaToLoad++;
                        }
                        if (reader.Name == "mediaid")
                        {
                            // The ids arrive in the plotter child order that SaveWorkspace
                            // recorded; int.Parse throws on text that is not a number.
                            _mediaOrder.Add(int.Parse(reader.ReadString()));
                        }
                    }
                    // Closing releases the file before the second reader opens it again from the
                    // start.
                    reader.Close();

                    XmlTextReader ireader = new XmlTextReader(fn);
                    ireader.XmlResolver = null;
                    try
                    {
                        // Init the XMLReader class
                        ireader.Read();
                    }
                    catch (Exception ex)
                    {
                        MWnd.ALog.WriteError(ex.StackTrace);
                        Message.Error(ex.Message);
                    }
                    // State carried between elements, because the loop sees a flat run of elements
                    // rather than nested records. inw keeps the last text read and holds an x
                    // coordinate until its y arrives. icon, vicon, camera and connection point at
                    // the media whose elements are being read.
                    string inw = string.Empty;
                    Imagecon icon = null;
                    Mediacon vicon = null;
                    Cameracon camera = null;
                    Connection connection = null;
                    // Default type until a vidtype element is read. The latest vidtype applies to
                    // every later video, so vidtype has to come before vidfilename, as
                    // SaveWorkspace writes it.
                    MediaType mtype = MediaType.AdHoc;

                    // Read the baby
                    while (ireader.Read())
                    {
                        ireader.MoveToElement();
                        if (ireader.ReadString() == string.Empty) continue;

                        #region ' Image '
                            if (ireader.Name == "imgfilename")
                            {
                                inw = ireader.ReadString();
                                // Cleared before the attempt, so a failed add leaves icon null,
                                // and the image elements that follow skip their work through their
                                // null checks.
                                icon = null;
                                try
                                {
                                    // An error from OnImageAdd is logged and shown, and reading
                                    // continues with the next element.
                                    icon = MWnd.MediaCtrl.OnImageAdd(inw);
                                }
                                catch (Exception ex)
                                {
                                    MWnd.ALog.WriteError(ex.StackTrace);
                                    Message.Error(ex.Message);
                                }
                            }
                            if (ireader.Name == "imginwsp")
                            {
                                inw = ireader.ReadString();
                                var vpVis = bool.Parse(inw);
                                // Images are reported loaded right here by calling OnMediaLoaded
                                // after MediaLoaded is subscribed; videos and cameras wait for
                                // their own event instead.
                                if (vpVis && icon != null)
                                {
                                    icon.MediaLoaded += MediaLoaded;
                                    icon.OnMediaLoaded(icon);
                                    icon.Thumbnail.MediaConTB.ibWspChB.IsChecked = true;
                                }
                                // A visible image that failed to load comes off the count of the
                                // first pass, which may then be reached.
                                else if (vpVis && --_wspMediaToLoad == _wspMediaLoaded) OnAllMediaLoaded();
                            }
                            
                            // The x text waits in inw until imgypos arrives, so imgxpos must come
                            // right before imgypos, with no other text-reading element between
                            // them.
                            if (ireader.Name == "imgxpos") inw = ireader.ReadString();
                            if (ireader.Name == "imgypos")
                            {
                                // The invariant culture matches the writer, so a stored 12.5
                                // parses the same on a system whose decimal separator is a comma.
                                var x = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                                inw = ireader.ReadString();
                                var y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                                Point position = new Point(x, y);
                                // A panel is positioned even when its image is hidden from the
                                // workspace; an image without a panel only skips the positioning.
                                if (icon != null && icon.VPanel != null)  icon.VPanel.SetPosition(position, 1);
                            }

                            if (ireader.Name == "imgfrname")
                            {
                                inw = ireader.ReadString();
                                // A rack name is written only for a named rack, so the rack window
                                // is made visible before LoadRack loads the named rack.
                                if (icon != null) icon.FltRack.Visibility = Visibility.Visible;
                                if (icon != null) icon.FltRack.LoadRack(inw);
                            }
                            if (ireader.Name == "imgfrbps")
                            {
                                inw = ireader.ReadString();
                                if (icon != null) icon.FltRack.genBypassChB.IsChecked = bool.Parse(inw);
                            }
                            if (ireader.Name == "imgfrmin")
                            {
                                inw = ireader.ReadString();
                                if (icon != null) icon.FltRack.Minimized = bool.Parse(inw);
                                HelperClass.DoEvents();
                                if (icon != null) icon.FltRack.SetState();
                            }
                            if (ireader.Name == "imgfrxpos")
                            {
                                inw = ireader.ReadString();
                                // Rack window coordinates are stored and restored as they are,
                                // without calibration scaling, unlike panel positions.
                                if (icon != null) icon.FltRack.Left = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            if (ireader.Name == "imgfrypos")
                            {
                                inw = ireader.ReadString();
                                if (icon != null) icon.FltRack.Top = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                                // imgfrypos is the last element written for an image that has a
                                // filter rack, so the reference is dropped here. For an image
                                // without a rack, icon keeps pointing at it until the next
                                // imgfilename drops it.
                                icon = null;
                            }
                        #endregion

                        #region ' Video '
                            if (ireader.Name == "vidtype")
                            {
                                inw = ireader.ReadString();
                                // The cast turns the stored int back into a MediaType without
                                // checking that it is a defined value.
                                mtype = (MediaType)int.Parse(inw);
                            }
                            if (ireader.Name == "vidfilename")
                            {
                                inw = ireader.ReadString();
                                // Cleared first so a failed add keeps no reference to the previous
                                // video; every later video element then skips itself through its
                                // null check.
                                vicon = null;
                                try
                                {
                                    vicon = MWnd.MediaCtrl.OnVideoFileAdd(inw, mtype);
                                }
                                catch (Exception ex)
                                {
                                    MWnd.ALog.WriteError("Loading " + inw + " failed! " + ex.Message);
                                    Message.Error(ex.Message);
                                    // continue goes on to the next node. The vidinwsp element that
                                    // follows then takes the failed video off the expected count.
                                    continue;
                                }
                            }
                            if (ireader.Name == "vidinwsp")
                            {
                                inw = ireader.ReadString();
                                var vpVis = bool.Parse(inw);
                                // Only subscribes here. The checkbox is ticked and the count
                                // raised in MediaLoaded, once the video reports that it has
                                // loaded. A visible video that failed to load comes off the count
                                // of the first pass, as an image does.
                                if (vpVis && vicon != null) vicon.MediaLoaded += MediaLoaded;
                                else if (vpVis && --_wspMediaToLoad == _wspMediaLoaded) OnAllMediaLoaded();
                            }

                            if (ireader.Name == "vidxpos")
                            {
                                // With no video, continue skips reading the x value, and vidypos
                                // is skipped the same way, so the stale text in inw is never
                                // parsed.
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                            }
                            if (ireader.Name == "vidypos")
                            {
                                if (vicon == null) continue;
                                // x comes from the text that vidxpos kept, and y is read from this
                                // element.
                                var x = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                                inw = ireader.ReadString();
                                var y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                                var position = new Point(x, y);
                                if (vicon != null && vicon.VPanel != null) vicon.VPanel.SetPosition(position, 1);
                            }
                            if (ireader.Name == "vidposition")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                // The position is only recorded here. MediaOrder seeks MFVideo
                                // media to DesiredPosition once all visible media have loaded.
                                vicon.DesiredPosition = ToTimeSpan(inw);
                            }
                            if (ireader.Name == "vidrepmode")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                // The int becomes a RepeatMode without range checks.
                                vicon.RepMode = (RepeatMode)int.Parse(inw);
                                // MedType decides which concrete class the media is cast to. Any
                                // type other than the two named here skips the bar update.
                                switch (vicon.MedType)
                                {
                                    case MediaType.DSVideo:
                                        DScon d = (DScon)vicon;
                                        d.VidBar.Repeat();
                                        d.VidBar.Repeat();
                                        break;
                                    case MediaType.MFVideo:
                                        Videocon v = (Videocon)vicon;
                                        v.VidBar.Repeat();
                                        v.VidBar.Repeat();
                                        break;
                                }
                            }

                            if (ireader.Name == "vidfrname")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                // Videos open their rack with Show, whereas images set Visibility
                                // directly.
                                vicon.FltRack.Show();
                                vicon.FltRack.LoadRack(inw);
                            }
                            if (ireader.Name == "vidfrbps")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                if (vicon != null) vicon.FltRack.genBypassChB.IsChecked = bool.Parse(inw);
                            }
                            if (ireader.Name == "vidfrmin")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                vicon.FltRack.Minimized = bool.Parse(inw);
                                vicon.FltRack.SetState();
                            }
                            if (ireader.Name == "vidfrxpos")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                // As with image racks, video rack positions are plain window
                                // coordinates without calibration scaling.
                                vicon.FltRack.Left = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            if (ireader.Name == "vidfrypos")
                            {
                                if (vicon == null) continue;
                                inw = ireader.ReadString();
                                vicon.FltRack.Top = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            }
                        #endregion

                        #region ' IP Camera '
                        if (ireader.Name == "ipcamfilename")
                        {
                            inw = ireader.ReadString(); 
                            // A new Connection is built for each camera entry. ipcamstype and
                            // ipcamaddress then fill it, so they must follow ipcamfilename, as
                            // SaveWorkspace writes them.
                            connection = new Connection();
                            connection.Name = inw;
                        }
                        if (ireader.Name == "ipcamstype")
                        {
                            inw = ireader.ReadString();
                            // The int value of the camera's CamType as it was saved; it is
                            // compared with CameraType.USB below.
                            connection.StreamType = int.Parse(inw);
                        }
                        if (ireader.Name == "ipcamaddress")
                        {
                            inw = ireader.ReadString();
                            connection.Address = inw;
                            // A USB camera's address is its device moniker, so it is opened as a
                            // USB device again.
                            camera = connection.StreamType == (int)CameraType.USB
                                ? MWnd.MediaCtrl.OnUSBCameraAdd(new AForge.Video.DirectShow.VideoCaptureDevice(inw), connection.Name, inw)
                                : MWnd.MediaCtrl.OnIPCameraAdd(connection, null);
                        }
                        if (ireader.Name == "ipcaminwsp")
                        {
                            inw = ireader.ReadString();
                            // A hidden camera is neither waited for nor counted, which matches the
                            // first pass, where only True values were counted.
                            var vpVis = bool.Parse(inw);
                            if (vpVis)
                            {
                                // The loop polls every 100 ms, handling UI events in between,
                                // until the camera reports a nonzero frame width and height. Once
                                // count passes 100, after 101 sleeps or about ten seconds, the
                                // user is asked. Any answer other than No leaves the loop and
                                // keeps the camera; No removes and unloads it.
                                int count = 0;
                                bool removed = false;
                                while (camera.PixelWidth == 0 || camera.PixelHeight == 0)
                                {
                                    if (count > 100)
                                    {
                                        if (Message.ErrorQuestion(camera.MediaName + " has 10 second timeout, continue waiting for stream?") != MessageBoxResult.No) break;
                                        // The camera is made current before RemoveMedia is called
                                        // with null, then it is unloaded, and the removed flag
                                        // takes it off the count.
                                        MWnd.MediaCtrl.CurrentMedia = camera;
                                        MWnd.MediaCtrl.RemoveMedia(null);
                                        camera.Unload();
                                        removed = true;
                                        break;
                                    }
                                    HelperClass.DoEvents();
                                    System.Threading.Thread.Sleep(100);
                                    count++;
                                }
                                // A removed camera comes off the count of the first pass, and the
                                // rest of the file is still read.
                                if (removed)
                                {
                                    camera = null;
                                    if (--_wspMediaToLoad == _wspMediaLoaded) OnAllMediaLoaded();
                                    continue;
                                }
                                // Like videos, cameras are counted when their own MediaLoaded
                                // event arrives; only the checkbox is set now.
                                camera.MediaLoaded += MediaLoaded;
                                camera.Thumbnail.MediaConTB.ibWspChB.IsChecked = true;
                            }
                        }
                        // Same x-then-y handoff through inw as for images and videos.
                        if (ireader.Name == "ipcamxpos") inw = ireader.ReadString();
                        if (ireader.Name == "ipcamypos")
                        {
                            var x = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            inw = ireader.ReadString();
                            var y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            var position = new Point(x, y);
                            // After a removal camera is null, so the position is read but not
                            // applied.
                            if (camera != null && camera.VPanel != null) camera.VPanel.SetPosition(position, 1);
                        }
                        if (ireader.Name == "ipfrname")
                        {
                            inw = ireader.ReadString();
                            // The rack, recording and snapshot elements below all apply to the
                            // latest camera, and their null checks skip them after a removal.
                            if (camera != null) camera.FltRack.Show();
                            if (camera != null) camera.FltRack.LoadRack(inw);
                        }
                        if (ireader.Name == "ipfrbps")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.FltRack.genBypassChB.IsChecked = bool.Parse(inw);
                        }
                        if (ireader.Name == "ipfrmin")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.FltRack.Minimized = bool.Parse(inw);
                            if (camera != null) camera.FltRack.SetState();
                        }
                        if (ireader.Name == "ipfrxpos")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.FltRack.Left = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (ireader.Name == "ipfrypos")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.FltRack.Top = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (ireader.Name == "ipfilepath")
                        {
                            inw = ireader.ReadString();
                            // Recording options are put back into the controls as text, so their
                            // values are not checked here.
                            if (camera != null) camera.RecOpt.recFileTb.Text = inw;
                        }
                        if (ireader.Name == "ipfilename")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.RecOpt.fileNameTb.Text = inw;
                        }
                        if (ireader.Name == "ipfileext")
                        {
                            inw = ireader.ReadString();
                            try
                            {
                                // Indices were written with the current culture and are parsed
                                // with the invariant one, which agree for plain integers, so -1,
                                // written when nothing was selected, parses back as -1. Text that
                                // is not a number falls back to the first item through the catch.
                                if (camera != null) camera.RecOpt.extCb.SelectedIndex = int.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                camera.RecOpt.extCb.SelectedIndex = 0;
                            }
                        }
                        if (ireader.Name == "ipfps")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.RecOpt.fpsTb.Text = inw;
                        }
                        if (ireader.Name == "ipkbps")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.RecOpt.kbpsTb.Text = inw;
                        }
                        if (ireader.Name == "iprecint")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.RecOpt.recIntervalTb.Text = inw;
                        }
                        if (ireader.Name == "ipcodeccb")
                        {
                            inw = ireader.ReadString();
                            try
                            {
                                if (camera != null) camera.RecOpt.codecCb.SelectedIndex = int.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                camera.RecOpt.codecCb.SelectedIndex = 0;
                            }
                        }
                        if (ireader.Name == "iprotimestamp")
                        {
                            inw = ireader.ReadString();
                            try
                            {
                                // The chained assignment sets both the checkbox and the camera's
                                // TimestampToBmp flag from one parsed value.
                                if (camera != null) camera.RecOpt.timeStampChB.IsChecked = camera.TimestampToBmp = bool.Parse(inw);
                            }
                            catch (Exception)
                            {
                                camera.RecOpt.extCb.SelectedIndex = 0;
                            }
                        }
                        if (ireader.Name == "iproxpos")
                        {
                            inw = ireader.ReadString();
                            // Option window positions are stored as they are, without calibration
                            // scaling.
                            if (camera != null) camera.RecOpt.Left = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (ireader.Name == "iproypos")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.RecOpt.Top = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }

                        if (ireader.Name == "ipsoframesleft")
                        {
                            inw = ireader.ReadString();
                            // Snapshot option fields are restored as text, like the recording
                            // fields.
                            if (camera != null) camera.SnapOpt.framesLeftTb.Text = inw;
                        }
                        if (ireader.Name == "ipsointerval")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.SnapOpt.intervalTb.Text = inw;
                        }
                        if (ireader.Name == "ipsostack")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.SnapOpt.stackImages.IsChecked = bool.Parse(inw);
                        }
                        if (ireader.Name == "ipsodelsource")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.SnapOpt.deleteSource.IsChecked = bool.Parse(inw);
                        }
                        if (ireader.Name == "ipsomed")
                        {
                            inw = ireader.ReadString();
                            // The three stacking elements come from three radio buttons. Each True
                            // value sets Stacking and False leaves it, so with one True value
                            // among the three, that method is chosen.
                            if (camera != null && bool.Parse(inw)) camera.SnapOpt.Stacking = StackingMethod.Median;
                        }
                        if (ireader.Name == "ipsoavg")
                        {
                            inw = ireader.ReadString();
                            if (camera != null && bool.Parse(inw)) camera.SnapOpt.Stacking = StackingMethod.Average;
                        }
                        if (ireader.Name == "ipsowavg")
                        {
                            inw = ireader.ReadString();
                            if (camera != null && bool.Parse(inw)) camera.SnapOpt.Stacking = StackingMethod.WeightedAverage;
                        }
                        if (ireader.Name == "ipsoradius")
                        {
                            inw = ireader.ReadString();
                            try
                            {
                                // Same fallback as the other combo boxes: text that is not a
                                // number selects the first radius.
                                if (camera != null) camera.SnapOpt.wavgRadiusCb.SelectedIndex = int.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                camera.SnapOpt.wavgRadiusCb.SelectedIndex = 0;
                            }
                        }
                        if (ireader.Name == "ipsoxpos")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.SnapOpt.Left = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (ireader.Name == "ipsoypos")
                        {
                            inw = ireader.ReadString();
                            if (camera != null) camera.SnapOpt.Top = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        #endregion

                        #region ' Calibration '
                        if (ireader.Name == "calname")
                        {
                            inw = ireader.ReadString();
                            // The name is put in as text even when it is not in the list; IndexOf
                            // gives -1 for such a name.
                            MWnd.CalWnd.calNameCmb.Text = inw;
                            MWnd.CalWnd.calNameCmb.SelectedIndex = MWnd.CalWnd.calNameCmb.Items.IndexOf(inw);
                        }
                        // Source and destination are set as text. calunits is written after them
                        // and triggers CalSave once they are filled.
                        if (ireader.Name == "calsource") MWnd.CalWnd.calSourceTb.Text = ireader.ReadString();
                        if (ireader.Name == "caldest") MWnd.CalWnd.calDestTb.Text =  ireader.ReadString();
                        if (ireader.Name == "calunits")
                        {
                            inw = ireader.ReadString();
                            MWnd.CalWnd.calUnitsCmb.Text = inw;
                            // A unit the combo box does not know leaves SelectedIndex negative,
                            // and continue then skips CalSave.
                            if (MWnd.CalWnd.calUnitsCmb.SelectedIndex < 0) continue;
                            MWnd.CalWnd.CalSave();
                        }
                        #endregion
                    }
                    ireader.Close();
                    // Fits the view after every element, including the calibration, has been
                    // applied.
                    MWnd.WSpace.ZoomToFill();
                }

                private void IOExtenderAllMediaLoaded(object sender, AllMediaLoadedEventArgs e)
                {
                    // A zero count means nothing visible loaded, for example when every visible
                    // media failed and the target was counted down to zero. Restacking is skipped,
                    // and both counters are already zero.
                    if (_wspMediaLoaded == 0) return;
                    // Restacking waits until now because MediaOrder clears the workspace and
                    // re-adds panels, which needs every panel to exist.
                    MediaOrder();
                    // Zeroing both counters lets the next ReadWorkspace count from scratch.
                    _wspMediaLoaded = 0;
                    _wspMediaToLoad = 0;
                    MWnd.MediaCtrl.TreeViewMatch();
                }

                /// <summary>
                /// Event handler for a specifically loaded media
                /// </summary>
                /// <param name="sender"></param>
                /// <param name="e"></param>
                private void MediaLoaded(object sender, MediaLoadedEventArgs e)
                {
                    // sender is cast to Mediacon, so this handler may only be attached to Mediacon
                    // instances.
                    var media = (Mediacon)sender;
                    media.Thumbnail.MediaConTB.ibWspChB.IsChecked = true;
                    // Unsubscribing at once stops a later MediaLoaded from the same media from
                    // being counted again.
                    media.MediaLoaded -= MediaLoaded;
                    _wspMediaLoaded++;
                    // Fires on exact equality with the count from the first pass, less the media
                    // that failed to load, for example on the third of three visible media. A
                    // workspace with no visible media subscribes nothing, so the event is not
                    // raised and MediaOrder does not run.
                    if (_wspMediaLoaded == _wspMediaToLoad) OnAllMediaLoaded();
                }

                /// <summary>
                /// Loads the Workspace media in the same order it was saved
                /// </summary>
                private void MediaOrder()
                {
                    // Removes the panels that were added while loading, so they can be put back in
                    // the saved order.
                    MWnd.WSpace.ClearWorkspace();
                    // The outer loop over saved ids fixes the order, and each id is compared
                    // against every media. Example: ids 3 then 1 add the third media's panel first
                    // and the first media's panel last.
                    foreach (int id in _mediaOrder)
                    {
                        foreach (Mediacon m in MWnd.MediaCtrl.MediaCollection)
                        {
                            // Media are matched by MediaID. SaveWorkspace writes the id each
                            // media gets while loading, so the ids match as long as every media
                            // before it in the file loads.
                            if (m.MediaID == id)
                            {
                                MWnd.WSpace.MainPlotter.Children.Add(m.VPanel);
                                // Each match becomes current in turn, so the media last in the
                                // saved order ends up current.
                                MWnd.MediaCtrl.CurrentMedia = m;
                                if (m.MedType == MediaType.MFVideo)
                                {
                                    // Only MFVideo media are sought here; the slider takes
                                    // milliseconds and the label shows the time. Example: a
                                    // DesiredPosition of 00:01:30 sets the slider to 90000.
                                    m.Position = m.DesiredPosition;
                                    ((Videocon) m).VidBar.videoSeekSld.Value = m.Position.TotalMilliseconds;
                                    ((Videocon)m).VidBar.DisplayPlayTime(m.Position);
                                }
                                if (m.MedType == MediaType.Image)
                                {
                                    MWnd.MediaCtrl.CurrentMedia = m;
                                }
                                // Racks that have a name are shown again after their panel is
                                // restacked.
                                if (m.FltRack != null && !string.IsNullOrEmpty(m.FltRack.RackName))
                                {
                                    m.FltRack.Show();
                                }
                            }
                        }
                    }
                    // Cleared so that a later restack cannot replay this order.
                    _mediaOrder.Clear();
                }

                /// <summary>
                /// Convert a string to time span
                /// </summary>
                /// <param name="s"></param>
                /// <returns></returns>
                public static TimeSpan ToTimeSpan(string s)
                {
                    var result = TimeSpan.Zero;
                    // TryParse sets result to TimeSpan.Zero when the text cannot be read, so bad
                    // text yields zero instead of an exception. Example: 00:01:30.5000000, the
                    // form TimeSpan.ToString writes, gives 90.5 seconds.
                    TimeSpan.TryParse(s, out result);
                    return result;
                }
            #endregion
            #region ' Save '

            /// <summary>
                /// Saves all media data in MainWindow to an XML file
                /// </summary>
                /// <param name="fn">Filename</param>
                /// <param name="mw"></param>
                private static void SaveWorkspace(string fn, MainWindow mw)
                {
                    // Creating the writer replaces any existing file at fn, and UTF-8 is declared
                    // in the document header.
                    XmlTextWriter tw = new XmlTextWriter(fn, Encoding.UTF8);
                    tw.Formatting = Formatting.Indented;
                    // Element order is the contract with ReadWorkspace, which tests names as they
                    // come rather than following the nesting. Reordering the fields within a
                    // media, such as writing vidfilename before vidtype, changes what is loaded.
                    tw.WriteStartDocument();

                    // Workspace element
                    tw.WriteStartElement("workspace");
                        // Media element
                        tw.WriteStartElement("media");
                            // Images
                            tw.WriteStartElement("images");
                                // Images come first, then videos filtered from MediaCollection,
                                // then cameras; the mediaorder section numbers the media in this
                                // same order.
                                foreach (Imagecon i in mw.MediaCtrl.ImageCollection)
                                {
                                    tw.WriteStartElement("image");
                                    tw.WriteStartElement("imgfilename");
                                    tw.WriteString(i.MediaName);
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("imginwsp");
                                    // bool.ToString gives True or False, which bool.Parse reads
                                    // back in both passes of ReadWorkspace.
                                    tw.WriteString(i.VPanel.InWorkspace.ToString());
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("imgxpos");
                                    // Positions are divided by the calibration ratio. Example:
                                    // with ratio 2, a panel at x 300 is stored as 150.
                                    tw.WriteString((i.VPanel.Position.X / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("imgypos");
                                    tw.WriteString((i.VPanel.Position.Y / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    tw.WriteEndElement();

                                    // Image Filter rack
                                    var rack = i.FltRack;
                                    // The wrapper is always written, possibly empty, while the
                                    // fields appear only for a named rack. ReadWorkspace acts on
                                    // imgfrname, not on the wrapper.
                                    tw.WriteStartElement("imgfilterrack");
                                    if (rack != null && !string.IsNullOrEmpty(rack.RackName))
                                    {
                                        tw.WriteStartElement("imgfrname");
                                        tw.WriteString(rack.RackName);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("imgfrbps");
                                        // IsChecked is a nullable bool; comparing it with true
                                        // writes False for an unset box instead of empty text.
                                        tw.WriteString((rack.genBypassChB.IsChecked == true).ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("imgfrmin");
                                        tw.WriteString(rack.Minimized.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("imgfrxpos");
                                        tw.WriteString(rack.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        // imgfrypos is the last image field, which ReadWorkspace
                                        // relies on to let go of its image reference.
                                        tw.WriteStartElement("imgfrypos");
                                        tw.WriteString(rack.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                    }
                                    tw.WriteEndElement();

                                    tw.WriteEndElement();
                                }
                            tw.WriteEndElement();
                            // Videos
                            tw.WriteStartElement("videos");
                                foreach (Mediacon m in mw.MediaCtrl.MediaCollection)
                                {
                                    // Only the two video types are written from MediaCollection;
                                    // images and cameras have their own loops.
                                    if (m.MedType == MediaType.MFVideo || m.MedType == MediaType.DSVideo)
                                    {
                                        tw.WriteStartElement("video");
                                        tw.WriteStartElement("vidtype");
                                        // vidtype comes first because ReadWorkspace needs the type
                                        // before vidfilename creates the video.
                                        tw.WriteString(((int)m.MedType).ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("vidfilename");
                                        tw.WriteString(m.MediaName);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("vidinwsp");
                                        tw.WriteString(m.VPanel.InWorkspace.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("vidxpos");
                                        tw.WriteString((m.VPanel.Position.X / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("vidypos");
                                        tw.WriteString((m.VPanel.Position.Y / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("vidposition");
                                        // TimeSpan.ToString writes the constant format, which
                                        // ToTimeSpan reads back.
                                        tw.WriteString(m.Position.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("vidrepmode");
                                        // The repeat mode is stored as its int value, and
                                        // ReadWorkspace casts it back.
                                        tw.WriteString(((int)m.RepMode).ToString());
                                        tw.WriteEndElement();

                                        // Filter rack
                                        var rack = m.FltRack;
                                        tw.WriteStartElement("vidfilterrack");
                                        if (rack != null && !string.IsNullOrEmpty(rack.RackName))
                                        {
                                            tw.WriteStartElement("vidfrname");
                                            tw.WriteString(rack.RackName);
                                            tw.WriteEndElement();
                                            tw.WriteStartElement("vidfrbps");
                                            tw.WriteString((rack.genBypassChB.IsChecked == true).ToString());
                                            tw.WriteEndElement();
                                            tw.WriteStartElement("vidfrmin");
                                            tw.WriteString(rack.Minimized.ToString());
                                            tw.WriteEndElement();
                                            tw.WriteStartElement("vidfrxpos");
                                            tw.WriteString(rack.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                            tw.WriteEndElement();
                                            tw.WriteStartElement("vidfrypos");
                                            tw.WriteString(rack.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                            tw.WriteEndElement();
                                        }
                                        tw.WriteEndElement();
                                        
                                        tw.WriteEndElement();
                                    }
                                }
                            tw.WriteEndElement();
                            // Ipcameras
                            tw.WriteStartElement("ipcams");
                                foreach (Cameracon i in mw.MediaCtrl.CameraCollection)
                                {
                                    tw.WriteStartElement("ipcam");
                                    tw.WriteStartElement("ipcamfilename");
                                    tw.WriteString(i.MediaName);
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("ipcamstype");
                                    // The int value of CamType; ReadWorkspace compares it with
                                    // CameraType.USB to choose how to reopen the camera.
                                    tw.WriteString(((int)i.CamType).ToString());
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("ipcamaddress");
                                    // The address comes from the thumbnail's tooltip text. For a
                                    // USB camera ReadWorkspace passes this text to
                                    // VideoCaptureDevice as the device moniker.
                                    tw.WriteString(i.Thumbnail.ToolTip.ToString());
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("ipcaminwsp");
                                    // Written after the address because ReadWorkspace creates the
                                    // camera at ipcamaddress and waits for its stream at
                                    // ipcaminwsp.
                                    tw.WriteString(i.VPanel.InWorkspace.ToString());
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("ipcamxpos");
                                    tw.WriteString((i.VPanel.Position.X / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    tw.WriteEndElement();
                                    tw.WriteStartElement("ipcamypos");
                                    tw.WriteString((i.VPanel.Position.Y / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    tw.WriteEndElement();

                                    // IP camera filter rack
                                    var rack = i.FltRack;
                                    tw.WriteStartElement("ipfilterrack");
                                    if (rack != null && !string.IsNullOrEmpty(rack.RackName))
                                    {
                                        tw.WriteStartElement("ipfrname");
                                        tw.WriteString(rack.RackName);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfrbps");
                                        tw.WriteString((rack.genBypassChB.IsChecked == true).ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfrmin");
                                        tw.WriteString(rack.Minimized.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfrxpos");
                                        tw.WriteString(rack.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfrypos");
                                        tw.WriteString(rack.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                    }
                                    tw.WriteEndElement();

                                    // IP camera recording options
                                    tw.WriteStartElement("iprocopt");
                                    RecOptions opt = i.RecOpt;
                                    // As with racks, the option sections always get their wrapper,
                                    // and their fields only when the options object exists.
                                    if (opt != null)
                                    {
                                        tw.WriteStartElement("ipfilepath");
                                        tw.WriteString(opt.recFileTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfilename");
                                        tw.WriteString(opt.fileNameTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfileext");
                                        tw.WriteString(opt.extCb.SelectedIndex.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipfps");
                                        tw.WriteString(opt.fpsTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipkbps");
                                        tw.WriteString(opt.kbpsTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("iprecint");
                                        tw.WriteString(opt.recIntervalTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipcodeccb");
                                        tw.WriteString(opt.codecCb.SelectedIndex.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("iprotimestamp");
                                        // A nullable IsChecked writes empty text when unset.
                                        // ReadWorkspace skips empty elements, so that option keeps
                                        // its default.
                                        tw.WriteString(opt.timeStampChB.IsChecked.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("iproxpos");
                                        tw.WriteString(opt.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("iproypos");
                                        tw.WriteString(opt.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                    }
                                    tw.WriteEndElement();
                                    // Opened right after the recording wrapper closes, so the two
                                    // option sections sit side by side in each camera record.
                                    tw.WriteStartElement("ipsocopt");

                                    // IP camera snap options
                                    SnapOptions sopt = i.SnapOpt;
                                    if (sopt != null)
                                    {
                                        tw.WriteStartElement("ipsoframesleft");
                                        tw.WriteString(sopt.framesLeftTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsointerval");
                                        tw.WriteString(sopt.intervalTb.Text);
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsostack");
                                        tw.WriteString(sopt.stackImages.IsChecked.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsodelsource");
                                        tw.WriteString(sopt.deleteSource.IsChecked.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsomed");
                                        // The three stacking radio buttons are written separately;
                                        // on reading, each True one sets Stacking.
                                        tw.WriteString(sopt.medRb.IsChecked.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsoavg");
                                        tw.WriteString(sopt.avgRb.IsChecked.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsowavg");
                                        tw.WriteString(sopt.wavgRb.IsChecked.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsoradius");
                                        tw.WriteString(sopt.wavgRadiusCb.SelectedIndex.ToString());
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsoxpos");
                                        tw.WriteString(sopt.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("ipsoypos");
                                        tw.WriteString(sopt.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                    }
                                    tw.WriteEndElement();

                                    tw.WriteEndElement();
                                }
                            tw.WriteEndElement();
                        // Media order
                        tw.WriteStartElement("mediaorder");
                            // Only ViewPanel children are recorded, in the plotter's child order,
                            // and other chart elements are skipped. MediaOrder restores exactly
                            // this order. ReadWorkspace numbers the media again from 1 in the
                            // order they are written above, so each is recorded under that number.
                            List<Mediacon> written = new List<Mediacon>(mw.MediaCtrl.ImageCollection);
                            // The same filter as the videos loop above, so list positions match
                            // the order in which media are written.
                            written.AddRange(mw.MediaCtrl.MediaCollection.Where(v => v.MedType == MediaType.MFVideo || v.MedType == MediaType.DSVideo));
                            written.AddRange(mw.MediaCtrl.CameraCollection);
                            foreach (var ipe in mw.WSpace.MainPlotter.Children)
                            {
                                var vp = ipe as ViewPanel;
                                if (vp == null)continue;
                                tw.WriteStartElement("mediaid");
                                // IndexOf gives -1 for a panel whose media is in none of the
                                // lists, which writes 0. Example: images A and B, video V and
                                // camera C are numbered 1 to 4, and plotter children V then A
                                // write 3 then 1.
                                tw.WriteString((written.IndexOf(vp.MediaCon) + 1).ToString());
                                tw.WriteEndElement();
                            }
                        tw.WriteEndElement();
                        
                        tw.WriteEndElement();

                    // Environment element
                    tw.WriteStartElement("environment");
                        // Calibration
                        tw.WriteStartElement("calibration");
                            tw.WriteStartElement("calname");
                            // Calibration is written after all media, so ReadWorkspace applies it
                            // only once every panel has been placed.
                            tw.WriteString(mw.CalWnd.Name);
                            tw.WriteEndElement();
                            tw.WriteStartElement("calsource");
                            // Invariant culture on both numbers, as for the coordinates elsewhere
                            // in the file.
                            tw.WriteString(mw.CalWnd.Source.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            tw.WriteEndElement();
                            tw.WriteStartElement("caldest");
                            tw.WriteString(mw.CalWnd.Dest.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            tw.WriteEndElement();
                            tw.WriteStartElement("calunits");
                            // calunits comes last because ReadWorkspace calls CalSave when it
                            // reads it, after the name, source and destination are in place.
                            tw.WriteString(mw.CalWnd.Units);
                            tw.WriteEndElement();
                        tw.WriteEndElement();
                    tw.WriteEndElement();
                    tw.WriteEndElement();

                    // WriteEndDocument closes any elements still open; Close then flushes and
                    // releases the file.
                    tw.WriteEndDocument();
                    tw.Flush();
                    tw.Close();
                }

                /// <summary>
                /// Reads the overlay stuff from an XML file
                /// </summary>
                /// <param name="mw"></param>
                public void ReadOverlay(MainWindow mw)
                {
                    // Single selection only. The dialog starts in InputImagePath, since overlays
                    // have no folder of their own.
                    OpenFileDialog opendlg = new OpenFileDialog { Multiselect = false };
                    opendlg.InitialDirectory = InputImagePath;
                    opendlg.Filter = "Overlay (*.vmol)|*.vmol; " +
                                     "| All Files (*)|*";
                    // Cancel returns before anything is read or changed.
                    if (opendlg.ShowDialog() != true) return;
                    XmlTextReader reader = new XmlTextReader(opendlg.FileName);
                    reader.XmlResolver = null;
                    try
                    {
                        // Init the XMLReader class
                        reader.Read();
                    }
                    catch (Exception ex)
                    {
                        mw.ALog.WriteError(ex.StackTrace);
                        Message.Error(ex.Message);
                    }

                    // Values build up across elements. temp holds the current point, name and c
                    // hold the current shape's name and colour, and clst holds the points of the
                    // current line, angle or polygon. A shape is created when its blue component
                    // is read, because blue is the last field SaveOverlay writes for each shape.
                    string inw = string.Empty;
                    // Point is a value type, so adding temp to clst stores a copy, and temp can be
                    // reused for the next point.
                    Point temp = new Point();
                    string name = string.Empty;
                    var clst = new PointCollection();
                    int pnts = 0;
                    // c starts with all four components at zero, and each shape record overwrites
                    // all four before the shape is created.
                    Color c = new Color();

                    while (reader.Read())
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "markerxpos")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "markerypos")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "markername") name = reader.ReadString();
                        if (reader.Name == "markeralpha")
                        {
                            inw = reader.ReadString();
                            // byte.Parse throws for text outside 0 to 255; the exception is not
                            // caught here and ends ReadOverlay.
                            c.A = byte.Parse(inw);
                        }
                        if (reader.Name == "markerred")
                        {
                            inw = reader.ReadString();
                            c.R = byte.Parse(inw);
                        }
                        if (reader.Name == "markergreen")
                        {
                            inw = reader.ReadString();
                            c.G = byte.Parse(inw);
                        }
                        if (reader.Name == "markerblue")
                        {
                            inw = reader.ReadString();
                            c.B = byte.Parse(inw);
                            // A marker uses the single point taken from markerxpos and markerypos.
                            mw.WSpace.AddMarker(temp, name, new SolidColorBrush(c));
                        }
                        if (reader.Name == "linestartx")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "linestarty")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            // The start point is added once its y is read and the end point at
                            // lineendy, so a line gets two points.
                            clst.Add(temp);
                        }
                        if (reader.Name == "lineendx")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "lineendy")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            clst.Add(temp);
                        }
                        if (reader.Name == "linename") name = reader.ReadString();
                        if (reader.Name == "linealpha")
                        {
                            inw = reader.ReadString();
                            c.A = byte.Parse(inw);
                        }
                        if (reader.Name == "linered")
                        {
                            inw = reader.ReadString();
                            c.R = byte.Parse(inw);
                        }
                        if (reader.Name == "linegreen")
                        {
                            inw = reader.ReadString();
                            c.G = byte.Parse(inw);
                        }
                        if (reader.Name == "lineblue")
                        {
                            inw = reader.ReadString();
                            c.B = byte.Parse(inw);
                            mw.WSpace.AddLine(clst, name, new SolidColorBrush(c));
                            // Clearing clst readies it for the next shape's points.
                            clst.Clear();
                        }
                        if (reader.Name == "anglestartx1")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "anglestarty1")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            // An angle collects four points in this order: the first arm's start
                            // and end, then the second arm's start and end.
                            clst.Add(temp);
                        }
                        if (reader.Name == "angleendx1")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "angleendy1")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            clst.Add(temp);
                        }
                        if (reader.Name == "anglestartx2")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "anglestarty2")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            clst.Add(temp);
                        }
                        if (reader.Name == "angleendx2")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "angleendy2")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            clst.Add(temp);
                        }
                        if (reader.Name == "anglename") name = reader.ReadString();
                        if (reader.Name == "anglealpha")
                        {
                            inw = reader.ReadString();
                            c.A = byte.Parse(inw);
                        }
                        if (reader.Name == "anglered")
                        {
                            inw = reader.ReadString();
                            c.R = byte.Parse(inw);
                        }
                        if (reader.Name == "anglegreen")
                        {
                            inw = reader.ReadString();
                            c.G = byte.Parse(inw);
                        }
                        if (reader.Name == "angleblue")
                        {
                            inw = reader.ReadString();
                            c.B = byte.Parse(inw);
                            // The angle is built from the four points collected since the last
                            // shape, and clst is then cleared for the next one.
                            mw.WSpace.AddAngle(clst, name, new SolidColorBrush(c));
                            clst.Clear();
                        }
                        if (reader.Name == "polypointcount")
                        {
                            // pnts takes the saved count and drops by one for each point read; the
                            // points themselves are collected in clst.
                            pnts = int.Parse(reader.ReadString());
                        }
                        if (reader.Name == "polypointxpos")
                        {
                            inw = reader.ReadString();
                            temp.X = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (reader.Name == "polypointypos")
                        {
                            inw = reader.ReadString();
                            temp.Y = double.Parse(inw, System.Globalization.CultureInfo.InvariantCulture);
                            clst.Add(temp);
                            // The check keeps pnts at zero when a polygon has more points than its
                            // count said.
                            if (pnts>0)pnts--;
                        }
                        if (reader.Name == "polyname") name = reader.ReadString();
                        if (reader.Name == "polyalpha")
                        {
                            inw = reader.ReadString();
                            c.A = byte.Parse(inw);
                        }
                        if (reader.Name == "polyred")
                        {
                            inw = reader.ReadString();
                            c.R = byte.Parse(inw);
                        }
                        if (reader.Name == "polygreen")
                        {
                            inw = reader.ReadString();
                            c.G = byte.Parse(inw);
                        }
                        if (reader.Name == "polyblue")
                        {
                            inw = reader.ReadString();
                            c.B = byte.Parse(inw);
                            // Every point collected since the previous shape becomes the polygon.
                            mw.WSpace.AddPolygon(clst, name, new SolidColorBrush(c));
                            clst.Clear();
                        }
                    }
                    reader.Close();

                    // Coordinates were divided by the calibration ratio when saved. These calls
                    // pass the current ratio and units to the workspace after all shapes exist.
                    mw.WSpace.MatchMarkers(mw.CalWnd.Ratio, mw.CalWnd.Units);
                    mw.WSpace.MatchLines(mw.CalWnd.Ratio, mw.CalWnd.Units);
                    mw.WSpace.MatchAngles(mw.CalWnd.Ratio, mw.CalWnd.Units);
                    mw.WSpace.MatchPolygons(mw.CalWnd.Ratio, mw.CalWnd.Units);
                    mw.WSpace.MatchFilters();
                }
                /// <summary>
                /// Saves the overlay stuff to an XML file
                /// </summary>
                /// <param name="mw"></param>
                public void SaveOverlay(MainWindow mw)
                {
                    var dlg = new SaveFileDialog();
                        dlg.RestoreDirectory = true;
                        dlg.FileName = "New Overlay";
                        dlg.Filter = "Overlay (.vmol) | *.vmol";
                        // AddExtension appends .vmol to a name typed without it, and
                        // RestoreDirectory puts the working directory back afterwards.
                        dlg.AddExtension = true;
                    // Cancel returns before any file is written.
                    if (dlg.ShowDialog() != true) return;

                    // Creating the writer replaces any existing overlay file with the chosen name.
                    XmlTextWriter tw = new XmlTextWriter(dlg.FileName, Encoding.UTF8);
                    tw.Formatting = Formatting.Indented;
                    tw.WriteStartDocument();
                    tw.WriteStartElement("overlay");
                        tw.WriteStartElement("markers");
                        // Markers, lines, angles and polygons get separate sections, and each
                        // shape record ends with its blue component.
                        foreach (DraggableMarker m in mw.WSpace.Markers)
                        {
                            tw.WriteStartElement("marker");
                                tw.WriteStartElement("markerxpos");
                                // Divided by the calibration ratio as in SaveWorkspace. Example:
                                // with ratio 0.5, x 40 is stored as 80.
                                tw.WriteString((m.Position.X / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("markerypos");
                                tw.WriteString((m.Position.Y / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("markername");
                                tw.WriteString(m.ObjName);
                                tw.WriteEndElement();
                                tw.WriteStartElement("markeralpha");
                                // NormalColor must be a SolidColorBrush; otherwise the cast throws
                                // InvalidCastException.
                                tw.WriteString(((SolidColorBrush)m.NormalColor).Color.A.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("markerred");
                                tw.WriteString(((SolidColorBrush)m.NormalColor).Color.R.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("markergreen");
                                tw.WriteString(((SolidColorBrush)m.NormalColor).Color.G.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("markerblue");
                                // Blue comes last because ReadOverlay creates the marker when it
                                // reads markerblue.
                                tw.WriteString(((SolidColorBrush)m.NormalColor).Color.B.ToString());
                                tw.WriteEndElement();
                            tw.WriteEndElement();
                        }
                        tw.WriteEndElement();
                        tw.WriteStartElement("lines");
                        foreach (DynamicLine l in mw.WSpace.Lines)
                        {
                            tw.WriteStartElement("line");
                                tw.WriteStartElement("linestartx");
                                // Both ends of the line are scaled by the ratio, so lines are
                                // stored in the same units as markers.
                                tw.WriteString((l.StartX / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("linestarty");
                                tw.WriteString((l.StartY / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("lineendx");
                                tw.WriteString((l.EndX / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("lineendy");
                                tw.WriteString((l.EndY / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("linename");
                                tw.WriteString(l.ObjName);
                                tw.WriteEndElement();
                                tw.WriteStartElement("linealpha");
                                tw.WriteString(((SolidColorBrush)l.NormalColor).Color.A.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("linered");
                                tw.WriteString(((SolidColorBrush)l.NormalColor).Color.R.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("linegreen");
                                tw.WriteString(((SolidColorBrush)l.NormalColor).Color.G.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("lineblue");
                                tw.WriteString(((SolidColorBrush)l.NormalColor).Color.B.ToString());
                                tw.WriteEndElement();
                            tw.WriteEndElement();
                        }
                        tw.WriteEndElement();
                        tw.WriteStartElement("angles");
                        foreach (DynamicAngle a in mw.WSpace.Angles)
                        {
                            tw.WriteStartElement("angle");
                                tw.WriteStartElement("anglestartx1");
                                // Four points per angle, each scaled by the ratio, in the order in
                                // which ReadOverlay adds them.
                                tw.WriteString((a.StartX1 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglestarty1");
                                tw.WriteString((a.StartY1 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("angleendx1");
                                tw.WriteString((a.EndX1 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("angleendy1");
                                tw.WriteString((a.EndY1 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglestartx2");
                                tw.WriteString((a.StartX2 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglestarty2");
                                tw.WriteString((a.StartY2 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("angleendx2");
                                tw.WriteString((a.EndX2 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("angleendy2");
                                tw.WriteString((a.EndY2 / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglename");
                                tw.WriteString(a.ObjName);
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglealpha");
                                tw.WriteString(((SolidColorBrush)a.NormalColor).Color.A.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglered");
                                tw.WriteString(((SolidColorBrush)a.NormalColor).Color.R.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("anglegreen");
                                tw.WriteString(((SolidColorBrush)a.NormalColor).Color.G.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("angleblue");
                                tw.WriteString(((SolidColorBrush)a.NormalColor).Color.B.ToString());
                                tw.WriteEndElement();
                            tw.WriteEndElement();
                        }
                        tw.WriteEndElement();
                        tw.WriteStartElement("polygons");
                        foreach (DynamicPolygon p in mw.WSpace.Polygons)
                        {
                            tw.WriteStartElement("polygon");
                                tw.WriteStartElement("polypointcount");
                                // The count comes before the points; ReadOverlay collects the
                                // points from the elements that follow.
                                tw.WriteString(p.DynPointCol.Count.ToString());
                                tw.WriteEndElement();
                                // Each point is scaled by the ratio. Its polypoint wrapper is not
                                // needed by ReadOverlay, which acts on the coordinate names.
                                foreach (DynamicPoint pnt in p.DynPointCol)
                                {
                                    tw.WriteStartElement("polypoint");
                                        tw.WriteStartElement("polypointxpos");
                                        tw.WriteString((pnt.Position.X / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                        tw.WriteStartElement("polypointypos");
                                        tw.WriteString((pnt.Position.Y / mw.CalWnd.Ratio).ToString(System.Globalization.CultureInfo.InvariantCulture));
                                        tw.WriteEndElement();
                                    tw.WriteEndElement();
                                }
                                tw.WriteStartElement("polyname");
                                tw.WriteString(p.ObjName);
                                tw.WriteEndElement();
                                tw.WriteStartElement("polyalpha");
                                tw.WriteString(((SolidColorBrush)p.NormalColor).Color.A.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("polyred");
                                tw.WriteString(((SolidColorBrush)p.NormalColor).Color.R.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("polygreen");
                                tw.WriteString(((SolidColorBrush)p.NormalColor).Color.G.ToString());
                                tw.WriteEndElement();
                                tw.WriteStartElement("polyblue");
                                // polyblue ends the record; ReadOverlay builds the polygon from
                                // all points read since the previous shape.
                                tw.WriteString(((SolidColorBrush)p.NormalColor).Color.B.ToString());
                                tw.WriteEndElement();
                            tw.WriteEndElement();
                        }
                        tw.WriteEndElement();
                    tw.WriteEndElement();
                    tw.WriteEndDocument();
                    tw.Flush();
                    tw.Close();
                }
            #endregion
        #endregion

        #region ' Image Handling '

            #region ' Save '
                /// <summary>
                /// Opens a save file dialog, saves the current image in the MainWindow mediacon collection
                /// </summary>
                /// <param name="mw"></param>
                /// <param name="closeAfter"></param>
                /// <param name="mType">Media file type</param>
                public void Save(MainWindow mw, bool closeAfter, MediaFileType mType)
                {
                    // CurrentMedia is what an image format writes. With no current media, the
                    // suggested name starts from an empty string.
                    Mediacon md = mw.MediaCtrl.CurrentMedia;
                    // Save the image
                    var dlg = new SaveFileDialog();
                    var fname = string.Empty;
                    if (md != null) fname = md.MediaName;
                    dlg.FileName = HelperClass.GetFileNameOnly(fname);

                    switch (mType)
                    {
                        case MediaFileType.Image:
                            // Saving as an image needs at least one focused image; without one, a
                            // warning is shown and no dialog opens.
                            bool anyFocus = mw.MediaCtrl.ImageCollection.Any(ic => ic.IsFocused);
                            if (!anyFocus)
                            {
                                Message.Warning("There is not any focused image to save.");
                                return;
                            }
                            // GetFullPath turns a relative remembered folder into an absolute one
                            // for the dialog.
                            if (!string.IsNullOrEmpty(InputImagePath)) dlg.InitialDirectory = Path.GetFullPath(InputImagePath);
                            break;
                        case MediaFileType.All:
                            if (!string.IsNullOrEmpty(InputWspPath)) dlg.InitialDirectory = Path.GetFullPath(InputWspPath);
                            break;
                    }
                    dlg.RestoreDirectory = true;
                    switch (mType)
                    {
                        case MediaFileType.All:
                            // With All, the workspace format is listed first and the image formats
                            // follow. The extension of the chosen file, not mType, decides what is
                            // written.
                            dlg.Filter = "Workspace (.vmwsp) | *.vmwsp |" +
                                         "JPEG Image (.jpg) | *.jpg |" +
                                         "BMP Image (.bmp) | *.bmp |" +
                                         "PNG Image (.png) | *.png |" +
                                         "GIF Image (.gif) | *.gif |" +
                                         "TIFF Image (.tiff) | *.tiff";
                            break;
                        case MediaFileType.Image:
                            dlg.Filter = "JPEG Image (.jpg) | *.jpg |" +
                                         "BMP Image (.bmp) | *.bmp |" +
                                         "PNG Image (.png) | *.png |" +
                                         "GIF Image (.gif) | *.gif |" +
                                         "TIFF Image (.tiff) | *.tiff";
                            break;
                    }
                    dlg.DefaultExt = string.Empty;
                    dlg.AddExtension = true;

                    if (dlg.ShowDialog() != true) return;

                    // Trimmed and lower-cased, so Name.JPG is handled as .jpg.
                    var extension = HelperClass.GetExtension(dlg.FileName).Trim().ToLower();
                    if (extension == ".vmwsp")
                    {
                        SaveWorkspace(dlg.FileName, mw);
                        // The title change goes through the MWnd field, not mw, so MWnd must be
                        // set before a workspace is saved here.
                        MWnd.Title = MWnd.Title + " - " + HelperClass.GetFileNameOnly(dlg.FileName);
                    }
                    else
                    {
                        // Image formats apply only when the current media is an image; otherwise
                        // the method returns after the dialog without writing anything.
                        if (md == null || md.MedType != MediaType.Image) return;
                        var imgMedia = (Imagecon)md;
                        byte[] img = imgMedia.ByteImage;
                        // An image without pixel bytes is not saved.
                        if (img == null) return;
                        try
                        {
                            // new Bitmap copies the decoded image, and the using block disposes
                            // the copy once the format branch is done.
                            using (var bmp = new System.Drawing.Bitmap(HelperClass.BytesToBitmap(img)))
                            {
                                switch (extension)
                                {
                                    case ".jpg":
                                        mw.JpegDlg.Visibility = Visibility.Visible;
                                        // JpegDlg is centred over the main window. Example: Left
                                        // 100, ActualWidth 1000 and a dialog Width of 300 give a
                                        // dialog Left of 100 + 500 - 150 = 450.
                                        mw.JpegDlg.Left = mw.Left + mw.ActualWidth / 2 - mw.JpegDlg.Width / 2;
                                        mw.JpegDlg.Top = mw.Top + mw.ActualHeight / 2 - mw.JpegDlg.Height / 2;
                                        mw.JpegDlg.Screen = imgMedia.Screen;
                                        mw.JpegDlg.Init(bmp, dlg.FileName, mw);
                                        mw.JpegDlg.CloseAfter = closeAfter;
                                        break;
                                    case ".bmp":
                                        bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Bmp);
                                        // Clearing IsChanged marks the image as saved; the
                                        // closeAfter check below depends on it.
                                        imgMedia.IsChanged = false;
                                        break;
                                    case ".png":
                                        bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
                                        imgMedia.IsChanged = false;
                                        break;
                                    case ".gif":
                                        bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Gif);
                                        imgMedia.IsChanged = false;
                                        break;
                                    case ".tiff":
                                        bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Tiff);
                                        imgMedia.IsChanged = false;
                                        break;
                                }
                            }
                            // With closeAfter, a saved image is removed; a JPEG is removed by
                            // JpegDlg once it is saved there.
                            if (closeAfter && !imgMedia.IsChanged) mw.MediaCtrl.RemoveMedia(imgMedia);
                        }
                        catch (OutOfMemoryException ex)
                        {
                            // System.Drawing also raises OutOfMemoryException for image data it
                            // cannot handle, so this catch covers those failures too.
                            mw.ALog.WriteError(ex.StackTrace);
                            Message.Error("Application ran out of memory on image saving.");
                        }
                    }
                }
            #endregion
        #endregion

        #region ' View Settings '
            /// <summary>
            /// Reads Views settings from a stored file
            /// </summary>
            /// <param name="_mWnd"></param>
            public void ReadViewSettings(MainWindow _mWnd)
            {
                // Abort if settings file doesn't exist
                if (!File.Exists(AppDataPath + "\\Settings\\ViewSettings.xml")) return;

                // A parse failure on a single element is skipped with continue, so one bad value
                // does not stop the rest of the file.
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\ViewSettings.xml");
                reader.XmlResolver = null;

                // Any exception other than a per-element FormatException ends reading through the
                // outer catch.
                try
                {
                    // Init the XmlReader class
                    reader.Read();

                    while (reader.Read()) // read next node
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "ZoomCtrl")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                // WriteViewSettings takes this value from the showZCChB checkbox;
                                // here it is applied through ViewZoomCtrl.
                                _mWnd.ViewZoomCtrl = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }

                        }
                        if (reader.Name == "ZoomCtrlFull")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                // The full-view checkboxes are set directly on the settings panel,
                                // while most other entries go through MainWindow properties.
                                _mWnd.GSettings.showZCFullChB.IsChecked = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "VideoCtrl")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewVideoCtrl = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "Grid")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewGrid = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "ACG")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewACG = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "CCG")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewCCG = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "Axes")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewAxes = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "MGlass")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewMGlass = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "GSettings")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewGSettings = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "ModeCtrl")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewMC = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "ModeCtrlFull")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.GSettings.showMCFullChB.IsChecked = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "Tools")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.ViewTools = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "ToolsFull")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.GSettings.showToolsFullChB.IsChecked = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "ControlsOpacity")
                        {
                            double d;
                            try
                            {
                                var s = reader.ReadString();
                                // double.Parse uses the current culture, as does the 0.00 format
                                // in WriteViewSettings. Example: 0.85 is written as 0.85 under an
                                // English culture and as 0,85 under a German one.
                                d = double.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                            // The assignment sits outside the try, so only parse failures are
                            // skipped.
                            _mWnd.GSettings.controlsOpacitySld.Value = d;
                        }
                        if (reader.Name == "Autoload")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.GSettings.autoloadChB.IsChecked = bool.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "SlideInterval")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.GSettings.slideIntCb.SelectedIndex = int.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "TimeStampFormat")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.GSettings.timeStampFormatCb.SelectedIndex = int.Parse(s);
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                        }
                        if (reader.Name == "TimeStampSize")
                        {
                            try
                            {
                                var s = reader.ReadString();
                                _mWnd.GSettings.timeStampSizeCb.SelectedIndex = int.Parse(s);
                            }
                            catch (FormatException) {}
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other error, such as malformed XML, is logged and shown and ends
                    // reading; the finally block still closes the file.
                    _mWnd.ALog.WriteError(ex.StackTrace);
                    Message.Error(ex.Message);
                    return;
                }
                finally
                {
                    reader.Close();
                }
            }

            /// <summary>
            /// Writes View settings to a file
            /// </summary>
            /// <param name="mWnd"></param>
            public void WriteViewSettings(MainWindow mWnd)
            {
                #region ' Try create appropriate directory and open xml stream '
                try
                {
                    // The Settings folder is created when the file does not exist yet, so the
                    // writer can open it.
                    if (!File.Exists(AppDataPath + "\\Settings\\ViewSettings.xml") &&
                    !Directory.Exists(AppDataPath + "\\ViewSettings"))
                        Directory.CreateDirectory(AppDataPath + "\\Settings");
                }
                catch (Exception ex)
                {
                    mWnd.ALog.WriteError(ex.StackTrace);
                    Message.Error(ex.ToString());
                }
                // A failure to create the folder is only reported. Opening the writer can then
                // still throw, and that error reaches the caller.
                XmlTextWriter tw = new XmlTextWriter(AppDataPath + "\\Settings\\ViewSettings.xml", Encoding.UTF8);
                #endregion

                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();

                #region ' Write elements '
                    tw.WriteStartElement("Settings");
                        tw.WriteStartElement("ZoomCtrl");
                        // A nullable IsChecked prints as empty text when unset, and
                        // ReadViewSettings skips empty elements, so such a setting is left as it
                        // is on the next start.
                        tw.WriteString(mWnd.GSettings.showZCChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("ZoomCtrlFull");
                        tw.WriteString(mWnd.GSettings.showZCFullChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("VideoCtrl");
                        // Most view entries come from MainWindow properties; the zoom, mode and
                        // tools entries come from checkboxes on the settings panel.
                        tw.WriteString(mWnd.ViewVideoCtrl.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("Grid");
                        tw.WriteString(mWnd.ViewGrid.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("ACG");
                        tw.WriteString(mWnd.ViewACG.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("CCG");
                        tw.WriteString(mWnd.ViewCCG.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("Axes");
                        tw.WriteString(mWnd.ViewAxes.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("MGlass");
                        tw.WriteString(mWnd.ViewMGlass.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("GSettings");
                        tw.WriteString(mWnd.ViewGSettings.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("ModeCtrl");
                        tw.WriteString(mWnd.GSettings.showMCChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("ModeCtrlFull");
                        tw.WriteString(mWnd.GSettings.showMCFullChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("Tools");
                        tw.WriteString(mWnd.GSettings.showToolsChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("ToolsFull");
                        tw.WriteString(mWnd.GSettings.showToolsFullChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("ControlsOpacity");
                        // Two decimals in the current culture; ReadViewSettings parses it with the
                        // same culture.
                        tw.WriteString(mWnd.GSettings.controlsOpacitySld.Value.ToString("0.00"));
                        tw.WriteEndElement();
                        tw.WriteStartElement("Autoload");
                        tw.WriteString(mWnd.GSettings.autoloadChB.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("SlideInterval");
                        // Combo boxes are stored by index, so reordering their items changes which
                        // entry a saved file selects.
                        tw.WriteString(mWnd.GSettings.slideIntCb.SelectedIndex.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("TimeStampFormat");
                        tw.WriteString(mWnd.GSettings.timeStampFormatCb.SelectedIndex.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("TimeStampSize");
                        tw.WriteString(mWnd.GSettings.timeStampSizeCb.SelectedIndex.ToString());
                        tw.WriteEndElement();
                    tw.WriteEndElement();
                #endregion

                tw.WriteEndDocument();

                tw.Flush();
                tw.Close();
            }

            /// <summary>
            /// Write a boolean value to xml stream
            /// </summary>
            /// <param name="chb"></param>
            /// <param name="name"></param>
            public void WriteBoolean(System.Windows.Controls.CheckBox chb, string name)
            {
                // Each checkbox gets its own file named after name under Settings\CheckBoxes. The
                // inner catch discards any error, and the finally closes whatever writer was
                // opened.
                XmlTextWriter tw = null;

                try
                {
                    try
                    {
                        #region ' Try create appropriate directory and open xml stream '

                        // The CheckBoxes folder is created when the file does not exist yet.
                        if (!File.Exists(AppDataPath + "\\Settings\\CheckBoxes\\" + name + ".xml") &&
                            !Directory.Exists(AppDataPath + "\\Settings\\CheckBoxes"))
                            Directory.CreateDirectory(AppDataPath + "\\Settings\\CheckBoxes");

                        tw = new XmlTextWriter(AppDataPath + "\\Settings\\CheckBoxes\\" + name + ".xml", Encoding.UTF8);

                        #endregion

                        tw.Formatting = Formatting.Indented;
                        tw.WriteStartDocument();

                        #region ' Write elements '

                        // name becomes both the root element and the file name, so it must be a
                        // valid XML name; otherwise WriteStartElement throws and the error is
                        // swallowed.
                        tw.WriteStartElement(name);
                        tw.WriteStartElement("IsChecked");
                        // An unset checkbox writes empty text, which ReadBoolean skips, leaving
                        // the box unchanged.
                        tw.WriteString(chb.IsChecked.ToString());
                        tw.WriteEndElement();
                        tw.WriteEndElement();

                        #endregion

                        tw.WriteEndDocument();
                    }
                    catch (Exception) { }
                }
                finally
                {
                    // The writer is flushed and closed even when writing failed part way.
                    if (tw != null)
                    {
                        tw.Flush();
                        tw.Close();
                    }
                }
            }
            /// <summary>
            /// Read a boolean value from xml stream
            /// </summary>
            public void ReadBoolean(System.Windows.Controls.CheckBox chb, string name)
            {
                // Abort if settings file doesn't exist
                if (!File.Exists(AppDataPath + "\\Settings\\CheckBoxes\\" + name + ".xml")) return;

                // Reads the file that WriteBoolean wrote for the same name. Any error, including
                // text that is not a boolean, returns with the box unchanged, and finally closes
                // the reader.
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\CheckBoxes\\" + name + ".xml");
                reader.XmlResolver = null;

                try
                {
                    #region ' Init the XmlReader class '

                    reader.Read();

                    #endregion

                    while (reader.Read()) // read next node
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "IsChecked")
                        {
                            // bool.Parse accepts True and False in any letter case.
                            chb.IsChecked = bool.Parse(reader.ReadString());
                        }
                    }
                }
                catch { return; }
                finally { reader.Close(); }
            }

            /// <summary>
            /// Write window position to xml stream
            /// </summary>
            /// <param name="wnd"></param>
            /// <param name="name"></param>
            public void WritePosition(Window wnd, string name)
            {
                XmlTextWriter wr = null;

                try
                {
                    try
                    {
                        #region ' Try create appropriate directory and open xml stream '
                        if (!File.Exists(AppDataPath + "\\Settings\\ControlsPosition\\" + name + ".xml") &&
                        !Directory.Exists(AppDataPath + "\\Settings\\ControlsPosition"))
                            Directory.CreateDirectory(AppDataPath + "\\Settings\\ControlsPosition");

                        // Same per-name file scheme as WriteBoolean, under
                        // Settings\ControlsPosition, and errors are swallowed the same way.
                        wr = new XmlTextWriter(AppDataPath + "\\Settings\\ControlsPosition\\" + name + ".xml", Encoding.UTF8);
                        #endregion

                        wr.Formatting = Formatting.Indented;
                        wr.WriteStartDocument();

                        #region ' Write elements '
                        wr.WriteStartElement(name);
                        wr.WriteStartElement("Left");
                        // Invariant culture on all four values, which ReadPosition parses the same
                        // way.
                        wr.WriteString(wnd.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        wr.WriteEndElement();
                        wr.WriteStartElement("Top");
                        wr.WriteString(wnd.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        wr.WriteEndElement();
                        wr.WriteStartElement("Width");
                        wr.WriteString(wnd.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        wr.WriteEndElement();
                        wr.WriteStartElement("Height");
                        wr.WriteString(wnd.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        wr.WriteEndElement();
                        wr.WriteEndElement();
                        #endregion

                        wr.WriteEndDocument();
                    }
                    catch (Exception) { }
                }
                finally
                {
                    if (wr != null)
                    {
                        wr.Flush();
                        wr.Close();
                    }
                }
            }
            /// <summary>
            /// Read a window positon from xml stream
            /// </summary>
            public void ReadPosition(Window wnd, string name, bool dim)
            {
                // Abort if settings file doesn't exist
                if (!File.Exists(AppDataPath + "\\Settings\\ControlsPosition\\" + name + ".xml")) return;

                // Same per-name path as WritePosition.
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\ControlsPosition\\" + name + ".xml");
                reader.XmlResolver = null;

                try
                {
                    #region ' Init the XmlReader class '
                    reader.Read();
                    #endregion

                    while (reader.Read()) // read next node
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        // A parse failure ends reading through the catch; values applied before it
                        // stay on the window.
                        if (reader.Name == "Left") wnd.Left = double.Parse(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                        if (reader.Name == "Top") wnd.Top = double.Parse(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                        // With dim false, only Left and Top are applied; continue skips the size
                        // checks for every element.
                        if (!dim) continue;
                        if (reader.Name == "Width") wnd.Width = double.Parse(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                        if (reader.Name == "Height") wnd.Height = double.Parse(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch { return; }
                finally
                {
                    reader.Close();
                }
            }

            /// <summary>
            /// Write brush color
            /// </summary>
            /// <param name="c"></param>
            /// <param name="name"></param>
            public void WriteBrush(Color c, string name)
            {
                #region ' Try create appropriate directory and open xml stream '
                try
                {
                    // Creates the Brushes folder when needed. An error is only shown, and the
                    // writer below can then still fail.
                    if (!File.Exists(AppDataPath + "\\Settings\\Brushes\\" + name + ".xml") &&
                        !Directory.Exists(AppDataPath + "\\Settings\\Brushes"))
                        Directory.CreateDirectory(AppDataPath + "\\Settings\\Brushes");
                }
                catch (Exception e)
                {
                    Message.Error(e.ToString());
                }
                // ReadBrush builds the identical path string, so a colour written under a name is
                // found again under that name.
                XmlTextWriter tw = new XmlTextWriter(AppDataPath + "\\Settings\\Brushes" + name + ".xml", Encoding.UTF8);
                #endregion

                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();

                #region ' Write elements '
                tw.WriteStartElement(name);
                tw.WriteStartElement("Red");
                // Each component is a byte written in decimal, 0 to 255.
                tw.WriteString(c.R.ToString());
                tw.WriteEndElement();
                tw.WriteStartElement("Green");
                tw.WriteString(c.G.ToString());
                tw.WriteEndElement();
                tw.WriteStartElement("Blue");
                tw.WriteString(c.B.ToString());
                tw.WriteEndElement();
                tw.WriteStartElement("Alpha");
                tw.WriteString(c.A.ToString());
                tw.WriteEndElement();
                tw.WriteEndElement();
                #endregion

                tw.WriteEndDocument();

                tw.Flush();
                tw.Close();
            }
            /// <summary>
            /// Read brush color
            /// </summary>
            public Color ReadBrush(string name)
            {
                // Opaque white is returned when the file is missing or cannot be opened, and any
                // component missing from the file keeps its 255.
                byte r = 255, g = 255, b = 255, a = 255;
                if (!File.Exists(AppDataPath + "\\Settings\\Brushes" + name + ".xml")) return Color.FromArgb(a, r, g, b);
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\Brushes" + name + ".xml");
                reader.XmlResolver = null;

                try
                {
                    reader.Read();
                }
                catch (Exception)
                {
                    return Color.FromArgb(a, r, g, b);
                }

                while (reader.Read())
                {
                    reader.MoveToElement();
                    if (reader.ReadString() == string.Empty) continue;
                    // byte.Parse throws for text outside 0 to 255, and that exception reaches the
                    // caller.
                    if (reader.Name == "Red") r = byte.Parse(reader.ReadString());
                    if (reader.Name == "Green") g = byte.Parse(reader.ReadString());
                    if (reader.Name == "Blue") b = byte.Parse(reader.ReadString());
                    if (reader.Name == "Alpha") a = byte.Parse(reader.ReadString());
                }
                reader.Close();

                // FromArgb takes alpha first. Example: Red 10, Green 20, Blue 30 and Alpha 128
                // give a colour about half opaque.
                return Color.FromArgb(a, r, g, b);
            }

            /// <summary>
            /// Write magnifying glass options
            /// </summary>
            public void WriteMGOptions(string dim, string mag)
            { 
                #region ' Try create appropriate directory and open xml stream '
                try
                {
                    // Creates Settings when the file does not exist yet; an error is only shown.
                    if (!File.Exists(AppDataPath + "\\Settings\\MGlass.xml") &&
                        !Directory.Exists(AppDataPath + "\\Settings"))
                        Directory.CreateDirectory(AppDataPath + "\\Settings");
                }
                catch (Exception e)
                {
                    Message.Error(e.ToString());
                }
                // Replaces any previous MGlass.xml.
                XmlTextWriter tw = new XmlTextWriter(AppDataPath + "\\Settings\\MGlass.xml", Encoding.UTF8);
                #endregion

                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();

                #region ' Write elements '
                tw.WriteStartElement("MGlass");
                tw.WriteStartElement("Dim");
                // dim and mag are written exactly as passed. ReadMGOptions parses them with the
                // current culture, so callers must pass numbers in that format.
                tw.WriteString(dim);
                tw.WriteEndElement();
                tw.WriteStartElement("Mag");
                tw.WriteString(mag);
                tw.WriteEndElement();
                tw.WriteEndElement();
                #endregion

                tw.WriteEndDocument();

                tw.Flush();
                tw.Close();
            }
            /// <summary>
            /// Read magnifying glass options
            /// </summary>
            public List<double> ReadMGOptions()
            {
                // Returns an empty list when the file is missing or cannot be opened, so callers
                // must check the count before indexing.
                var lst = new List<double>(2);
                if (!File.Exists(AppDataPath + "\\Settings\\MGlass.xml")) return lst;
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\MGlass.xml");
                reader.XmlResolver = null;

                try
                {
                    reader.Read();
                }
                catch (Exception)
                {
                    return lst;
                }

                try
                {
                    while (reader.Read())
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "Dim")
                        {
                            // Values are appended in file order, Dim then Mag as written. Example:
                            // Dim 150 and Mag 3 give [150, 3].
                            lst.Add(double.Parse(reader.ReadString()));
                        }
                        if (reader.Name == "Mag")
                        {
                            lst.Add(double.Parse(reader.ReadString()));
                        }
                    }
                }
                catch (Exception)
                {
                    // On a parse error, 200 and 2 are appended after whatever values were read
                    // before it.
                    lst.Add(200);
                    lst.Add(2);
                }
                reader.Close();

                return lst;
            }

            /// <summary>
            /// Write the destination paths
            /// </summary>
            public void WritePath()
            {
                #region ' Try create appropriate directory and open xml stream '
                try
                {
                    // Creates Settings when the file does not exist yet; an error is only shown.
                    if (!File.Exists(AppDataPath + "\\Settings\\Path.xml") &&
                        !Directory.Exists(AppDataPath + "\\Settings"))
                        Directory.CreateDirectory(AppDataPath + "\\Settings");
                }
                catch (Exception e)
                {
                    Message.Error(e.ToString());
                }
                XmlTextWriter tw = new XmlTextWriter(AppDataPath + "\\Settings\\Path.xml", Encoding.UTF8);
                #endregion

                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();

                #region ' Write elements '
                tw.WriteStartElement("Path");
                tw.WriteStartElement("InputImage");
                // XmlTextWriter writes a null string as an empty element. ReadPath skips that
                // element, so a folder that was never set stays unset after a restart.
                tw.WriteString(InputImagePath);
                tw.WriteEndElement();
                tw.WriteStartElement("InputVideo");
                tw.WriteString(InputVideoPath);
                tw.WriteEndElement();
                tw.WriteStartElement("OutputVideo");
                tw.WriteString(OutputVideoPath);
                tw.WriteEndElement();
                tw.WriteStartElement("InputWsp");
                tw.WriteString(InputWspPath);
                tw.WriteEndElement();
                tw.WriteEndElement();
                #endregion

                tw.WriteEndDocument();

                tw.Flush();
                tw.Close();
            }
            /// <summary>
            /// Read the destination paths
            /// </summary>
            private void ReadPath()
            {
                // Runs from the constructor. A missing file leaves the folders null, and FileOpen
                // and Save then leave the dialog's starting folder alone, because they test for
                // null or empty.
                if (!File.Exists(AppDataPath + "\\Settings\\Path.xml")) return;
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\Path.xml");
                reader.XmlResolver = null;

                try
                {
                    // A file that cannot be opened leaves all folders unset.
                    reader.Read();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    // An error in the loop stops reading silently; folders read before it are
                    // kept.
                    while (reader.Read())
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "InputImage")
                        {
                            InputImagePath = reader.ReadString();
                            // A remembered folder that no longer exists is replaced with
                            // DocumentsPath.
                            if (!Directory.Exists(InputImagePath)) InputImagePath = DocumentsPath;
                        }
                        if (reader.Name == "InputVideo")
                        {
                            InputVideoPath = reader.ReadString();
                            if (!Directory.Exists(InputVideoPath)) InputVideoPath = DocumentsPath;
                        }
                        if (reader.Name == "OutputVideo")
                        {
                            OutputVideoPath = reader.ReadString();
                            if (!Directory.Exists(OutputVideoPath)) OutputVideoPath = DocumentsPath;
                        }
                        if (reader.Name == "InputWsp")
                        {
                            InputWspPath = reader.ReadString();
                            if (!Directory.Exists(InputWspPath)) InputWspPath = DocumentsPath;
                        }
                    }
                }
                catch (Exception)
                {
                }

                reader.Close();
            }

            /// <summary>
            /// Reads the available connections from an XML stream
            /// </summary>
            public List<Connection> ReadConnections()
            {
                // Returns an empty list when the file is missing or cannot be opened, so callers
                // get a list in every case.
                if (!File.Exists(AppDataPath + "\\Connections\\Connections.xml")) return new List<Connection>();
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Connections\\Connections.xml");
                reader.XmlResolver = null;
                var clst = new List<Connection>();

                try
                {
                    reader.Read();
                }
                catch (Exception)
                {
                    return new List<Connection>();
                }

                try
                {
                    // n, a and t collect one entry. A Connection is emitted when StreamType is
                    // read, which WriteConnections writes last in each entry, and the three are
                    // then reset for the next one.
                    string n = string.Empty, a = string.Empty, t = string.Empty;
                    bool complete = false;
                   
                    while (reader.Read())
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        // Name and Address only fill the pending fields; nothing is emitted until
                        // StreamType arrives.
                        if (reader.Name == "Name") n = reader.ReadString();
                        if (reader.Name == "Address") a = reader.ReadString();
                        if (reader.Name == "StreamType")
                        {
                            t = reader.ReadString();
                            complete = true;
                        }
                        // An entry whose StreamType is empty is never emitted, and the next
                        // entry's name and address overwrite its own.
                        if (!complete) continue;

                        var c = new Connection();
                        c.Name = n;
                        c.Address = a;
                        // int.Parse throws for a type that is not a number, which ends reading
                        // through the catch below.
                        c.StreamType = !string.IsNullOrEmpty(t) ? int.Parse(t) : 0;

                        clst.Add(c);
                        n = string.Empty;
                        a = string.Empty;
                        t = string.Empty;
                        complete = false;
                    }
                }
                catch (Exception)
                {
                }

                // The connections gathered before any error are returned.
                reader.Close();

                return clst;
            }
            /// <summary>
            /// Writes the available connections to an XML stream
            /// </summary>
            public void WriteConnections(List<Connection> connections)
            {
                #region ' Try create appropriate directory and open xml stream '
                try
                {
                    if (!File.Exists(AppDataPath + "\\Connections\\Connections.xml") &&
                        !Directory.Exists(AppDataPath + "\\Connections"))
                        Directory.CreateDirectory(AppDataPath + "\\Connections");
                }
                catch (Exception e)
                {
                    Message.Error(e.ToString());
                }
                // Replaces the whole file, so a connection not in the list is dropped from it.
                XmlTextWriter tw = new XmlTextWriter(AppDataPath + "\\Connections\\Connections.xml", Encoding.UTF8);
                #endregion

                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();

                #region ' Write elements '
                tw.WriteStartElement("Connections");

                // Each connection writes Name, Address and StreamType in that order, which is the
                // order ReadConnections needs to emit it at StreamType.
                foreach (Connection c in connections)
                {
                    tw.WriteStartElement("Connection");
                    tw.WriteStartElement("Name");
                    tw.WriteString(c.Name);
                    tw.WriteEndElement();
                    tw.WriteStartElement("Address");
                    tw.WriteString(c.Address);
                    tw.WriteEndElement();
                    tw.WriteStartElement("StreamType");
                    tw.WriteString(c.StreamType.ToString());
                    tw.WriteEndElement();
                    tw.WriteEndElement();
                }

                tw.WriteEndElement();
                #endregion

                tw.WriteEndDocument();

                tw.Flush();
                tw.Close();
            }

            /// <summary>
            /// Writes the window state to an XML stream
            /// </summary>
            /// <param name="ws"></param>
            public void WriteWindowState(WindowState ws)
            {
                #region ' Try create appropriate directory and open xml stream '
                try
                {
                    if (!File.Exists(AppDataPath + "\\Settings\\WindowState.xml") &&
                        !Directory.Exists(AppDataPath + "\\Settings"))
                        Directory.CreateDirectory(AppDataPath + "\\Settings");
                }
                catch (Exception e)
                {
                    Message.Error(e.ToString());
                }
                // Replaces any previous WindowState.xml.
                XmlTextWriter tw = new XmlTextWriter(AppDataPath + "\\Settings\\WindowState.xml", Encoding.UTF8);
                #endregion

                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();

                #region ' Write elements '
                tw.WriteStartElement("WindowState");
                // Stored as the enum's int value: Normal 0, Minimized 1, Maximized 2.
                tw.WriteString(((int)ws).ToString());
                tw.WriteEndElement();
                #endregion

                tw.WriteEndDocument();

                tw.Flush();
                tw.Close();
            }
            /// <summary>
            /// Reads the window state from an XML stream
            /// </summary>
            public WindowState ReadWindowState()
            {
                // Abort if settings file doesn't exist
                if (!File.Exists(AppDataPath + "\\Settings\\WindowState.xml")) return WindowState.Normal;

                // Reads the file that WriteWindowState writes.
                XmlTextReader reader = new XmlTextReader(AppDataPath + "\\Settings\\WindowState.xml");
                reader.XmlResolver = null;

                try
                {
                    // Init the XmlReader class
                    reader.Read();
                }
                catch (Exception)
                {
                    return WindowState.Normal;
                }
                try
                {
                    while (reader.Read()) // read next node
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;
                        if (reader.Name == "WindowState")
                        {
                            // Returns at the first WindowState element; any other text, including
                            // 0, gives Normal.
                            switch (reader.ReadString())
                            {
                                case "1":
                                    return WindowState.Minimized;
                                case "2":
                                    return WindowState.Maximized;
                                default:
                                    return WindowState.Normal;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                reader.Close();

                // Normal is also returned when there is no WindowState element or reading fails.
                return WindowState.Normal;
            }
        #endregion

        #region ' Filter Racks '
            /// <summary>
            /// Saves a FilterRack as file
            /// </summary>
            /// <param name="pms"></param>
            /// <param name="rname"></param>
            public void SaveFilterRack(List<FilterParams> pms,  ref string rname)
            {
                // The FilterRacks folder is created first so the dialog can open in it.
                if (!Directory.Exists(AppDataPath + "\\FilterRacks"))
                    Directory.CreateDirectory(AppDataPath + "\\FilterRacks");

                var dlg = new SaveFileDialog();
                    dlg.InitialDirectory = AppDataPath + "\\FilterRacks";
                string fileName  = "New Filter Rack";
                    dlg.Filter = "Filter Racks (*.ftr)|*.ftr*|All Files (*)|*";
                    dlg.DefaultExt = "ftr";

                if (dlg.ShowDialog() == true)
                {
                    // FileName is a full path, so the rack is written wherever the user chose, not
                    // only under FilterRacks.
                    fileName = dlg.FileName;

                    #region ' Try create appropriate directory and open xml stream '
                    try
                    {
                        if (!File.Exists(AppDataPath + "\\FilterRacks\\" + fileName) &&
                        !Directory.Exists(AppDataPath + "\\FilterRacks"))
                            Directory.CreateDirectory(AppDataPath + "\\FilterRacks");
                    }
                    catch(Exception e)
                    {
                        // An error while creating the folder is shown, and the method returns
                        // without writing or changing rname.
                        Message.Error(e.ToString());
                        return;
                    }
                    // Replaces any existing file of that name.
                    XmlTextWriter tw = new XmlTextWriter(fileName, Encoding.UTF8);
                    #endregion

                    tw.Formatting = Formatting.Indented;
                    tw.WriteStartDocument();

                    #region ' Write elements '
                    tw.WriteStartElement("FilterRack");

                    foreach(FilterParams fp in pms)
                    {
                        tw.WriteStartElement("Filter");
                        tw.WriteStartElement("FilterName");
                        tw.WriteString(fp.FilterName);
                        tw.WriteEndElement();
                        tw.WriteStartElement("FilterState");
                        // The state is stored as the FilterState int, which LoadFilterRack casts
                        // back.
                        tw.WriteString(((int)fp.State).ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("PixelWidth");
                        tw.WriteString(fp.PixelWidth.ToString());
                        tw.WriteEndElement();
                        tw.WriteStartElement("PixelHeight");
                        tw.WriteString(fp.PixelHeight.ToString());
                        tw.WriteEndElement();

                        // Parameters are named Param_0, Param_1 and so on in list order;
                        // LoadFilterRack ignores the numbers and keeps file order.
                        int i = 0;
                        tw.WriteStartElement("Params");
                        foreach (string param in fp.Params)
                        {
                            tw.WriteStartElement("Param_" + i);
                            tw.WriteString(param);
                            tw.WriteEndElement();
                            i++;
                        }
                        tw.WriteEndElement();
                        tw.WriteEndElement();
                    }

                    tw.WriteEndElement();
                    #endregion

                    tw.WriteEndDocument();

                    tw.Flush();
                    tw.Close();
                }
                // After a save, rname receives the chosen full path, which LoadFilterRack can
                // later open without a dialog.
                rname = fileName;
            }
            /// <summary>
            /// Loads a FilterRack from a file
            /// </summary>
            public List<FilterParams> LoadFilterRack(ref string rname)
            {
                // An empty rname asks the user for a file and stores the choice in rname; a
                // non-empty rname is opened directly.
                if (string.IsNullOrEmpty(rname))
                {
                    if (!Directory.Exists(AppDataPath + "\\FilterRacks"))
                        Directory.CreateDirectory(AppDataPath + "\\FilterRacks");

                    var dlg = new OpenFileDialog();
                    dlg.Multiselect = false;
                        dlg.InitialDirectory = AppDataPath + "\\FilterRacks";
                        dlg.Filter = "FilterRacks (*.ftr)|*.ftr*|All Files (*)|*";
                    // Cancel leaves rname empty, and the check below then returns null.
                    if (dlg.ShowDialog() == true)
                    {
                        rname = dlg.FileName;
                    }
                }
                var pms = new List<FilterParams>();
                // null means no file was chosen. An empty list means the file held no filters or
                // reading failed before the first one.
                if (string.IsNullOrEmpty(rname)) return null;

                XmlTextReader reader = new XmlTextReader(rname);
                reader.XmlResolver = null;

                try
                {
                    // Init the XmlReader class
                    reader.Read();
                }
                catch (Exception e)
                {
                    // A failure on the first read is shown as a warning, and the loop below still
                    // runs.
                    Message.Warning(e.Message);
                }

                try
                {
                    // param is the filter being built; it stays null until the first FilterName.
                    FilterParams param = null;
                    while (reader.Read()) // read next node
                    {
                        reader.MoveToElement();
                        if (reader.ReadString() == string.Empty) continue;

                        if (reader.Name == "FilterName")
                        {
                            // A FilterName starts a new filter and stores the previous one, so
                            // each filter's other fields must follow its name, as SaveFilterRack
                            // writes them. Fields before the first name are dropped.
                            if (param != null) pms.Add(param);
                            param = new FilterParams();
                            param.FilterName = reader.ReadString();
                        }
                        // FilterState is cast back from its int without range checks.
                        if (reader.Name == "FilterState" && param != null) param.State = (FilterState)int.Parse(reader.ReadString());
                        if (reader.Name == "PixelWidth" && param != null) param.PixelWidth = int.Parse(reader.ReadString());
                        if (reader.Name == "PixelHeight" && param != null) param.PixelHeight = int.Parse(reader.ReadString());
                        // Every element whose name starts with Param_ adds a parameter in file
                        // order. Example: Param_0 holding 5 and Param_1 holding 0.5 give Params
                        // ["5", "0.5"]. Substring needs a name of at least six characters; a
                        // shorter name throws and ends reading through the catch.
                        if (reader.Name.Substring(0, 6) == "Param_" && param != null) param.Params.Add(reader.ReadString());
                    }
                    // The last filter has no FilterName after it, so it is added after the loop.
                    if (param != null) pms.Add(param);
                }
                catch (Exception e)
                {
                    // After an error, the filters completed so far are returned and the message is
                    // shown as a warning.
                    Message.Warning(e.Message);
                }

                reader.Close();
                return pms;
            }
            #endregion
	}

    /// <summary>
    /// Argument class for the AllMediaLoaded event
    /// </summary>
    public class AllMediaLoadedEventArgs : EventArgs
    {
    }
}
