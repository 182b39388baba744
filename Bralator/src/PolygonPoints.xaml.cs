/*
 * A window that hides instead of closing, so the same instance can be shown again after the user
 * dismisses it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Controls;

namespace Bralator
{
    /// <summary>
    /// Interaction logic for PolygonPoints.xaml
    /// </summary>
    public partial class PolygonPoints : Window
    {
        public PolygonPoints()
        {
            InitializeComponent();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Without cancelling, WPF would finish closing the window and it could not be shown
            // again.
            e.Cancel = true;
            Hide();
        }
    }
}
