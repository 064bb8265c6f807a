using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// The physical memory of the host in use, in percent, checked against the template's
    /// thresholds.
    /// </summary>
    public class MemoryMonitorService : BaseMonitorService<MemoryMonitorModel>
    {
        public MemoryMonitorService(object sender, HostModel h, MemoryMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (MemoryMonitorResultModel)srm.ResultModel;

            var memory = OperatingSystemHelper.GetMemory(ManagementScope);
            rm.Total = memory.Total;
            rm.Free = memory.Free;
            rm.Load = memory.LoadPercentage;

            SystemMonitorThresholds.Process(rm, rm.Load, typeModel.CritcalThresholdModel, typeModel.WarningThresholdModel, new Dictionary<string, object> { { Resources.VALUE, rm.Load } });
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
