/*
 * Reads a filter action assignment for event logs. The base constructor reads its data first; only
 * then comes this class's version byte, which must be 1.
 */
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Templates.LogMonitors.EventLog
{
  public class EventLogFilterActionAssignmentCfg : BaseFilterActionAssignmentCfg
  {
    private const byte VERSION_1 = 1;

    public EventLogFilterActionAssignmentCfg(BinaryReader br)
      : base(br)
    {
      byte version = br.ReadByte();
      if (version > VERSION_1 || version == 0)
        throw new VersionException(this, version);
    }
  }
}
