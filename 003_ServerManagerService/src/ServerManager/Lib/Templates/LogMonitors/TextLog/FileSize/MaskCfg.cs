/*
 * Holds one file mask with its critical size threshold. From a stream it reads the base data, a
 * version byte that must be 1, the base SerializeIn fields, and then the SizeCfg.
 */
using System.IO;
using ServerManagerLibrary;

using ServerManager.Lib.Templates.DiskMonitors;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.FileSize
{
  public class MaskCfg : BaseMaskCfg
  {
    public SizeCfg CriticalSizeCfg;

    private const byte VERSION_1 = 1;

    public MaskCfg(string fileName)
      : base(fileName)
    {
    }

    public MaskCfg(BinaryReader br)
      : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      base.SerializeIn(br);

      this.CriticalSizeCfg = new SizeCfg(br);
    }
  }
}
