/*
 * Holds a process path and its arguments for file consolidation. The parameterless constructor is
 * used for version 1 data read inline. The stream constructor reads a version byte that must be 1,
 * then the path and the arguments.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.FileConsolidation
{
  public class ProcessItem
  {
    public string FullPath;

    public string Args;
    
    private const byte VERSION_1 = 1;

    public ProcessItem()
    {
    }

    public ProcessItem(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.FullPath = br.ReadString();
      this.Args = br.ReadString();
    }
  }
}
