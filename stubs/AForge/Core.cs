// Working replacement for the AForge.NET core range types: the integer and float ranges that the
// filters take their limits in.

namespace AForge
{
    /// <summary>
    /// An inclusive range of integers, e.g. a hue range in degrees or a channel range 0..255.
    /// </summary>
    public struct IntRange
    {
        public int Min { get; private set; }
        public int Max { get; private set; }

        public IntRange(int min, int max)
            : this()
        {
            Min = min;
            Max = max;
        }

        internal bool IsInside(int x)
        {
            return x >= Min && x <= Max;
        }
    }

    /// <summary>
    /// An inclusive range of floats, e.g. a saturation or luminance range 0..1.
    /// </summary>
    public struct Range
    {
        public float Min { get; private set; }
        public float Max { get; private set; }

        public Range(float min, float max)
            : this()
        {
            Min = min;
            Max = max;
        }

        internal bool IsInside(float x)
        {
            return x >= Min && x <= Max;
        }
    }
}
