/*
 * Thumbnail control for a Mediacon. The constructor builds a MediaConToolBar for that media and
 * layers it at the top of the grid, above the content. The filter rack button toggles the owning
 * media's rack between Hidden and Visible. StartLoading overlays a loading animation above the
 * toolbar, and EndLoading removes it and stops its storyboard, which needs a prior StartLoading to
 * have set the animation.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Bralator.Media;
using Bralator.Loading;
using ColorPicker;

namespace Bralator
{
    /// <summary>
    /// Interaction logic for Thumb.xaml
    /// </summary>
    public partial class Thumb : UserControl
    {
        private LoadingAnimation _loadingAnimation; 
 
        public Media.Mediacon MCon { get; set; }
        public MediaConToolBar MediaConTB { get; private set; }

        public Thumb(Mediacon mc)
        {
            InitializeComponent();
            MCon = mc;
            InitToolBar();
        }

        private void InitToolBar()
        {
            MediaConTB = new MediaConToolBar(MCon);
            mcGrid.Children.Add(MediaConTB);
            MediaConTB.VerticalAlignment = VerticalAlignment.Top;
            MediaConTB.Margin = new Thickness(0, 5, 0, 0);
            Panel.SetZIndex(MediaConTB, 3);
        }

        #region Click events

        private void FltRackBtnClick(object sender, RoutedEventArgs e)
        { FltRackVisibility(); }

        #endregion
        
        #region Public Methods

        public void FltRackVisibility()
        {
            // Any state other than Hidden, including Collapsed, becomes Hidden.
            MCon.FltRack.Visibility = MCon.FltRack.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }

        public void StartLoading()
        {
            // Each call creates a new animation, and only the most recent one is remembered for
            // EndLoading.
            _loadingAnimation = new LoadingAnimation();
            _loadingAnimation.HorizontalAlignment = HorizontalAlignment.Center;
            _loadingAnimation.VerticalAlignment = VerticalAlignment.Center;
            mcGrid.Children.Add(_loadingAnimation);
            Panel.SetZIndex(_loadingAnimation, 4);
        } 
	    
        public void EndLoading()
        {
            mcGrid.Children.Remove(_loadingAnimation);
            _loadingAnimation.ProgressAnimation_BeginStoryboard.Storyboard.Stop();
        }
	    
        #endregion
      
    }
}
