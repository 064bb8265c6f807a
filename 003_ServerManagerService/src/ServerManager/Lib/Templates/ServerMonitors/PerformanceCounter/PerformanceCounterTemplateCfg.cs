/*
 * Reads performance-counter monitor settings after the shared server-monitor block, accepting only
 * version 1: category, instance and counter strings, then the trigger flag, the operand string and
 * a comparison value.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.PerformanceCounter
{
	public class PerformanceCounterTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public PerformanceCounterTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0)
				throw new VersionException(this, version);
			Category = br.ReadString();
			Instance = br.ReadString();
			Counter = br.ReadString();
			Trigger = br.ReadBoolean();
			Operand = br.ReadString();
			// Read as a 4-byte single-precision float.
			FloatValue = br.ReadSingle();
		}

		private const byte VERSION_1 = 1;

		public string Category;
		public string Instance;
		public string Counter;
		public bool Trigger;
		public string Operand;
		public float FloatValue;
	}
}
