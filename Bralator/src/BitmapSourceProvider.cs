using System;
using System.Linq;

using System.Drawing;
using System.Drawing.Imaging;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Runtime.InteropServices;

using Bralator.Media;
using Bralator.Filters;

using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Bralator
{
    /// <summary>
    /// Provides Bitmap Sources
    /// </summary>
    public class BitmapSourceProvider : IDisposable
    {
        #region Private Members

        /// <summary>
        /// handle to file mapping
        /// </summary>
        private IntPtr _section;

        /// <summary>
        /// handle to file map
        /// </summary>
        private IntPtr _map;

        /// <summary>
        /// buffer for the bitmap source
        /// </summary>
        private InteropBitmap _imgBuffer;

        /// <summary>
        /// Stride of imgBuffer (Bitmap width of a single row of pixels)
        /// </summary>
        private int _stride;

        /// <summary>
        /// Size of the imgBuffer bitmap in bytes
        /// </summary>
        private int _length;

        /// <summary>
        /// MainWindow object
        /// </summary>
        private MainWindow _mWnd;

        #endregion //Private Members

        #region External Functions

        /// <summary>
        /// Creates or opens a named or unnamed file mapping object for a specified file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect,
                                                       uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        /// <summary>
        /// Maps a view of a file mapping into the address space of a calling process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess,
                                                   uint dwFileOffsetHigh, uint dwFileOffsetLow,
                                                   uint dwNumberOfBytesToMap);

        /// <summary>
        /// Unmaps a mapped view of a file from the calling process's address space.
        /// The function ensures that all modified pages in memory are written to disk before unmapping the file.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr hMap);

        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Copies a block of memory from one location to another.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr Destination, IntPtr Source, int Length);

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mw">MainWindow object</param>
        public BitmapSourceProvider(MainWindow mw)
        {
            // Keeps the window so frames can be marshalled onto the plotter's dispatcher. Reset
            // starts every handle and size at zero, so the first frame builds the section, view
            // and buffer.
            this._mWnd = mw;
            Reset();
        }

        /// <summary>
        /// Resets variables
        /// </summary>
        private void Reset()
        {
            // Closes the section, drops the mapped view and the bitmap wrapper, and zeroes the
            // sizes, so the next frame rebuilds them and recomputes stride and length before
            // using them.
            CloseHandle(_section);
            _section = IntPtr.Zero;
            UnmapViewOfFile(_map);
            _map = IntPtr.Zero;
            _imgBuffer = null;
            _stride = 0;
            _length = 0;
        }

        /// <summary>
        /// Generates a bitmap source from a provided bitmap and puts it in the provided WPF image.
        /// </summary>
        /// <param name="bmp">bitmap object to get the bitmap souce from</param>
        /// <param name="img">WPF Image object to put the bitmap into</param>
        /// <param name="mCon">MediaConfig object to be used for resolution</param>
        /// <param name="hist">Histogram object representing the histogram window</param>
        public void SetBitmapSource(Bitmap bmp, Image img, Mediacon mCon, Histogram hist)
        {
            // Video path. A 32 bit frame is copied into the shared section on the plotter's
            // dispatcher thread, and the panel is resized first whenever the frame size changes.
            int width = bmp.Width;
            int height = bmp.Height;

            // An empty frame is skipped before any locking or mapping happens.
            if (width == 0 || height == 0)
                return;

            IntPtr buffer = IntPtr.Zero;

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bd = null;

            // Locking as Format32bppRgb gives four bytes per pixel with no row padding. This
            // matches the Bgr32 stride used below, so one block copy moves the whole image.
            bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);

            buffer = bd.Scan0;

            // Invoke blocks until the delegate has run, and that is what keeps Scan0 valid,
            // because the bits are unlocked only after the copy. A non-blocking call here would
            // copy from unlocked memory.
            _mWnd.WSpace.MainPlotter.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
            {
                // Frames that arrive while the panel is missing or a stop is pending are dropped.
                // The bits are still unlocked once Invoke returns.
                if (mCon.VPanel == null || mCon.WaitStop) 
                    return;

                     // A new frame size makes the section, view and buffer unusable, since all
                     // three were sized for the previous frame.
                     if (width != (int)mCon.VPanel.PanelWidth || height != (int)mCon.VPanel.PanelHeight)
                {
                    Reset();

                    mCon.VPanel.PanelWidth = mCon.PixelWidth = width;
                    mCon.VPanel.PanelHeight = mCon.PixelHeight = height;
                    mCon.ResizeScreen();
                    
                    mCon.VPanel.SetPosition(new Point(0, 0), _mWnd.CalWnd.Ratio);
                    mCon.MWnd.WSpace.ZoomToFill();
                    
                    // Bgr32 is 4 bytes per pixel, so a 640 x 480 frame gives a stride of 2560 and
                    // a length of 1,228,800 bytes.
                    _stride = width * (PixelFormats.Bgr32.BitsPerPixel / 8);
                    _length = height * _stride;
                }

                if (_section == IntPtr.Zero)
                {
                    // Computed here as well, because the first frame may already match the panel
                    // size, which skips the resize branch and leaves stride at zero.
                    _stride = width * (PixelFormats.Bgr32.BitsPerPixel / 8);
                    _length = height * _stride;

                    // A file handle of -1 asks for a section backed by the paging file instead of
                    // a disk file, and 0x04 is PAGE_READWRITE. On failure the frame is dropped and
                    // creation is tried again on the next frame.
                    _section = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, (uint)_length, null);
                    if (_section == IntPtr.Zero) return;
                }

                if (_map == IntPtr.Zero)
                {
                    // 0xF001F is FILE_MAP_ALL_ACCESS. The view spans the whole section, so
                    // CopyMemory can fill it in one call.
                    _map = MapViewOfFile(_section, 0xF001F, 0, 0, (uint)_length);
                    if (_map == IntPtr.Zero) return;
                }

                if (_imgBuffer == null)
                {
                    // The InteropBitmap reads its pixels straight from the section. Later frames
                    // then need only a copy into the view and an Invalidate, not a new bitmap.
                    _imgBuffer = Imaging.CreateBitmapSourceFromMemorySection(_section, width, height,
                                                                    PixelFormats.Bgr32, _stride, 0)
                        as InteropBitmap;

                    if (_imgBuffer == null) return;
                }

                // The histogram is only computed while its window is visible.
                if (hist != null && hist.Visibility == Visibility.Visible)
                {
                    hist.ProcessImage(_imgBuffer);
                }

                // Copy first, then Invalidate. Without Invalidate, WPF keeps showing the pixels it
                // cached before the copy.
                CopyMemory(_map, buffer, _length);
                _imgBuffer.Invalidate();
                img.Source = _imgBuffer;
            }), null);

            bmp.UnlockBits(bd);
            bd = null;
        }

        /// <summary>
        /// Generates a bitmap source from a provided bitmap and puts it in the provided WPF image.
        /// </summary>
        /// <param name="bmp">bitmap object to get the bitmap souce from</param>
        /// <param name="img">WPF Image object to put the bitmap into</param>
        public void SetBitmapSource(Bitmap bmp, Image img)
        {
            // Same copy path without panel resizing, histogram or empty-frame check. Section, view
            // and buffer are created only while their fields are empty, so later calls reuse the
            // ones sized by the first frame until a bitmap of another size resets them.
            int width = bmp.Width;
            int height = bmp.Height;

            IntPtr buffer = IntPtr.Zero;

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bd = null;

            bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);

            buffer = bd.Scan0;

            _mWnd.WSpace.MainPlotter.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
            {
                // A bitmap of another size needs a new section, view and buffer.
                if (_imgBuffer != null && (_imgBuffer.PixelWidth != width || _imgBuffer.PixelHeight != height)) Reset();
                _stride = width * (PixelFormats.Bgr32.BitsPerPixel / 8); //number of bytes in a row
                _length = height * _stride; //bytes of image (stride * rows)

                if (_section == IntPtr.Zero)
                {
                    _section = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, (uint)_length, null);
                    if (_section == IntPtr.Zero) return;
                }

                if (_map == IntPtr.Zero)
                {
                    _map = MapViewOfFile(_section, 0xF001F, 0, 0, (uint)_length);
                    if (_map == IntPtr.Zero) return;
                }

                if (_imgBuffer == null)
                {
                    _imgBuffer = Imaging.CreateBitmapSourceFromMemorySection(_section, width, height,
                                                                    PixelFormats.Bgr32, _stride, 0)
                        as InteropBitmap;

                    if (_imgBuffer == null) return;
                }

                CopyMemory(_map, buffer, _length);
                _imgBuffer.Invalidate();
                img.Source = _imgBuffer;
            }), null);

            bmp.UnlockBits(bd);
        }

        /// <summary>
        /// Generates a bitmap source from a provided bitmap and puts it in the provided WPF image and is added in a Grid
        /// </summary>
        /// <param name="bmp">bitmap object to get the bitmap souce from</param>
        /// <param name="img">WPF Image object to put the bitmap into</param>
        public void SetBitmapSource(Bitmap bmp, Image img, System.Windows.Controls.Grid grid)
        {
            // Runs on the calling thread with no dispatcher hop. It must be called from the thread
            // that owns img, because setting Source from another thread throws.
            int width = bmp.Width;
            int height = bmp.Height;

            IntPtr buffer = IntPtr.Zero;

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData bd = null;

            bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);

            buffer = bd.Scan0;

            _stride = width * (PixelFormats.Bgr32.BitsPerPixel / 8); //number of bytes in a row
            _length = height * _stride; //bytes of image (stride * rows)

            if (_section == IntPtr.Zero)
            {
                _section = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, (uint)_length, null);
                if (_section == IntPtr.Zero) return;
            }

            if (_map == IntPtr.Zero)
            {
                _map = MapViewOfFile(_section, 0xF001F, 0, 0, (uint)_length);
                if (_map == IntPtr.Zero) return;
            }

            if (_imgBuffer == null)
            {
                _imgBuffer = Imaging.CreateBitmapSourceFromMemorySection(_section, width, height,
                                                                PixelFormats.Bgr32, _stride, 0)
                    as InteropBitmap;

                if (_imgBuffer == null) return;
            }

            CopyMemory(_map, buffer, _length);
            _imgBuffer.Invalidate();
            img.Source = _imgBuffer;

            bmp.UnlockBits(bd);
        }

        /// <summary>
        /// Generates a bitmap source from a provided bitmap and puts it in the provided WPF image.
        /// </summary>
        /// <param name="bd">bitmap object to get the bitmap souce from</param>
        /// <param name="img">WPF Image object to put the bitmap into</param>
        public void SetBitmapSource(BitmapData bd, Image img)
        {
            // The caller locks and unlocks bd. Its bits must stay locked until this method
            // returns, which the blocking Invoke allows.
            int width = bd.Width;
            int height = bd.Height;

            IntPtr buffer = IntPtr.Zero;

            buffer = bd.Scan0;

            _mWnd.WSpace.MainPlotter.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
            {
                // Bgr24 is 3 bytes per pixel, so a frame 640 pixels wide gives a stride of 1920.
                _stride = width * (PixelFormats.Bgr24.BitsPerPixel / 8);
                _length = height * _stride;

                if (_section == IntPtr.Zero)
                {
                    _section = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, (uint)_length, null);
                    if (_section == IntPtr.Zero) return;
                }

                if (_map == IntPtr.Zero)
                {
                    _map = MapViewOfFile(_section, 0xF001F, 0, 0, (uint)_length);
                    if (_map == IntPtr.Zero) return;
                }

                if (_imgBuffer == null)
                {
                    _imgBuffer = Imaging.CreateBitmapSourceFromMemorySection(_section, width, height,
                                                                    PixelFormats.Bgr24, _stride, 0)
                        as InteropBitmap;

                    if (_imgBuffer == null) return;
                }

                CopyMemory(_map, buffer, _length);
                _imgBuffer.Invalidate();
                img.Source = _imgBuffer;
            }), null);
        }

        /// <summary>
        /// Generates a bitmap source from a provided bitmap and puts it in the provided WPF image.
        /// </summary>
        /// <param name="bd">bitmap object to get the bitmap souce from</param>
        /// <param name="img">WPF Image object to put the bitmap into</param>
        /// <param name="cCon">Cameracon object to be used for resolution</param>
        /// <param name="hist">Histogram object representing the histogram window</param>
        public void SetBitmapSource(BitmapData bd, Image img, Cameracon cCon, Histogram hist)
        {
            // Camera path for 8 bit grayscale frames, otherwise like the video overload. The
            // caller owns the lock on bd, and the blocking Invoke keeps Scan0 in use only until
            // this method returns.
            int width = bd.Width;
            int height = bd.Height;

            if (width == 0 || height == 0)
                return;

            IntPtr buffer = IntPtr.Zero;

            buffer = bd.Scan0;

            _mWnd.WSpace.MainPlotter.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
            {
                if (cCon.VPanel == null || cCon.WaitStop) 
                    return;

                if (width != (int)cCon.VPanel.PanelWidth || height != (int)cCon.VPanel.PanelHeight)
                {
                    Reset();

                    cCon.VPanel.PanelWidth = cCon.PixelWidth = width;
                    cCon.VPanel.PanelHeight = cCon.PixelHeight = height;
                    cCon.ResizeScreen();

                    cCon.VPanel.SetPosition(new Point(0, 0), _mWnd.CalWnd.Ratio);
                    cCon.MWnd.WSpace.ZoomToFill();

                    // Gray8 is one byte per pixel, so 640 x 480 gives a stride of 640 and a length
                    // of 307,200 bytes.
                    _stride = width * (PixelFormats.Gray8.BitsPerPixel / 8);
                    _length = height * _stride;
                }

                if (_section == IntPtr.Zero)
                {
                    // As in the video overload, the first frame may already match the panel size.
                    _stride = width * (PixelFormats.Gray8.BitsPerPixel / 8);
                    _length = height * _stride;
                    _section = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, (uint)_length, null);
                    if (_section == IntPtr.Zero) return;
                }

                if (_map == IntPtr.Zero)
                {
                    _map = MapViewOfFile(_section, 0xF001F, 0, 0, (uint)_length);
                    if (_map == IntPtr.Zero) return;
                }

                if (_imgBuffer == null)
                {
                    _imgBuffer = Imaging.CreateBitmapSourceFromMemorySection(_section, width, height,
                                                                    PixelFormats.Gray8, _stride, 0)
                        as InteropBitmap;

                    if (_imgBuffer == null) return;
                }

                if (hist != null && hist.Visibility == Visibility.Visible)
                {
                    hist.ProcessImage(_imgBuffer);
                }

                CopyMemory(_map, buffer, _length);
                _imgBuffer.Invalidate();
                img.Source = _imgBuffer;
            }), null);
        }

        /// <summary>
        /// Handles disposing resources
        /// </summary>
        public void Dispose()
        {
            // Dispose only runs Reset.
            Reset();
        }
    }
}
