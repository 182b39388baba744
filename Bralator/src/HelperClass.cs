using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AForge.Video.FFMPEG;
using Rectangle = System.Drawing.Rectangle;

namespace Bralator
{
    /// <summary>
    /// Helpers shared by the whole program: file names, image conversions, codecs.
    /// </summary>
    public static class HelperClass
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #region ' Dispatcher '
        /// <summary>
        /// Lets the dispatcher run everything queued above Background priority, such as
        /// rendering and input, before returning.
        /// </summary>
        public static void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
        }
        #endregion

        #region ' File names '
        public static string GetDirectory(string fileName)
        {
            return Path.GetDirectoryName(fileName);
        }

        /// <summary>
        /// The name without folder and extension: "C:\a\b.jpg" gives "b".
        /// </summary>
        public static string GetFileNameOnly(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName);
        }

        /// <summary>
        /// The name with its extension, without folder: "C:\a\b.jpg" gives "b.jpg".
        /// </summary>
        public static string GetFileName(string fileName)
        {
            return Path.GetFileName(fileName);
        }

        /// <summary>
        /// The extension with its dot: "C:\a\b.jpg" gives ".jpg".
        /// </summary>
        public static string GetExtension(string fileName)
        {
            return Path.GetExtension(fileName);
        }

        /// <summary>
        /// The name without folder, cut to at most max characters ending in "...".
        /// </summary>
        public static string GetShortFileName(string fileName, int max)
        {
            string name = Path.GetFileName(fileName);
            if (name.Length <= max) return name;
            return name.Substring(0, max - 3) + "...";
        }
        #endregion

        #region ' Images '
        /// <summary>
        /// Decodes an encoded image, keeping its resolution, pixel format and metadata, which the
        /// image info reads. Palette images are copied to 32 bpp, since the filters write their
        /// pixels in place. The caller disposes it.
        /// </summary>
        public static Bitmap BytesToBitmap(byte[] bytes)
        {
            // GDI+ reads from the stream for as long as the bitmap lives, so it is left open.
            var bmp = new Bitmap(new MemoryStream(bytes));
            if ((bmp.PixelFormat & System.Drawing.Imaging.PixelFormat.Indexed) == 0) return bmp;
            using (bmp)
            {
                return new Bitmap(bmp);
            }
        }

        public static byte[] BitmapToBytes(Bitmap bmp, ImageFormat format)
        {
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
        }

        /// <summary>
        /// Decodes an encoded image at the given width (and height; 0 keeps the aspect ratio).
        /// Returns null when the bytes cannot be decoded.
        /// </summary>
        public static ImageSource ImageSourceFromByte(byte[] bytes, int width, int height = 0)
        {
            try
            {
                return ByteToBitmapSource(bytes, width, height);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes an encoded image into a frozen BitmapSource; a width or height of 0 is
        /// taken from the other one and the aspect ratio.
        /// </summary>
        public static BitmapSource ByteToBitmapSource(byte[] bytes, int width, int height)
        {
            var bi = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                if (width > 0) bi.DecodePixelWidth = width;
                if (height > 0) bi.DecodePixelHeight = height;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            bi.Freeze();
            return bi;
        }

        /// <summary>
        /// Copies a GDI+ bitmap into an InteropBitmap.
        /// </summary>
        public static BitmapSource ToBitmapSource(Bitmap bmp)
        {
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        public static Rectangle Intersect(Rectangle a, Rectangle b)
        {
            return Rectangle.Intersect(a, b);
        }
        #endregion

        #region ' Video '
        /// <summary>
        /// Reads the first "Duration" line of MediaInfo text, in milliseconds; 0 if there is none.
        /// Takes both "1 h 2 min", "1 min 30 s", "30 s 500 ms" (and the older "1mn 30s") and
        /// "00:01:30.500".
        /// </summary>
        public static int GetDurationFromInfo(string info)
        {
            foreach (string line in info.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0 || line.Substring(0, colon).Trim() != "Duration") continue;
                string value = line.Substring(colon + 1).Trim();

                Match clock = Regex.Match(value, @"^(\d+):(\d+):(\d+(?:\.\d+)?)");
                if (clock.Success)
                    return (int)Math.Round((int.Parse(clock.Groups[1].Value) * 3600 + int.Parse(clock.Groups[2].Value) * 60
                        + double.Parse(clock.Groups[3].Value, CultureInfo.InvariantCulture)) * 1000);

                double ms = 0;
                foreach (Match m in Regex.Matches(value, @"(\d+(?:\.\d+)?)\s*(ms|mn|min|h|s)\b"))
                {
                    double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    switch (m.Groups[2].Value)
                    {
                        case "h": ms += n * 3600000; break;
                        case "mn":
                        case "min": ms += n * 60000; break;
                        case "s": ms += n * 1000; break;
                        case "ms": ms += n; break;
                    }
                }
                return (int)Math.Round(ms);
            }
            return 0;
        }

        public static int GreatestCommonDivisor(int a, int b)
        {
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return Math.Abs(a);
        }

        /// <summary>
        /// The FFmpeg codec of a codec combo box's name ("MPEG4", "WMV1", ... "Raw").
        /// </summary>
        public static VideoCodec GetCodec(string name)
        {
            return (VideoCodec)Enum.Parse(typeof(VideoCodec), name.Trim());
        }
        #endregion

        #region ' Controls '
        /// <summary>
        /// The box's text if it is a whole number, otherwise its digits, or defaultValue when
        /// no number is left.
        /// </summary>
        public static string TbCheckForInt32(TextBox tb, int defaultValue)
        {
            int value;
            if (int.TryParse(tb.Text, NumberStyles.None, CultureInfo.InvariantCulture, out value)) return tb.Text;
            string digits = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out value)) return digits;
            return defaultValue.ToString(CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
