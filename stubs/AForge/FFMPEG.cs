// Stand-in for AForge.NET's FFmpeg video writer (AForge.Video.FFMPEG): there is no encoder in this
// build, so no file is written; Open and Close only keep IsOpen, and frames are dropped.

using System;
using System.Drawing;

namespace AForge.Video.FFMPEG
{
    public enum VideoCodec
    {
        MPEG4,
        WMV1,
        WMV2,
        MSMPEG4v2,
        MSMPEG4v3,
        H263P,
        FLV1,
        MPEG2,
        Raw
    }

    public class VideoFileWriter : IDisposable
    {
        public bool IsOpen { get; private set; }

        public void Open(string fileName, int width, int height, int frameRate, VideoCodec codec, int bitRate)
        {
            IsOpen = true;
        }

        public void WriteVideoFrame(Bitmap frame)
        {
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
