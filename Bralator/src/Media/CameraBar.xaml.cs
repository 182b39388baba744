/*
 * Toolbar control that forwards its button clicks to a Cameracon. Play/pause, stop and record go
 * through OnCommand, and snapshots go through TakeSnapshots. The two option buttons only make the
 * Cameracon's snapshot and record option panels visible. The hover handlers swap the record icon
 * between its hot and normal images, but only while the camera is in neither recording state.
 * SwitchRecMode frames the bar in dark red while recording. Dispose only clears the Cameracon
 * reference that every handler relies on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bralator.Media
{
    /// <summary>
    /// Interaction logic for CameraBar.xaml
    /// </summary>
    public partial class CameraBar : UserControl, IDisposable
    {
        private Cameracon _cameracon;

        public CameraBar(Cameracon cc)
        {
            InitializeComponent();
            _cameracon = cc;
        }

        private void VideoPlayBtnClick(object sender, RoutedEventArgs e)
        {
            _cameracon.OnCommand(CamCommand.PlayPause);
        }

        private void VideoStopBtnClick(object sender, RoutedEventArgs e)
        {
            _cameracon.OnCommand(CamCommand.Stop);
        }

        private void ImageCaptureBtnClick(object sender, RoutedEventArgs e)
        {
            _cameracon.TakeSnapshots();
        }

        private void VideoRecBtnClick(object sender, RoutedEventArgs e)
        {
            _cameracon.OnCommand(CamCommand.Record);
        }

        private void SnapOptionsBtnClick(object sender, RoutedEventArgs e)
        {
            _cameracon.SnapOpt.Visibility = Visibility.Visible;
        }

        private void RecOptionsBtnClick(object sender, RoutedEventArgs e)
        {
            _cameracon.RecOpt.Visibility = Visibility.Visible;
        }

        private void VideoRecBtnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // In RecActive or RecReady the icon is left as it is, so hovering does not change it
            // during recording.
            if (_cameracon.CamState != CameraconState.RecActive && _cameracon.CamState != CameraconState.RecReady)
            {
                recImg.Source = new BitmapImage(new Uri("../Icons/RecordHot.png", UriKind.Relative));
            }
        }

        private void VideoRecBtnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_cameracon.CamState != CameraconState.RecActive && _cameracon.CamState != CameraconState.RecReady)
            {
                recImg.Source = new BitmapImage(new Uri("../Icons/RecordNormal.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Passing true draws a 4-pixel dark red frame; passing false makes the frame transparent
        /// with zero thickness, so it takes no layout space.
        /// </summary>
        public void SwitchRecMode(bool rec)
        {
             if (rec)
             {
                 outerBrd.BorderBrush = Brushes.DarkRed;
                 outerBrd.BorderThickness = new Thickness(4);
             }
             else
             {
                 outerBrd.BorderBrush = Brushes.Transparent;
                 outerBrd.BorderThickness = new Thickness(0);
             }
        }

        public void Dispose()
        {
            _cameracon = null;
        }
    }
}
