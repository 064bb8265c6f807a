namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// Grouping is typed as object, so any value can serve as the group key.
    /// </summary>
    public interface IGroupedStackedSeriesView : ISeriesView
    {
        /// <summary>
        /// Gets or sets the grouping.
        /// </summary>
        /// <value>
        /// The grouping.
        /// </value>
        object Grouping { get; set; }
    }
}
