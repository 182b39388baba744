// Stand-in for the DynamicDataDisplay (D3) plotting library: the data rectangle.
namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>A rectangle in data units: its lower-left corner and its size.</summary>
    public struct DataRect
    {
        public DataRect(double xMin, double yMin, double width, double height) : this()
        {
            XMin = xMin;
            YMin = yMin;
            Width = width;
            Height = height;
        }

        public static DataRect Empty
        {
            get { return new DataRect(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity); }
        }

        public double XMin { get; set; }
        public double YMin { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public static bool operator ==(DataRect a, DataRect b)
        {
            return a.XMin == b.XMin && a.YMin == b.YMin && a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(DataRect a, DataRect b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is DataRect && this == (DataRect)obj;
        }

        public override int GetHashCode()
        {
            return XMin.GetHashCode() ^ YMin.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode();
        }
    }

    public static class DataRectExtensions
    {
        /// <summary>Zooms in by ratio about the centre: ratio 2 halves the width and height.</summary>
        public static DataRect ZoomInToCenter(this DataRect rect, double ratio)
        {
            double w = rect.Width / ratio;
            double h = rect.Height / ratio;
            return new DataRect(rect.XMin + (rect.Width - w) / 2, rect.YMin + (rect.Height - h) / 2, w, h);
        }
    }
}
