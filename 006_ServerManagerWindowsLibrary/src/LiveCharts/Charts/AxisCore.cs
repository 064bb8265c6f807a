namespace ServerManagerWindowsLibrary.LiveCharts.Charts
{
    /// <summary>
    /// The drawing-independent side of an axis: its range and the chart it belongs to.
    /// </summary>
    public class AxisCore
    {
        public AxisCore(Definitions.Charts.IAxisView view)
        {
            View = view;
        }

        public Definitions.Charts.IAxisView View { get; }
        public ChartCore Chart { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
    }
}
