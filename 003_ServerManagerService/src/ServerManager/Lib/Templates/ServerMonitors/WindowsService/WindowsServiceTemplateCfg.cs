/*
 * Reads Windows service monitor settings after the shared server-monitor block, accepting only
 * version 1: service name, service key, and an options byte cast to WindowsServiceOptions.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.WindowsService
{
	public class WindowsServiceTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public WindowsServiceTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			ServiceName = br.ReadString();
			ServiceKey = br.ReadString();
			Options = (WindowsServiceOptions) br.ReadByte();
		}

		private const byte VERSION_1 = 1;

		public string ServiceName;
		public string ServiceKey;
		public WindowsServiceOptions Options;
	}
}
