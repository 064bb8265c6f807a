namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// The axis position status
    /// </summary>
    public enum AxisPosition
    {
        /// <summary>
        /// The left (vertical axis) or bottom (horizontal axis)
        /// </summary>
        LeftBottom,
        /// <summary>
        /// The right (vertical axis) or top (horizontal axis)
        /// </summary>
        RightTop
    }
}
