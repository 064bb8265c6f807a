/*
 * Combines processor details with the average load across processors into one result. Any
 * exception is stored on the model instead of being thrown, and State is then left unset.
 */
using System;
using System.Linq;
using System.Management;
using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
	public class InventoryCpuService
	{
		public static CpuMonitorResultModel Execute(HostModel hostModel)
		{
			CpuMonitorResultModel resultModel = new CpuMonitorResultModel();
			try
			{
				var ms = WmiHelper.GetManagementScope(hostModel);
				// Connects only when WMI is available, since the local path never uses the scope.
				if (XPlatformWindowsShared.Wmi.WmiUtil.IsAvailable) ms.Connect();

				resultModel = CpuHelper.GetDetail(ms);

				var data = CpuHelper.Get(ms);

				var sum = 0;
				byte value = 0;
				if (data.Count > 0)
				{
					foreach (var cpu in data)
					{
						sum += cpu.Value;
					}
					// Integer division truncates, so loads of 30 and 45 average to 37.
					value = (byte)(sum / data.Count);
				}

				resultModel.Value = value;
				resultModel.State = ResultState.Success;
				resultModel.EndTime = DateTime.Now;
			}
			catch (Exception ex)
			{
				resultModel.Exception = ex;
			}

			return resultModel;
		}
	}
}
