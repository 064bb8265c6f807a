/*
 * Reads the directory selection shared by directory-monitoring templates: a subdirectory flag, a
 * parent directory, and then the directory and exclusion lists, each preceded by a 16-bit count.
 * Each string uses BinaryReader's length-prefixed form. Versions 1 and 2 are accepted, and an
 * empty list is stored as a zero count and yields an empty List.
 */
using System.IO;
using System.Collections.Generic;

using ServerManagerLibrary;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.DiskMonitors
{
  public class DirectoriesCfg : BaseCfg
  {
    public bool MonitorSubDirectories;

    public string ParentDirectory;

    public List<string> Directories;

    public List<string> Exclusions;

    public bool IgnoreDirectoryNotFoundErrors;

    private const byte VERSION_1 = 1;

    private const byte VERSION_2 = 2;

    public DirectoriesCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_2 || version == 0)
        throw new VersionException(this, version);

      this.MonitorSubDirectories = br.ReadBoolean();

      this.ParentDirectory = br.ReadString();

      this.Directories = new List<string>();
      ushort cnt = br.ReadUInt16();
      for (ushort i = 0; i < cnt; i++)
        this.Directories.Add(br.ReadString());

      this.Exclusions = new List<string>();
      cnt = br.ReadUInt16();
      for (ushort i = 0; i < cnt; i++)
        this.Exclusions.Add(br.ReadString());

      // The ignore-missing-directory flag exists only from version 2, so version 1 data leaves it
      // false.
      if (version > VERSION_1)
        this.IgnoreDirectoryNotFoundErrors = br.ReadBoolean();
    }
  }
}
