/*
 * Named value sets shared across the Bralator namespace, covering camera and video control states,
 * image filters and their modes, grayscale and stacking methods, motion processing, plotter tools
 * and reticle or scale bar styles. None gives explicit numbers, so each member's value is its
 * position counting from zero.
 */
namespace Bralator
    {
    /// <summary>
    /// True is declared first, so Autohide.True has the value 0 and False the value 1; the number
    /// is the reverse of a bool's usual 1 for true.
    /// </summary>
    public enum Autohide
        {
        True,
        False
        }

    public enum CamCommand
        {
        PlayPause,
        Pause,
        Play,
        Stop,
        Record,
        AllPlayPause
        }

    public enum CameraType
        {
        MJPEG,
        JPEG,
        USB
        }

    /// <summary>
    /// The Rec states come first (0 to 4), and Stopped is last with the value 5.
    /// </summary>
    public enum CameraconState
        {
        RecIdlePaused,
        RecIdleRunning,
        RecStopped,
        RecReady,
        RecActive,
        Stopped
        }

    public enum Filter
        {
        Grayscale,
        Sepia,
        Pseudocolor
        }

    public enum FilterMode
        {
        Image,
        Movie,
        Creator
        }

    public enum FilterState
        {
        Normal,
        Minimized
        }

    public enum FourierColor
        {
        Red,
        Green,
        Blue
        }

    public enum GrayscaleType
        {
        Luminance,
        QuickDirty,
        Desaturation,
        DecompositionMax,
        DecompositionMin,
        RedChannel,
        GreenChannel,
        BlueChannel
        }

    public enum MediaFileType
        {
        Video,
        Image,
        Camera,
        All
        }

    public enum MediaType
        {
        MFVideo,
        DSVideo,
        Camera,
        Image,
        AdHoc
        }

    public enum MotionProcessingAlgorithm
        {
        MotionAreaHighlighting,
        MotionBorderHighlighting,
        BlobCountingObjectsProcessing,
        GridMotionAreaProcessing
        }

    /// <summary>
    /// As with Autohide, True is 0 and False is 1.
    /// </summary>
    public enum PlotterActive
        {
        True,
        False
        }

    public enum PlotterMode
        {
        Zoom,
        Move,
        Select,
        Marker,
        Line,
        Angle,
        Rectangle,
        Polygon
        }

    public enum RepeatMode
        {
        Repeat,
        Norepeat
        }

    public enum ReticleOrientation
        {
        Horizontal,
        Vertical
        }

    /// <summary>
    /// ScaleBar1 to ScaleBar3 have the values 4 to 6, while ScaleBarType.Type1 to Type3 have 0 to
    /// 2, so a number cast from one enum to the other does not land on the matching name.
    /// </summary>
    public enum ReticleType
        {
        DimensionedLine,
        CrossLine,
        Ruler,
        Concentric,
        ScaleBar1,
        ScaleBar2,
        ScaleBar3
        }

    public enum ScaleBarType
        {
        Type1,
        Type2,
        Type3
        }

    public enum StackingMethod
        {
        Median,
        Average,
        WeightedAverage
        }

    public enum VideoControlState
        {
        Stopped,
        Paused,
        Running
        }
    }
