using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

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

        /// <summary>
        /// Groups the disks' results of the monitor's history (oldest first; a run's result holds one result per disk) by
        /// disk, and makes one chart item per disk from its last result.
        /// </summary>
        public void Load(IList<SResultModel> history)
        {
            Groups.Clear();
            ItemVMs.Clear();
            var items = history.SelectMany(r => r.ResultModel is DiskSpaceMonitorResultModel run ? run.Items : new List<SResultModel> { r })
                .Where(r => r.ResultModel is DiskSpaceMonitorItemResultModel);
            foreach (var item in items)
            {
                var key = ((DiskSpaceMonitorItemResultModel)item.ResultModel).Key;
                if (!Groups.TryGetValue(key, out var results))
                    Groups.Add(key, results = new List<SResultModel>());
                results.Add(item);
            }
            foreach (var group in Groups)
            {
                var itemVM = new DiskSpaceMonitorHistoryItemViewModel(this, group.Key, (DiskSpaceMonitorItemResultModel)group.Value.Last().ResultModel);
                itemVM.AddMetaData(group.Value);
                ItemVMs.Add(itemVM);
            }
        }

        public override string ToString() => Resources.HISTORY;
    }
}
