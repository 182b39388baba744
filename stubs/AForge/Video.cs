// Stand-in for AForge.NET's network video sources (AForge.Video): this build streams nothing, so
// MJPEGStream and JPEGStream run and stop but never deliver a frame.

using System;

namespace AForge.Video
{
    /// <summary>A source of video frames, as VideoSourcePlayer drives it.</summary>
    public interface IVideoSource
    {
        bool IsRunning { get; }

        void Start();

        void SignalToStop();

        void Stop();
    }

    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

    public class VideoSourceErrorEventArgs : EventArgs
    {
        public VideoSourceErrorEventArgs(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }

    /// <summary>
    /// What the stand-in sources share: Start sets them running and SignalToStop or Stop ends
    /// that; no frame is ever delivered.
    /// </summary>
    public abstract class VideoSourceStandIn : IVideoSource
    {
        public bool IsRunning { get; private set; }

        public void Start()
        {
            IsRunning = true;
        }

        public void SignalToStop()
        {
            IsRunning = false;
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }

    /// <summary>Stand-in for an MJPEG stream read from a URL.</summary>
    public class MJPEGStream : VideoSourceStandIn
    {
        public MJPEGStream(string source)
        {
        }
    }

    /// <summary>Stand-in for JPEG snapshots polled from a URL.</summary>
    public class JPEGStream : VideoSourceStandIn
    {
        public JPEGStream(string source)
        {
        }
    }
}
