/*
 * Adds user filters to the base log collection model and writes them to the binary stream right
 * after the base fields.
 */
using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Watches logs for entries that match its filters, optionally only those of some users.
    /// </summary>
    [Serializable]
    public class LogMonitorModel : BaseTemplateLogCollectionModel
    {
        public UserFiltersModel UserFiltersModel { get; set; } = new UserFiltersModel();

        public LogMonitorModel() { }
        public LogMonitorModel(BinaryReader br) : base(br) { }

        /// <summary>
        /// Every log type other than EventLogs, such as Syslog or TextLogsWatcher, yields
        /// TextLogMonitor.
        /// </summary>
        public override ResultTypes ResultType => LogType == LogTypes.EventLogs ? ResultTypes.EventLogMonitor : ResultTypes.TextLogMonitor;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            // Must follow the base read, mirroring SerializeOut, or the stream misaligns.
            UserFiltersModel = new UserFiltersModel(br);
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            UserFiltersModel.SerializeOut(bw);
        }
    }
}
