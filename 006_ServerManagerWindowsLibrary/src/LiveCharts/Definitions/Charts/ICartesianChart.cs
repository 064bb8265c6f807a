using ServerManagerWindowsLibrary.LiveCharts;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    /// <summary>
    /// Adds only VisualElements to IChartView. Through the setter, the whole collection can be
    /// replaced, not just its items.
    /// </summary>
    public interface ICartesianChart : IChartView
    {
        /// <summary>
        /// Gets or sets the Visual elements.
        /// </summary>
        /// <value>
        /// The Visual elements.
        /// </value>
        VisualElementsCollection VisualElements { get; set; }
    }
}
