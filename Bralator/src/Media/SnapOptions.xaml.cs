/*
 * Runs a movable options window for snapshot stacking and passes its button clicks to the Mediacon
 * it was given. Closing only hides the window until ReadyToClose is set. Protect keeps the
 * delete-source option tied to the stack-images box.
 */
using System.Windows;
using System.Windows.Input;

namespace Bralator.Media
{
	/// <summary>
	/// Interaction logic for SnapOptions.xaml
	/// </summary>
	public partial class SnapOptions : Window
	{
		public Mediacon MedCon { get; set; }
		
		/// <summary>
		/// Backing field, set only through Stacking so the radio buttons stay in step with it.
		/// </summary>
		private StackingMethod _stacking;
		
		/// <summary>
		/// The radio buttons follow the method as soon as it is set.
		/// </summary>
		public StackingMethod Stacking {
			get { return _stacking; }
			set {
				_stacking = value;
				switch (_stacking) {
					case StackingMethod.Median:
						medRb.IsChecked = true;
						break;
					case StackingMethod.Average:
						avgRb.IsChecked = true;
						break;
					case StackingMethod.WeightedAverage:
						wavgRb.IsChecked = true;
						break;
				}
			}
		}
		
		/// <summary>
		/// While false, a close request only hides the window so the same instance can be shown
		/// again. It must be set to true before Close really closes it.
		/// </summary>
		public bool ReadyToClose { get; set; }
		
		public SnapOptions(Mediacon mc)
		{
			InitializeComponent();
			// Set after InitializeComponent because the setter checks a radio button, and the
			// buttons exist only once the XAML is loaded.
			Stacking = StackingMethod.Median;
			MedCon = mc;
		}
		
		void WindowKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key) {
				case Key.Escape:
				case Key.F11:
					// Escape and F11 both toggle full screen on the main window reached through
					// MedCon, so MedCon must be set before any key input.
					MedCon.MWnd.SwitchFullScreen();
					break;
			}
		}
		
		void WindowMouseDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}
		
		void HideBtnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
		
		void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!ReadyToClose) {
				e.Cancel = true;
				Hide();
			}
		}
		
		void SnapCancelBtnClick(object sender, RoutedEventArgs e)
		{
			MedCon.StopSnapping();
		}
		
		void StackBtnClick(object sender, RoutedEventArgs e)
		{
			MedCon.DoStack();
		}
		
		void StackImagesCheckedChanged(object sender, RoutedEventArgs e)
		{
			Protect();
		}
		
		/// <summary>
		/// While stackImages is checked, deleteSource is usable and stackBtn is disabled. Otherwise
		/// deleteSource is disabled and also unchecked, so it cannot stay checked while greyed out.
		/// A null IsChecked counts as unchecked.
		/// </summary>
		public void Protect()
		{
			if (stackImages.IsChecked == true) {
				deleteSource.IsEnabled = true;
				stackBtn.IsEnabled = false;
			} else {
				deleteSource.IsEnabled = false;
				deleteSource.IsChecked = false;
				stackBtn.IsEnabled = true;
			}
		}
		
		void ClearStackClick(object sender, RoutedEventArgs e)
		{
			MedCon.ClearStack();
		}
	}
}
