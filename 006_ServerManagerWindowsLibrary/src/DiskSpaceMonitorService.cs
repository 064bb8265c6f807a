using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// The space in use on each disk of the host, in percent, each disk checked against the
    /// template's thresholds; the result is as bad as its worst disk.
    /// </summary>
    public class DiskSpaceMonitorService : BaseMonitorService<DiskSpaceMonitorModel>
    {
        public DiskSpaceMonitorService(object sender, HostModel h, DiskSpaceMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (DiskSpaceMonitorResultModel)srm.ResultModel;

            var service = new DiskInfoService(ManagementScope, false, (level, message) => Log(level, message));
            foreach (var disk in service.GetLogicalDisks())
            {
                var item = new DiskSpaceMonitorItemResultModel(disk.Name)
                {
                    FriendlyName = disk.Caption,
                    Size = disk.Capacity,
                    UsedSpace = disk.Used,
                    FreeSpace = disk.Free,
                    PercentUsed = disk.PercentUsed,
                    PercentFree = disk.PercentFree
                };
                SystemMonitorThresholds.Process(item, (float)item.PercentUsed, typeModel.CritcalThresholdModel, typeModel.WarningThresholdModel, new Dictionary<string, object> { { Resources.DISK, disk.Name }, { Resources.VALUE, item.PercentUsed } });
                item.EndTime = DateTime.Now;
                rm.Set(item);
            }
            rm.SetState();
            return Task.FromResult(srm);
        }
    }
}
