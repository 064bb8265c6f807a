namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <seealso cref="LiveCharts.Definitions.Series.ISeriesView" />
    public interface IPieSeries
    {
        /// <summary>
        /// Gets the view.
        /// </summary>
        /// <value>
        /// The view.
        /// </value>
        ISeriesView View { get; }
    }
}
