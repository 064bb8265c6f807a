namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Scroll modes, this will force the axes to view a fixed axes/s length.
    /// </summary>
    public enum ScrollMode
    {
        /// <summary>
        /// Scroll is disabled.
        /// </summary>
        None,
        /// <summary>
        /// Fix the view to the X axis.
        /// </summary>
        X,
        /// <summary>
        /// Fix the view to the Y axis.
        /// </summary>
        Y,
        /// <summary>
        /// Fix the view to both axes X and Y.
        /// </summary>
        XY
    }
}
