using System.Collections.Generic;
using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DiskMonitors.DirectorySizeWatcher
{
  /// <summary>
  /// Size of the files matching masks in the directories: after the directories, the include and
  /// exclude masks, then a warning and a critical size threshold, each followed by its actions.
  /// </summary>
  public class DirectorySizeWatcherTemplateCfg : BaseDirectoryMonitorTemplateCfg
  {
    public List<string> Masks = new List<string>();
    public List<string> ExclusionMasks = new List<string>();

    public SizeCfg WarningSizeCfg;
    public ActionsCfg WarningActionsCfg;

    public SizeCfg CriticalSizeCfg;
    public ActionsCfg CriticalActionsCfg;

    private const byte VERSION_1 = 1;

    public DirectorySizeWatcherTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      // Mask counts are single bytes, so at most 255 entries each.
      byte listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.Masks.Add(br.ReadString());

      listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.ExclusionMasks.Add(br.ReadString());

      this.WarningSizeCfg = new SizeCfg(br);
      this.WarningActionsCfg = new ActionsCfg(br);
      this.CriticalSizeCfg = new SizeCfg(br);
      this.CriticalActionsCfg = new ActionsCfg(br);
    }
  }
}
