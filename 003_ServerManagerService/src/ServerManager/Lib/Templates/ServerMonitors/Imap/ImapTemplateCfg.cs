/*
 * Reads IMAP monitor settings after the shared server-monitor block, accepting only version 1:
 * port, SSL flag, then user name and password, each passed through
 * CryptographyHelper.LegacyDecrypt as it is read.
 */
using System;
using System.IO;

using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Imap
{
	public class ImapTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public ImapTemplateCfg(BinaryReader br)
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
