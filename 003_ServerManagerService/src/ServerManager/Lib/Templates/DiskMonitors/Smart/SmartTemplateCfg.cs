/*
 * Reads a SMART template in either of two layouts and turns both into a list of NetNameCfg entries
 * plus trigger actions. Version 1 data holds a NetNamesCfg block and a second version byte.
 * Version 2 data holds the flags, entries and exclusions directly.
 */
using System.IO;
using System.Collections.Generic;

using ServerManagerLibrary;

using ServerManager.Lib.IO;
using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DiskMonitors.Smart
{
  public class SmartTemplateCfg : BaseTemplateTypeCfg
  {
    public bool ScanAllDiskShares;

    public List<NetNameCfg> NetNameCfgs = new List<NetNameCfg>();

    public List<string> Exclusions = new List<string>();

    public bool IgnoreNetNameNotFoundErrors;

    public ActionsCfg TriggerActionsCfg;

    private const byte VERSION_1 = 1;

    private const byte VERSION_2 = 2;

    public SmartTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();

      NetNamesCfg netNamesCfg = null;
      // A first byte of 1 means the NetNamesCfg block follows, then a second version byte that
      // must also be 1. The exclusions and the scan-all flag are taken from that block.
      if (version == VERSION_1)
      {
        netNamesCfg = new NetNamesCfg(br);
        version = br.ReadByte();
        if (version > VERSION_1 || version == 0)
          throw new VersionException(this, version);

        this.ScanAllDiskShares = netNamesCfg.ScanAllDiskShares;
        this.Exclusions = netNamesCfg.Exclusions;
      }
      if (version > VERSION_2 || version == 0)
        throw new VersionException(this, version);

      if (version == VERSION_1)
      {
        this.TriggerActionsCfg = new ActionsCfg(br);

        // Scanning all shares is represented by a single entry with an empty name; otherwise each
        // listed name becomes its own entry.
        if (this.ScanAllDiskShares)
        {
          this.NetNameCfgs.Add(new NetNameCfg(string.Empty));
        }
        else
        {
          foreach (string netName in netNamesCfg.NetNames)
          {
            this.NetNameCfgs.Add(new NetNameCfg(netName));
          }
        }
      }
      else
      {
        // Version 2 order: scan-all flag, ignore-missing flag, counted entries, counted
        // exclusions, then trigger actions.
        this.ScanAllDiskShares = br.ReadBoolean();
        this.IgnoreNetNameNotFoundErrors = br.ReadBoolean();

        ushort count = br.ReadUInt16();
        for (ushort i = 0; i < count; i++)
          this.NetNameCfgs.Add(new NetNameCfg(br));

        ushort forCount = br.ReadUInt16();
        for (ushort i = 0; i < forCount; i++)
          this.Exclusions.Add(br.ReadString());

        this.TriggerActionsCfg = new ActionsCfg(br);
      }
    }
  }
}
