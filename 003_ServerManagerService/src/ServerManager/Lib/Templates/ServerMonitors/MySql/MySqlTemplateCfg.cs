/*
 * Reads MySQL monitor settings after the shared server-monitor block, accepting only version 1.
 * The credentials pass through LegacyDecrypt, and both timeouts are read from the stream,
 * replacing the 15 and 30 field initializers.
 */
using System.IO;

using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.MySql
{
	public class MySqlTemplateCfg : BaseServerMonitorTemplateCfg
	{
		private const byte VERSION_1 = 1;
		
		public string Database;
		
		public string UserName;
		
		public string Pswd;

		public string SqlCommand;

		public int ConnectionTimeout = 15;
		public int CommandTimeout = 30;

		public MySqlTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			Database = br.ReadString();
			UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
			Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
			ConnectionTimeout = br.ReadInt32();
			CommandTimeout = br.ReadInt32();

			// The SQL command is the last value on the stream, after both timeouts.
			SqlCommand = br.ReadString();
		}

	}
}
