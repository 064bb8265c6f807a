/*
 * Reads SNMP trap settings after the base template data, skipping the server-monitor layer and its
 * error-rate block. Only version 1 is accepted, and the data ends with an ActionsCfg parsed from
 * the same reader.
 */
using System.IO;

namespace ServerManager.Lib.Templates.SnmpTraps
{
	public class SnmpTrapTemplateCfg : BaseTemplateTypeCfg
	{
		public SnmpTrapTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new ServerManagerLibrary.VersionException(this, version);
			Oid = br.ReadString();
			Name = br.ReadString();
			Recurse = br.ReadBoolean();

			TriggerActionsCfg = new Actions.ActionsCfg(br);
		}

		private const byte VERSION_1 = 1;
		public string Oid;
		public string Name;
		public bool Recurse;
		public Actions.ActionsCfg TriggerActionsCfg;
	}
}
