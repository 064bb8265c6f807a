/*
 * Reads SQL Server monitor settings after the shared server-monitor block, accepting versions 1
 * and 2. Credentials pass through LegacyDecrypt; the timeouts, command text and Encrypt flag
 * follow in a fixed order.
 */
using System.IO;
using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.SqlServer
{
	public class SqlServerTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public SqlServerTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_2 || version == 0) throw new VersionException(this, version);
			// Only version 2 stores an instance name, ahead of the database. Version 1 gets an
			// empty string rather than null.
			if (version > VERSION_1) Instance = br.ReadString();
			else Instance = string.Empty;
			Database = br.ReadString();
			IntegratedSecurity = br.ReadBoolean();
			UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
			Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
			ConnectionTimeout = br.ReadInt32();
			CommandTimeout = br.ReadInt32();
			SqlCommand = br.ReadString();
			Encrypt = br.ReadBoolean();
		}

		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;

		public string Instance;
		public string Database;
		public bool IntegratedSecurity;

		public string UserName;

		public string Pswd;

		public int ConnectionTimeout;
		public int CommandTimeout;
		public string SqlCommand;
		public bool Encrypt;
	}
}
