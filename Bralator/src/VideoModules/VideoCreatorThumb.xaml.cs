/*
 * A thumbnail user control whose border shows whether it is active: red when active, silver
 * otherwise. It also carries image bytes and a file name.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bralator.VideoModules
{
    /// <summary>
    /// Interaction logic for VideoCreatorThumb.xaml
    /// </summary>
    public partial class VideoCreatorThumb : UserControl
    {
        public VideoCreatorThumb()
        {
            InitializeComponent();
        }

        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                // imgBrd is created by InitializeComponent, which the constructor runs first, so
                // this setter can repaint the border whenever IsActive changes.
                imgBrd.BorderBrush = _isActive ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Silver;
            }
        }

        public byte[] BImage { get; set; }
        public string FileName { get; set; }

    }
}
