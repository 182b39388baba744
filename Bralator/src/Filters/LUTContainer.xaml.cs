using System;
using System.Drawing;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;

namespace Bralator
{
    /// <summary>
    /// One lookup table in the pseudocolour filter's list: its colour strip under its file name.
    /// A selected entry is highlighted.
    /// </summary>
    public partial class LUTContainer : UserControl, IDisposable
    {
        private bool _isSelected;

        public int ID { get; set; }

        /// <summary>
        /// The table as a picture, column i holding entry i. The container owns it and disposes it.
        /// </summary>
        public Bitmap Bmp { get; private set; }

        public string FileName { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                backBrd.Background = _isSelected ? Brushes.DarkRed : Brushes.DimGray;
            }
        }

        public LUTContainer()
        {
            InitializeComponent();
        }

        public void Create(Bitmap lut, string file)
        {
            Bmp = lut;
            FileName = file;
            lutImg.Source = HelperClass.ToBitmapSource(lut);
            nameTb.Text = HelperClass.GetFileNameOnly(file);
            ToolTip = file;
        }

        public void Dispose()
        {
            if (Bmp != null)
            {
                Bmp.Dispose();
                Bmp = null;
            }
        }
    }
}
