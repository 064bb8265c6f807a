/*
 * Reads and checks the leading version byte for template configs. Only 1 is accepted; 0 or
 * anything higher throws VersionException.
 */
using ServerManager.Lib.Cfgs;
using System.IO;
using ServerManagerLibrary;
using ServerManager.Lib.Schedules;

namespace ServerManager.Lib.Templates
{
	public abstract class BaseTemplateCfg : BaseCfg
	{
		private const byte VERSION_1 = 1;

		public BaseTemplateCfg(BinaryReader br)
		{
			byte version = br.ReadByte();
			if (version == 0 || version > VERSION_1)
				throw new VersionException(this, version);
		}
	}
}
