using System.Collections.Generic;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// The points a chart values collection has made for one series, keyed by their value.
    /// </summary>
    public class PointTracker
    {
        public Dictionary<object, ChartPoint> Indexed { get; } = new Dictionary<object, ChartPoint>();
    }
}
