using ServerManagerWindowsLibrary.LiveCharts;
using System.ComponentModel;

namespace ServerManagerWindowsLibrary.LiveCharts.Wpf
{
    /// <summary>
    /// Interface IChartTooltip
    /// </summary>
    public interface IChartTooltip : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        TooltipData Data { get; set; }
        /// <summary>
        /// Gets or sets the selection mode.
        /// </summary>
        /// <value>The selection mode.</value>
        TooltipSelectionMode? SelectionMode { get; set; }
    }
}
