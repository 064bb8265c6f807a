/*
 * Reads a disk-space template in either of two layouts and turns both into a list of per-name
 * NetNameCfg entries, each holding warning and critical size thresholds. Version 1 data carries a
 * NetNamesCfg block, a second version byte and one shared pair of thresholds. Version 2 data
 * carries the per-name entries directly. Warning and critical actions are read in both layouts.
 */
using System.IO;
using System.Collections.Generic;

using ServerManagerLibrary;

using ServerManager.Lib.IO;
using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DiskMonitors.DiskSpace
{
  public class DiskSpaceTemplateCfg : BaseTemplateTypeCfg
  {
    public bool ScanAllDiskShares;

    public List<NetNameCfg> NetNameCfgs = new List<NetNameCfg>();

    public List<string> Exclusions = new List<string>();

    public bool IgnoreNetNameNotFoundErrors;

    public ActionsCfg WarningActionsCfg;
    public ActionsCfg CriticalActionsCfg;

    private const byte VERSION_1 = 1;

    private const byte VERSION_2 = 2;

    public DiskSpaceTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();

      NetNamesCfg netNamesCfg = null;
      // A first byte of 1 means a NetNamesCfg follows, then a second version byte that must also
      // be 1. The scan-all flag and the exclusions are taken from that block.
      if (version == VERSION_1)
      {
        netNamesCfg = new NetNamesCfg(br);
        version = br.ReadByte();
        if (version > VERSION_1 || version == 0)
          throw new VersionException(this, version);

        this.ScanAllDiskShares = netNamesCfg.ScanAllDiskShares;
        this.Exclusions = netNamesCfg.Exclusions;
      }
      // Version 2 data skips the block above and arrives here directly; a first byte of 0 or above
      // 2 is rejected.
      if (version > VERSION_2 || version == 0)
        throw new VersionException(this, version);

      if (version == VERSION_1)
      {
        var warningSizeCfg = new SizeCfg(br);
        this.WarningActionsCfg = new ActionsCfg(br);
        var criticalSizeCfg = new SizeCfg(br);
        this.CriticalActionsCfg = new ActionsCfg(br);

        // When all shares are scanned, a single entry with an empty name carries the thresholds.
        // Otherwise each listed name gets its own entry, and every entry references the same two
        // SizeCfg objects.
        if (this.ScanAllDiskShares)
        {
          var netNameCfg = new NetNameCfg(string.Empty);
          netNameCfg.WarningSizeCfg = warningSizeCfg;
          netNameCfg.CriticalSizeCfg = criticalSizeCfg;
          this.NetNameCfgs.Add(netNameCfg);
        }
        else
        {
          foreach (string netName in netNamesCfg.NetNames)
          {
            var netNameCfg = new NetNameCfg(netName);
            netNameCfg.WarningSizeCfg = warningSizeCfg;
            netNameCfg.CriticalSizeCfg = criticalSizeCfg;
            this.NetNameCfgs.Add(netNameCfg);
          }
        }
      }
      else
      {
        // Version 2 order: scan-all flag, ignore-missing flag, a 16-bit count of NetNameCfg
        // entries, a 16-bit count of exclusion strings, then the warning and critical actions.
        this.ScanAllDiskShares = br.ReadBoolean();
        this.IgnoreNetNameNotFoundErrors = br.ReadBoolean();

        ushort count = br.ReadUInt16();
        for (ushort i = 0; i < count; i++)
          this.NetNameCfgs.Add(new NetNameCfg(br));

        ushort forCount = br.ReadUInt16();
        for (ushort i = 0; i < forCount; i++)
          this.Exclusions.Add(br.ReadString());

        this.WarningActionsCfg = new ActionsCfg(br);
        this.CriticalActionsCfg = new ActionsCfg(br);
      }
    }
  }
}
