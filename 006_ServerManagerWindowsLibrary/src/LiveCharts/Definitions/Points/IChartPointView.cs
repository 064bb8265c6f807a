using ServerManagerWindowsLibrary.LiveCharts.Charts;
using ServerManagerWindowsLibrary.LiveCharts.Dtos;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Points
{
    /// <summary>
    /// Defines a drawable point in a LiveChart User Interface
    /// </summary>
    public interface IChartPointView
    {
        /// <summary>
        /// When a new Update is called on a chart, this flag is set to true.
        /// </summary>
        bool IsNew { get; }

        /// <summary>
        /// Gets the valid area (the area where the point can interact with mouse for tooltip and point hover).
        /// </summary>
        /// <value>
        /// The valid area.
        /// </value>
        CoreRectangle ValidArea { get; }

        /// <summary>
        /// Use it if you want to set the instance of this point in WPF base points manually, you do not have to call this method because it is called by the chart control. BeginInit in WPF controls calls this method.
        /// </summary>
        /// <param name="previousDrawn">The previous drawn point.</param>
        /// <param name="current">The current.</param>
        /// <param name="index">The index.</param>
        /// <param name="chart">The chart.</param>
        void DrawOrMove(ChartPoint previousDrawn, ChartPoint current, int index, ChartCore chart);

        /// <summary>
        /// Removes from view.
        /// </summary>
        /// <param name="chart">The chart.</param>
        void RemoveFromView(ChartCore chart);

        /// <summary>
        /// Called once a point has entered to hover area.
        /// </summary>
        /// <param name="point"></param>
        void OnHover(ChartPoint point);

        /// <summary>
        /// Called when a point leaves hover area.
        /// </summary>
        void OnHoverLeave(ChartPoint point);
    }
}
