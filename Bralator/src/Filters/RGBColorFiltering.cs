/*
 * Builds the control panel for an RGB colour filter and runs AForge ColorFiltering in place on
 * bitmap data. The constructor creates the filter object, then InitGUI lays out three range
 * sliders (red, green, blue), position labels, reset buttons and two checkboxes. The checkbox
 * handlers write FillOutsideRange and FillGrayscale straight into the shared filter object. The
 * channel ranges are instead read from the sliders each time ApplyInPlace runs. Every GUI change
 * ends in FltRack.OnParamChanged(this), and GetParams and SetParams save and restore the panel as
 * a fixed-order list of fifteen strings.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using AForge.Imaging.Filters;
using AForge;

namespace Bralator.Filters
{
	/// <summary>
	/// This class applies a filter to RGB Colorspace
	/// </summary>
	public sealed class RGBColorFiltering:FilterBase
	{
		/// <summary>
		/// Index layout of Params: 0 bypass, 1 fill outside range, 2 fill grayscale, 3 to 8 left
		/// then right position for red, green and blue, 9 to 14 the six label texts in that same
		/// order. SetParams reads by these exact indexes, so any new entry must be added to both
		/// methods at the same position.
		/// </summary>
		public override FilterParams GetParams()
		{
			FilterParams fp = new FilterParams();
			
			fp.FilterName = filterTb.Text;
			fp.State = FltState;
			fp.Params.Add(bypassChB.IsChecked.ToString());
			fp.Params.Add(outerFltChB.IsChecked.ToString());
			fp.Params.Add(fillGrscChB.IsChecked.ToString());
			fp.Params.Add(redRSlider.LeftPosition.ToString());
			fp.Params.Add(redRSlider.RightPosition.ToString());
			fp.Params.Add(greenRSlider.LeftPosition.ToString());
			fp.Params.Add(greenRSlider.RightPosition.ToString());
			fp.Params.Add(blueRSlider.LeftPosition.ToString());
			fp.Params.Add(blueRSlider.RightPosition.ToString());
			fp.Params.Add(redLeftLbl.Content.ToString());
			fp.Params.Add(redRightLbl.Content.ToString());
			fp.Params.Add(greenLeftLbl.Content.ToString());
			fp.Params.Add(greenRightLbl.Content.ToString());
			fp.Params.Add(blueLeftLbl.Content.ToString());
			fp.Params.Add(blueRightLbl.Content.ToString());
			
			return fp;
		}
		
		/// <summary>
		/// Only FormatException is caught, so any other exception from these lines reaches the
		/// caller. If a parse fails partway, the fields assigned before it keep their new values.
		/// </summary>
		public override void SetParams(FilterParams pms)
		{
			try
			{
				filterTb.Text = pms.FilterName;
				// Assigning IsChecked to a value different from the current one raises Checked or
				// Unchecked. The handlers wired in InitGUI then update _colFilt and notify the
				// rack, so restoring the checkboxes also restores the filter flags.
				bypassChB.IsChecked = Boolean.Parse(pms.Params[0]);
				outerFltChB.IsChecked = Boolean.Parse(pms.Params[1]);
				fillGrscChB.IsChecked = Boolean.Parse(pms.Params[2]);
				redRSlider.LeftPosition = Int32.Parse(pms.Params[3]);
				redRSlider.RightPosition = Int32.Parse(pms.Params[4]);
				greenRSlider.LeftPosition = Int32.Parse(pms.Params[5]);
				greenRSlider.RightPosition = Int32.Parse(pms.Params[6]);
				blueRSlider.LeftPosition = Int32.Parse(pms.Params[7]);
				blueRSlider.RightPosition = Int32.Parse(pms.Params[8]);
				// Labels are restored from the saved text rather than recomputed from the slider
				// positions, so they show whatever was stored.
				redLeftLbl.Content = pms.Params[9];
				redRightLbl.Content = pms.Params[10];
				greenLeftLbl.Content = pms.Params[11];
				greenRightLbl.Content = pms.Params[12];
				blueLeftLbl.Content = pms.Params[13];
				blueRightLbl.Content = pms.Params[14];
			}
			catch (FormatException)
			{
				Message.Error("Loading RGB Color Filtering Parameters Failed");
			}
		}
		
		// two sliders for each channel
		RangeSlider redRSlider;
		RangeSlider greenRSlider;
		RangeSlider blueRSlider;
		
		// corresponding labels for each channel
		Label redLeftLbl;
		Label redRightLbl;
		Label greenLeftLbl;
		Label greenRightLbl;
		Label blueLeftLbl;
		Label blueRightLbl;
		
		// fill outside range and fill inside with grayscale colors
		// by default
		CheckBox outerFltChB;
		CheckBox fillGrscChB;
		/// <summary>
		/// Shared by ApplyInPlace and the checkbox handlers; the fill flags set by the handlers
		/// persist on this object between apply calls.
		/// </summary>
		ColorFiltering _colFilt;
		
		public RGBColorFiltering(FilterRack fr)
		{
			// rack inits this filter with a global filter rack
			FltRack = fr;
			
			// place GUI on grid
			_colFilt = new ColorFiltering();
			// InitGUI later sets the grayscale checkbox to true, and its handler writes the same
			// value again.
			_colFilt.FillGrayscale = true;
			
			// FltRack and _colFilt must be assigned before this call. Setting the checkboxes to
			// true inside InitGUI fires their handlers, which write to _colFilt and call
			// FltRack.OnParamChanged.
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
			// When bypassed the bitmap is left unchanged and the slider ranges are not copied into
			// the filter.
			if (bypassChB.IsChecked == true) {
				return;
			}
			
			// Each range runs from the left thumb (min) to the right thumb (max). They are read
			// fresh on every call, so a slider change only reaches the image on the next
			// ApplyInPlace.
			_colFilt.Red = new IntRange(redRSlider.LeftPosition, redRSlider.RightPosition);
			_colFilt.Green = new IntRange(greenRSlider.LeftPosition, greenRSlider.RightPosition);
			_colFilt.Blue = new IntRange(blueRSlider.LeftPosition, blueRSlider.RightPosition);
			// AForge filter that uses CPU to apply filter
			_colFilt.ApplyInPlace(bitmapData);
		}
		
		/// <summary>
		/// Rows sit at top margins 40, 70 and 100 for the sliders, with labels and reset buttons 3
		/// px higher, and the checkboxes at 125. The 170 height fits all of them.
		/// </summary>
		protected override void InitGUI() {
			this.Height = 170;
			
			// init gui
			filterTb.Text = "RGB Color Filtering";
			
			// init and place each slider
			redRSlider = new RangeSlider();
			
			filterGrid.Children.Add(redRSlider);
			
			redRSlider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			redRSlider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			redRSlider.Margin = new Thickness(55, 40, 0, 0);
			// All three sliders share the same two thumb handlers, so one handler refreshes the
			// labels of every channel.
			redRSlider.leftThumb.MouseMove += new System.Windows.Input.MouseEventHandler(LeftThumbMouseMove);
			redRSlider.rightThumb.MouseMove += new System.Windows.Input.MouseEventHandler(RightThumbMouseMove);
			
			// sets red color loaction
			redRSlider.SetColor(Brushes.Red);
			
			redLeftLbl = new Label();
			// Labels are plain text, not bound to the slider. Only the thumb handlers, the reset
			// handlers and SetParams update them.
			redLeftLbl.Content = "0";
			redLeftLbl.Margin = new Thickness(30, 37, 0, 0);
			filterGrid.Children.Add(redLeftLbl);
			
			redRightLbl = new Label();
			redRightLbl.Content = "255";
			redRightLbl.Margin = new Thickness(320, 37, 0, 0);
			filterGrid.Children.Add(redRightLbl);
			
			greenRSlider = new RangeSlider();
			
			filterGrid.Children.Add(greenRSlider);
			
			greenRSlider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			greenRSlider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			greenRSlider.Margin = new Thickness(55, 70, 0, 0);
			greenRSlider.leftThumb.MouseMove += new System.Windows.Input.MouseEventHandler(LeftThumbMouseMove);
			greenRSlider.rightThumb.MouseMove += new System.Windows.Input.MouseEventHandler(RightThumbMouseMove);
			
			greenRSlider.SetColor(Brushes.Green);
			
			greenLeftLbl = new Label();
			greenLeftLbl.Content = "0";
			greenLeftLbl.Margin = new Thickness(30, 67, 0, 0);
			filterGrid.Children.Add(greenLeftLbl);
			
			greenRightLbl = new Label();
			greenRightLbl.Content = "255";
			greenRightLbl.Margin = new Thickness(320, 67, 0, 0);
			filterGrid.Children.Add(greenRightLbl);
			
			blueRSlider = new RangeSlider();
			
			filterGrid.Children.Add(blueRSlider);
			
			blueRSlider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			blueRSlider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			blueRSlider.Margin = new Thickness(55, 100, 0, 0);
			blueRSlider.leftThumb.MouseMove += new System.Windows.Input.MouseEventHandler(LeftThumbMouseMove);
			blueRSlider.rightThumb.MouseMove += new System.Windows.Input.MouseEventHandler(RightThumbMouseMove);
			
			blueRSlider.SetColor(Brushes.Blue);
			
			blueLeftLbl = new Label();
			blueLeftLbl.Content = "0";
			blueLeftLbl.Margin = new Thickness(30, 97, 0, 0);
			filterGrid.Children.Add(blueLeftLbl);
			
			blueRightLbl = new Label();
			blueRightLbl.Content = "255";
			blueRightLbl.Margin = new Thickness(320, 97, 0, 0);
			filterGrid.Children.Add(blueRightLbl);
			
			// buttons for resetting sliders
			Button redResetBtn = new Button();
			redResetBtn.Width = 40;
			redResetBtn.Height = 20;
			redResetBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			redResetBtn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			redResetBtn.Margin = new System.Windows.Thickness(350, 37, 0, 0);
			redResetBtn.Content = "Reset";
			// The reset buttons are locals; only their Click handlers refer to the sliders and
			// labels they affect.
			redResetBtn.Click += new RoutedEventHandler(RedResetClick);
			filterGrid.Children.Add(redResetBtn);
			
			Button greenResetBtn = new Button();
			greenResetBtn.Width = 40;
			greenResetBtn.Height = 20;
			greenResetBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			greenResetBtn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			greenResetBtn.Margin = new System.Windows.Thickness(350, 67, 0, 0);
			greenResetBtn.Content = "Reset";
			greenResetBtn.Click += new RoutedEventHandler(GreenResetClick);
			filterGrid.Children.Add(greenResetBtn);
			
			Button blueResetBtn = new Button();
			blueResetBtn.Width = 40;
			blueResetBtn.Height = 20;
			blueResetBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			blueResetBtn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			blueResetBtn.Margin = new System.Windows.Thickness(350, 97, 0, 0);
			blueResetBtn.Content = "Reset";
			blueResetBtn.Click += new RoutedEventHandler(BlueResetClick);
			filterGrid.Children.Add(blueResetBtn);
			
			// checkbox initialization
			outerFltChB = new CheckBox();
			outerFltChB.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			outerFltChB.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			outerFltChB.Content = "Fill Outside Range";
			outerFltChB.Margin = new Thickness(55, 125, 0, 0);
			// Checked and Unchecked share one handler, which reads IsChecked to decide the flag.
			outerFltChB.Checked += new RoutedEventHandler(OuterFltChBChecked);
			outerFltChB.Unchecked += new RoutedEventHandler(OuterFltChBChecked);
			// Set after subscribing so the handler runs on the change from the default false to
			// true. That writes FillOutsideRange = true and notifies the rack while the panel is
			// still being built.
			outerFltChB.IsChecked = true;

			filterGrid.Children.Add(outerFltChB);
			
			fillGrscChB = new CheckBox();
			fillGrscChB.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			fillGrscChB.VerticalAlignment = System.Windows.VerticalAlignment.Top;
			fillGrscChB.Content = "Fill with Grayscale";
			fillGrscChB.Margin = new Thickness(190, 125, 0, 0);
			fillGrscChB.Checked += new RoutedEventHandler(FillGrscChBChecked);
			fillGrscChB.Unchecked += new RoutedEventHandler(FillGrscChBChecked);
			fillGrscChB.IsChecked = true;
			
			filterGrid.Children.Add(fillGrscChB);
		}
		
		/// <summary>
		/// Right slider cursor moved.
		/// </summary>
		void RightThumbMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// MouseMove also fires on plain hover. Labels update and the rack is notified only
			// while at least one slider reports Sliding. Content receives an int, which GetParams
			// turns back into text with ToString.
			if (redRSlider.Sliding || greenRSlider.Sliding || blueRSlider.Sliding) {
				redRightLbl.Content = redRSlider.RightPosition;
				greenRightLbl.Content = greenRSlider.RightPosition;
				blueRightLbl.Content = blueRSlider.RightPosition;
				ParamChanged();
			}
		}
		
		/// <summary>
		/// Left slider cursor moved.
		/// </summary>
		void LeftThumbMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (redRSlider.Sliding || greenRSlider.Sliding || blueRSlider.Sliding) {
				redLeftLbl.Content = redRSlider.LeftPosition;
				greenLeftLbl.Content = greenRSlider.LeftPosition;
				blueLeftLbl.Content = blueRSlider.LeftPosition;
				ParamChanged();
			}
		}
		
		/// <summary>
		/// Fill Grayscale checkbox unchecked.
		/// </summary>
		void FillGrscChBChecked(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			// A null IsChecked (indeterminate) counts as false.
			_colFilt.FillGrayscale = (cb.IsChecked == true) ? true : false;
			ParamChanged();
		}
		
		/// <summary>
		/// Outside range checkbox unchecked.
		/// </summary>
		void OuterFltChBChecked(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			// As with the grayscale box, only an explicit true enables filling; false or null
			// disables it.
			if (cb.IsChecked == true) {
				_colFilt.FillOutsideRange = true;
			}
			else
			{
				_colFilt.FillOutsideRange = false;
			}
			ParamChanged();
		}
		
		/// <summary>
		/// Red slider reset button clicked.
		/// </summary>
		void RedResetClick(object sender, RoutedEventArgs e)
		{
			// Reset runs first and the labels then read the positions, so they show whatever
			// positions Reset produced.
			redRSlider.Reset();
			redLeftLbl.Content = redRSlider.LeftPosition;
			redRightLbl.Content = redRSlider.RightPosition;
			ParamChanged();
			
		}
		/// <summary>
		/// Green slider reset button clicked.
		/// </summary>
		void GreenResetClick(object sender, RoutedEventArgs e)
		{
			greenRSlider.Reset();
			greenLeftLbl.Content = greenRSlider.LeftPosition;
			greenRightLbl.Content = greenRSlider.RightPosition;
			ParamChanged();
		}
		
		/// <summary>
		/// Blue slider reset button clicked.
		/// </summary>
		void BlueResetClick(object sender, RoutedEventArgs e)
		{
			blueRSlider.Reset();
			blueLeftLbl.Content = blueRSlider.LeftPosition;
			blueRightLbl.Content = blueRSlider.RightPosition;
			ParamChanged();
		}
		
		/// <summary>
		/// Overrides since this filter places labels instead of textboxes.
		/// </summary>
		protected override void ParamChanged(object sender, RoutedEventArgs e) {
			// Routes the base-class event signature into the same parameterless notification the
			// local handlers use.
			ParamChanged();
		}
		
		/// <summary>
		/// Imitates parameter changed event
		/// </summary>
		private void ParamChanged() {
			// Single exit point for all parameter changes: the rack is told which filter changed.
			FltRack.OnParamChanged(this);
		}
	}
}
