using System;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Bar labels positioning options.
    /// </summary>
    public enum BarLabelPosition
    {
        /// <summary>
        /// Label is set in top of the bar, and as close as possible.
        /// </summary>
        Top,
        /// <summary>
        /// Label is set over the bar, and as close as possible.
        /// </summary>
        [Obsolete("Instead use BarLabelPosition.Parallel")]
        Merged,
        /// <summary>
        /// Label is set over the bar, and as close as possible, just like top.
        /// </summary>
        Parallel,
        /// <summary>
        /// Label is set parallel to the bar, there is no overwriting.
        /// </summary>
        Perpendicular
    }
}
