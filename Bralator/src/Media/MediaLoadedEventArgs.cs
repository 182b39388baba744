using System;

namespace Bralator.Media
{
    /// <summary>
    /// Carries the type and name of the media just loaded.
    /// </summary>
    public class MediaLoadedEventArgs:EventArgs
    {
        /// <summary>
        /// Type of the media that is loaded
        /// </summary>
        public MediaType MedType;
        /// <summary>
        /// Name of the media that is loaded
        /// </summary>
        public string MediaName;
    }
}
