namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Defines the possible label positions inside a Pie Series.
    /// </summary>
    public enum PieLabelPosition
    {
        /// <summary>
        /// Inside the pie slice
        /// </summary>
        InsideSlice,
        /// <summary>
        /// Outside the pie slice
        /// </summary>
        OutsideSlice
    }
}
