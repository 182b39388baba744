/*
 * A common base for media sources shown in the workspace. It holds shared playback and display
 * state, the thumbnail, the view panel and an optional filter rack, and it raises MediaLoaded with
 * the media's type and name. Most action methods have empty virtual bodies here, so a type that
 * does not override them ignores the call. The filter rack is created hidden by InitFilterRack,
 * toggled by FltRackVisibility, and hidden and disposed by UnloadFilterRack. Dispose follows the
 * standard disposing pattern, with a flag so that repeated calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AForge.Imaging;
using AForge.Video;
using Configuration = Bralator.Properties.Settings;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Windows.Threading;
using AForge.Imaging.Filters;
using System.Collections.Generic;
using Point = System.Windows.Point;
using Bralator.Filters;
using System.Net.Sockets;
using System.Windows.Media.Effects;

namespace Bralator.Media
{
    public class Mediacon : IDisposable
    {
        #region Members
        protected Viewbox VBox;
        private string _mediaName;
        #endregion

        #region Event Handlers
        /// <summary>
        /// Handlers receive the Mediacon that loaded as the sender, and the event args carry its
        /// MedType and MediaName.
        /// </summary>
        public delegate void MediaLoadedEventHandler(object sender, MediaLoadedEventArgs e);

        // событие, описанное делегатом
        public event MediaLoadedEventHandler MediaLoaded;
        #endregion

        #region Properties
        public virtual TimeSpan Position { get; set; }
        public virtual TimeSpan DesiredPosition { get; set; }
        public int Duration { get; set; }
        public virtual bool Initial { get; set; }
        public double FrameRate { get; set; }
        public virtual bool IsMuted { get; set; }
        public virtual double Volume { get; set; }
        public virtual VideoControlState VideoState { get; set; }
        public RepeatMode RepMode { get; set; }
        public Thumb Thumbnail { get; set; }
        public ViewPanel VPanel { get; set; }
        public MainWindow MWnd { get; set; }
        public FilterRack FltRack { get; set; }
        public bool WaitStop { get; set; }
        public bool IsFocused { get; set; }
        public MediaType MedType { get; set; }
        public int MediaID { get; set; }
        #endregion

        #region Other
        /// <summary>
        /// The args are built from mc rather than this, and mc is passed as the sender, but the
        /// event raised is this instance's MediaLoaded. When there are no subscribers, nothing
        /// happens.
        /// </summary>
        public void OnMediaLoaded(Mediacon mc)
        {
            var mediaLoaded = new MediaLoadedEventArgs();
            mediaLoaded.MedType = mc.MedType;
            mediaLoaded.MediaName = mc.MediaName;
            if (MediaLoaded != null)
                MediaLoaded(mc, mediaLoaded);
        }
        public string MediaName
        {
            get { return _mediaName; }
            // Thumbnail must be assigned before MediaName is set, because the setter writes
            // straight to Thumbnail.MediaConTB. The filter rack title is updated only when a rack
            // exists.
            set
            {
                this._mediaName = value;
                // The thumbnail label is limited to 20 characters through GetShortFileName, while
                // the rack title uses a limit of 30 before " - Filter Rack" is appended.
                Thumbnail.MediaConTB.nameTb.Text = HelperClass.GetShortFileName(_mediaName, 20);
                if (FltRack != null)
                    FltRack.nameTb.Text = HelperClass.GetShortFileName(_mediaName, 30) + " - Filter Rack";
            }
        }
        public string MediaDescription { get; set; }
        public string InfoString { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        #endregion

        #region Virtual Methods

        #region Common
        public virtual void Pause() { }

        public virtual void Stop() { }

        public virtual void Start() { }

        public virtual void StopSlideShow() { }

        public virtual void StartSlideShow() { }

        public virtual void ResizeScreen() { }

        public virtual void SaveParams() { }

        public virtual void ClearStack() { }

        public virtual void DoStack() { }

        public virtual void StopSnapping() { }
        #endregion

        #region Highlight focus
        /// <summary>
        /// The focus is shown by the thumbnail border, which is red when focused and silver
        /// otherwise. IsFocused is kept in step with the border colour.
        /// </summary>
        public virtual void SetFocus(bool focused, bool toFront)
        {
            Thumbnail.backBrd.Background = focused ? Brushes.Red : Brushes.Silver;
            IsFocused = focused;
        }

        /// <summary>
        /// This has the same effect as the base SetFocus, but it is not virtual, so overrides of
        /// SetFocus do not change it.
        /// </summary>
        public void HighlightFocus(bool hl)
        {
            Thumbnail.backBrd.Background = hl ? Brushes.Red : Brushes.Silver;
            IsFocused = hl;
        } 
        #endregion

        public virtual void OnCommand(CamCommand command) { }

        public virtual void TakeSnapshots() { }
        #endregion

        #region Common
        /// <summary>
        /// Without a view panel, there is nothing to unload. Otherwise MWnd must be set, because
        /// the panel is removed from the main plotter's children and flagged as out of the
        /// workspace.
        /// </summary>
        public virtual void Unload()
        {
            if (VPanel == null) return;
            MWnd.WSpace.MainPlotter.Children.Remove(VPanel);
            VPanel.InWorkspace = false;
        }

        public virtual void ShowBar(bool show) { }

        /// <summary>
        /// The new rack is owned by the main window and starts hidden. FltRackVisibility makes it
        /// appear, and the requested FilterMode is stored on it.
        /// </summary>
        protected virtual void InitFilterRack(FilterMode mode)
        {
            FltRack = new FilterRack(MWnd, this);
            FltRack.Owner = MWnd;
            FltRack.Visibility = Visibility.Hidden;
            FltRack.FltMode = mode;
        }
        /// <summary>
        /// Setting FltRack to null means that a second call does nothing, and it makes later
        /// MediaName updates skip the rack title.
        /// </summary>
        public void UnloadFilterRack()
        {
            if (FltRack != null)
            {
                FltRack.Visibility = Visibility.Hidden;
                FltRack.Dispose(); FltRack = null;
            }
        }
        public void FltRackVisibility()
        {
            // FltRack must exist here. Hidden becomes Visible, and any other state, Collapsed
            // included, becomes Hidden.
            FltRack.Visibility = FltRack.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }

        public virtual void SwitchControlsOwner(FullscreenWindow fwnd, bool full) { }

        public virtual void RenderImage() { }

        public virtual void StartHistogram() { }

        public virtual void StopHistogram() { }
        #endregion

        #region IDisposable

        // Track whether Dispose has been called.
        private bool disposed = false;

        /// <summary>
        /// The handle wraps IntPtr.Zero, marks itself as owning that value, and is released on the
        /// disposing path.
        /// </summary>
        private SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

        // Call Dispose() to release managed and unmanaged resources.

        public virtual void Dispose()
        {
            // Dispose of managed and unmanaged resources.
            Dispose(true);
            // Finalization is suppressed because the resources have already been released by
            // Dispose(true).
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing == true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (this.disposed) { return; }

            // The handle is disposed only when called through Dispose(), not when disposing is
            // false.
            if (disposing)
            {
                // Dispose managed resources.
                handle.Dispose();
            }

            // The flag is set on both paths, so any later Dispose call returns at once.
            this.disposed = true;
        }

        #endregion
    }
}
