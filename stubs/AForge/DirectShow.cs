// Stand-in for AForge.NET's DirectShow video sources (AForge.Video.DirectShow): no capture device
// is listed, and a device or video file runs and stops but delivers no frame.

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AForge.Video.DirectShow
{
    /// <summary>DirectShow filter categories.</summary>
    public static class FilterCategory
    {
        /// <summary>CLSID_VideoInputDeviceCategory.</summary>
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    /// <summary>A DirectShow filter: its display name and the moniker that opens it.</summary>
    public class FilterInfo
    {
        public string Name { get; private set; }
        public string MonikerString { get; private set; }
    }

    /// <summary>The filters of a category; this stand-in finds none.</summary>
    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        public FilterInfoCollection(Guid category)
            : base(new List<FilterInfo>())
        {
        }
    }

    /// <summary>Stand-in for a capture device opened by its moniker.</summary>
    public class VideoCaptureDevice : VideoSourceStandIn
    {
        public VideoCaptureDevice(string deviceMoniker)
        {
        }
    }

    /// <summary>
    /// Stand-in for DirectShow playback of a video file: it runs and stops but plays no frame, so
    /// Run, Pause and the steps do nothing; Position keeps the last value set (in ticks).
    /// </summary>
    public class FileVideoSource : VideoSourceStandIn
    {
        public FileVideoSource(string fileName)
        {
        }

#pragma warning disable 67
        public event VideoSourceErrorEventHandler VideoSourceError;
#pragma warning restore 67

        public long Position { get; set; }

        public void Run()
        {
        }

        public void Pause()
        {
        }

        public void StepForward()
        {
        }

        public void StepBackward()
        {
        }
    }
}
