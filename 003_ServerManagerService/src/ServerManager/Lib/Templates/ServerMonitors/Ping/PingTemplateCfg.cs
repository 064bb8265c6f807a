/*
 * Reads ping monitor settings after the shared server-monitor block, accepting only version 1: a
 * timeout and a buffer length, each a 32-bit integer.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Ping
{
	public class PingTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public PingTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			Timeout = br.ReadInt32();
			BufferLength = br.ReadInt32();
		}

		private const byte VERSION_1 = 1;

		public int Timeout;
		public int BufferLength;
	}
}
