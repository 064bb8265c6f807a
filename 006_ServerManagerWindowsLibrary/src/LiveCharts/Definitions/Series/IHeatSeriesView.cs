using ServerManagerWindowsLibrary.LiveCharts.Dtos;
using System;
using System.Collections.Generic;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Series
{
    /// <summary>
    /// Both members are get-only. The view supplies the gradient stops and decides whether the heat
    /// range is drawn.
    /// </summary>
    public interface IHeatSeriesView : ISeriesView
    {
        /// <summary>
        /// Gets the stops.
        /// </summary>
        /// <value>
        /// The stops.
        /// </value>
        IList<CoreGradientStop> Stops { get; }
        /// <summary>
        /// Gets a value indicating whether [draws heat range].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [draws heat range]; otherwise, <c>false</c>.
        /// </value>
        Boolean DrawsHeatRange { get; }
    }
}
