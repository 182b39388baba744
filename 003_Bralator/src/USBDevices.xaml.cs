using System.ComponentModel;
using System.Windows;
using AForge.Video.DirectShow;

namespace Bralator
{
    /// <summary>
    /// Lists the DirectShow video input devices and adds the chosen one as a USB camera.
    /// </summary>
    public partial class USBDevices : Window
    {
        private readonly MainWindow _mWnd;

        public USBDevices(MainWindow mw)
        {
            InitializeComponent();
            _mWnd = mw;
        }

        /// <summary>
        /// Lists the video input devices present now, the first one selected.
        /// </summary>
        private void FillList()
        {
            devicesLb.ItemsSource = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devicesLb.Items.Count > 0) devicesLb.SelectedIndex = 0;
        }

        private void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Listed each time the window is shown, so devices plugged in meanwhile appear.
            if (IsVisible) FillList();
        }

        private void RefreshBtnClick(object sender, RoutedEventArgs e)
        {
            FillList();
        }

        private void AddBtnClick(object sender, RoutedEventArgs e)
        {
            var device = devicesLb.SelectedItem as FilterInfo;
            if (device == null) return;
            _mWnd.MediaCtrl.OnUSBCameraAdd(new VideoCaptureDevice(device.MonikerString), device.Name, device.MonikerString);
        }

        private void CloseBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Hidden, not closed, so the USB buttons can show it again.
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
    }
}
