/*
 * Holds a mask and a friendly name. SerializeIn reads both from a binary reader, mask first, while
 * the string constructor sets only the mask.
 */
using System.IO;
using ServerManager.Lib.Cfgs;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates {
	public abstract class BaseMaskCfg : BaseCfg {
		public string Mask;
		public string FriendlyName;

		protected BaseMaskCfg(BinaryReader br) {
		}

		protected BaseMaskCfg(string fileName) {
			this.Mask = fileName;
		}

		protected void SerializeIn(BinaryReader br) {
			Mask = br.ReadString();
			FriendlyName = br.ReadString();
		}
	}
}
