/*
 * Gives the view tool window its behaviour. Each click flips one of the main window's View* flags,
 * and showing, hiding and colouring follow from those setters, so this class keeps no state beyond
 * MWnd. Closing is turned into hiding through the same flags, and F11 and Escape reach full screen
 * from here too.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Bralator
{
    /// <summary>
    /// The view tool window. Each button toggles the main window's matching View* property, whose
    /// setter also colours the button's Background here (white when on).
    /// </summary>
    public partial class ToolBar : Window
    {
        /// <summary>
        /// The constructor leaves this unset, so it must be assigned before any handler runs, or
        /// each one fails on a null reference.
        /// </summary>
        public MainWindow MWnd { get; set; }

        public ToolBar()
        {
            InitializeComponent();
        }

        private void GSettingsBtnClick(object sender, RoutedEventArgs e)
        {
            // Reads the flag and writes back its opposite, so two clicks return to the start.
            MWnd.ViewGSettings = !MWnd.ViewGSettings;
        }

        private void ViewVideoCtrlClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewVideoCtrl = !MWnd.ViewVideoCtrl;
        }

        private void ViewAxesClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewAxes = !MWnd.ViewAxes;
        }

        private void ViewGridClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewGrid = !MWnd.ViewGrid;
        }

        private void ViewCursorCoordinateClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewCCG = !MWnd.ViewCCG;
        }

        private void ViewAxisCursorClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewACG = !MWnd.ViewACG;
        }

        private void ViewMGlassClick(object sender, RoutedEventArgs e)
        {
            MWnd.ViewMGlass = !MWnd.ViewMGlass;
        }

        private void HideBtnClick(object sender, RoutedEventArgs e)
        {
            // Unlike the toggles this always writes false, so a second click leaves the window
            // off.
            MWnd.ViewTools = false;
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the main window can show it again.
            e.Cancel = true;
            MWnd.ViewTools = false;
        }

        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Caught here so the shortcut works while this tool window, not the main one, has keyboard
        /// focus.
        /// </summary>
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
