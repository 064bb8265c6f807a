/*
 * Reads a text-log file-size template into a list of MaskCfg entries with critical thresholds,
 * plus critical actions. Version 1 data starts with a FilesCfg block and a second version byte,
 * followed by warning and critical size and action blocks. Version 2 data stores the masks
 * directly.
 */
using System.Collections.Generic;
using System.IO;
using ServerManagerLibrary;

using ServerManager.Lib.Templates.DiskMonitors;
using ServerManager.Lib.Actions;

namespace ServerManager.Lib.Templates.LogMonitors.TextLog.FileSize
{
  public class FileSizeTemplateCfg : BaseTemplateTypeCfg
  {
    public List<MaskCfg> MaskCfgs = new List<MaskCfg>();

    public bool IgnoreFileNotFoundErrors;

    public ActionsCfg CriticalActionsCfg;

    private const byte VERSION_1 = 1;

    private const byte VERSION_2 = 2;

    public FileSizeTemplateCfg(BinaryReader br)
      : base(br)
    {
      byte version = br.ReadByte();

      FilesCfg filesCfg = null;
      // For version 1 the FilesCfg comes first, and the byte after it is taken as the version for
      // the rest of the data. The combined check below then rejects 0 or anything above 2.
      if (version == VERSION_1)
      {
        filesCfg = new FilesCfg(br);
        version = br.ReadByte();
      }

      if (version > VERSION_2 || version == 0)
        throw new VersionException(this, version);

      if (version == VERSION_1)
      {
        // All four blocks are read in stream order so the reader stays aligned; only the critical
        // threshold and critical actions are kept on this object.
        SizeCfg warningSizeCfg = new SizeCfg(br);
        ActionsCfg warningActionsCfg = new ActionsCfg(br);
        SizeCfg criticalSizeCfg = new SizeCfg(br);
        this.CriticalActionsCfg = new ActionsCfg(br);

        if (filesCfg != null)
        {
          // Each file becomes a mask, and every mask shares the same critical SizeCfg object.
          foreach (string file in filesCfg.Files)
          {
            MaskCfg maskCfg = new MaskCfg(file);
            maskCfg.CriticalSizeCfg = criticalSizeCfg;
            this.MaskCfgs.Add(maskCfg);
          }
        }
      }
      else
      {
        // The count is read once in the loop initializer, and each MaskCfg then reads its own
        // data.
        for (ushort count = br.ReadUInt16(), i = 0; i < count; i++)
          this.MaskCfgs.Add(new MaskCfg(br));
        this.IgnoreFileNotFoundErrors = br.ReadBoolean();
        this.CriticalActionsCfg = new ActionsCfg(br);
      }
    }
  }
}
