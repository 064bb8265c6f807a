using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DiskMonitors.DirectorySize
{
  /// <summary>
  /// Directory size monitor: after the directories, a warning and a critical size threshold, each
  /// followed by the actions it fires.
  /// </summary>
  public class DirectorySizeTemplateCfg : BaseDirectoryMonitorTemplateCfg
  {
    public SizeCfg WarningSizeCfg;
    public ActionsCfg WarningActionsCfg;

    public SizeCfg CriticalSizeCfg;
    public ActionsCfg CriticalActionsCfg;

    private const byte VERSION_1 = 1;

    public DirectorySizeTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.WarningSizeCfg = new SizeCfg(br);
      this.WarningActionsCfg = new ActionsCfg(br);
      this.CriticalSizeCfg = new SizeCfg(br);
      this.CriticalActionsCfg = new ActionsCfg(br);
    }
  }
}
