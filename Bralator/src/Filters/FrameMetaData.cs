/*
 * Holds a list of per-frame timestamps together with a frame rate. Each FrameDataItem exposes the
 * parts of its FrameDate as separate integer properties. Disposing only empties the list and
 * leaves the frame rate as it was.
 */
using System;
using System.Collections.Generic;

namespace Bralator.Filters
{
    public class FrameMetaData : IDisposable
    {
        public List<FrameDataItem> Collection { get; set; }
        public double FrameRate { get; set; }

        public FrameMetaData()
        {
            Collection = new List<FrameDataItem>();
        }
        public void Clear()
        {
            // Collection has a public setter and may have been set to null, in which case Clear
            // does nothing.
            if (Collection != null)
                Collection.Clear();

        }
        public void Dispose()
        {
            Clear();
        }
    }

    public class FrameDataItem
    {
        public DateTime FrameDate { get; set; }
        /// <summary>
        /// These parts are read from FrameDate on each access, so they follow any later change to
        /// FrameDate.
        /// </summary>
        public int Year { get { return FrameDate.Year; } }
        public int Month { get { return FrameDate.Month; } }
        public int Day { get { return FrameDate.Day; } }
        public int Hour { get { return FrameDate.Hour; } }
        public int Minute { get { return FrameDate.Minute; } }
        public int Second { get { return FrameDate.Second; } }
        public int Millisecond { get { return FrameDate.Millisecond; } }

        public FrameDataItem()
        {
        }
    }

}
