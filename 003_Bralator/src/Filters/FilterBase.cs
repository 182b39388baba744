using System.Drawing.Imaging;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace Bralator.Filters
{
	/// <summary>
	/// Base class for all filters.
	/// </summary>
	public class FilterBase:IVisFilter
	{
		/// <summary>
		/// Builds two grids: a 20-high header that holds the name text block, then a 65-high body
		/// placed 20 below it. filterGrid is left pointing at the body, so controls that subclasses
		/// add go under the header.
		/// </summary>
		public FilterBase() {
			// init filter grid
			filterGrid = new Grid();
			filterGrid.Height = 20;
			filterGrid.Width = 400;
			filterGrid.Background = Brushes.WhiteSmoke;
			filterGrid.VerticalAlignment = VerticalAlignment.Top;
			
			this.Children.Add(filterGrid);
			
			// init textblock with filter name
			filterTb = new TextBlock();
			filterTb.Padding = new Thickness(20, 5, 0, 0);
			filterTb.FontSize = 10;
			filterTb.Foreground = Brushes.Black;
			filterTb.FontWeight = FontWeights.Bold;
			filterTb.TextAlignment = TextAlignment.Center;
			
			filterGrid.Children.Add(filterTb);
			
			// init filter grid in case base constructor is called
			filterGrid = new Grid();
			filterGrid.Height = 65;
			filterGrid.Width = 400;
			filterGrid.VerticalAlignment = VerticalAlignment.Top;
			filterGrid.Margin = new Thickness(0, 20, 0, 0);
			this.Children.Add(filterGrid);
			
			// init filter state by default
			FltState = FilterState.Unloaded;
		}
		
		/// <summary>
		/// By default this only forwards the change to the rack. Subclasses override it to refresh
		/// their own labels first.
		/// </summary>
		protected virtual void ParamChanged(object sender, RoutedEventArgs e) {
			FltRack.OnParamChanged(this);
		}
		
		protected virtual void InitGUI() {}
		
		protected virtual void FilterLoaded(object sender, RoutedEventArgs e) {
			FltState = FilterState.Loaded;
		}
		
		/// <summary>
		/// Toggles FltState between Bypassed and Loaded only. The rack is told either way, so it
		/// can rerun the chain.
		/// </summary>
		protected virtual void BypassChB_Checked(object sender, RoutedEventArgs e)
		{
			if (bypassChB.IsChecked == true) {
				FltState = FilterState.Bypassed;
			} else {
				FltState = FilterState.Loaded;
			}
			
			FltRack.OnParamChanged(this);
		}

		public virtual void AppyInPlace(BitmapData bitmapData)
		{
			// add nothing
		}

		public virtual FilterParams GetParams() {
			return new FilterParams();
		}
		
		public virtual void SetParams(FilterParams pms) {
			// add nothing
		}
		
		public FilterState FltState { get; set; }
		
		// main stackpanel that hold a checkbox, textbox etc.
		public Grid filterGrid;
		
		/// <summary>
		/// Button NOT USED
		/// </summary>
		protected Button Btn;
		
		/// <summary>
		/// Textblock that usually contained filter name.
		/// </summary>
		protected TextBlock filterTb;
		
		/// <summary>
		/// Bypass checkbox, usually toggle filter state.
		/// </summary>
		protected CheckBox bypassChB;
	}
}
