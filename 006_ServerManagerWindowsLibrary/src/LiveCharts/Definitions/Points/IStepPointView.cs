namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Points
{
    /// <summary>
    /// DeltaX and DeltaY hold the offsets between consecutive points that form each step.
    /// </summary>
    public interface IStepPointView : IChartPointView
    {
        /// <summary>
        /// Gets or sets the delta X.
        /// </summary>
        /// <value>
        /// The delta X.
        /// </value>
        double DeltaX { get; set; }
        /// <summary>
        /// Gets or sets the delta Y.
        /// </summary>
        /// <value>
        /// The delta Y.
        /// </value>
        double DeltaY { get; set; }
    }
}
