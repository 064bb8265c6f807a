using ServerManagerWindowsLibrary.LiveCharts;

namespace ServerManagerWindowsLibrary.LiveCharts.Events
{
    /// <summary>
    /// Handles the mouse data hover on the chart
    /// </summary>
    /// <param name="sender">The chart firing this event.</param>
    /// <param name="chartPoint">Chart point entering mouse.</param>
    public delegate void DataHoverHandler(object sender, ChartPoint chartPoint);
    /// <summary>
    /// Handles the mouse on data click
    /// </summary>
    /// <param name="sender">The chart firing this event.</param>
    /// <param name="chartPoint">Chart point clicked by the mouse.</param>
    public delegate void DataClickHandler(object sender, ChartPoint chartPoint);
    /// <summary>
    /// Triggered when updater ticks.
    /// </summary>
    /// <param name="sender">The chart firing this event.</param>
    public delegate void UpdaterTickHandler(object sender);
}
