/*
 * Reads a list of files to monitor together with its exclusions. The stream holds a version byte
 * that must be 1, the file and exclusion lists (each preceded by a 16-bit count), and an
 * ignore-missing-files flag. A zero count yields an empty List, never null.
 */
using System.IO;
using System.Collections.Generic;

using ServerManagerLibrary;
using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.DiskMonitors
{
  public class FilesCfg : BaseCfg
  {
    public List<string> Files;

    public List<string> Exclusions;

    public bool IgnoreFileNotFoundErrors;

    private const byte VERSION_1 = 1;

    public FilesCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.Files = new List<string>();
      ushort cnt = br.ReadUInt16();
      for (ushort i = 0; i < cnt; i++)
        this.Files.Add(br.ReadString());

      this.Exclusions = new List<string>();
      cnt = br.ReadUInt16();
      for (ushort i = 0; i < cnt; i++)
        this.Exclusions.Add(br.ReadString());

      this.IgnoreFileNotFoundErrors = br.ReadBoolean();
    }
  }
}
