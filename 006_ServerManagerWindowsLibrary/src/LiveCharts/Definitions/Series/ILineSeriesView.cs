using ServerManagerWindowsLibrary.LiveCharts.Dtos;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// LineSmoothness runs from 0, for straight lines, up to 1, for the smoothest curve.
    /// </summary>
    public interface ILineSeriesView : ISeriesView
    {
        /// <summary>
        /// Gets or sets the line smoothness.
        /// </summary>
        /// <value>
        /// The line smoothness.
        /// </value>
        double LineSmoothness { get; set; }
        /// <summary>
        /// Gets or sets the area limit.
        /// </summary>
        /// <value>
        /// The area limit.
        /// </value>
        double AreaLimit { get; set; }

        /// <summary>
        /// Segment boundaries are given by point index plus location.
        /// </summary>
        void StartSegment(int atIndex, CorePoint location);
        void EndSegment(int atIndex, CorePoint location);
    }
}
