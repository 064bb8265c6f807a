using System.Collections.Generic;
using System.ComponentModel;

namespace ServerManagerWindowsLibrary.LiveCharts.Wpf
{
    /// <summary>
    /// Legend interface
    /// </summary>
    public interface IChartLegend : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the series.
        /// </summary>
        /// <value>The series.</value>
        List<SeriesViewModel> Series { get; set; }
    }
}
