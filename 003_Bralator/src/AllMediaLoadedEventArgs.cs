namespace Bralator
{
    using System;

    /// <summary>
    /// This is the custom event class that is raised if all media have been loaded.
    /// </summary>
    public class AllMediaLoadedEventArgs : EventArgs
    {
    }
}
