using System.ComponentModel;
using System.Windows;

namespace Bralator
{
    /// <summary>
    /// The overlay objects' colour: new markers, lines, angles and polygons take
    /// ovlColorPicker.SelectedColor, and the main window recolours the selected grid rows when it
    /// changes.
    /// </summary>
    public partial class OverlayColorPicker : Window
    {
        public OverlayColorPicker()
        {
            InitializeComponent();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the Color button can show it again.
            e.Cancel = true;
            Hide();
        }
    }
}
