using System.Collections.Generic;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// What a tooltip shows: the shared value it is for and the points at it.
    /// </summary>
    public class TooltipData
    {
        public double? SharedValue { get; set; }
        public List<ChartPoint> Points { get; set; } = new List<ChartPoint>();
    }
}
