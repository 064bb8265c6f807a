/*
 * Reads a signature-expiration template configuration from a binary stream, after the base
 * constructor has consumed the shared template data. The stream holds, in this order: a version
 * byte, a 16-bit count of MaskCfg entries (each reads its own data), an ignore-missing-files flag,
 * a 16-bit day count, and then the warning and critical action blocks.
 */
using System.IO;
using System.Collections.Generic;

using ServerManagerLibrary;

using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.DigitalSignatureExpiration
{
  public class DigitalSignatureExpirationTemplateCfg : BaseTemplateTypeCfg
  {
    public List<MaskCfg> MaskCfgs = new List<MaskCfg>();

    public bool IgnoreFileNotFoundErrors;

    public ActionsCfg WarningActionsCfg;

    public ActionsCfg CriticalActionsCfg;

    public ushort Days;

    private const byte VERSION_1 = 1;

    public DigitalSignatureExpirationTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
        // Only version 1 is known, so 0 or any higher value is rejected before any field is read.
        if (version > VERSION_1
        ||  version == 0)
        throw new VersionException(this, version);

      ushort cnt = br.ReadUInt16();
      for (ushort i = 0; i < cnt; i++)
        this.MaskCfgs.Add(new MaskCfg(br));
      this.IgnoreFileNotFoundErrors = br.ReadBoolean();
      this.Days = br.ReadUInt16();
      this.WarningActionsCfg = new ActionsCfg(br);
      this.CriticalActionsCfg = new ActionsCfg(br);
    }
  }
}
