/*
 * Holds a service key and name for file consolidation. The parameterless constructor is used for
 * version 1 data read inline. The stream constructor reads a version byte that must be 1, then the
 * key and the name.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.FileConsolidation
{
  public class ServiceItem
  {
    public string Key;

    public string Name;

    private const byte VERSION_1 = 1;

    public ServiceItem()
    {
    }

    public ServiceItem(BinaryReader br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.Key = br.ReadString();
      this.Name = br.ReadString();
    }
  }
}
