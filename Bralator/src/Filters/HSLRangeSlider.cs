using System.Windows;
using System.Windows.Controls;

namespace Bralator.Filters
{
	/// <summary>
	/// Sliders for HSL colorspace.
	/// </summary>
	internal class HSLRangeSlider
	{
		/// <summary>
		/// The class declares nothing beyond this empty constructor.
		/// </summary>
		public HSLRangeSlider()
		{
		}
	}
}
