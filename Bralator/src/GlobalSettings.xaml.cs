using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Bralator
{
    /// <summary>
    /// Global settings. The check boxes, the opacity slider, the autoload box and the combo boxes
    /// are stored with the view settings (IOExtender.Read/WriteViewSettings); the magnifying
    /// glass and the grid colour are stored here, with WriteControls and WriteBrushes, and read
    /// back when the window is made.
    /// </summary>
    public partial class GlobalSettings : Window
    {
        private readonly MainWindow _mWnd;

        public GlobalSettings(MainWindow mw)
        {
            InitializeComponent();
            _mWnd = mw;

            // ReadMGOptions gives Dim then Mag, with 200 and 2 appended for what failed to parse,
            // so the first and the last entries are the dimension and the magnification.
            List<double> mg = _mWnd.IOExt.ReadMGOptions();
            if (mg.Count >= 2)
            {
                mgDimSld.Value = mg[0];
                mgMagSld.Value = mg[mg.Count - 1];
            }
            _mWnd.WSpace.SetMGlassOptions(mgDimSld.Value, mgMagSld.Value);

            Color gridColor = _mWnd.IOExt.ReadBrush("GridBrush");
            gridColorPicker.SelectedColor = gridColor;
            _mWnd.WSpace.SetGridBrush(gridColor);

            // Hooked only now: while the window is made the other tool windows (MediaNfo) do not
            // exist yet, and the values above are already applied.
            controlsOpacitySld.ValueChanged += ControlsOpacitySldValueChanged;
            mgDimSld.ValueChanged += MGlassSldValueChanged;
            mgMagSld.ValueChanged += MGlassSldValueChanged;
            gridColorPicker.SelectedColorChanged += GridColorPickerSelectedColorChanged;
        }

        /// <summary>
        /// Stores the magnifying glass options (MGlass.xml).
        /// </summary>
        public void WriteControls()
        {
            _mWnd.IOExt.WriteMGOptions(mgDimSld.Value.ToString(CultureInfo.CurrentCulture),
                mgMagSld.Value.ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Stores the grid colour.
        /// </summary>
        public void WriteBrushes()
        {
            _mWnd.IOExt.WriteBrush(gridColorPicker.SelectedColor, "GridBrush");
        }

        private void ShowZCChBClick(object sender, RoutedEventArgs e)
        {
            _mWnd.ViewZoomCtrl = showZCChB.IsChecked == true;
        }

        private void ShowMCChBClick(object sender, RoutedEventArgs e)
        {
            _mWnd.ViewMC = showMCChB.IsChecked == true;
        }

        private void ShowToolsChBClick(object sender, RoutedEventArgs e)
        {
            _mWnd.ViewTools = showToolsChB.IsChecked == true;
        }

        private void ControlsOpacitySldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _mWnd.ControlsOpacity = e.NewValue;
        }

        private void MGlassSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _mWnd.WSpace.SetMGlassOptions(mgDimSld.Value, mgMagSld.Value);
        }

        private void GridColorPickerSelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color> e)
        {
            _mWnd.WSpace.SetGridBrush(e.NewValue);
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the Settings buttons can show it again.
            e.Cancel = true;
            _mWnd.ViewGSettings = false;
        }
    }
}
