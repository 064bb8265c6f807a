using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor document's tab of charts (T: ChartViewModel or RealTimeChartViewModel). The history kinds fill their charts
    /// from the monitor's history (Load), which MonitorDocViewModel reads through the monitors object.
    /// </summary>
    public abstract class BaseChartsTabViewModel<T> : BaseViewModel where T : ChartViewModel
    {
        /// <summary>The points a real-time chart keeps.</summary>
        public const int MAX_VALUES = 60;

        protected BaseChartsTabViewModel(HostViewModel monitorVM)
        {
            MonitorVM = monitorVM;
        }

        /// <summary>The monitor: a host under its template.</summary>
        public HostViewModel MonitorVM { get; }

        public ObservableCollection<T> ChartVMs { get; } = new ObservableCollection<T>();

        /// <summary>Makes the tab's charts again from the monitor's history (oldest result first).</summary>
        public abstract void Load(IList<SResultModel> history);
    }
}
