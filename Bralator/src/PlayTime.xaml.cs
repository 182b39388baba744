/*
 * Window that follows mouse drags and, until ReadyToClose is set, hides instead of closing,
 * setting the VideoBar's PlayTimeVisible to Hidden each time it hides.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Bralator.Media;

namespace Bralator
{
    /// <summary>
    /// Логика взаимодействия для PlayTime.xaml
    /// </summary>
    public partial class PlayTime : Window
    {
        private VideoBar _videoBar;

        /// <summary>
        /// Must be true before a close request can go through; otherwise WindowClosing cancels it.
        /// </summary>
        public bool ReadyToClose
        {
            get;
            set;
        }

        public PlayTime(VideoBar vb)
        {
            InitializeComponent();
            _videoBar = vb;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (!ReadyToClose)
            {
                // Cancelling keeps the window object alive so it can be shown again.
                e.Cancel = true;
                Visibility = System.Windows.Visibility.Hidden;
                _videoBar.PlayTimeVisible = System.Windows.Visibility.Hidden;
            }
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void HideBtnClick(object sender, RoutedEventArgs e)
        {
            Visibility = System.Windows.Visibility.Hidden;
            _videoBar.PlayTimeVisible = System.Windows.Visibility.Hidden;
        }
    }
}
