/*
 * Segments an image by RGB range: each 32-bit pixel whose red, green and blue values all fall
 * inside the ranges on three range sliders becomes white, and every other pixel becomes black. The
 * host passes frames to SetBitmap and cursor positions to SetPosition. GetColor averages the pixel
 * under the cursor with four neighbours and, while no colour is locked, centres the sliders on
 * that average. SetColor toggles a lock: locking takes the exact clicked pixel and centres the
 * sliders on it, and ApplyInPlace changes pixels only while locked. Slider drags, resets and locks
 * all report to FltRack.OnParamChanged.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;

namespace Bralator.Filters
{
	public sealed class ColorSegmento : FilterBase
	{
		Grid _colorGrd;
		TextBlock _infoTb;
		Grid _selColorGrd;
		TextBlock _selInfoTb;

		/// <summary>
		/// Last cursor position, truncated to whole bitmap pixels; GetColor and SetColor both
		/// sample around it.
		/// </summary>
		System.Drawing.Point _position;
		/// <summary>
		/// Private clone of the latest frame, replaced and disposed by SetBitmap, so the caller's
		/// own bitmap is not read here.
		/// </summary>
		Bitmap _bitmap;
        Color _color = Color.Empty;
		/// <summary>
		/// Lock flag flipped by each SetColor call. False means the sliders follow the hovered
		/// colour and ApplyInPlace does nothing; true freezes the sliders and enables segmentation.
		/// </summary>
		bool _set;

		public ColorSegmento()
		{
		}

		protected override void FilterLoaded(object sender, RoutedEventArgs e)
		{
			base.FilterLoaded(sender, e);
			InitGUI();
		}

		/// <summary>
		/// Each slider holds an inclusive byte range for one channel, and the Left/Right labels
		/// beside it show its ends as text.
		/// </summary>
		RangeSlider redSlider, greenSlider, blueSlider;
		Label redLeftLbl, redRightLbl;
		Label greenLeftLbl, greenRightLbl;
		Label blueLeftLbl, blueRightLbl;

		#region GUI

		/// <summary>
		/// Builds the panel by absolute margins inside filterGrid: two colour swatches, each
		/// overlaid by a caption, then for each channel a title, a range slider between min/max
		/// labels, and a reset button.
		/// </summary>
		protected override void InitGUI()
		{
			Height = 250;
			filterTb.Text = "RGB Color Segmento";

			_colorGrd = new Grid();
			_colorGrd.VerticalAlignment = VerticalAlignment.Top;
			_colorGrd.HorizontalAlignment = HorizontalAlignment.Stretch;
			_colorGrd.Height = 30;
			_colorGrd.Margin = new Thickness(0, 30, 0, 0);
			_colorGrd.Background = Brushes.Black;
			filterGrid.Children.Add(_colorGrd);

			// A top margin of 35 puts the caption 5 px inside the 30 px swatch that starts at 30,
			// so the text sits over the colour; the second pair repeats this at 60 and 65.
			_infoTb = new TextBlock();
			_infoTb.VerticalAlignment = VerticalAlignment.Top;
			_infoTb.HorizontalAlignment = HorizontalAlignment.Stretch;
			_infoTb.Height = 20;
			_infoTb.Margin = new Thickness(0, 35, 0, 0);
			_infoTb.Background = Brushes.Transparent;
			_infoTb.TextAlignment = TextAlignment.Center;
			filterGrid.Children.Add(_infoTb);

			_selColorGrd = new Grid();
			_selColorGrd.VerticalAlignment = VerticalAlignment.Top;
			_selColorGrd.HorizontalAlignment = HorizontalAlignment.Stretch;
			_selColorGrd.Height = 30;
			_selColorGrd.Margin = new Thickness(0, 60, 0, 0);
			_selColorGrd.Background = Brushes.Black;
			filterGrid.Children.Add(_selColorGrd);

			_selInfoTb = new TextBlock();
			_selInfoTb.VerticalAlignment = VerticalAlignment.Top;
			_selInfoTb.HorizontalAlignment = HorizontalAlignment.Stretch;
			_selInfoTb.Height = 20;
			_selInfoTb.Margin = new Thickness(0, 65, 0, 0);
			_selInfoTb.Background = Brushes.Transparent;
			_selInfoTb.TextAlignment = TextAlignment.Center;
			filterGrid.Children.Add(_selInfoTb);

			Label redLbl = new Label();
			redLbl.HorizontalAlignment = HorizontalAlignment.Left;
			redLbl.VerticalAlignment = VerticalAlignment.Top;
			redLbl.Margin = new Thickness(175, 104, 0, 0);
			redLbl.Content = "Red";
			filterGrid.Children.Add(redLbl);

			redSlider = new RangeSlider();
			filterGrid.Children.Add(redSlider);
			redSlider.HorizontalAlignment = HorizontalAlignment.Left;
			redSlider.VerticalAlignment = VerticalAlignment.Top;
			redSlider.Margin = new Thickness(55, 120, 0, 0);
			// Both thumbs of every slider share the same two handlers, which refresh all three
			// channels at once.
			redSlider.leftThumb.MouseMove += new MouseEventHandler(LeftThumbMouseMove);
			redSlider.rightThumb.MouseMove += new MouseEventHandler(RightThumbMouseMove);
            redSlider.SetColor(Brushes.Black);

			redLeftLbl = new Label();
			redLeftLbl.Content = "0";
			redLeftLbl.Margin = new Thickness(30, 117, 0, 0);
			filterGrid.Children.Add(redLeftLbl);

			redRightLbl = new Label();
			redRightLbl.Content = "255";
			redRightLbl.Margin = new Thickness(320, 117, 0, 0);
			filterGrid.Children.Add(redRightLbl);

			Label greenLbl = new Label();
			greenLbl.HorizontalAlignment = HorizontalAlignment.Left;
			greenLbl.VerticalAlignment = VerticalAlignment.Top;
			greenLbl.Margin = new Thickness(170, 134, 0, 0);
			greenLbl.Content = "Green";
			filterGrid.Children.Add(greenLbl);

			greenSlider = new RangeSlider();
			filterGrid.Children.Add(greenSlider);
			greenSlider.HorizontalAlignment = HorizontalAlignment.Left;
			greenSlider.VerticalAlignment = VerticalAlignment.Top;
			greenSlider.Margin = new Thickness(55, 150, 0, 0);
			greenSlider.leftThumb.MouseMove += new MouseEventHandler(LeftThumbMouseMove);
			greenSlider.rightThumb.MouseMove += new MouseEventHandler(RightThumbMouseMove);
            greenSlider.SetColor(Brushes.Black);

			greenLeftLbl = new Label();
			greenLeftLbl.Content = "0";
			greenLeftLbl.Margin = new Thickness(30, 147, 0, 0);
			filterGrid.Children.Add(greenLeftLbl);

			greenRightLbl = new Label();
			greenRightLbl.Content = "255";
			greenRightLbl.Margin = new Thickness(320, 147, 0, 0);
			filterGrid.Children.Add(greenRightLbl);

			Label blueLbl = new Label();
			blueLbl.HorizontalAlignment = HorizontalAlignment.Left;
			blueLbl.VerticalAlignment = VerticalAlignment.Top;
			blueLbl.Margin = new Thickness(173, 164, 0, 0);
			blueLbl.Content = "Blue";
			filterGrid.Children.Add(blueLbl);

			blueSlider = new RangeSlider();
			filterGrid.Children.Add(blueSlider);
			blueSlider.HorizontalAlignment = HorizontalAlignment.Left;
			blueSlider.VerticalAlignment = VerticalAlignment.Top;
			blueSlider.Margin = new Thickness(55, 180, 0, 0);
			blueSlider.leftThumb.MouseMove += new MouseEventHandler(LeftThumbMouseMove);
			blueSlider.rightThumb.MouseMove += new MouseEventHandler(RightThumbMouseMove);
            blueSlider.SetColor(Brushes.Black);

			blueLeftLbl = new Label();
			blueLeftLbl.Content = "0";
			blueLeftLbl.Margin = new Thickness(30, 177, 0, 0);
			filterGrid.Children.Add(blueLeftLbl);

			blueRightLbl = new Label();
			blueRightLbl.Content = "255";
			blueRightLbl.Margin = new Thickness(320, 177, 0, 0);
			filterGrid.Children.Add(blueRightLbl);


			Button redResetBtn = new Button();
			redResetBtn.Width = 40;
			redResetBtn.Height = 20;
			redResetBtn.HorizontalAlignment = HorizontalAlignment.Left;
			redResetBtn.VerticalAlignment = VerticalAlignment.Top;
			redResetBtn.Margin = new Thickness(350, 117, 0, 0);
			redResetBtn.Content = "Reset";
			redResetBtn.Click += new RoutedEventHandler(RedResetClick);
			filterGrid.Children.Add(redResetBtn);

			Button greenResetBtn = new Button();
			greenResetBtn.Width = 40;
			greenResetBtn.Height = 20;
			greenResetBtn.HorizontalAlignment = HorizontalAlignment.Left;
			greenResetBtn.VerticalAlignment = VerticalAlignment.Top;
			greenResetBtn.Margin = new Thickness(350, 147, 0, 0);
			greenResetBtn.Content = "Reset";
			greenResetBtn.Click += new RoutedEventHandler(GreenResetClick);
			filterGrid.Children.Add(greenResetBtn);

			Button blueResetBtn = new Button();
			blueResetBtn.Width = 40;
			blueResetBtn.Height = 20;
			blueResetBtn.HorizontalAlignment = HorizontalAlignment.Left;
			blueResetBtn.VerticalAlignment = VerticalAlignment.Top;
			blueResetBtn.Margin = new Thickness(350, 177, 0, 0);
			blueResetBtn.Content = "Reset";
			blueResetBtn.Click += new RoutedEventHandler(BlueResetClick);
			filterGrid.Children.Add(blueResetBtn);
		}

		/// <summary>
		/// Fires on any mouse move over a right thumb, so the Sliding check limits updates to real
		/// drags. All three right labels are rewritten because the handler does not know which
		/// slider moved.
		/// </summary>
		void RightThumbMouseMove(object sender, MouseEventArgs e)
		{
			if (redSlider.Sliding || greenSlider.Sliding || blueSlider.Sliding)
			{
				redRightLbl.Content = redSlider.RightPosition;
				greenRightLbl.Content = greenSlider.RightPosition;
				blueRightLbl.Content = blueSlider.RightPosition;
				ParamChanged();
			}
		}

		void LeftThumbMouseMove(object sender, MouseEventArgs e)
		{
			if (redSlider.Sliding || greenSlider.Sliding || blueSlider.Sliding)
			{
				redLeftLbl.Content = redSlider.LeftPosition;
				greenLeftLbl.Content = greenSlider.LeftPosition;
				blueLeftLbl.Content = blueSlider.LeftPosition;
				ParamChanged();
			}
		}

		/// <summary>
		/// Restores the slider, writes the labels back to the full 0–255 span, then reports the
		/// change; the green and blue handlers do the same for their channels.
		/// </summary>
		void RedResetClick(object sender, RoutedEventArgs e)
		{
			redSlider.Reset();
			redLeftLbl.Content = "0";
			redRightLbl.Content = "255";
			ParamChanged();
		}

		void GreenResetClick(object sender, RoutedEventArgs e)
		{
			greenSlider.Reset();
			greenLeftLbl.Content = "0";
			greenRightLbl.Content = "255";
			ParamChanged();
		}

		void BlueResetClick(object sender, RoutedEventArgs e)
		{
			blueSlider.Reset();
			blueLeftLbl.Content = "0";
			blueRightLbl.Content = "255";
			ParamChanged();
		}

		/// <summary>
		/// Both overloads report this filter to the rack through the same call.
		/// </summary>
		protected override void ParamChanged(object sender, RoutedEventArgs e)
		{
			FltRack.OnParamChanged(this);
		}

		void ParamChanged()
		{
			FltRack.OnParamChanged(this);
		}

		#endregion


		/// <summary>
		/// Hover entry point: stores the point truncated to whole pixels, so (12.8, 40.3) becomes
		/// (12, 40), then refreshes the averaged swatch.
		/// </summary>
		public void SetPosition(System.Windows.Point pos)
		{
			_position = new System.Drawing.Point((int)pos.X, (int)pos.Y);
			GetColor();
		}

		public void SetBitmap(Bitmap bmp)
		{
			if (bmp == null)
				return;

			// The old clone is kept so it is disposed only after _bitmap already points at the new
			// one.
			Bitmap old = _bitmap;
			_bitmap = (Bitmap)bmp.Clone();

			// GetColor updates WPF elements, so it runs through the plotter's dispatcher. Invoke
			// waits until it has run. The previous clone is disposed there too, on the thread
			// where SetColor and GetColor read it.
			FltRack.MWnd.WSpace.MainPlotter.Dispatcher.Invoke(DispatcherPriority.Background,
				new System.Threading.SendOrPostCallback(delegate
				{
					if (old != null) old.Dispose();
                    GetColor();
				})
			, null);
		}

        /// <summary>
        /// Click entry point: samples the single pixel under the point without averaging, shows it
        /// in the second swatch, and toggles the lock.
        /// </summary>
        public void SetColor(System.Windows.Point pos)
        {
            _position = new System.Drawing.Point((int)pos.X, (int)pos.Y);
            _color = _bitmap.GetPixel(_position.X, _position.Y);
            _selColorGrd.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(_color.A, _color.R, _color.G, _color.B));
            _selInfoTb.Text = _position.ToString() + "   " + _color.ToString();

            _set = !_set;

            // Only the locking click moves the sliders. The unlocking click just updates the
            // swatch, after which GetColor tracks the hovered colour again.
            if (_set) MatchSliders(_color);
        }

        /// <summary>
        /// Sets each channel's range to its value ±5, clamped to 0–255; R=3 gives 0–8 and R=253
        /// gives 248–255.
        /// </summary>
        void MatchSliders(System.Drawing.Color c)
        {
            redSlider.LeftPosition = c.R - 5;
            if (redSlider.LeftPosition < 0) redSlider.LeftPosition = 0;
            redSlider.RightPosition = c.R + 5;
            if (redSlider.RightPosition > 255) redSlider.RightPosition = 255;

            greenSlider.LeftPosition = c.G - 5;
            if (greenSlider.LeftPosition < 0) greenSlider.LeftPosition = 0;
            greenSlider.RightPosition = c.G + 5;
            if (greenSlider.RightPosition > 255) greenSlider.RightPosition = 255;

            blueSlider.LeftPosition = c.B - 5;
            if (blueSlider.LeftPosition < 0) blueSlider.LeftPosition = 0;
            blueSlider.RightPosition = c.B + 5;
            if (blueSlider.RightPosition > 255) blueSlider.RightPosition = 255;
        }

		/// <summary>
		/// Averages five samples: the cursor pixel and its left, right, upper and lower neighbours.
		/// Returns early until SetBitmap has supplied a frame.
		/// </summary>
		void GetColor()
		{
			if (_bitmap == null)
				return;

			List<Color> colors = new List<Color>(5);

			colors.Add(_bitmap.GetPixel(_position.X, _position.Y));

			// At an edge, the missing neighbour is replaced by the pixel two steps the other way,
			// so five colours are always summed; at X=0 the horizontal samples are X, X+2 and X+1.
			if (_position.X > 0) colors.Add(_bitmap.GetPixel(_position.X - 1, _position.Y));
			else colors.Add(_bitmap.GetPixel(_position.X + 2, _position.Y));

			if (_position.X < _bitmap.Width - 1) colors.Add(_bitmap.GetPixel(_position.X + 1, _position.Y));
			else colors.Add(_bitmap.GetPixel(_position.X - 2, _position.Y));

			if (_position.Y > 0) colors.Add(_bitmap.GetPixel(_position.X, _position.Y - 1));
			else colors.Add(_bitmap.GetPixel(_position.X, _position.Y + 2));

			if (_position.Y < _bitmap.Height - 1) colors.Add(_bitmap.GetPixel(_position.X, _position.Y + 1));
			else colors.Add(_bitmap.GetPixel(_position.X, _position.Y - 2));

			int r = 0, g = 0, b = 0;
			foreach (var c in colors)
			{
				r += c.R; g += c.G; b += c.B;
			}
			colors.Clear();
			// Integer division truncates: red values 10, 20, 30, 40 and 52 sum to 152 and average
			// to 30. Alpha is then forced to 255.
			r /= 5; g /= 5; b /= 5;

			var pixelColor = Color.FromArgb(255, r, g, b);
			_colorGrd.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(pixelColor.A, pixelColor.R, pixelColor.G, pixelColor.B));
			_infoTb.Text = _position.ToString() + "   " + pixelColor.ToString();

			// While unlocked, the sliders follow the averaged colour on every hover.
			if (!_set)
				MatchSliders(pixelColor);
      }

		/// <summary>
		/// Treats the data as four bytes per pixel in blue, green, red, alpha order, walking
		/// Height*Width*4 bytes from Scan0 as one run.
		/// </summary>
		public override unsafe void ApplyInPlace(BitmapData bitmapData)
		{
			// Bypass or an unlocked state leaves the frame untouched, so segmentation shows only
			// after a colour is locked with SetColor.
			if ((bypassChB.IsChecked == true) || (!_set))
				return;

			byte* ptr = (byte*)bitmapData.Scan0;
			int numBytes = bitmapData.Height * bitmapData.Width * 4;

         for (byte* end = ptr + numBytes; ptr < end; ptr += 4)
         {
            byte blue = *ptr;
            // Ranges include both ends and are read from the sliders again for each pixel.
            bool inBlue = blue >= blueSlider.LeftPosition && blue <= blueSlider.RightPosition;

            byte green = *(ptr + 1);
            bool inGreen = green >= greenSlider.LeftPosition && green <= greenSlider.RightPosition;

            byte red = *(ptr + 2);
            bool inRed = red >= redSlider.LeftPosition && red <= redSlider.RightPosition;
			
            // A pixel is white only when all three channels are in range. The result is written to
            // B, G and R, and the alpha byte is left as it was.
            byte value = (inRed && inGreen && inBlue) ? (byte)255 : (byte)0;

            *ptr = value;
            *(ptr + 1) = value;
            *(ptr + 2) = value;
         }
		}
	}   
}
