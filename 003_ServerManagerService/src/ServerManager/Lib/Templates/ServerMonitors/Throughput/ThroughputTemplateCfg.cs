/*
 * Reads throughput monitor settings after the shared server-monitor block, accepting versions 1
 * and 2: port, anonymous flag, decrypted credentials, initial directory, file name, and minimum
 * download and upload rates in bits per second.
 */
using System;
using System.IO;

using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Throughput
{
	public class ThroughputTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public ThroughputTemplateCfg(BinaryReader br)
			: base(br)
		{
			byte version = br.ReadByte();
			if (version > VERSION_2 || version == 0)
				throw new VersionException(this, version);

			Port = br.ReadUInt16();
			Anonymous = br.ReadBoolean();
			UserName = CryptographyHelper.LegacyDecrypt(br.ReadString());
			Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
			InitialDirectory = br.ReadString();

			// Only version 2 carries the TLS byte, placed between the directory and the file name.
			// For version 1, EnableTLS keeps its default of false.
			if (version > VERSION_1)
				EnableTLS = br.ReadBoolean();

			FileName = br.ReadString();
			MinimumDownloadBitsPerSecond = br.ReadUInt32();
			MinimumUploadBitsPerSecond = br.ReadUInt32();
		}

		private const byte VERSION_1 = 1;
		private const byte VERSION_2 = 2;
		public UInt16 Port;
		public bool Anonymous;
		public string UserName;
		public string Pswd;
		public string InitialDirectory;
		public bool EnableTLS;
		public string FileName;
		public uint MinimumDownloadBitsPerSecond;
		public uint MinimumUploadBitsPerSecond;
	}
}
