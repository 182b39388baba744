using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AForge.Imaging.Filters;

namespace Bralator.Filters
{
    public sealed class HSLLevelsLinearFilter : FilterBase
	{
		/// <summary>
		/// AForge HSL linear-correction filter, created once in the constructor and reused.
		/// ApplyInPlace overwrites all four of its ranges from the sliders before each run, so no
		/// earlier settings carry over.
		/// </summary>
		HSLLinear _hslLin;

		/// <summary>
		/// Four range sliders whose left and right positions are read on a 0–255 scale. Each
		/// position is divided by 255 to give the 0..1 range bounds that the filter uses.
		/// </summary>
		RangeSlider lumInputSlider;
		RangeSlider satInputSlider;
		RangeSlider lumOutputSlider;
		RangeSlider satOutputSlider;

		/// <summary>
		/// Text labels showing each slider bound as a 0..1 fraction. They are saved and restored as
		/// strings in their own right, not recomputed from the slider positions.
		/// </summary>
		Label	lumInLeftLbl;
		Label	lumInRightLbl;
		Label	lumOutLeftLbl;
		Label	lumOutRightLbl;
		Label	satInLeftLbl;
		Label	satInRightLbl;
		Label	satOutLeftLbl;
		Label	satOutRightLbl;

        /// <summary>
        /// Builds a flat list of 17 strings with a fixed layout. Index 0 is the bypass flag, 1–8
        /// are the slider positions in the order lum-in, sat-in, lum-out, sat-out (left then
        /// right), and 9–16 are the label texts. SetParams reads the list by the same indices, so
        /// both methods must change together.
        /// </summary>
        public override FilterParams GetParams()
        {
			return new FilterParams
            {
                FilterName = this.filterTb.Text,
                State = this.FltState,
                Params = {
                    this.bypassChB.IsChecked.ToString(),
					this.lumInputSlider.LeftPosition.ToString(),
					this.lumInputSlider.RightPosition.ToString(),
					this.satInputSlider.LeftPosition.ToString(),
					this.satInputSlider.RightPosition.ToString(),
					this.lumOutputSlider.LeftPosition.ToString(),
					this.lumOutputSlider.RightPosition.ToString(),
					this.satOutputSlider.LeftPosition.ToString(),
					this.satOutputSlider.RightPosition.ToString(),					
					this.lumInLeftLbl.Content.ToString(),
					this.lumInRightLbl.Content.ToString(),
					this.lumOutLeftLbl.Content.ToString(),
					this.lumOutRightLbl.Content.ToString(),
					this.satInLeftLbl.Content.ToString(),
					this.satInRightLbl.Content.ToString(),
					this.satOutLeftLbl.Content.ToString(),
					this.satOutRightLbl.Content.ToString()
                }
            };
        }
        /// <summary>
        /// Restores the state written by GetParams, index by index. A FormatException stops the
        /// work at the failing entry, so fields assigned before it keep their new values and later
        /// ones keep their old values.
        /// </summary>
        public override void SetParams(FilterParams pms)
        {
            try
            {
				this.filterTb.Text = pms.FilterName;
				// An empty string saved from a null IsChecked fails bool.Parse, while "True" and
				// "False" pass. The catch below handles such failures.
				this.bypassChB.IsChecked = bool.Parse(pms.Params[0]);
				// Positions are parsed as whole numbers. This matches how GetParams writes them
				// with int-style ToString output.
				this.lumInputSlider.LeftPosition=int.Parse(pms.Params[1]);
				this.lumInputSlider.RightPosition=int.Parse(pms.Params[2]);
				this.satInputSlider.LeftPosition=int.Parse(pms.Params[3]);
				this.satInputSlider.RightPosition=int.Parse(pms.Params[4]);
				this.lumOutputSlider.LeftPosition=int.Parse(pms.Params[5]);
				this.lumOutputSlider.RightPosition=int.Parse(pms.Params[6]);
				this.satOutputSlider.LeftPosition=int.Parse(pms.Params[7]);
				this.satOutputSlider.RightPosition=int.Parse(pms.Params[8]);
				
				// Labels take the saved text unchanged. A saved "0.50" displays as "0.50" even if
				// the slider position it came from would now format differently.
				this.lumInLeftLbl.Content=pms.Params[9];
				this.lumInRightLbl.Content=pms.Params[10];
				this.lumOutLeftLbl.Content=pms.Params[11];
				this.lumOutRightLbl.Content=pms.Params[12];
				this.satInLeftLbl.Content=pms.Params[13];
				this.satInRightLbl.Content=pms.Params[14];
				this.satOutLeftLbl.Content=pms.Params[15];
				this.satOutRightLbl.Content=pms.Params[16];
			}
           	catch (System.FormatException)
           	{
               	// The error is reported to the user rather than rethrown, so a bad saved preset
               	// leaves the filter in use with partly updated settings.
               	Message.Error("HSL Linear Filtering Parameters Failed");
           	}
        }

