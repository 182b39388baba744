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

        private void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The video input devices present now are listed each time the window is shown, so
            // devices plugged in meanwhile appear; the first one is selected.
            if (!IsVisible) return;
            devicesLb.ItemsSource = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devicesLb.Items.Count > 0) devicesLb.SelectedIndex = 0;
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
