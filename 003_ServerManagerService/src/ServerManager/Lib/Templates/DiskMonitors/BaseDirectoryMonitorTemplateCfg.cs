/*
 * Abstract base for templates that watch directories. After the base template data it reads its
 * own version byte, accepting only 1, and then a DirectoriesCfg. Derived constructors therefore
 * read their own fields after both of these.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.DiskMonitors
{
  public abstract class BaseDirectoryMonitorTemplateCfg : BaseTemplateTypeCfg
  {
    public DirectoriesCfg DirectoriesCfg;
    
    private const byte VERSION_1 = 1;
    
    public BaseDirectoryMonitorTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1
      || version == 0)
        throw new VersionException(this, version);
      this.DirectoriesCfg = new DirectoriesCfg(br);
    }
  }
}
