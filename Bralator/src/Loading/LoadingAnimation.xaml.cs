namespace Bralator.Loading
{
    /// <summary>
    /// The spinning ring shown on a thumbnail while its media loads.
    /// </summary>
    public partial class LoadingAnimation
    {
        public LoadingAnimation()
        {
            InitializeComponent();
        }
    }
}
