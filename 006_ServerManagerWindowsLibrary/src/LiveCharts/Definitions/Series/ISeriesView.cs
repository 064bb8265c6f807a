namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// The control that draws a series.
    /// </summary>
    public interface ISeriesView
    {
        string Title { get; set; }
        bool DataLabels { get; }
        IChartValues ActualValues { get; }
    }
}
