// Stand-in for the DynamicDataDisplay (D3) plotting library: the restriction that keeps one data
// unit as long on screen in X as in Y.
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    public class PhysicalProportionsRestriction
    {
        /// <summary>Grows the rectangle about its centre until its shape matches the screen's.</summary>
        internal DataRect Apply(DataRect r, Size screen)
        {
            if (screen.Width <= 0 || screen.Height <= 0) return r;
            double w = System.Math.Max(r.Width, r.Height * screen.Width / screen.Height);
            double h = w * screen.Height / screen.Width;
            return new DataRect(r.XMin - (w - r.Width) / 2, r.YMin - (h - r.Height) / 2, w, h);
        }
    }
}
