namespace ServerManagerWindowsLibrary.LiveCharts.Charts
{
    /// <summary>
    /// The drawing-independent side of a chart that point, series and separator views are placed
    /// into; View is the control that shows it.
    /// </summary>
    public abstract class ChartCore
    {
        public Definitions.Charts.IChartView View { get; set; }
    }
}
