using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Bralator
{
    /// <summary>
    /// The start-up splash. Its window lives on its own STA thread with its own dispatcher, so it
    /// keeps drawing while the main window's thread builds the program or sleeps through the
    /// fades; every call is queued, in order, to that thread, and none waits for it.
    /// </summary>
    public static class Splash
    {
        private static SplashWindow _window;
        private static Dispatcher _dispatcher;

        /// <summary>
        /// Shows the splash, fully transparent until SetOpacity fades it in, and returns once it
        /// is up.
        /// </summary>
        public static void BeginDisplay()
        {
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                _window = new SplashWindow();
                _window.Show();
                ready.Set();
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if the splash is never ended.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// Keeps the splash above the given window. A window of another thread cannot be a WPF
        /// Owner, so the owner is set on the native window.
        /// </summary>
        public static void SetOwner(Window owner)
        {
            IntPtr handle = new WindowInteropHelper(owner).Handle;
            _dispatcher.BeginInvoke(new Action(() => new WindowInteropHelper(_window).Owner = handle));
        }

        /// <summary>
        /// Shows a status line.
        /// </summary>
        public static void Loading(string text)
        {
            _dispatcher.BeginInvoke(new Action(() => _window.statusTb.Text = text));
        }

        /// <summary>
        /// Sets the splash opacity; values beyond 0..1, which the fades reach, are held at the
        /// limits.
        /// </summary>
        public static void SetOpacity(double opacity)
        {
            _dispatcher.BeginInvoke(new Action(() => _window.Opacity = Math.Max(0.0, Math.Min(1.0, opacity))));
        }

        /// <summary>
        /// Closes the splash and ends its thread.
        /// </summary>
        public static void EndDisplay()
        {
            _dispatcher.BeginInvoke(new Action(() => _window.Close()));
            _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        }
    }
}
