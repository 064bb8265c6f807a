using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// An event log watched by an event log monitor.
    /// </summary>
    [Serializable]
    public class EventLogMonitorItemModel : EventLogMonitorBaseItemModel
    {
        public EventLogMonitorItemModel() { }
        public EventLogMonitorItemModel(string name) : base(name) { }
        public EventLogMonitorItemModel(BinaryReader br) : base(br) { }
    }
}
