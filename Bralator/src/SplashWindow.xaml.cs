using System.Windows;

namespace Bralator
{
    /// <summary>
    /// The splash view that Splash shows on its own thread.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
