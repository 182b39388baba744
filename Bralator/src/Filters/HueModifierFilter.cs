using System;
using System.Drawing.Imaging;
using System.Windows.Controls;
using System.Windows;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
	/// <summary>
	/// Filter that shifts the hue of an image.
	/// </summary>
	public sealed class HueModifierFilter:FilterBase
	{
		public override FilterParams GetParams()
		{
			FilterParams fp = new FilterParams();
			
			fp.FilterName = filterTb.Text;
			fp.State = FltState;
			fp.Params.Add(bypassChB.IsChecked.ToString());
			// Order is the saved format: 0 bypass, 1 slider value, 2 label text. SetParams reads
			// the same indices.
			fp.Params.Add(hueSld.Value.ToString());
			fp.Params.Add(angleLbl.Content.ToString());
			
			return fp;
		}
		
		public override void SetParams(FilterParams pms)
		{
			try
			{
				filterTb.Text = pms.FilterName;
				bypassChB.IsChecked = Boolean.Parse(pms.Params[0]);
				// Setting Value raises ValueChanged, which rewrites the label. The next line then
				// replaces it with the saved text.
				hueSld.Value = Double.Parse(pms.Params[1]);
				angleLbl.Content = pms.Params[2];
			}
			catch (FormatException)
			{
				Message.Error("Loading Hue Modifier Filter Parameters Failed");
			}
		}
		
		// filter that uses cpu to modify hue
		HueModifier _hue;
		
		Slider hueSld;
		Label angleLbl;
		
		public HueModifierFilter(FilterRack fr)
		{
			// rack inits this filter with a global filter rack
			FltRack = fr;
			
			// place GUI on grid
			_hue = new HueModifier();
			
			InitGUI();
		}
		
		protected override void FilterLoaded(object sender, RoutedEventArgs e)
		{
			base.FilterLoaded(sender, e);
		}

		/// <summary>
		/// Filter method that apply filter to raw data.
		/// </summary>
		/// <param name="bitmapData">Raw bitmap data</param>
		public override void ApplyInPlace(BitmapData bitmapData)
		{
			if (bypassChB.IsChecked == true) {
				return;
			}
			
			// The cast truncates, so 45.7 becomes 45.
			_hue.Hue = (int)hueSld.Value;
			// AForge filter that uses CPU to apply filter
			_hue.ApplyInPlace(bitmapData);
		}
		
		protected override void InitGUI() {
			// init gui
			filterTb.Text = "Hue Modifier";
			this.Height = 90;
			
			hueSld = new Slider();
			hueSld.Margin = new Thickness(0, 40, 0, 0);
			hueSld.Width = 350;
			hueSld.VerticalAlignment = VerticalAlignment.Top;
			hueSld.HorizontalAlignment = HorizontalAlignment.Center;
			hueSld.Minimum = 0;
			// 0-359 covers one full turn without repeating 0 as 360.
			hueSld.Maximum = 359;
			hueSld.Value = 0;
			// Attached after Value is set. The handler writes angleLbl, which is only created
			// below.
			hueSld.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ParamChanged);
			filterGrid.Children.Add(hueSld);
			
			angleLbl = new Label();
			angleLbl.HorizontalAlignment = HorizontalAlignment.Center;
			angleLbl.VerticalAlignment = VerticalAlignment.Top;
			angleLbl.Margin = new Thickness(0, 23, 0, 0);
			angleLbl.Content = "0 degrees";
			filterGrid.Children.Add(angleLbl);
		}
		
		protected override void ParamChanged(object sender, RoutedEventArgs e) {
			// Shows the same truncated angle that ApplyInPlace applies.
			angleLbl.Content = (int)hueSld.Value + " degrees";
			FltRack.OnParamChanged(this);
		}
	}
}
