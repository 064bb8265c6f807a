/*
 * Base for configurations keyed by a network or drive name. Derived constructors fill it by
 * reading their version byte and then calling SerializeIn.
 */
using System.IO;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.DiskMonitors
{
  public abstract class BaseNetNameCfg : BaseCfg
  {
    public string NetName;

    public BaseNetNameCfg(string netName)
    {
      this.NetName = netName;
    }

    /// <summary>
    /// Reads nothing itself; the derived class must read its version byte first and then call
    /// SerializeIn.
    /// </summary>
    public BaseNetNameCfg(BinaryReader br)
    {
    }

    protected void SerializeIn(BinaryReader br)
    {
      this.NetName = br.ReadString();
      // A two-character name ending in "$", such as "C$", becomes "C:"; longer names are kept
      // exactly as read.
      if (this.NetName.Length == 2 && this.NetName.EndsWith("$"))
        this.NetName = this.NetName.Replace("$", ":");
    }
  }
}
