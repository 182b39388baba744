using System.Windows;
using System.Windows.Input;

namespace Bralator.Media
{
	/// <summary>
	/// Interaction logic for RecOptions.xaml
	/// </summary>
	public partial class RecOptions : Window
	{
		public Cameracon CamCon { get; set; }
		
		public bool ReadyToClose { get; set; }
		
		public RecOptions(Cameracon cc)
		{
			InitializeComponent();
			CamCon = cc;
			// The recording folder defaults to the last path used for output.
			recFileTb.Text = cc.MWnd.IOExt.OutputVideoPath;
		}
		
		/// <summary>
		/// Locks the file and encoding settings while a recording is open (false) and frees them
		/// again when it ends (true).
		/// </summary>
		public void EnableRecAttributes(bool enable)
		{
			recFileTb.IsEnabled = enable;
			fileNameTb.IsEnabled = enable;
			extCb.IsEnabled = enable;
			codecCb.IsEnabled = enable;
			fpsTb.IsEnabled = enable;
			kbpsTb.IsEnabled = enable;
			recIntervalTb.IsEnabled = enable;
		}
		
		void TimeStampChBClick(object sender, RoutedEventArgs e)
		{
			CamCon.TimestampToBmp = timeStampChB.IsChecked == true;
		}
		
		void WindowKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key) {
				case Key.Escape:
				case Key.F11:
					CamCon.MWnd.SwitchFullScreen();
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
		
		/// <summary>
		/// Closing is turned into Hide until ReadyToClose is set, so the same instance can be shown
		/// again. The Hide button relies on this.
		/// </summary>
		void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!ReadyToClose) {
				e.Cancel = true;
				Hide();
			}
		}
	}
}
