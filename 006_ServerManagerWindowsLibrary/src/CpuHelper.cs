/*
 * Reads processor details, load and per-process usage through WMI queries on Win32_Processor,
 * Win32_CacheMemory and the raw per-process performance class, and turns each returned row into
 * model objects or a property dictionary. GetDetail and Get have a local path for when WmiUtil
 * reports WMI as unavailable: they read /proc/cpuinfo and take a one-second performance-counter
 * sample. LoadProcessInformation takes two snapshots of raw process counters one second apart from
 * the same searcher. CpuMonitorProcessModelEx stores the first snapshot, and AddData turns the
 * second into a percentage. Each WMI property read is wrapped on its own, so a missing or mistyped
 * property leaves a default value instead of failing the whole query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
	public static class CpuHelper
	{
		#region Fields

		private const string WMI_DETAIL_QUERY = "Select * from Win32_Processor";
		private const string WMI_PERF_QUERY = "Select DeviceId, LoadPercentage from Win32_Processor";
		private const string WMI_PERF_QUERY_EX = "Select DeviceId, Name, LoadPercentage from Win32_Processor";
		/// <summary>
		/// Raw counters are cumulative, so they only mean something as the difference between two
		/// samples, which is why LoadProcessInformation queries this class twice.
		/// </summary>
		private const string WMI_PROCESS_DETAIL = "Select IDProcess, Name, PercentProcessorTime, TimeStamp_Sys100NS from Win32_PerfRawData_PerfProc_Process";
		private const string WMI_CACHE_QUERY = "Select MaxCacheSize from Win32_CacheMemory";

		#endregion

		#region Methods

		/// <summary>
		/// Sums NumberOfCores over every processor row, so two sockets with 8 cores each give 16.
		/// It returns 1 when the sum is 0, including when no rows come back, so the result is never
		/// zero.
		/// </summary>
		public static UInt32 NumberOfCpus(ManagementScope ms)
		{
			UInt32 numCpus = 0;
			using (var collection = WmiUtil.GetCollection(ms, WMI_DETAIL_QUERY))
			{
				foreach (ManagementBaseObject o in collection)
				{
					using (ManagementObject mo = (ManagementObject)o)
					{
						var item = new CpuMonitorResultModelEx(mo);
						numCpus += item.NumberOfCores;
					}
				}
			}

			return numCpus > 0 ? numCpus : 1;
		}

		/// <summary>
		/// Folds all processor rows into the first row's model: name, architecture and clock speed
		/// come from the first socket, and NumberOfCores becomes the total over all sockets.
		/// </summary>
		public static CpuMonitorResultModel GetDetail(ManagementScope ms)
		{
			CpuMonitorResultModel result = null;
			if (!WmiUtil.IsAvailable)
			{
				// Under Mono: this machine's processors, as one.
				WmiUtil.ThrowIfNotLocal(ms, "the processor");
				// Takes the first line whose key is "model name" and uses the text after the first
				// colon, trimmed. The name is empty when no such line exists.
				var modelName = System.IO.File.ReadLines("/proc/cpuinfo").Select(l => l.Split(':')).FirstOrDefault(p => p.Length > 1 && p[0].Trim() == "model name");
				// Environment.ProcessorCount counts logical processors, so on this path
				// NumberOfCores is not a physical core count.
				return new CpuMonitorResultModel { Name = modelName?[1].Trim() ?? string.Empty, Architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86", NumberOfCores = (uint)Environment.ProcessorCount };
			}
			using (var collection = WmiUtil.GetCollection(ms, WMI_DETAIL_QUERY))
			{
				foreach (ManagementObject mo in collection)
				{
					using (mo)
					{
						var item = new CpuMonitorResultModelEx(mo);
						if (result == null)
						{
							result = item;
						}
						else
						{
							result.NumberOfCores += item.NumberOfCores;
						}
					}
				}
			}

			// An empty WMI result throws here rather than returning null.
			if (result == null)
			{
				throw new Exception(Resources.ERROR_NO_RESULTS);
			}

			return result;
		}

		/// <summary>
		/// Name, architecture, clock speed and the virtualization flags come from the first
		/// processor row only. The socket, core and logical-processor counts are summed over all
		/// rows, and cache entries are derived from Win32_CacheMemory.
		/// </summary>
		public static Dictionary<string, object> GetProperties(ManagementScope ms)
		{
			Dictionary<string, object> Properties = new Dictionary<string, object>();

			uint cores = 0;
			uint logicalProcessors = 0;
			uint sockets = 0;
			bool virtualizationFirmwareEnabled = false, vmMonitorModeExtensions = false;

			using (ManagementObjectCollection moc = WmiUtil.GetCollection(ms, WMI_DETAIL_QUERY))
			{
				foreach (ManagementObject mo in moc)
				{
					// The counter is increased before the row is processed, so it equals 1 during
					// the first row, which is what the first-socket-only checks test.
					sockets++;
					using (mo)
					{
						if (sockets == 1)
						{
							try
							{
								Properties.Add("NAME", (string)mo["Name"]);
							}
							catch (Exception) { }
							try
							{
								Properties.Add("ARCHITECTURE", ((ArchitectureValues)(ushort)mo["Architecture"]).ToString());
							}
							catch (Exception) { }
							try
							{
								Properties.Add("MAX_CLOCK_SPEED", ((uint)mo["MaxClockSpeed"]).ToGHz());
							}
							catch (Exception) { }
						}

						try
						{
							cores += (UInt32)mo["NumberOfCores"];
						}
						catch (Exception) { }
						try
						{
							logicalProcessors += (UInt32)mo["NumberOfLogicalProcessors"];
						}
						catch (Exception) { }
						if (sockets == 1)
						{
							try
							{
								virtualizationFirmwareEnabled = (bool)mo["VirtualizationFirmwareEnabled"];
							}
							catch (Exception) { }
							try
							{
								vmMonitorModeExtensions = (bool)mo["VMMonitorModeExtensions"];
							}
							catch (Exception) { }
						}
					}
				}
				Properties.Add("SOCKETS", sockets);
				Properties.Add("CORES", cores);
				Properties.Add("LOGICAL_PROCESSORS", logicalProcessors);

				// Both flags stay false, and are shown as disabled or no, when the first row lacks
				// the property or no rows come back.
				Properties.Add("VIRTUALIZATION", virtualizationFirmwareEnabled ? Resources.ENABLED : Resources.DISABLED);
				Properties.Add("HYPERV_SUPPORT", vmMonitorModeExtensions ? Resources.YES : Resources.NO);
			}

			using (ManagementObjectCollection moc = WmiUtil.GetCollection(ms, WMI_CACHE_QUERY))
			{
				List<uint> cacheSizes = new List<uint>();
				foreach (ManagementObject mo in moc)
				{
					using (mo)
					{
						try
						{
							var result = (uint)mo["MaxCacheSize"];
							cacheSizes.Add(result);
						}
						catch (Exception) { }
					}
				}

				// With no sockets counted, no cache entries are added. When there are fewer cache
				// rows than sockets, num is 0 and no entries are added either.
				if (sockets > 0)
				{
					var num = cacheSizes.Count / sockets;
					// For each i the inner loop stops at j = i, the first j that i divides. So
					// level i takes the i-th cache row in WMI order. Example: 2 sockets and 6
					// cache rows give num = 3, so L1, L2 and L3 are cacheSizes[0], [1] and [2].
					for (int i = 1; i <= num; i++)
					{
						UInt32 result = 0;
						for (int j = 1; j <= cacheSizes.Count; j++)
						{
							if (j % i == 0)
							{
								result += cacheSizes[j - 1];
								break;
							}
						}
						Properties.Add($"L{i} cache", result.ForamtKBToFileSystem());
					}
				}
			}
			if (Properties.Count == 0)
			{
				throw new Exception(Resources.ERROR_NO_RESULTS);
			}

			return Properties;
		}

		/// <summary>
		/// Returns one pair per processor row: its DeviceId and its load percentage.
		/// </summary>
		public static List<KeyValuePair<string, byte>> Get(ManagementScope ms)
		{
			var list = new List<KeyValuePair<string, byte>>();
			if (!WmiUtil.IsAvailable)
			{
				// Under Mono: this machine's load, as one processor.
				WmiUtil.ThrowIfNotLocal(ms, "the processor load");
				// The local path reports one "CPU0" entry and blocks for about one second while
				// sampling.
				list.Add(new KeyValuePair<string, byte>("CPU0", GetLocalLoadPercentage()));
				return list;
			}
			using (var collection = WmiUtil.GetCollection(ms, WMI_PERF_QUERY))
			{
				foreach (ManagementBaseObject o in collection)
				{
					using (ManagementObject mo = (ManagementObject)o)
					{
						string deviceId = null;
						try
						{
							// Concatenating null with null gives an empty string, so a null
							// DeviceId becomes "". The id stays null only when the indexer throws.
							deviceId += mo["DeviceId"]?.ToString();
						}
						catch (Exception) { }

						byte value = GetLoadPercentage(mo);
						list.Add(new KeyValuePair<string, byte>(deviceId, value));
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Works like Get but also returns the processor name. It has no local path and always
		/// queries WMI.
		/// </summary>
		public static List<CpuRealTimeModel> GetEx(ManagementScope ms)
		{
			var list = new List<CpuRealTimeModel>();

			using (var collection = WmiUtil.GetCollection(ms, WMI_PERF_QUERY_EX))
			{
				foreach (ManagementBaseObject o in collection)
				{
					using (ManagementObject mo = (ManagementObject)o)
					{
						string deviceId = null;
						string name = null;
						UInt16 value;

						try
						{
							deviceId += mo["DeviceId"]?.ToString();
						}
						catch (Exception) { }
						try
						{
							name += mo["Name"]?.ToString();
						}
						catch (Exception) { }

						value = GetLoadPercentage(mo);
						list.Add(new CpuRealTimeModel(deviceId, name, value));
					}
				}
			}

			return list;
		}

		/// <summary>
		/// This machine's processor load in percent over one second, from the Processor counter
		/// (which Mono reads from the system).
		/// </summary>
		private static byte GetLocalLoadPercentage()
		{
			// The first NextValue on a rate counter only primes it. The second call, after the
			// one-second sleep, returns the average over that interval, which is then rounded and
			// capped at 100.
			using (var counter = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total"))
			{
				counter.NextValue();
				System.Threading.Thread.Sleep(1000);
				return (byte)Math.Min(100, Math.Round(counter.NextValue()));
			}
		}

		/// <summary>
		/// Returns 0 when LoadPercentage is null or the read fails. The boxed value must be unboxed
		/// as UInt16 before it can be narrowed to byte.
		/// </summary>
		private static byte GetLoadPercentage(ManagementObject mo)
		{
			byte value = 0;
			try
			{
				var v = mo["LoadPercentage"];
				if (v != null)
				{
					value = (byte)(UInt16)v;
				}
			}
			catch (Exception) { }

			return value;
		}

		public static async Task<List<CpuMonitorProcessModel>> LoadProcessInformation(ManagementScope ms)
		{
			var processes = new Dictionary<uint, CpuMonitorProcessModelEx>();

			using (var searcher = new ManagementObjectSearcher(ms, new SelectQuery(WMI_PROCESS_DETAIL)))
			{
				using (var collection = searcher.Get())
				{
					foreach (ManagementObject mo in collection)
					{
						using (mo)
						{
							var item = new CpuMonitorProcessModelEx(mo);
							// Keeps only the first row for a repeated id. The _Total row was
							// already remapped to UInt32.MaxValue by the constructor.
							if (!processes.ContainsKey(item.ProcessId))
							{
								processes.Add(item.ProcessId, item);
							}
						}
					}
				}
				await Task.Delay(1000);
				using (var collection2 = searcher.Get())
				{
					foreach (ManagementObject mo in collection2)
					{
						using (mo)
						{
							// Applies the same _Total remap as the constructor so the lookup keys
							// match. Processes that appear only in this second snapshot are
							// ignored.
							uint id = (uint)mo.Properties["IDProcess"].Value;
							if (id == 0 && (string)mo.Properties["Name"].Value == "_Total")
							{
								id = UInt32.MaxValue;
							}
							if (processes.ContainsKey(id))
							{
								processes[id].AddData(mo);
							}
						}
					}
				}
			}

			var results = processes.Values.OrderByDescending(i => i.Value).ToList<CpuMonitorProcessModel>();

			// _Total sums usage over all logical processors, so its rounded hundreds give the
			// processor count. Example: _Total 387 rounds to 400, so the divisor is 4, and a
			// process at 150 becomes 37.5, which rounds to even as 38. A _Total of 50 or less
			// rounds to 0, so the divisor falls back to 1.
			var divisor = 1;
			var proc = GetProcess(results, UInt32.MaxValue);
			if (proc != null)
			{
				divisor = RoundToTheNearest100(proc.Value) / 100;
				if (divisor == 0)
				{
					divisor = 1;
				}
			}

			foreach (var value in results.OrderByDescending(i => i.Value))
			{
				decimal r = ((decimal)value.Value / divisor);
				r = Math.Round(r);
				value.Value = (int)r;
			}

			// Sorted again because dividing changed the values.
			return results.OrderByDescending(i => i.Value).ToList();
		}

		private static CpuMonitorProcessModel GetProcess(List<CpuMonitorProcessModel> processes, UInt32 id)
		{
			return processes?.Where(i => i.ProcessId == id).FirstOrDefault() ?? null;
		}

		/// <summary>
		/// Uses decimal division with Math.Round's default to-even rounding, so 250 becomes 200 and
		/// 350 becomes 400.
		/// </summary>
		private static Int32 RoundToTheNearest100(Int32 value)
		{
			return (int)(Math.Round((decimal)value / 100) * 100);
		}

		#endregion
	}

	/// <summary>
	/// Holds the raw counter and timestamp from the first snapshot until AddData receives the
	/// second.
	/// </summary>
	public class CpuMonitorProcessModelEx : CpuMonitorProcessModel
	{
		#region Properties
		private UInt64 PercentProcessorTime { get; set; }
		private UInt64 TimeStamp_Sys100NS { get; set; }
		#endregion

		#region Constructor

		public CpuMonitorProcessModelEx(ManagementObject mo)
		{
			ProcessId = (uint)mo.Properties["IDProcess"].Value;
			Name = (string)mo.Properties["Name"].Value;
			if (ProcessId == 0 && Name == "_Total")
			{
				ProcessId = UInt32.MaxValue;
			}
			PercentProcessorTime = (UInt64)mo.Properties["PercentProcessorTime"].Value;
			TimeStamp_Sys100NS = (UInt64)mo["TimeStamp_Sys100NS"];
		}
		#endregion

		#region Methods
		/// <summary>
		/// Value is processor time consumed divided by wall time elapsed, times 100. Example: the
		/// counter grows by 15,000,000 while the timestamp grows by 10,000,000, giving 150.
		/// Absolute differences make the order of the samples irrelevant. Equal timestamps make the
		/// decimal division throw.
		/// </summary>
		public void AddData(ManagementObject mo)
		{
			var newPercentProcessorTime = (UInt64)mo.Properties["PercentProcessorTime"].Value;
			var newTimeStamp_Sys100NS = (UInt64)mo["TimeStamp_Sys100NS"];

			var v1 = (newPercentProcessorTime > PercentProcessorTime) ? newPercentProcessorTime - PercentProcessorTime : PercentProcessorTime - newPercentProcessorTime;
			var v2 = (newTimeStamp_Sys100NS > TimeStamp_Sys100NS) ? newTimeStamp_Sys100NS - TimeStamp_Sys100NS : TimeStamp_Sys100NS - newTimeStamp_Sys100NS;

			var n1 = Convert.ToDecimal(v1);
			var n2 = Convert.ToDecimal(v2);
			Value = Convert.ToInt32(((n1 / n2) * 100));
		}
		#endregion

	}

	/// <summary>
	/// Architecture and Name are appended to the inherited values. A failed read leaves a field as
	/// it was, except NumberOfCores, which falls back to 1 so every processor row counts at least
	/// one core.
	/// </summary>
	public class CpuMonitorResultModelEx : CpuMonitorResultModel
	{
		#region Constructors

		public CpuMonitorResultModelEx(ManagementObject mo)
		{
			Key = string.Empty;
			try
			{
				Architecture += ((ArchitectureValues)(ushort)mo["Architecture"]).ToString();
			}
			catch (Exception) { }
			try
			{
				Name += mo["Name"]?.ToString();
			}
			catch (Exception) { }
			try
			{
				MaxClockSpeed = (UInt32)mo["MaxClockSpeed"];
			}
			catch (Exception) { }
			try
			{
				NumberOfCores = (UInt32)mo["NumberOfCores"];
			}
			catch (Exception)
			{
				NumberOfCores = 1;
			}
		}

		#endregion
	}
}
