using System.Windows.Controls;

namespace Bralator.Filters.Reticle
{
    /// <summary>
    /// Picks the reticle type that ReticleFilter draws.
    /// </summary>
    public partial class ShapeSwitch : UserControl
    {
        public ShapeSwitch()
        {
            InitializeComponent();
        }
    }
}
