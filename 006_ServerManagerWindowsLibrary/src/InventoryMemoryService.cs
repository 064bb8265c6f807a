/*
 * Reads total and free memory and the load percentage for one host over WMI into a result model;
 * any failure is caught and stored as the model's Exception, leaving State and EndTime unset.
 */
using ServerManagerLibrary;
using System;

namespace ServerManagerWindowsLibrary
{
    public class InventoryMemoryService
    {
        public static MemoryMonitorResultModel Execute(HostModel hostModel)
        {
            var rm = new MemoryMonitorResultModel();

            try
            {
                var ms = WmiHelper.GetManagementScope(hostModel);
                // The scope is connected only when WMI is available; otherwise it reaches
                // OperatingSystemHelper unconnected.
                if (XPlatformWindowsShared.Wmi.WmiUtil.IsAvailable) ms.Connect();

                var mo = OperatingSystemHelper.GetMemory(ms);

                rm.Total = mo.Total;
                rm.Free = mo.Free;
                rm.Load = mo.LoadPercentage;

                rm.State = ResultState.Success;
                rm.EndTime = DateTime.Now;
            }
            catch (Exception e)
            {
                rm.Exception = e;
            }

            return rm;
        }
    }
}
