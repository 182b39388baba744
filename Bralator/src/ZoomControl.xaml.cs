/*
 * A floating zoom panel whose DataContext is the workspace and which passes zoom values to
 * Workspace.OnZoomSldValueChanged. Slider mouse down and up raise and lower the workspace's
 * Zooming flag around a drag. Pressing Return in the text box strips "%", parses the number, moves
 * the slider and applies the value with Zooming raised. A number that will not parse turns the
 * text red until it is edited again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Bralator
    {
    public partial class ZoomControl
        {
        #region Fields

        private readonly Workspace _wsp;
        #endregion

        #region Constructors
        public ZoomControl(Workspace w)
            {
            InitializeComponent();
            _wsp = w;
            // Set before _wsp is assigned, so the value-changed handler returns early here.
            zoomSld.Value = 0;
            DataContext = _wsp;
            }
        #endregion

        #region Methods

        private void WindowMouseDown(object sender, MouseButtonEventArgs e) { }
        private void ZoomTbKeyDown(object sender, KeyEventArgs e)
            {
            if (e.Key == Key.Return)
                {
                try
                    {
                    string val = zoomTb.Text;
                    val = val.Replace("%", string.Empty);
                    // Setting the slider raises ZoomSldValueChanged while Zooming is still false;
                    // the call below, with Zooming raised, applies the value.
                    zoomSld.Value = Double.Parse(val);
                    _wsp.Zooming = true;
                    _wsp.OnZoomSldValueChanged(zoomSld.Value);
                    _wsp.Zooming = false;
                    }
                catch (Exception)
                    {
                    // Input such as "abc%" fails to parse, and the slider and zoom are left
                    // unchanged.
                    zoomTb.Foreground = Brushes.Red;
                    }
                }
            }
        private void ZoomTbTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
            zoomTb.Foreground = Brushes.White;
            }
        private void ZoomSldPreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
            _wsp.Zooming = true;
            }
        private void ZoomSldPreviewMouseUp(object sender, MouseButtonEventArgs e)
            {
            _wsp.Zooming = false;
            }
        private void ZoomSldValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
            // The slider's Minimum moves its value while InitializeComponent runs, before the
            // workspace is set. It zooms only while dragged (Zooming).
            if (_wsp == null) return;
            _wsp.OnZoomSldValueChanged(e.NewValue);
            }
        private void ZoomSldPreviewKeyDown(object sender, KeyEventArgs e)
            {
            // Swallows key presses so the arrow keys cannot move the slider.
            e.Handled = true;
            }
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
            DragMove();
            }
        private void WindowKeyDown(object sender, KeyEventArgs e)
            {
            switch (e.Key)
                {
                case Key.F11:
                case Key.Escape:
                    _wsp.MWnd.SwitchFullScreen();
                    break;
                }
            }
        private void HideBtnClick(object sender, RoutedEventArgs e)
            {
            // Hides the panel through the main window's ViewZoomCtrl rather than closing it.
            _wsp.MWnd.ViewZoomCtrl = false;
            }

        #endregion
        }
    }
