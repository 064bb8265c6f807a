namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Points
{
    /// <summary>
    /// Defines a Scatter point
    /// </summary>
    public interface IScatterPointView : IChartPointView
    {
        /// <summary>
        /// Gets or sets the diameter of the shape, this value is defined by the user in the series view.
        /// </summary>
        double Diameter { get; set; }
    }
}
