namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// Mirrors IStackedColumnSeriesView, using row height and row padding in place of column width
    /// and column padding.
    /// </summary>
    public interface IStackedRowSeriesView : 
        IGroupedStackedSeriesView, 
        ISeriesView, 
        IStackModelableSeriesView
    {
        /// <summary>
        /// Gets or sets the maximum height of the row.
        /// </summary>
        /// <value>
        /// The maximum height of the row.
        /// </value>
        double MaxRowHeight { get; set; }
        /// <summary>
        /// Gets or sets the row padding.
        /// </summary>
        /// <value>
        /// The row padding.
        /// </value>
        double RowPadding { get; set; }
    }
}
