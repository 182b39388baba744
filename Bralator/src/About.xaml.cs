using System.ComponentModel;
using System.Windows;

namespace Bralator
{
    /// <summary>
    /// The About window. The main window hooks defLayoutBtn to restore the default layout.
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }

        private void CloseBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the Help button can show it again.
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
    }
}
