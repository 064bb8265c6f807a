namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Defines all the possible statuses to orient all series in a chart
    /// </summary>
    public enum SeriesOrientation
    {
        /// <summary>
        /// Force all series to draw as horizontal as possible.
        /// </summary>
        All,
        /// <summary>
        /// Draws series horizontally.
        /// </summary>
        Horizontal,
        /// <summary>
        /// Draws series vertically
        /// </summary>
        Vertical
    }
}
