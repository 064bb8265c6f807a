/*
 * Reads per-process resource limits after the shared server-monitor block, accepting only version
 * 1. After the file name come four checks, each stored as an enabled flag followed by its limit:
 * CPU load as a byte, memory as a 64-bit value plus a units byte, and thread and handle counts as
 * 32-bit unsigned values.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.ProcessResources
{
	public class ProcessResourcesTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public ProcessResourcesTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			FileName = br.ReadString();
			MonitorCpuLoad = br.ReadBoolean();
			MaxCpuLoad = br.ReadByte();

			MonitorMemory = br.ReadBoolean();
			MaxMemory = br.ReadUInt64();
			MaxMemoryUnits = (SizeThresholdUnitTypes) br.ReadByte();

			MonitorThreadCount = br.ReadBoolean();
			MaxThreadCount = br.ReadUInt32();

			MonitorHandleCount = br.ReadBoolean();
			MaxHandleCount = br.ReadUInt32();
		}

		private const byte VERSION_1 = 1;

		public string FileName;

		public bool MonitorCpuLoad;
		public byte MaxCpuLoad;

		public bool MonitorMemory;
		public ulong MaxMemory;
		public SizeThresholdUnitTypes MaxMemoryUnits;

		public bool MonitorThreadCount;
		public uint MaxThreadCount;

		public bool MonitorHandleCount;
		public uint MaxHandleCount;
	}
}
