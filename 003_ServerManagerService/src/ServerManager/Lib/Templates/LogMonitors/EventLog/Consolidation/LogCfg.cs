/*
 * Reads the consolidation settings for one event log. These are the name, application-log flag,
 * filter id, initial days and clear flag, followed by a list of filter action assignments
 * (preceded by a one-byte count) and a set of retention policy template ids.
 */
using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.LogMonitors.EventLog.Consolidation
{
  public class LogCfg : BaseCfg
  {
    public string Name;

    public bool IsMsAppLog;

    public uint ConsolidationFilterId;

    public ushort InitialDays;

    public bool Clear;

    public BaseFilterActionAssignmentCfgCollection FaaCfgCollection = new BaseFilterActionAssignmentCfgCollection();

    public FkIdsCfg LogRepositoryRetentionPolicyTemplateIdsCfg = new FkIdsCfg();

    private const byte VERSION_2 = 2;

    private const byte VERSION_3 = 3;

    public LogCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      // Versions 1 to 3 pass this check. Version 1 data carries no retention ids and keeps the
      // empty FkIdsCfg from the field initializer.
      if (version > VERSION_3 || version == 0)
        throw new VersionException(this, version);

      this.Name = br.ReadString();
      this.IsMsAppLog = br.ReadBoolean();
      this.ConsolidationFilterId = br.ReadUInt32();
      this.InitialDays = br.ReadUInt16();
      this.Clear = br.ReadBoolean();
      
      //filters
      byte filterCnt = br.ReadByte();
      for ( byte i = 0; i < filterCnt; i++)
      {
        this.FaaCfgCollection.FaaCfgs.Add(new EventLogFilterActionAssignmentCfg(br));
      }
      this.FaaCfgCollection.RemoveSortOrder();

      // Version 2 stores a single 32-bit id, which is added to the existing collection. Version 3
      // stores a whole FkIdsCfg, which replaces it.
      if (version == VERSION_2)
        this.LogRepositoryRetentionPolicyTemplateIdsCfg.AddId(br.ReadUInt32());
      else if (version > VERSION_2)
        this.LogRepositoryRetentionPolicyTemplateIdsCfg = new FkIdsCfg(br);
    }
  }
}
