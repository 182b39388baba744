using System.Windows.Controls;

namespace Bralator.Filters.GaussianSharpen
{
    /// <summary>
    /// Sigma and kernel size sliders of the Gaussian sharpen filter.
    /// </summary>
    public partial class GaussSharpenGUI : UserControl
    {
        public GaussSharpenGUI()
        {
            InitializeComponent();
        }
    }
}
