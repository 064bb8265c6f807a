using ServerManagerWindowsLibrary.LiveCharts.Dtos;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Points
{
    /// <summary>
    /// Defines a heat map point
    /// </summary>
    public interface IHeatPointView : IChartPointView
    {
        /// <summary>
        /// Represents the color components of the current point
        /// </summary>
        CoreColor ColorComponents { get; set; }
        /// <summary>
        /// Width of the current point, defined by the user in the series view.
        /// </summary>
        double Width { get; set; }
        /// <summary>
        /// Height of the current point, defined by the user in the series view.
        /// </summary>
        double Height { get; set; }
    }
}
