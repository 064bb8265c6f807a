using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.IO;

namespace ServerManager.Lib.Templates.DiskMonitors.Defrag
{
  /// <summary>
  /// Defragments the listed drives. The upgrade does not convert it; it is read so the templates
  /// after it stay aligned.
  /// </summary>
  public class DefragTemplateCfg : BaseTemplateTypeCfg
  {
    public NetNamesCfg NetNamesCfg;

    private const byte VERSION_1 = 1;

    public DefragTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.NetNamesCfg = new NetNamesCfg(br);
    }
  }
}
