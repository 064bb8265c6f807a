namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// Point diameters are scaled between MinPointShapeDiameter and MaxPointShapeDiameter, so Min
    /// should not exceed Max.
    /// </summary>
    public interface IScatterSeriesView : ISeriesView
    {
        /// <summary>
        /// Gets or sets the maximum diameter of the point.
        /// </summary>
        /// <value>
        /// The maximum diameter of the point.
        /// </value>
        double MaxPointShapeDiameter { get; set; }
        /// <summary>
        /// Gets or sets the minimum diameter of the point.
        /// </summary>
        /// <value>
        /// The minimum diameter of the point.
        /// </value>
        double MinPointShapeDiameter { get; set; }
    }
}