        /// <summary>
        /// The rack is kept so that every change can be reported back to it through ParamChanged.
        /// </summary>
        public HSLLevelsLinearFilter(FilterRack fr)
            : base()
        {
            this.FltRack = fr;
            // InitGUI must run before GetParams, SetParams or ApplyInPlace is used, because it is
            // the only place the sliders and labels are created.
            this.InitGUI();
			_hslLin = new HSLLinear();
		}
        protected override void FilterLoaded(object sender, RoutedEventArgs e)
        {
            base.FilterLoaded(sender, e);
        }
        /// <summary>
        /// Edits the bitmap directly, reading the slider positions at call time.
        /// </summary>
        public override void ApplyInPlace(System.Drawing.Imaging.BitmapData bitmapData)
        {
            // Only an explicit true skips processing. A null or false check state still applies
            // the correction.
            if (this.bypassChB.IsChecked == true)
                return;
			// Example: a left position of 51 and a right position of 204 give an input luminance
			// range of 0.2..0.8. The filter then stretches values in that span onto the output
			// range.
			_hslLin.InLuminance = new AForge.Range(lumInputSlider.LeftPosition/255f, lumInputSlider.RightPosition/255f);
			_hslLin.InSaturation = new AForge.Range(satInputSlider.LeftPosition/255f, satInputSlider.RightPosition/255f);
			
			// The output ranges are the targets of the linear mapping, so narrowing one compresses
			// the result into that span.
			_hslLin.OutLuminance = new AForge.Range(lumOutputSlider.LeftPosition/255f, lumOutputSlider.RightPosition/255f);
			_hslLin.OutSaturation = new AForge.Range(satOutputSlider.LeftPosition/255f, satOutputSlider.RightPosition/255f);			
			
			// Runs the AForge filter on the locked bitmap data, replacing its pixels.
			_hslLin.ApplyInPlace(bitmapData);
        }
        /// <summary>
        /// Builds all controls in code with absolute positions. Top and left margins place each
        /// row, and each row's value labels and Reset button sit about 3 units above its slider.
        /// </summary>
        protected override void InitGUI()
        {
			this.Height = 200;
			Label label;
			
			//Filter name text block
			filterTb.Text = "HSL Linear Correction";

			//Luminance input slider
			label = new Label();
			label.VerticalAlignment = VerticalAlignment.Top;
			label.HorizontalAlignment = HorizontalAlignment.Left;
			label.Margin = new Thickness(140, 30, 0, 0);
			label.Content = "Input Luminance";
			filterGrid.Children.Add(label);			
			
			// The slider is added to the grid before it is configured, and its thumb events are
			// wired to the shared handlers below.
			lumInputSlider = new RangeSlider();
			filterGrid.Children.Add(lumInputSlider);
			lumInputSlider.HorizontalAlignment = HorizontalAlignment.Left;
			lumInputSlider.VerticalAlignment = VerticalAlignment.Top;
			lumInputSlider.Margin = new Thickness(55, 50, 0, 0);
			// Every slider shares the same two thumb handlers, which refresh every label on that
			// side at once.
			lumInputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
			lumInputSlider.rightThumb.MouseMove += RightThumbMouseMove;
			lumInputSlider.SetColor(Brushes.Black);
			
			// The initial texts "0.00" and "1.00" match what RangeToString gives for positions 0
			// and 255.
			lumInLeftLbl = new Label();
			lumInLeftLbl.Content = "0.00";
			lumInLeftLbl.Margin = new Thickness(30, 47, 0, 0);
			filterGrid.Children.Add(lumInLeftLbl);

			lumInRightLbl = new Label();
			lumInRightLbl.Content = "1.00";
			lumInRightLbl.Margin = new Thickness(320, 47, 0, 0);
			filterGrid.Children.Add(lumInRightLbl);
			
			//Saturation input slider
			label = new Label();
			label.VerticalAlignment = VerticalAlignment.Top;
			label.HorizontalAlignment = HorizontalAlignment.Left;
			label.Margin = new Thickness(142, 63, 0, 0);
			label.Content = "Input Saturation";
			filterGrid.Children.Add(label);
			
			satInputSlider = new RangeSlider();
			filterGrid.Children.Add(satInputSlider);
			satInputSlider.HorizontalAlignment = HorizontalAlignment.Left;
			satInputSlider.VerticalAlignment = VerticalAlignment.Top;
			satInputSlider.Margin = new Thickness(55, 80, 0, 0);
			satInputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
			satInputSlider.rightThumb.MouseMove += RightThumbMouseMove;
			satInputSlider.SetColor(Brushes.Black);
			
			satInLeftLbl = new Label();
			satInLeftLbl.Content = "0.00";
			satInLeftLbl.Margin = new Thickness(30, 77, 0, 0);
			filterGrid.Children.Add(satInLeftLbl);

			satInRightLbl = new Label();
			satInRightLbl.Content = "1.00";
			satInRightLbl.Margin = new Thickness(320, 77, 0, 0);
			filterGrid.Children.Add(satInRightLbl);

			//Luminance output slider
			lumOutputSlider = new RangeSlider();
			filterGrid.Children.Add(lumOutputSlider);
			lumOutputSlider.HorizontalAlignment = HorizontalAlignment.Left;
			lumOutputSlider.VerticalAlignment = VerticalAlignment.Top;
			lumOutputSlider.Margin = new Thickness(55, 110, 0, 0);
			lumOutputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
			lumOutputSlider.rightThumb.MouseMove += RightThumbMouseMove;
			lumOutputSlider.SetColor(Brushes.Black);
			
			lumOutLeftLbl = new Label();
			lumOutLeftLbl.Content = "0.00";
			lumOutLeftLbl.Margin = new Thickness(30, 108, 0, 0);
			filterGrid.Children.Add(lumOutLeftLbl);

			lumOutRightLbl = new Label();
			lumOutRightLbl.Content = "1.00";
			lumOutRightLbl.Margin = new Thickness(320, 108, 0, 0);
			filterGrid.Children.Add(lumOutRightLbl);
			
			//Saturation output slider
			satOutputSlider = new RangeSlider();
			filterGrid.Children.Add(satOutputSlider);
			satOutputSlider.HorizontalAlignment = HorizontalAlignment.Left;
			satOutputSlider.VerticalAlignment = VerticalAlignment.Top;
			satOutputSlider.Margin = new Thickness(55, 140, 0, 0);
			satOutputSlider.leftThumb.MouseMove += LeftThumbMouseMove;
			satOutputSlider.rightThumb.MouseMove += RightThumbMouseMove;
			satOutputSlider.SetColor(Brushes.Black);
			
			satOutLeftLbl = new Label();
			satOutLeftLbl.Content = "0.00";
			satOutLeftLbl.Margin = new Thickness(30, 138, 0, 0);
			filterGrid.Children.Add(satOutLeftLbl);

			satOutRightLbl = new Label();
			satOutRightLbl.Content = "1.00";
			satOutRightLbl.Margin = new Thickness(320, 138, 0, 0);
			filterGrid.Children.Add(satOutRightLbl);
			
			// Reset buttons
			Button b;
			// Each Reset button sits on the same row as the slider it resets, at its own top
			// margin.
			b = new Button();
			b.Width = 40;
			b.Height = 20;
			b.HorizontalAlignment = HorizontalAlignment.Left;
			b.VerticalAlignment = VerticalAlignment.Top;
			b.Margin = new Thickness(350, 47, 0, 0);
			b.Content = "Reset";
			b.Click += LumInputResetClick;
			filterGrid.Children.Add(b);

			b = new Button();
			b.Width = 40;
			b.Height = 20;
			b.HorizontalAlignment = HorizontalAlignment.Left;
			b.VerticalAlignment = VerticalAlignment.Top;
			b.Margin = new Thickness(350, 76, 0, 0);
			b.Content = "Reset";
			b.Click += SatInputResetClick;
			filterGrid.Children.Add(b);
			
			b = new Button();
			b.Width = 40;
			b.Height = 20;
			b.HorizontalAlignment = HorizontalAlignment.Left;
			b.VerticalAlignment = VerticalAlignment.Top;
			b.Margin = new Thickness(350, 106, 0, 0);
			b.Content = "Reset";
			b.Click += LumOutputResetClick;
			filterGrid.Children.Add(b);

			b = new Button();
			b.Width = 40;
			b.Height = 20;
			b.HorizontalAlignment = HorizontalAlignment.Left;
			b.VerticalAlignment = VerticalAlignment.Top;
			b.Margin = new Thickness(350, 136, 0, 0);
			b.Content = "Reset";
			b.Click += SatOutputResetClick;
			filterGrid.Children.Add(b);
			
			// Luminance and saturation labels
			label = new Label();
			label.VerticalAlignment = VerticalAlignment.Top;
			label.HorizontalAlignment = HorizontalAlignment.Left;
			label.Margin = new Thickness(140, 93, 0, 0);
			label.Content = "Output Luminance";
			filterGrid.Children.Add(label);
			
			label = new Label();
			label.VerticalAlignment = VerticalAlignment.Top;
			label.HorizontalAlignment = HorizontalAlignment.Left;
			label.Margin = new Thickness(140, 123, 0, 0);
			label.Content = "Output Saturation";
			filterGrid.Children.Add(label);
        }

