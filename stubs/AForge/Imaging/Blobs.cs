// Working replacement for AForge.NET image processing: the blob counter (connected regions of
// non-black pixels) and rectangle drawing on locked bitmap data.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace AForge.Imaging
{
    /// <summary>
    /// Finds the objects of an image: regions of non-black pixels (any channel above 0) that
    /// touch side by side or corner to corner.
    /// </summary>
    public class BlobCounter
    {
        private Rectangle[] _rectangles = new Rectangle[0];

        public unsafe void ProcessImage(BitmapData image)
        {
            int ps = Pixels.PixelSize(image.PixelFormat), channels = Math.Min(ps, 3);
            int width = image.Width, height = image.Height;
            var labels = new int[width * height];
            // parent[i] links label i towards its region's root; label 0 is the background.
            var parent = new List<int> { 0 };

            for (int y = 0; y < height; y++)
            {
                byte* p = (byte*)image.Scan0 + y * image.Stride;
                for (int x = 0; x < width; x++, p += ps)
                {
                    bool lit = false;
                    for (int c = 0; c < channels; c++)
                        lit |= p[c] > 0;
                    if (!lit)
                        continue;

                    // The already-visited neighbours: left, upper left, up, upper right.
                    int label = 0;
                    int i = y * width + x;
                    if (x > 0) label = Join(parent, label, labels[i - 1]);
                    if (y > 0)
                    {
                        if (x > 0) label = Join(parent, label, labels[i - width - 1]);
                        label = Join(parent, label, labels[i - width]);
                        if (x < width - 1) label = Join(parent, label, labels[i - width + 1]);
                    }
                    if (label == 0)
                    {
                        label = parent.Count;
                        parent.Add(label);
                    }
                    labels[i] = label;
                }
            }

            // One bounding box per root, in the order the regions were first met.
            var index = new Dictionary<int, int>();
            var boxes = new List<int[]>();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int label = labels[y * width + x];
                    if (label == 0)
                        continue;
                    int root = Root(parent, label);
                    int b;
                    if (!index.TryGetValue(root, out b))
                    {
                        b = boxes.Count;
                        index[root] = b;
                        boxes.Add(new[] { x, y, x, y });
                    }
                    int[] box = boxes[b];
                    box[0] = Math.Min(box[0], x);
                    box[2] = Math.Max(box[2], x);
                    box[3] = y;
                }
            }

            _rectangles = new Rectangle[boxes.Count];
            for (int b = 0; b < boxes.Count; b++)
                _rectangles[b] = new Rectangle(boxes[b][0], boxes[b][1], boxes[b][2] - boxes[b][0] + 1, boxes[b][3] - boxes[b][1] + 1);
        }

        /// <summary>The bounding rectangles of the objects that the last ProcessImage found.</summary>
        public Rectangle[] GetObjectsRectangles()
        {
            return _rectangles;
        }

        private static int Root(List<int> parent, int label)
        {
            while (parent[label] != label)
                label = parent[label] = parent[parent[label]];
            return label;
        }

        /// <summary>Merges the regions of two labels (0 meaning none) and returns the surviving root.</summary>
        private static int Join(List<int> parent, int a, int b)
        {
            if (b == 0) return a;
            b = Root(parent, b);
            if (a == 0) return b;
            a = Root(parent, a);
            if (a == b) return a;
            int root = Math.Min(a, b);
            parent[Math.Max(a, b)] = root;
            return root;
        }
    }

    /// <summary>Drawing on locked bitmap data.</summary>
    public static class Drawing
    {
        /// <summary>Draws the one-pixel outline of a rectangle in a 24 or 32 bpp image, clipped to it.</summary>
        public static unsafe void Rectangle(BitmapData imageData, Rectangle rectangle, Color color)
        {
            Pixels.RequireColour(imageData);
            int ps = Pixels.PixelSize(imageData.PixelFormat);
            Action<int, int> plot = (x, y) =>
            {
                if (x < 0 || y < 0 || x >= imageData.Width || y >= imageData.Height)
                    return;
                byte* p = (byte*)imageData.Scan0 + y * imageData.Stride + x * ps;
                p[0] = color.B;
                p[1] = color.G;
                p[2] = color.R;
            };
            int right = rectangle.Right - 1, bottom = rectangle.Bottom - 1;
            for (int x = rectangle.Left; x <= right; x++)
            {
                plot(x, rectangle.Top);
                plot(x, bottom);
            }
            for (int y = rectangle.Top; y <= bottom; y++)
            {
                plot(rectangle.Left, y);
                plot(right, y);
            }
        }
    }
}
