/*
 * Reads ODBC monitor settings after the shared server-monitor block, accepting only version 1:
 * connection string, then two timeouts that overwrite the 15 and 30 defaults, then the SQL
 * command.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Odbc
{
	public class OdbcTemplateCfg : BaseServerMonitorTemplateCfg
	{
		private const byte VERSION_1 = 1;
		public string ConnectionString;
		public int ConnectionTimeout = 15;
		public int CommandTimeout = 30;
		public string SqlCommand;

		public OdbcTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			ConnectionString = br.ReadString();
			ConnectionTimeout = br.ReadInt32();
			CommandTimeout = br.ReadInt32();
			SqlCommand = br.ReadString();
		}
	}
}
