using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// The average load of the host's processors, in percent, checked against the template's
    /// thresholds.
    /// </summary>
    public class CpuMonitorService : BaseMonitorService<CpuMonitorModel>
    {
        public CpuMonitorService(object sender, HostModel h, CpuMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (CpuMonitorResultModel)srm.ResultModel;

            var values = CpuHelper.Get(ManagementScope);
            // Summed as int so that the bytes do not overflow; e.g. 30, 45 and 50 give 41.
            rm.Value = values.Count == 0 ? (byte)0 : (byte)(values.Sum(i => (int)i.Value) / values.Count);

            SystemMonitorThresholds.Process(rm, rm.Value, typeModel.CritcalThresholdModel, typeModel.WarningThresholdModel, new Dictionary<string, object> { { Resources.VALUE, rm.Value } });
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
