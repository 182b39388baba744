// Stand-in for AForge.NET's video source player control (AForge.Controls): it starts and stops its
// video source and reports the source's state; the stand-in sources deliver no frames, so NewFrame
// is never raised.

using System.Drawing;
using System.Windows.Forms;
using AForge.Video;

namespace AForge.Controls
{
    public class VideoSourcePlayer : Control
    {
        public delegate void NewFrameHandler(object sender, ref Bitmap image);

#pragma warning disable 67
        public event NewFrameHandler NewFrame;
#pragma warning restore 67

        public IVideoSource VideoSource { get; set; }

        public bool IsRunning
        {
            get { return VideoSource != null && VideoSource.IsRunning; }
        }

        public void Start()
        {
            if (VideoSource != null)
                VideoSource.Start();
        }

        public void SignalToStop()
        {
            if (VideoSource != null)
                VideoSource.SignalToStop();
        }

        public void Stop()
        {
            if (VideoSource != null)
                VideoSource.Stop();
        }
    }
}
