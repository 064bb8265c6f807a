/*
 * Turns the process list read from a WMI scope into one MemoryMonitorProcessModel per process, in
 * the order ProcessUtil returns them, with each process's working-set size as the model's Value.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using System.Management;

namespace ServerManagerWindowsLibrary
{
    public static class MemoryHelper
    {
        public static List<MemoryMonitorProcessModel> LoadProcessInformation(ManagementScope ms)
        {
            var results = new List<MemoryMonitorProcessModel>();

            var processes = ProcessUtil.GetProcessDetail(ms); 
            
            foreach (Win32Process process in processes)
            {
                var model = new MemoryMonitorProcessModel()
                {
                    Name = process.Name,
                    ProcessId = process.ProcessId,
                    Value = process.WorkingSetSize
                };

                results.Add(model);
            }

            return results;
        }
    }
}
