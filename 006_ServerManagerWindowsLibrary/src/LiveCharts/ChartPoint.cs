using ServerManagerWindowsLibrary.LiveCharts.Definitions.Points;
using ServerManagerWindowsLibrary.LiveCharts.Definitions.Series;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// One value of a series as the chart places it: the value (Instance), its coordinates, and
    /// the view that draws it.
    /// </summary>
    public class ChartPoint
    {
        public object Instance { get; set; }
        public int Key { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// A pie slice's share of the whole, from 0 to 1.
        /// </summary>
        public double Participation { get; set; }
        public IChartPointView View { get; set; }
        public ISeriesView SeriesView { get; set; }
    }
}
