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

            // GetProcessesByName returns an empty array when no process has the name, which gives
            // a count of zero.
            var processes = System.Diagnostics.Process.GetProcessesByName(typeModel.ProcessName);
            rm.Count = processes.Length;
            foreach (var process in processes)
            {
                // The resources of the processes, summed under their Win32_Process names.
                AddValue(rm, "WorkingSetSize", process.WorkingSet64);
                AddValue(rm, "VirtualSize", process.VirtualMemorySize64);
                AddValue(rm, "ThreadCount", process.Threads.Count);
                AddValue(rm, "KernelModeTime", process.PrivilegedProcessorTime.Ticks);
                AddValue(rm, "UserModeTime", process.UserProcessorTime.Ticks);
                // Each Process holds an OS handle. It is released once its values have been read.
                process.Dispose();
            }

            var kvps = new Dictionary<string, object> { { Resources.NAME, typeModel.ProcessName }, { Resources.COUNT, rm.Count } };
            // When no process has the name, the result is critical and reports the name with a
            // count of 0.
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

        /// <summary>
        /// Sums the value into the entry for the name across all the processes, starting from 0.
        /// Two processes with working sets of 100 and 150 store 250. The times are in TimeSpan
        /// ticks.
        /// </summary>
        private static void AddValue(ProcessMonitorResultModel rm, string name, double value)
        {
            rm.Values[name] = new VariableModel(name, (rm.Values.TryGetValue(name, out var sum) ? sum.Value : 0) + value);
        }
    }
}
