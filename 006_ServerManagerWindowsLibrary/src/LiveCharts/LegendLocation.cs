namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// None is the value zero, so a default-initialised location hides the legend. The other
    /// members place it on one side of the chart.
    /// </summary>
    public enum LegendLocation 
    {
        /// <summary>
        /// The none
        /// </summary>
        None,
        /// <summary>
        /// The top
        /// </summary>
        Top,
        /// <summary>
        /// The bottom
        /// </summary>
        Bottom,
        /// <summary>
        /// The left
        /// </summary>
        Left,
        /// <summary>
        /// The right
        /// </summary>
        Right
    }
}
