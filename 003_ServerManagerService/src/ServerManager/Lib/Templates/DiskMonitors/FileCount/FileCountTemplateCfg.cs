/*
 * Reads a file-count template after the directory data its base consumes. The stream holds the
 * warning count and actions, then the critical count and actions, and from version 2 onward a
 * size-on-disk flag.
 */
using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DiskMonitors.FileCount
{
  public class FileCountTemplateCfg : BaseDirectoryMonitorTemplateCfg
  {
    public CountCfg WarningCountCfg;
    public ActionsCfg WarningActionsCfg;

    public CountCfg CriticalCountCfg;
    public ActionsCfg CriticalActionsCfg;

    public bool CalculateSizeOnDisk;

    private const byte VERSION_1 = 1;
    private const byte VERSION_2 = 2;

    public FileCountTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_2 || version == 0)
        throw new VersionException(this, version);

      this.WarningCountCfg = new CountCfg(br);
      this.WarningActionsCfg = new ActionsCfg(br);
      this.CriticalCountCfg = new CountCfg(br);
      this.CriticalActionsCfg = new ActionsCfg(br);
      // Version 1 data ends after the critical actions, which leaves CalculateSizeOnDisk false.
      if (version > VERSION_1)
        this.CalculateSizeOnDisk = br.ReadBoolean();
    }
  }
}
