/*
 * Holds one row of a colour-approximation table: a gray level, an RGB colour and an interpolation
 * flag, plus display brushes built from them. Each setter calls OnPropertyChanged, which rebuilds
 * the brushes that depend on the changed value and then raises PropertyChanged. Assigning a brush
 * also goes through OnPropertyChanged, but brush names match no rebuild case, so the chain stops
 * there.
 */
namespace Bralator.Filters
{
    /// <summary>
    /// Строка в таблице цветового приближения
    /// </summary>
    public class DataRow : System.ComponentModel.INotifyPropertyChanged
    {
        private byte _grayVal;      //Градация серого
        private byte _redVal;       //Красный
        private byte _greenVal;     //Зеленый
        private byte _blueVal;      //Синий
        private System.Windows.Media.Brush _rowBrush;   //Строка
        private System.Windows.Media.Brush _grayBrush;  //уровень серого
        private System.Windows.Media.Brush _chbBrush;   //Чекбокс
        private bool _intPoint;         //интерполированный цвет

        /// <summary>
        /// GrayVal has no equality check, so assigning the same value still rebuilds both brushes
        /// and notifies listeners.
        /// </summary>
        public byte GrayVal { get { return _grayVal; } set { _grayVal = value; OnPropertyChanged("GrayVal"); } }
        /// <summary>
        /// The equality check means assigning an unchanged red value rebuilds no brush and raises
        /// no event.
        /// </summary>
        public byte RedVal { get { return _redVal; } set { if (_redVal == value) return; _redVal = value; OnPropertyChanged("RedVal"); } }
        public byte GreenVal { get { return _greenVal; } set { if (_greenVal == value) return; _greenVal = value; OnPropertyChanged("GreenVal"); } }
        public byte BlueVal { get { return _blueVal; } set { if (_blueVal == value) return; _blueVal = value; OnPropertyChanged("BlueVal"); } }
        public System.Windows.Media.Brush RowBrush { get { return _rowBrush; } set { _rowBrush = value; OnPropertyChanged("RowBrush"); } }
        public System.Windows.Media.Brush GrayBrush { get { return _grayBrush; } set { _grayBrush  = value; OnPropertyChanged("GrayBrush"); } }
        public System.Windows.Media.Brush ChBBrush { get { return _chbBrush; } set { _chbBrush = value; OnPropertyChanged("ChBBrush"); } }
        public bool IntPoint { get { return _intPoint; } set { _intPoint = value; OnPropertyChanged("IntPoint"); } }

        #region становление свойства обновляемым
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The gray value does not enter the row colour. For example, gray 128 with RGB
            // (10,20,30) gives a row brush of (10,20,30). Listeners get the RowBrush notification
            // before the notification for the property that caused it.
            if (propertyName == "RedVal" || propertyName == "GreenVal" || propertyName == "BlueVal" || propertyName == "GrayVal")
                RowBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(this._redVal, this._greenVal, this._blueVal));
            if (propertyName == "GrayVal")
                GrayBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(this._grayVal, this._grayVal, this._grayVal));
            // Interpolated rows get a dark-red checkbox brush and all other rows get black.
            if (propertyName == "IntPoint")
                ChBBrush = _intPoint ?
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 0, 0)) :
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
