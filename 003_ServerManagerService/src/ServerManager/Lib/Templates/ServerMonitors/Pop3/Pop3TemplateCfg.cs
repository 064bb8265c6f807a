/*
 * Reads POP3 monitor settings after the shared server-monitor block, accepting only version 1:
 * port, SSL flag, then user name and password, each passed through
 * CryptographyHelper.LegacyDecrypt.
 */
using System;
using System.IO;

using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Pop3
{
	public class Pop3TemplateCfg : BaseServerMonitorTemplateCfg
	{
		public Pop3TemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			Port = br.ReadUInt16();
			UseSsl = br.ReadBoolean();
			UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
			Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
		}

		private const byte VERSION_1 = 1;
		public UInt16 Port;
		public bool UseSsl;
		public string UserName;
		public string Pswd;
	}
}
