using ServerManagerWindowsLibrary.LiveCharts.Dtos;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Points
{
    /// <summary>
    /// Defines a Bezier point (cubic Bezier)
    /// </summary>
    public interface IBezierPointView : IChartPointView
    {
        /// <summary>
        /// Defines the required data to construct all geometries of this segment
        /// </summary>
        BezierData Data { get; set; }
    }
}
