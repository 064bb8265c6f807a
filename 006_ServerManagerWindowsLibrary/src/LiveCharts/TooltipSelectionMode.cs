namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// IChartTooltip holds this as a nullable, so null is distinct from Auto. Auto is zero and so
    /// is the default value. The Shared*InSeries modes match only within the current series; the
    /// Shared* modes match across all series.
    /// </summary>
    public enum TooltipSelectionMode
    {
        /// <summary>
        /// Automatically detects the best way to show tooltips for all cases
        /// </summary>
        Auto,
        /// <summary>
        /// Only displays the point that is closest to the pointer.
        /// </summary>
        OnlySender,
        /// <summary>
        /// Displays all points sharing the same X value.
        /// </summary>
        SharedXValues,
        /// <summary>
        /// Displays all points sharing the same Y value.
        /// </summary>
        SharedYValues,
        /// <summary>
        /// Displays all points on the current series that shares the same X value.
        /// </summary>
        SharedXInSeries,
        /// <summary>
        /// Displays all points on the current series that shares the same Y value.
        /// </summary>
        SharedYInSeries
    }
}
