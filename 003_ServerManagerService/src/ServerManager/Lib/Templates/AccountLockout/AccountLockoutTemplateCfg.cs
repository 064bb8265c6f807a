using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.AccountLockout
{
  /// <summary>
  /// Watches a directory service for locked-out accounts and fires the trigger actions. The
  /// upgrade does not convert it; it is read so the templates after it stay aligned.
  /// </summary>
  public class AccountLockoutTemplateCfg : BaseTemplateTypeCfg
  {
    public uint DirectoryServiceCfgId;
    public ActionsCfg TriggerActionsCfg;

    private const byte VERSION_1 = 1;

    public AccountLockoutTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);

      this.DirectoryServiceCfgId = br.ReadUInt32();
      this.TriggerActionsCfg = new ActionsCfg(br);
    }
  }
}
