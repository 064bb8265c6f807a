/*
 * Reads a file-count threshold: a version byte that must be 1, an enabled flag, and an unsigned
 * 64-bit count.
 */
using System.IO;

using ServerManagerLibrary;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.DiskMonitors.FileCount
{
  public class CountCfg : BaseCfg
  {
    public bool Enabled;
    public ulong Count;

    private const byte VERSION_1 = 1;

    public CountCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.Enabled = br.ReadBoolean();
      this.Count = br.ReadUInt64();
    }
  }
}
