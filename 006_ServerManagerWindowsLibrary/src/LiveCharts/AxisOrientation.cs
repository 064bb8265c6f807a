namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// The axis orientation status
    /// </summary>
    public enum AxisOrientation
    {
        /// <summary>
        /// Nothing defined
        /// </summary>
        None,
        /// <summary>
        /// Horizontal orientation
        /// </summary>
        X,
        /// <summary>
        /// Vertical orientation
        /// </summary>
        Y
    }
}
