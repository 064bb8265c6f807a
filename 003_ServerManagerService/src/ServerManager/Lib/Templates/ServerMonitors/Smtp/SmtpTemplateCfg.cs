/*
 * Reads SMTP monitor settings after the shared server-monitor block, accepting versions 1 and 2.
 * Credentials are passed through LegacyDecrypt as they are read; the sender name, sender address
 * and test address follow as plain strings.
 */
using System.IO;

using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Smtp
{
	public class SmtpTemplateCfg : BaseServerMonitorTemplateCfg
	{
		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;

		public EmailSecurityTypes SecurityType;
		public string UserName;
		public string Pswd;
		public string FromName;
		public string FromEmail;
		public string TestEmail;

		public const ushort DEFAULT_PORT = 25;
		public ushort Port;

		public SmtpTemplateCfg(BinaryReader br)
			: base(br)
		{
			byte version = br.ReadByte();
			// Versions 1 and 2 pass. A version byte of 0, or of 3 or more, throws before any SMTP
			// field is read.
			if (version > VERSION_2 || version == 0)
				throw new VersionException(this, version);

			SecurityType = (EmailSecurityTypes) br.ReadByte();
			UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
			Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
			FromName = br.ReadString();
			FromEmail = br.ReadString();
			TestEmail = br.ReadString();
			// This property is only available in VERSION_2.
			if (version > VERSION_1)
				Port = br.ReadUInt16();
			else
				Port = DEFAULT_PORT;
		}
	}
}