        /// <summary>
        /// Fires on mouse movement over any right thumb, but acts only while some slider reports
        /// Sliding. Hovering without dragging therefore changes nothing.
        /// </summary>
        void RightThumbMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
			// Rather than finding the slider that moved, all four right-side labels are rewritten
			// from their sliders, and the rack is then notified once.
			if(lumInputSlider.Sliding || satInputSlider.Sliding || lumOutputSlider.Sliding || satOutputSlider.Sliding)
			{
				lumInRightLbl.Content = RangeToString(lumInputSlider.RightPosition);
				lumOutRightLbl.Content = RangeToString(lumOutputSlider.RightPosition);
				satInRightLbl.Content = RangeToString(satInputSlider.RightPosition);
				satOutRightLbl.Content = RangeToString(satOutputSlider.RightPosition);
				
				ParamChanged();
			}
        }
        /// <summary>
        /// Mirrors RightThumbMouseMove for the left thumbs, refreshing all four left-side labels
        /// during a drag.
        /// </summary>
        void LeftThumbMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
			if(lumInputSlider.Sliding || satInputSlider.Sliding || lumOutputSlider.Sliding || satOutputSlider.Sliding)
			{
				lumInLeftLbl.Content = RangeToString(lumInputSlider.LeftPosition);
				lumOutLeftLbl.Content = RangeToString(lumOutputSlider.LeftPosition);
				satInLeftLbl.Content = RangeToString(satInputSlider.LeftPosition);
				satOutLeftLbl.Content = RangeToString(satOutputSlider.LeftPosition);
				
				ParamChanged();
			}
        }
		
		/// <summary>
		/// Converts a 0–255 position to a two-decimal fraction. For example, 128 / 255 ≈ 0.502,
		/// which formats as "0.50", and 255 formats as "1.00".
		/// </summary>
		static string RangeToString(int r)
		{
			return (r/255f).ToString("0.00");
		}
		
		/// <summary>
		/// Each Reset handler restores one slider and then reads back whatever positions Reset
		/// left, so the labels match the slider. It then notifies the rack.
		/// </summary>
		void LumInputResetClick(object sender, RoutedEventArgs e)
		{
			lumInputSlider.Reset();
			lumInLeftLbl.Content = RangeToString(lumInputSlider.LeftPosition);
			lumInRightLbl.Content = RangeToString(lumInputSlider.RightPosition);
				
			ParamChanged();
		}
		void SatInputResetClick(object sender, RoutedEventArgs e)
		{
			satInputSlider.Reset();
			satInLeftLbl.Content = RangeToString(satInputSlider.LeftPosition);
			satInRightLbl.Content = RangeToString(satInputSlider.RightPosition);
				
			ParamChanged();
		}
		
		/// <summary>
		/// Handles the Reset button for output saturation, the fourth row.
		/// </summary>
		void SatOutputResetClick(object sender, RoutedEventArgs e)
		{
			satOutputSlider.Reset();
			satOutLeftLbl.Content = RangeToString(satOutputSlider.LeftPosition);
			satOutRightLbl.Content = RangeToString(satOutputSlider.RightPosition);
				
			ParamChanged();
		}
		void LumOutputResetClick(object sender, RoutedEventArgs e)
		{
			lumOutputSlider.Reset();
			lumOutLeftLbl.Content = RangeToString(lumOutputSlider.LeftPosition);
			lumOutRightLbl.Content = RangeToString(lumOutputSlider.RightPosition);
				
			ParamChanged();
		}
		
        /// <summary>
        /// The event-handler form and the parameterless form below both simply report this filter
        /// to the rack as changed.
        /// </summary>
        protected override void ParamChanged(object sender, RoutedEventArgs e)
        {
			FltRack.OnParamChanged(this);
        }
       	/// <summary>
       	/// Used by the slider and reset handlers, which have no routed event to pass on.
       	/// </summary>
       	void ParamChanged()
        {
			FltRack.OnParamChanged(this);
        }
	}
}
