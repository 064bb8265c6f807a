namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <seealso cref="LiveCharts.Definitions.Series.IGroupedStackedSeriesView" />
    /// <seealso cref="LiveCharts.Definitions.Series.ISeriesView" />
    /// <seealso cref="LiveCharts.Definitions.Series.IStackModelableSeriesView" />
    public interface IStackedColumnSeriesView : 
        IGroupedStackedSeriesView, 
        ISeriesView, 
        IStackModelableSeriesView
    {
        /// <summary>
        /// Gets or sets the maximum width of the column.
        /// </summary>
        /// <value>
        /// The maximum width of the column.
        /// </value>
        double MaxColumnWidth { get; set; }
        /// <summary>
        /// Gets or sets the column padding.
        /// </summary>
        /// <value>
        /// The column padding.
        /// </value>
        double ColumnPadding { get; set; }
    }
}
