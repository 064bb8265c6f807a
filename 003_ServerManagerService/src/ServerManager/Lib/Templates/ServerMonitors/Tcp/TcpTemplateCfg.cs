/*
 * Reads TCP monitor settings after the shared server-monitor block, accepting only version 1: a
 * 16-bit port, a 32-bit timeout and a flag named Read.
 */
using System;
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Tcp
{
	public class TcpTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public TcpTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			Port = br.ReadUInt16();
			Timeout = br.ReadInt32();
			Read = br.ReadBoolean();
		}

		private const byte VERSION_1 = 1;
		public UInt16 Port;
		public int Timeout;
		public bool Read;
	}
}
