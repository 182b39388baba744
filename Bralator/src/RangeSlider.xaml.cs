/*
 * A two-thumb range selector. Pressing a thumb sets its sliding flag and captures the mouse. While
 * dragging, that thumb's left margin follows the pointer within 0–255 and never passes the other
 * thumb. Releasing clears the flag, puts the released thumb above the other and frees capture.
 * LeftPosition and RightPosition read and write the thumbs' left margins as integers.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bralator
{
	public partial class RangeSlider : UserControl
	{
		#region Гетеры и сетеры
		private bool _leftSlide = false;
		private bool _rightSlide = false;

		public bool Sliding
		{
			get
			{
				return _leftSlide || _rightSlide;
			}
		}

		public void Reset()
		{
			leftThumb.Margin = new System.Windows.Thickness(0);
			// Reset puts the thumbs at the two ends, 0 and 255, the same bounds the move handlers
			// enforce.
			rightThumb.Margin = new System.Windows.Thickness(255, 0, 0, 0);
		}

        public void SetColor(Brush b) {
            sldGrd.Background = b;
        }

		public int LeftPosition
		{
			get { return (int)leftThumb.Margin.Left; }

			set { leftThumb.Margin = new System.Windows.Thickness(value, leftThumb.Margin.Top, 0, 0); }
		}

		public int RightPosition
		{
			get { return (int)rightThumb.Margin.Left; }

			set { rightThumb.Margin = new System.Windows.Thickness(value, leftThumb.Margin.Top, 0, 0); }
		}
		#endregion

		public RangeSlider()
		{
			InitializeComponent();
		}

		#region Обработка событий
		private void LeftThumbMouseDown(object sender, MouseButtonEventArgs e)
		{
			_leftSlide = true;
			// Capture keeps move and button-up events coming to this thumb even after the pointer
			// leaves it.
			leftThumb.CaptureMouse();
		}

		private void LeftThumbMouseMove(object sender, MouseEventArgs e)
		{
			double pos = e.GetPosition(this).X;

			// Example: with the right thumb at 200, a pointer at 210 is ignored, so the left thumb
			// can reach 200 but not pass it.
			if (_leftSlide && pos >= 0 && pos <= 255 && pos <= rightThumb.Margin.Left)
            {
                leftThumb.Margin = new System.Windows.Thickness(pos, leftThumb.Margin.Top, 0, 0);
			}
		}

		private void RightThumbMouseDown(object sender, MouseButtonEventArgs e)
		{
			_rightSlide = true;
			rightThumb.CaptureMouse();
		}

		private void RightThumbMouseMove(object sender, MouseEventArgs e)
		{
			double pos = e.GetPosition(this).X;

			if (_rightSlide && pos >= 0 && pos <= 255 && pos >= leftThumb.Margin.Left)
            {
                rightThumb.Margin = new System.Windows.Thickness(pos, rightThumb.Margin.Top, 0, 0);
			}
		}

		private void LeftThumbMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_leftSlide = false;
			// When the thumbs overlap, the one released last sits on top.
			Panel.SetZIndex(leftThumb, 2);
			Panel.SetZIndex(rightThumb, 1);

			if (leftThumb.IsMouseCaptured) { leftThumb.ReleaseMouseCapture(); }
		}

		private void RightThumbMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_rightSlide = false;
			Panel.SetZIndex(leftThumb, 1);
			Panel.SetZIndex(rightThumb, 2);
			
			if (rightThumb.IsMouseCaptured) { rightThumb.ReleaseMouseCapture(); }
		}
		#endregion
	}
}
