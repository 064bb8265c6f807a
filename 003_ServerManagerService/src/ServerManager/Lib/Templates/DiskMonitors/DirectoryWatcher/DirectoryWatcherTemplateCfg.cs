/*
 * Reads a directory-watcher template. The base constructors consume the template data, their own
 * version byte and the DirectoriesCfg. This class then reads its own version byte, the include and
 * exclude mask lists, a subdirectory flag, the change kinds to watch, and the trigger actions, in
 * that order.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ServerManagerLibrary;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DiskMonitors.DirectoryWatcher
{
  public class DirectoryWatcherTemplateCfg : BaseDirectoryMonitorTemplateCfg
  {
    public List<string> Masks;

    public List<string> ExclusionMasks;

    public bool IncludeSubDirectories;

    public WatcherChangeTypes WatcherChangeTypes;

    public ActionsCfg TriggerActionsCfg;
    
    private const byte VERSION_1 = 1;
    
    public DirectoryWatcherTemplateCfg(BinaryReader br) : base(br)
    {
      this.Masks = new List<string>();
      this.ExclusionMasks = new List<string>();
      
      byte version = br.ReadByte();
      if (version > VERSION_1
      || version == 0)
        throw new VersionException(this, version);

      // Mask counts are single bytes, so each list holds at most 255 entries.
      byte listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.Masks.Add(br.ReadString());

      listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.ExclusionMasks.Add(br.ReadString());

      this.IncludeSubDirectories= br.ReadBoolean();
      // The change kinds are stored as one byte and cast to the System.IO flags enum, so a
      // combined value such as Created plus Deleted (1 | 2 = 3) is kept as read.
      this.WatcherChangeTypes = (WatcherChangeTypes)br.ReadByte();

      this.TriggerActionsCfg = new ActionsCfg(br);
    }

  }
}
