/*
 * Holds one file mask for the signature-expiration template. From a stream it reads the base data,
 * then a version byte that must be 1, then the base class's SerializeIn fields.
 */
using System.IO;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.DigitalSignatureExpiration
{
  public class MaskCfg : BaseMaskCfg
  {
    private const byte VERSION_1 = 1;

    public MaskCfg(string mask) : base(mask)
    {
    }

    public MaskCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1
      || version == 0)
        throw new VersionException(this, version);
      this.SerializeIn(br);
    }
  }
}
