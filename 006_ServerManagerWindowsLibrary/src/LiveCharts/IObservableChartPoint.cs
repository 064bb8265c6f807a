using System;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    /// <summary>
    /// Raise PointChanged after a value changes so the chart can redraw that point.
    /// </summary>
    public interface IObservableChartPoint
    {
        /// <summary>
        /// Occurs when point changed.
        /// </summary>
        event Action PointChanged;
    }
}
