using System.Collections.Generic;
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.DiskMonitors.DirectoryCleaner
{
  /// <summary>
  /// Deletes old files in the directories: after the directories, the include and exclude masks
  /// and the age in days above which a file is deleted. The upgrade does not convert it; it is
  /// read so the templates after it stay aligned.
  /// </summary>
  public class DirectoryCleanerTemplateCfg : BaseDirectoryMonitorTemplateCfg
  {
    public List<string> Masks = new List<string>();
    public List<string> ExclusionMasks = new List<string>();
    public ushort MaxDays;

    private const byte VERSION_1 = 1;

    public DirectoryCleanerTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      byte listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.Masks.Add(br.ReadString());

      listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.ExclusionMasks.Add(br.ReadString());

      this.MaxDays = br.ReadUInt16();
    }
  }
}
