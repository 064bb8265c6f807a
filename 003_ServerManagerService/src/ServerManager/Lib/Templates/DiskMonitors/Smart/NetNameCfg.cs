/*
 * Holds one disk name for the SMART template. From a stream it reads a version byte that must be
 * 1, then the name through SerializeIn.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.DiskMonitors.Smart
{
  public class NetNameCfg : BaseNetNameCfg
  {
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
    }
  }
}
