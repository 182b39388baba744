using System.Windows;
using System.Windows.Controls;

namespace Bralator.Filters.BilateralSmoothing
{
    /// <summary>
    /// Interaction logic for BilateralSmoothingGUI.xaml
    /// </summary>
    public partial class BilateralSmoothingGUI : UserControl
    {
        /// <summary>
        /// The constructor.
        /// </summary>
        public BilateralSmoothingGUI()
        {
            // The named sliders are null until this call creates them.
            InitializeComponent();
        }

        /// <summary>
        /// Method invoked when the minus button for the spatial factor is clicked.
        /// </summary>
        void SpatialMinusBtnClick(object sender, RoutedEventArgs e)
        {
            // RangeBase coerces Value into Minimum..Maximum, so a press at a bound leaves the
            // value there.
            this.spatialFactorSld.Value -= 1.0;
        }

        /// <summary>
        /// Method invoked when the plus button for the spatial factor is clicked.
        /// </summary>
        void SpatialPlusBtnClick(object sender, RoutedEventArgs e)
        {
            this.spatialFactorSld.Value += 1.0;
        }

        /// <summary>
        /// Method invoked when the minus button for the color factor is clicked.
        /// </summary>
        void ColorMinusBtnClick(object sender, RoutedEventArgs e)
        {
            this.colorFactorSld.Value -= 2.0;
        }

        /// <summary>
        /// Method invoked when the plus button for the color factor is clicked.
        /// </summary>
        void ColorPlusBtnClick(object sender, RoutedEventArgs e)
        {
            this.colorFactorSld.Value += 2.0;
        }

        /// <summary>
        /// Method invoked when the minus button for the color power factor is clicked.
        /// </summary>
        void PowerMinusBtnClick(object sender, RoutedEventArgs e)
        {
            this.colorPowerSld.Value -= 0.1;
        }

        /// <summary>
        /// Method invoked when the plus button for the color power factor is clicked.
        /// </summary>
        void PowerPlusBtnClick(object sender, RoutedEventArgs e)
        {
            // 0.1 has no exact binary form, so repeated steps drift: adding it ten times to 0
            // gives 0.9999999999999999, not 1.0.
            this.colorPowerSld.Value += 0.1;
        }

        /// <summary>
        /// Method invoked when the minus button for the kernel size is clicked.
        /// </summary>
        void KernelMinusBtnClick(object sender, RoutedEventArgs e)
        {
            // A step of 2 keeps the kernel size's parity, unless RangeBase clamps the value to
            // Minimum or Maximum.
            this.kernelSizeSld.Value -= 2.0;
        }

        /// <summary>
        /// Method invoked when the plus button for the kernel size is clicked.
        /// </summary>
        void KernelPlusBtnClick(object sender, RoutedEventArgs e)
        {
            this.kernelSizeSld.Value += 2.0;
        }
    }
}
