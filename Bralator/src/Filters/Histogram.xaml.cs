/*
 * Counts the red, green and blue values of a frame and plots them as three line graphs in a
 * draggable window. Both ProcessImage overloads copy the bitmap into a 4-bytes-per-pixel buffer
 * and pass it to Process. Process adds the counts into three 256-entry arrays, wraps them in data
 * sources with a linear or log10 y mapping, then calls Reset, which clears the plot and swaps in
 * zeroed arrays before the new graphs are added. The log checkbox later re-maps the existing
 * sources without recounting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Bralator.Filters
{
    /// <summary>
    /// Interaction logic for Histogram.xaml
    /// </summary>
    public partial class Histogram
    {
        EnumerableDataSource<int> red;
        EnumerableDataSource<int> green;
        EnumerableDataSource<int> blue;

        CompositeDataSource rDS;
        CompositeDataSource gDS;
        CompositeDataSource bDS;

        public Histogram()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One count per channel value 0 to 255; Process adds to whatever these hold, so each frame
        /// starts from zero only because the previous Process call or the reset button has already
        /// run Reset.
        /// </summary>
        int[] reds = new int[256];
        int[] greens = new int[256];
        int[] blues = new int[256];

        public void ProcessImage(InteropBitmap bmp)
        {
            if (bypassChB.IsChecked == true) return;
            rDS =   gDS =   bDS =  null;
            // The stride PixelWidth * 4 expects a 32-bit pixel format, matching the 4-byte step of
            // the loop in Process.
            var bytes = new byte[bmp.PixelWidth * bmp.PixelHeight * 4];
            bmp.CopyPixels(bytes, bmp.PixelWidth * 4, 0);
            Process(bytes);
        }
        public void ProcessImage(BitmapImage bmp)
        {
            if (bypassChB.IsChecked == true) return;
            rDS = gDS = bDS = null;
            var bytes = new byte[bmp.PixelWidth * bmp.PixelHeight * 4];
            // A decoded JPEG frame has 3 bytes per pixel, so it is converted to the 4 that Process reads.
            new FormatConvertedBitmap(bmp, PixelFormats.Bgr32, null, 0).CopyPixels(bytes, bmp.PixelWidth * 4, 0);
            Process(bytes);
        }

        void Process(byte[] pixels)
        {
            
            // Each pass reads three bytes as blue, green and red, and the loop's own i++ skips the
            // fourth. Example: bytes 10, 20, 30, 255 add one to blues[10], greens[20] and
            // reds[30].
            for (var i=0; i < pixels.Length; i++)
            {
                blues[pixels[i++]]++;
                greens[pixels[i++]]++;
                reds[pixels[i++]]++;
            }

            // The x values are the channel values 0 to 255, plotted as they are.
            var x = new EnumerableDataSource<int>(Enumerable.Range(0, 256).ToArray());
            x.SetXMapping(_x => _x);

            Func<int, double> mapping;
            // Both mappings are plain fields, so Process and LogChBClick pick the same function
            // for the same checkbox state.
            if (logChB.IsChecked == true) mapping = logMapping;
            else mapping = linearMapping;

            red = new EnumerableDataSource<int>(reds);
            red.SetYMapping(mapping);

            green = new EnumerableDataSource<int>(greens);
            green.SetYMapping(mapping);

            blue = new EnumerableDataSource<int>(blues);
            blue.SetYMapping(mapping);

            rDS = new CompositeDataSource(x, red);
            gDS = new CompositeDataSource(x, green);
            bDS = new CompositeDataSource(x, blue);

            // Reset runs after the sources wrap this frame's arrays: it removes the old graphs and
            // gives the fields new zeroed arrays, while these sources keep the counted ones.
            Reset();

            histPlotter.AddLineGraph(rDS, Colors.Red, 1, "Red").FilteringEnabled = false;
            histPlotter.AddLineGraph(gDS, Colors.Green, 1, "Green").FilteringEnabled = false;
            histPlotter.AddLineGraph(bDS, Colors.Blue, 1, "Blue").FilteringEnabled = false;
        }

        /// <summary>
        /// The plot is built from each frame in Process, so loading has nothing to set up.
        /// </summary>
        void WindowLoaded(object sender, RoutedEventArgs e)
        {
        }

        void WindowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        void LogChBClick(object sender, RoutedEventArgs e)
        {
            // Before the first Process call there are no sources to re-map, so the click does
            // nothing.
            if (red == null || green == null || blue == null) return;

            Func<int, double> mapping;
            if (logChB.IsChecked == true) mapping = logMapping;
            else mapping = linearMapping;

            red.SetYMapping(mapping);
            green.SetYMapping(mapping);
            blue.SetYMapping(mapping);
            // The new mapping changes the y range, so the view is refitted.
            histPlotter.FitToView();

        }

        /// <summary>
        /// A zero count maps to 0 rather than to Log10(0), which is negative infinity; a count of
        /// 1000 plots as 3.
        /// </summary>
        private Func<int, double> logMapping = i => i > 0 ? Math.Log10(i) : 0;
        private Func<int, double> linearMapping = i => i;

        void ResetBtnClick(object sender, RoutedEventArgs e)
        {
            Reset();
        }

        public void Reset()
        {
            // The data sources stay in their fields after the graphs are removed, so the log
            // checkbox can still re-map them.
            histPlotter.RemoveUserElements();

            reds = null;
            greens = null;
            blues = null;

            reds = new int[256];
            greens = new int[256];
            blues = new int[256];
        }

        void HideBtnClick(object sender, RoutedEventArgs e)
        {
            // The window is hidden rather than closed, so it can be shown again with its state.
            Visibility = Visibility.Hidden;
        }
    }
}
