using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Bralator.Filters.Reticle
{
    /// <summary>
    /// Settings of one reticle shape. The shapes read the drawing values from here and redraw on
    /// PropertyChanged; ControlsVisibility shows only the settings that the reticle type uses.
    /// </summary>
    public partial class RetGUI : UserControl, INotifyPropertyChanged
    {
        private readonly ReticleType _type;
        private System.Drawing.Point _drawingPosition;

        public event PropertyChangedEventHandler PropertyChanged;

        public RetGUI(FilterBase fb, ReticleType type)
        {
            _type = type;
            InitializeComponent();
        }

        /// <summary>
        /// Position in image pixels, Y counted up from the bottom edge.
        /// </summary>
        public System.Drawing.Point DrawingPosition
        {
            get { return _drawingPosition; }
        }

        /// <summary>
        /// X of DrawingPosition as text. Text that is not a whole number is ignored.
        /// </summary>
        public string PositionX
        {
            get { return _drawingPosition.X.ToString(); }
            set
            {
                int x;
                if (!int.TryParse(value, out x) || x == _drawingPosition.X) return;
                _drawingPosition.X = x;
                OnPropertyChanged("PositionX");
            }
        }

        /// <summary>
        /// Y of DrawingPosition as text, counted up from the bottom edge.
        /// </summary>
        public string PositionY
        {
            get { return _drawingPosition.Y.ToString(); }
            set
            {
                int y;
                if (!int.TryParse(value, out y) || y == _drawingPosition.Y) return;
                _drawingPosition.Y = y;
                OnPropertyChanged("PositionY");
            }
        }

        /// <summary>
        /// Size of the reticle in percent of the image width.
        /// </summary>
        public double Dimension
        {
            get { return dimensionSld.Value; }
        }

        public int Thickness
        {
            get { return retThickCb.SelectedIndex + 1; }
        }

        /// <summary>
        /// Every density-th tick is drawn, so it is at least 1.
        /// </summary>
        public int Density
        {
            get { return Math.Max(1, densityCb.SelectedIndex + 1); }
        }

        /// <summary>
        /// Font size of the reticle's labels in points.
        /// </summary>
        public new int FontSize
        {
            get { return int.Parse((string)((ComboBoxItem)retFontSizeCb.SelectedItem).Content); }
        }

        public ReticleOrientation Orientation
        {
            get { return (ReticleOrientation)retOrientCb.SelectedIndex; }
        }

        public System.Drawing.Color DrawingColor
        {
            get
            {
                var c = retColorPicker.SelectedColor;
                return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
            }
        }

        /// <summary>
        /// A new image size puts the reticle in the middle of the image.
        /// </summary>
        public void SetDimensions(int width, int height)
        {
            PositionX = (width / 2).ToString();
            PositionY = (height / 2).ToString();
        }

        public void ControlsVisibility()
        {
            bool scaleBar = _type >= ReticleType.ScaleBar1;

            fontRow.Visibility = Shown(_type != ReticleType.CrossLine);
            densityRow.Visibility = Shown(_type == ReticleType.Concentric || scaleBar);
            orientRow.Visibility = Shown(_type == ReticleType.DimensionedLine);
            lineChB.Visibility = Shown(_type == ReticleType.Ruler || _type == ReticleType.Concentric);
            symChB.Visibility = Shown(_type == ReticleType.Ruler);
            scaleChB.Visibility = Shown(_type == ReticleType.Ruler || _type == ReticleType.Concentric || scaleBar);
            unitsChB.Visibility = Shown(_type == ReticleType.DimensionedLine || scaleBar);
            ltrChB.Visibility = Shown(_type == ReticleType.Ruler);
        }

        private static Visibility Shown(bool used)
        {
            return used ? Visibility.Visible : Visibility.Collapsed;
        }

        private void XPosTbTextChanged(object sender, TextChangedEventArgs e)
        {
            PositionX = xPosTb.Text;
        }

        private void YPosTbTextChanged(object sender, TextChangedEventArgs e)
        {
            PositionY = yPosTb.Text;
        }

        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged((string)((FrameworkElement)sender).Tag);
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
