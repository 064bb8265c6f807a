using ServerManagerWindowsLibrary.LiveCharts.Dtos;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Points
{
    /// <summary>
    /// Defines a rectangular point
    /// </summary>
    public interface IRectanglePointView : IChartPointView
    {
        /// <summary>
        /// Defines the data of the rectangle.
        /// </summary>
        CoreRectangle Data { get; set; }

        /// <summary>
        /// Defines the absolute value to use as Y reference to draw column up or below it.
        /// </summary>
        double ZeroReference { get; set; }
    }
}
