/*
 * Reads a file consolidation template after the directory data its base consumes. Its own data
 * follows a fixed order: include and exclude masks, optional service and process controls, output
 * directory and file tag, move, compress, single-zip, encryption, signing, source and target
 * cleanup, kill and timeout, and recurse. Versions 1 to 5 are accepted. Fields added in later
 * versions are read only when the version byte reaches them, so the reads below must keep this
 * order.
 */
using System.Collections.Generic;
using System.IO;
using ServerManagerLibrary;
using ServerManager.Lib.Templates.DiskMonitors;

namespace ServerManager.Lib.Templates.LogMonitors.FileConsolidation
{
  public class FileConsolidationTemplateCfg : BaseDirectoryMonitorTemplateCfg
  {
    public List<string> Masks = new List<string>();

    public List<string> ExclusionMasks = new List<string>();

    public bool ControlService;

    public List<ServiceItem> ServiceItems = new List<ServiceItem>();

    public bool ControlProcess;

    public List<ProcessItem> ProcessItems = new List<ProcessItem>();

    public string OutputDirectory;

    public string FileNameTag;

    public bool Move;

    public bool Compress;

    public bool Encrypt;

    public string EncryptKey;

    public bool Sign;

    public string SignCertificate;

    public string SignCertificatePassword;

    public bool SourceDeleteFiles;

    public ushort SourceMaxDays;

    public bool TargetDeleteFiles;

    public ushort TargetMaxDays;

    public bool Kill;

    public ushort Timeout;

    public bool SingleZipFile;

    public bool Recurse;

    private const byte VERSION_1 = 1;

    private const byte VERSION_2 = 2;

    private const byte VERSION_3 = 3;

    private const byte VERSION_4 = 4;

    private const byte VERSION_5 = 5;

    private const ushort DEFAULT_TIMEOUT = 120;

    public FileConsolidationTemplateCfg(BinaryReader br)
      : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_5 || version == 0)
        throw new VersionException(this, version);

      // Every list count here is a single byte, which limits each list to 255 entries.
      byte listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.Masks.Add(br.ReadString());
      listCnt = br.ReadByte();
      for (int i = 0; i < listCnt; i++)
        this.ExclusionMasks.Add(br.ReadString());

      this.ControlService = br.ReadBoolean();
      if (this.ControlService)
      {
        // Version 1 stores one service inline as a key and a name, with no count or version byte.
        // Later versions store a one-byte count of ServiceItem entries, each with its own version
        // byte.
        if (version== 1)
        {
          ServiceItem serviceItem = new ServiceItem();
          serviceItem.Key = br.ReadString();
          serviceItem.Name = br.ReadString();
          this.ServiceItems.Add(serviceItem);
        }
        else
        {
          listCnt = br.ReadByte();
          for (int i = 0; i < listCnt; i++)
            this.ServiceItems.Add(new ServiceItem(br));
        }
      }
      this.ControlProcess = br.ReadBoolean();
      if (this.ControlProcess)
      {
        // Processes follow the same split: version 1 holds one inline path and argument pair, and
        // later versions hold a counted list of ProcessItem entries.
        if (version == 1)
        {
          ProcessItem processItem = new ProcessItem();
          processItem.FullPath = br.ReadString();
          processItem.Args = br.ReadString();
          this.ProcessItems.Add(processItem);
        }
        else
        {
          listCnt = br.ReadByte();
          for (int i = 0; i < listCnt; i++)
            this.ProcessItems.Add(new ProcessItem(br));
        }
      }
      
      this.OutputDirectory = br.ReadString();
      this.FileNameTag = br.ReadString();
      this.Move = br.ReadBoolean();
      this.Compress = br.ReadBoolean();
      // The single-zip flag sits between compress and encrypt and exists only from version 4.
      if (version > 3)
      this.SingleZipFile = br.ReadBoolean();
      this.Encrypt = br.ReadBoolean();
      if (this.Encrypt)
        this.EncryptKey = br.ReadString();
      else
        this.EncryptKey = string.Empty;

      this.Sign = br.ReadBoolean();
      if (this.Sign)
      {
        this.SignCertificate = br.ReadString();
        this.SignCertificatePassword = br.ReadString();
      }
      else
      {
        this.SignCertificate = string.Empty;
        this.SignCertificatePassword = string.Empty;
      }
      this.SourceDeleteFiles = br.ReadBoolean();
      this.SourceMaxDays = br.ReadUInt16();
      this.TargetDeleteFiles = br.ReadBoolean();
      this.TargetMaxDays = br.ReadUInt16();
      // Kill and timeout exist from version 3 onward. Older data gets a timeout of 120, and Kill
      // stays false.
      if (version > 2)
      {
        this.Kill = br.ReadBoolean();
        this.Timeout = br.ReadUInt16();
      }
      else
      {
        this.Timeout = DEFAULT_TIMEOUT;
      }

      // VERSION_3 + 1 is 4, so Recurse is read only for version 5 data.
      if (version > VERSION_3 + 1)
        Recurse = br.ReadBoolean();
    }
  }
}
