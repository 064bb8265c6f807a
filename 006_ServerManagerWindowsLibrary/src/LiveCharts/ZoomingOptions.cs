namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    ///     defines the zooming options available in a chart
    /// </summary>
    public enum ZoomingOptions
    {
        /// <summary>
        ///     Zooming is disabled
        /// </summary>
        None,
        /// <summary>
        ///     Allow zooming in the X axis
        /// </summary>
        X,
        /// <summary>
        ///     Allows zooming in the Y axis
        /// </summary>
        Y,
        /// <summary>
        ///     Allow zooming in both axis
        /// </summary>
        Xy
    }
}
