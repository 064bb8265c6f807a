using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A disk space monitor's history by disk (a tab of its monitor document): the past results of each disk keyed by the
    /// disk's title, and one chart item per disk (DiskSpaceMonitorPieChartControl).
    /// </summary>
    public class DiskSpaceMonitorHistoryTabViewModel : BaseViewModel
    {
        public DiskSpaceMonitorHistoryTabViewModel(HostViewModel monitorVM)
        {
            MonitorVM = monitorVM;
        }

        /// <summary>The monitor: a host under its disk space template.</summary>
        public HostViewModel MonitorVM { get; }

        public Dictionary<string, List<SResultModel>> Groups { get; } = new Dictionary<string, List<SResultModel>>();

        public ObservableCollection<DiskSpaceMonitorHistoryItemViewModel> ItemVMs { get; } = new ObservableCollection<DiskSpaceMonitorHistoryItemViewModel>();
    }
}
