/*
 * A window filling the primary screen that hands F11 or Escape back to the main window's
 * SwitchFullScreen, so either key leaves fullscreen mode.
 */
using System.Windows;
using System.Windows.Input;

namespace Bralator
    {
    /// <summary>
    /// Interaction logic for FullscreenWindow.xaml
    /// </summary>
    public partial class FullscreenWindow
        {
        #region Fields

        private readonly MainWindow _mWnd;
        #endregion

        #region Constructors
        public FullscreenWindow(MainWindow mw)
            {
            InitializeComponent();
            _mWnd = mw;
            // Sized from the primary screen only, whatever monitor the main window is on.
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;
            }

        #endregion

        #region Methods
        private void WindowKeyDown(object sender, KeyEventArgs e)
            {
            switch (e.Key)
                {
                case Key.F11:
                case Key.Escape:
                    _mWnd.SwitchFullScreen();
                    break;
                }
            }

        private void WindowLoaded(object sender, RoutedEventArgs e)
            {
            
            }
        #endregion
        }
    }
