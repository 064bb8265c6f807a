/*
 * Reads process monitor settings after the shared server-monitor block, accepting only version 1:
 * a file name and one options byte cast directly to ProcessOptions.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.ServerMonitors.Process
{
	public class ProcessTemplateCfg : BaseServerMonitorTemplateCfg
	{
		public ProcessTemplateCfg(BinaryReader br)
			: base(br)
		{
			var version = br.ReadByte();
			if (version > VERSION_1 || version == 0) throw new VersionException(this, version);
			FileName = br.ReadString();
			Options = (ProcessOptions) br.ReadByte();
		}

		private const byte VERSION_1 = 1;

		public string FileName;
		public ProcessOptions Options;
	}
}
