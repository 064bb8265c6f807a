namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// MaxColumnWidth is an upper bound only; a drawn column may be narrower.
    /// </summary>
    public interface IFinancialSeriesView : ISeriesView
    {
        /// <summary>
        /// Gets or sets the maximum width of the column.
        /// </summary>
        /// <value>
        /// The maximum width of the column.
        /// </value>
        double MaxColumnWidth { get; set; }
    }
}
