using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Bralator
{
    /// <summary>
    /// The plotter-mode tool window. Mode is what the workspace and the media controller read to
    /// decide what a mouse action on the plotter does.
    /// </summary>
    public partial class ModeControl : Window
    {
        public MainWindow MWnd { get; set; }

        public PlotterMode Mode { get; set; }

        public ModeControl()
        {
            InitializeComponent();
            // The window starts in Zoom mode, as MainWindow.InitPanels sets it.
            zoomPanBtn.BorderBrush = Brushes.White;
        }

        #region Mode switches (also called by the main window's mode buttons)

        public void OnZoomPanClick(Button btn)
        {
            SetMode(PlotterMode.Zoom, btn, MWnd.zoomPanBtn);
        }

        public void OnZoomMoveClick(Button btn)
        {
            SetMode(PlotterMode.Move, btn, MWnd.moveBtn);
        }

        public void OnSelectionClick(Button btn)
        {
            SetMode(PlotterMode.Select, btn, MWnd.selectionBtn);
        }

        public void OnMarkerClick(Button btn)
        {
            SetMode(PlotterMode.Marker, btn, MWnd.markerBtn);
        }

        public void OnLineClick(Button btn)
        {
            SetMode(PlotterMode.Line, btn, MWnd.lineBtn);
        }

        public void OnAngleClick(Button btn)
        {
            SetMode(PlotterMode.Angle, btn, MWnd.angleBtn);
        }

        public void OnPolygonClick(Button btn)
        {
            SetMode(PlotterMode.Polygon, btn, MWnd.polygonBtn);
        }

        /// <summary>
        /// Sets the mode and marks its button here and in the main window. Mouse-wheel zoom stays
        /// on in every mode; dragging pans the plotter only in Zoom mode, since in the others a
        /// drag moves media, selects or draws.
        /// </summary>
        private void SetMode(PlotterMode mode, Button btn, Button mainBtn)
        {
            Mode = mode;
            zoomPanBtn.BorderBrush = Brushes.Transparent;
            zoomMoveBtn.BorderBrush = Brushes.Transparent;
            selectionBtn.BorderBrush = Brushes.Transparent;
            markerBtn.BorderBrush = Brushes.Transparent;
            lineBtn.BorderBrush = Brushes.Transparent;
            angleBtn.BorderBrush = Brushes.Transparent;
            polygonBtn.BorderBrush = Brushes.Transparent;
            btn.BorderBrush = Brushes.White;
            MWnd.SetModeBtnBackground(mainBtn);
            MWnd.WSpace.ZoomLock(true);
            MWnd.WSpace.PanLock(mode == PlotterMode.Zoom);
        }

        #endregion

        /// <summary>
        /// Each button runs the main window's button of the same mode, named in its Tag, so both
        /// windows take the same steps and stay in step.
        /// </summary>
        private void ModeBtnClick(object sender, RoutedEventArgs e)
        {
            var mainBtn = (Button)MWnd.FindName((string)((Button)sender).Tag);
            mainBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void HideBtnClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewMC = false;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the main window can show it again.
            e.Cancel = true;
            MWnd.ViewMC = false;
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
                    MWnd.SwitchFullScreen();
                    break;
            }
        }
    }
}
