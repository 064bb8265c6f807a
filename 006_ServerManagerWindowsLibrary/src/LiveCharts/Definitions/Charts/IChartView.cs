namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <summary>
    /// The control that shows a chart.
    /// </summary>
    public interface IChartView
    {
        bool IsMocked { get; }
    }
}
