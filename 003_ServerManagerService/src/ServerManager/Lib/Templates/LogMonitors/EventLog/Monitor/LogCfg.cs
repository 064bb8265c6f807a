/*
 * Reads the monitoring settings for one event log: a version byte that must be 1, the log name, an
 * application-log flag, and a one-byte count of filter action assignments. The count limits the
 * list to 255 filters, and RemoveSortOrder is called on the collection once all of them are added.
 */
using System.IO;

using ServerManagerLibrary;

using ServerManager.Lib.Cfgs;

namespace ServerManager.Lib.Templates.LogMonitors.EventLog.Monitor
{
  public class LogCfg : BaseCfg
  {
    public string Name;
    
    public bool IsMsAppLog;

    public BaseFilterActionAssignmentCfgCollection FaaCfgCollection = new BaseFilterActionAssignmentCfgCollection();
    
    private const byte VERSION_1 = 1;
    
    public LogCfg(BinaryReader br)
    {
      byte version = br.ReadByte();
      
      if (version > VERSION_1
      || version == 0)
        throw new VersionException(this, version);
    
      this.Name = br.ReadString();
      this.IsMsAppLog = br.ReadBoolean();
      
      //filters
      byte filterCnt = br.ReadByte();
      for (byte i = 0; i < filterCnt; i++)
        this.FaaCfgCollection.FaaCfgs.Add(new EventLogFilterActionAssignmentCfg(br));
      this.FaaCfgCollection.RemoveSortOrder();
    }
  }
}
