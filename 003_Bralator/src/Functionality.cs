using System;
using System.Drawing.Imaging;

namespace Bralator
{
    public class Functionality
    {
        /// <summary>
        /// Assumes 4 bytes per pixel, rows exactly width*4 bytes long, and ptr at pixel (x, y).
        /// Neighbours past an edge take the centre value and add nothing.
        /// </summary>
        private unsafe static double GetNormalizedPixelGradient(byte* ptr, int width, int height, int x, int y, int radius)
        {
            double res = 0;
            byte centerColor = 0;
            byte[] dx = new byte[radius];
            byte[] dx1 = new byte[radius];
            byte[] dy = new byte[radius];
            byte[] dy1 = new byte[radius];
            centerColor = GetDirtyGrayValue(ptr);

            for (int i = 0; i < radius; ++i)
            {
                if (x < (width - i - 1))
                {
                    dx1[i] = GetDirtyGrayValue(ptr + 4 * (i + 1));
                }
                else
                {
                    dx1[i] = centerColor;
                }
                if (x > i)
                {
                    dx[i] = GetDirtyGrayValue(ptr - 4 * (i + 1));
                }
                else
                {
                    dx[i] = centerColor;
                }
                if (y > i)
                {
                    dy[i] = GetDirtyGrayValue(ptr - width * 4 * (i + 1));
                }
                else
                {
                    dy[i] = centerColor;
                }
                if (y < (height - 1 - i))
                {
                    dy1[i] = GetDirtyGrayValue(ptr + width * 4 * (i + 1));
                }
                else
                {
                    dy1[i] = centerColor;
                }
            }

            int totalx = 0;
            int totaly = 0;
            // With radius 1, centre 100, left 80, right 130, and up and down 100, totalx is 50,
            // totaly is 0, and the result is 50. Radius 0 gives 0.
            for (int i = 0; i < radius; ++i)
            {
                totalx += (Math.Abs(centerColor - dx[i]) + Math.Abs(centerColor - dx1[i]));
                totaly += (Math.Abs(centerColor - dy[i]) + Math.Abs(centerColor - dy1[i]));
            }
            res = Math.Sqrt(totalx * totalx + totaly * totaly);
            return res;
        }

        private unsafe static byte GetDirtyGrayValue(byte* ptr)
        {
            // The sum is at most 765, so it fits in int; the fourth byte is ignored.
            return (byte)((ptr[0] + ptr[1] + ptr[2]) / 3);
        }

        private unsafe static void SetRedPoint(byte* ptr)
        {
            ptr[0] = 255;
            ptr[1] = 255;
            ptr[2] = 255;
        }
    }
}
