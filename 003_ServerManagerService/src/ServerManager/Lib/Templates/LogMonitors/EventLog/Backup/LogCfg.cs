/*
 * Reads the backup settings for one event log: its name, clear and backup flags, output file name,
 * compression, optional encryption and signing data, and target cleanup settings. Only version 1
 * is accepted.
 */
using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.LogMonitors.EventLog.Backup
{
  public class LogCfg : BaseCfg
  {
    public string Name;

    public bool IsMsAppLog;

    public bool Backup;

    public bool Clear;
    
    public string FileName;

    public bool Compress;

    public bool Encrypt;

    public string EncryptKey;

    public bool Sign;

    public string SignCertificate;

    public string SignCertificatePassword;

    public bool TargetDeleteFiles;

    public ushort TargetMaxDays;

    private const byte VERSION_1 = 1;

    public LogCfg(BinaryReader br)
    {
      byte version = br.ReadByte();

      if (version > VERSION_1
      || version == 0)
        throw new VersionException(this, version);

      this.Name = br.ReadString();
      this.IsMsAppLog = br.ReadBoolean();
      // The stream stores Clear before Backup, the reverse of the field order above; swapping
      // these two reads would exchange the flags.
      this.Clear = br.ReadBoolean();
      this.Backup = br.ReadBoolean();
      this.FileName= br.ReadString();
      this.Compress= br.ReadBoolean();
      this.Encrypt= br.ReadBoolean();
      // The key string is present only when encryption is on. Otherwise the key is set to empty,
      // so it is never null.
      if (this.Encrypt)
        this.EncryptKey= br.ReadString();
      else
        this.EncryptKey = string.Empty;

      this.Sign= br.ReadBoolean();
      // When signing is on, the certificate and then the password follow; otherwise both are set
      // to empty strings.
      if (this.Sign)
      {
        this.SignCertificate= br.ReadString();
        this.SignCertificatePassword= br.ReadString();
      }
      else
      {
        this.SignCertificate = string.Empty;
        this.SignCertificatePassword = string.Empty;
      }

      this.TargetDeleteFiles = br.ReadBoolean();
      this.TargetMaxDays = br.ReadUInt16();
    }
  }
}
