/*
 * Holds one disk name with its warning and critical size thresholds for the disk-space template.
 * From a stream it reads a version byte that must be 1, then the name through SerializeIn, then
 * the warning SizeCfg followed by the critical SizeCfg.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.DiskMonitors.DiskSpace
{
  public class NetNameCfg : BaseNetNameCfg
  {
    public SizeCfg WarningSizeCfg;
    public SizeCfg CriticalSizeCfg;

    private const byte VERSION_1 = 1;

    public NetNameCfg(string netName) : base(netName)
    {
    }

    public NetNameCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);
      this.SerializeIn(br);
      this.WarningSizeCfg = new SizeCfg(br);
      this.CriticalSizeCfg = new SizeCfg(br);
    }
  }
}
