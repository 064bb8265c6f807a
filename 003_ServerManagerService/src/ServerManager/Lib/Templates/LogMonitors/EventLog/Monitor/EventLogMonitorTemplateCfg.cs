/*
 * Reads an event-log monitor template after the base template data. The stream holds a version
 * byte that must be 1, a 16-bit count of monitor LogCfg entries, and then an ignore-missing-logs
 * flag.
 */
using System.IO;
using System.Collections.Generic;

using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.EventLog.Monitor
{
  public class EventLogMonitorTemplateCfg : BaseTemplateTypeCfg
  {
    public List<LogCfg> LogCfgs = new List<LogCfg>();

    public bool IgnoreLogNotFoundErrors;
    
    private const byte VERSION_1 = 1;
    
      public EventLogMonitorTemplateCfg(BinaryReader br) : base(br)
    {
      byte version = br.ReadByte();
      
      if (version > VERSION_1
      || version == 0)
        throw new VersionException(this, version);
    
      ushort logCnt = br.ReadUInt16();
      for (ushort i = 0; i < logCnt; i++)
        this.LogCfgs.Add(new LogCfg(br));
      this.IgnoreLogNotFoundErrors = br.ReadBoolean();
    }
  }
}
