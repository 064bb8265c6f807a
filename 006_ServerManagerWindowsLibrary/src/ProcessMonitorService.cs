using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Counts the processes of the model's name on this machine: critical when none runs.
    /// </summary>
    public class ProcessMonitorService : BaseMonitorService<ProcessMonitorModel>
    {
        public ProcessMonitorService(object sender, HostModel h, ProcessMonitorModel m, ISenderLogger l) :
            base(sender, h, m, l) { }

        public override Task<SResultModel> ExecuteAsync()
        {
            var srm = new SResultModel(typeModel.ResultType);
            var rm = (ProcessMonitorResultModel)srm.ResultModel;

            var processes = System.Diagnostics.Process.GetProcessesByName(typeModel.ProcessName);
            rm.Count = processes.Length;
            foreach (var process in processes)
            {
                process.Dispose();
            }

            var kvps = new Dictionary<string, object> { { Resources.NAME, typeModel.ProcessName }, { Resources.COUNT, rm.Count } };
            if (rm.Count == 0)
            {
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, kvps);
                rm.State = ResultState.Critical;
            }
            else
            {
                rm.Message = Resources.COUNT.AppendKvps(kvps);
                rm.State = ResultState.OK;
            }
            rm.EndTime = DateTime.Now;
            return Task.FromResult(srm);
        }
    }
}
