namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// Percentage makes each stack fill the axis, while Values stacks the raw sums.
    /// </summary>
    public interface IStackModelableSeriesView
    {
        /// <summary>
        /// Gets or sets the stack mode.
        /// </summary>
        /// <value>
        /// The stack mode.
        /// </value>
        StackMode StackMode { get; set; }
    }
}
