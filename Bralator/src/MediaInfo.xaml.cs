using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Bralator
{
    /// <summary>
    /// Shows the current media's information text (MediaController fills infoText with
    /// CurrentMedia.InfoString).
    /// </summary>
    public partial class MediaInfo : Window
    {
        private readonly MainWindow _mWnd;

        public MediaInfo(MainWindow mw)
        {
            InitializeComponent();
            _mWnd = mw;
        }

        private void HideBtnClick(object sender, RoutedEventArgs e)
        {
            _mWnd.ViewMediaNfo = false;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the info buttons can show it again.
            e.Cancel = true;
            _mWnd.ViewMediaNfo = false;
        }

        private void TitleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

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
    }
}
