/*
 * Reads registry monitor settings after the shared server-monitor block, accepting only version 1:
 * path and key strings, then a RegistryAttributeValue parsed from the same reader, then the
 * trigger flag, the operand, and the case and regex matching flags.
 */
using System.IO;

using ServerManager.Lib.Registry;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Registry
{
	public class RegistryTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public RegistryTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			Path = br.ReadString();
			Key = br.ReadString();
			Value = new RegistryAttributeValue(br);
			Trigger = br.ReadBoolean();
			Operand = br.ReadString();
			MatchCase = br.ReadBoolean();
			UseRegEx = br.ReadBoolean();
		}

		private const byte VERSION_1 = 1;

		public string Path;
		public string Key;
		public RegistryAttributeValue Value;
		public bool Trigger;
		public string Operand;
		public bool MatchCase;
		public bool UseRegEx;
	}
}
