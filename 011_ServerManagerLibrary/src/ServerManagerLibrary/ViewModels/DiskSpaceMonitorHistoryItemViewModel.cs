using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A disk of a disk space monitor's history (DiskSpaceMonitorPieChartControl): its last result as a pie of used and
    /// free space, its past results (ParentVM.Groups[Title]) as a timeline, and their figures as meta data. The control
    /// hands back the series it drew, whose types are the chart library's.
    /// </summary>
    public class DiskSpaceMonitorHistoryItemViewModel : BaseViewModel
    {
        public DiskSpaceMonitorHistoryItemViewModel(DiskSpaceMonitorHistoryTabViewModel parentVM, string title, DiskSpaceMonitorItemResultModel itemVM)
        {
            ParentVM = parentVM;
            Title = title;
            ItemVM = itemVM;
        }

        public DiskSpaceMonitorHistoryTabViewModel ParentVM { get; }

        public HostViewModel MonitorVM => ParentVM.MonitorVM;

        /// <summary>The disk's key among the tab's groups.</summary>
        public string Title { get; }

        /// <summary>The disk's name, as the monitor's settings name it.</summary>
        public string Name => ItemVM.Caption;

        public DiskSpaceMonitorItemResultModel ItemVM { get; }

        /// <summary>The disk's size in GB: the top of the timeline.</summary>
        public double MaxValue => XPlatformShared.Formatting.BinarySize.ConvertToUnits(ItemVM.Size, "GB");

        public object PieSeriesCollection { get; set; }

        public object SeriesCollection { get; set; }

        public object SeriesFormatter { get; set; }

        public ObservableCollection<MetaDataRow> MetaDataVMs { get; } = new ObservableCollection<MetaDataRow>();

        /// <summary>The figures of the timeline: how many checks, from when to when, and the least and most space used.</summary>
        public void AddMetaData(List<SResultModel> results)
        {
            MetaDataVMs.Clear();
            var items = results.Select(r => (r.ResultModel as DiskSpaceMonitorItemResultModel, r)).Where(i => i.Item1 != null).ToList();
            MetaDataVMs.Add(new MetaDataRow(Resources.COUNT, items.Count.ToString()));
            if (items.Count == 0)
                return;
            MetaDataVMs.Add(new MetaDataRow(Resources.FIRST, items.Min(i => i.r.StartTime).ToString("g")));
            MetaDataVMs.Add(new MetaDataRow(Resources.LAST_TIME, items.Max(i => i.r.StartTime).ToString("g")));
            MetaDataVMs.Add(new MetaDataRow(Resources.MINIMUM, XPlatformShared.Formatting.BinarySize.Format(items.Min(i => i.Item1.UsedSpace))));
            MetaDataVMs.Add(new MetaDataRow(Resources.MAXIMUM, XPlatformShared.Formatting.BinarySize.Format(items.Max(i => i.Item1.UsedSpace))));
        }

        public override string ToString() => Title;
    }
}
