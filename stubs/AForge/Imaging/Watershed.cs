// Working replacement for the watershed segmentation filter that the program uses beside the
// AForge.NET filters: Meyer's flooding of an 8 bpp grey image from its regional minima.

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    /// <summary>A pixel waiting in the flooding queue.</summary>
    public class WatershedPixel
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Watershed segmentation of an 8 bpp grey image seen as a relief (grey level = height). Every
    /// regional minimum starts a basin; the basins are flooded level by level, and a pixel that two
    /// basins reach becomes part of a watershed line. The image is replaced by the segmentation:
    /// watershed lines white, each basin one flat grey, the shades cycling through LabelCount
    /// levels between black and white. NumberOfNeighbours (4 or 8) says which pixels touch.
    /// </summary>
    public class WatershedGrayscale : BaseInPlaceFilter
    {
        private const int Line = -1;

        public int LabelCount { get; set; }
        public int NumberOfNeighbours { get; set; }

        public WatershedGrayscale()
        {
            LabelCount = 20;
            NumberOfNeighbours = 4;
        }

        protected override unsafe void ProcessFilter(BitmapData imageData)
        {
            Pixels.RequireGray(imageData);
            int width = imageData.Width, height = imageData.Height, stride = imageData.Stride;
            byte* scan0 = (byte*)imageData.Scan0;
            var relief = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    relief[y * width + x] = scan0[y * stride + x];

            int[] dx = NumberOfNeighbours == 8 ? new[] { -1, 1, 0, 0, -1, 1, -1, 1 } : new[] { -1, 1, 0, 0 };
            int[] dy = NumberOfNeighbours == 8 ? new[] { 0, 0, -1, 1, -1, -1, 1, 1 } : new[] { 0, 0, -1, 1 };
            var labels = new int[width * height];
            LabelMinima(relief, width, height, dx, dy, labels);

            // Bucket queue by grey level; a pixel enters it once, and one lower than the level
            // being flooded (reached across a plateau) is flooded at that level.
            int level = 0;
            var queues = new Queue<WatershedPixel>[256];
            for (int i = 0; i < 256; i++)
                queues[i] = new Queue<WatershedPixel>();
            var queued = new bool[width * height];
            Action<int, int> pushNeighbours = (x, y) =>
            {
                for (int k = 0; k < dx.Length; k++)
                {
                    int nx = x + dx[k], ny = y + dy[k];
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        continue;
                    int n = ny * width + nx;
                    if (labels[n] != 0 || queued[n])
                        continue;
                    queued[n] = true;
                    queues[Math.Max(relief[n], level)].Enqueue(new WatershedPixel { X = nx, Y = ny });
                }
            };
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (labels[y * width + x] > 0)
                        pushNeighbours(x, y);

            for (level = 0; level < 256; level++)
            {
                while (queues[level].Count > 0)
                {
                    WatershedPixel p = queues[level].Dequeue();
                    int label = 0;
                    for (int k = 0; k < dx.Length; k++)
                    {
                        int nx = p.X + dx[k], ny = p.Y + dy[k];
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                            continue;
                        int l = labels[ny * width + nx];
                        if (l <= 0)
                            continue;
                        if (label == 0)
                            label = l;
                        else if (label != l)
                            label = Line;
                    }
                    labels[p.Y * width + p.X] = label;
                    if (label > 0)
                        pushNeighbours(p.X, p.Y);
                }
            }

            int shades = Math.Max(LabelCount, 1);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int label = labels[y * width + x];
                    scan0[y * stride + x] = label == Line ? (byte)255 : (byte)((label - 1) % shades * 255 / shades);
                }
            }
        }

        /// <summary>
        /// Gives each regional minimum (a connected flat area with no lower neighbour) its own
        /// label 1, 2, ...
        /// </summary>
        private static void LabelMinima(byte[] relief, int width, int height, int[] dx, int[] dy, int[] labels)
        {
            var visited = new bool[relief.Length];
            var plateau = new List<int>();
            var stack = new Stack<int>();
            int count = 0;
            for (int start = 0; start < relief.Length; start++)
            {
                if (visited[start])
                    continue;
                byte value = relief[start];
                bool minimum = true;
                plateau.Clear();
                stack.Push(start);
                visited[start] = true;
                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    plateau.Add(i);
                    int x = i % width, y = i / width;
                    for (int k = 0; k < dx.Length; k++)
                    {
                        int nx = x + dx[k], ny = y + dy[k];
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                            continue;
                        int n = ny * width + nx;
                        if (relief[n] < value)
                            minimum = false;
                        else if (relief[n] == value && !visited[n])
                        {
                            visited[n] = true;
                            stack.Push(n);
                        }
                    }
                }
                if (!minimum)
                    continue;
                count++;
                foreach (int i in plateau)
                    labels[i] = count;
            }
        }
    }
}
