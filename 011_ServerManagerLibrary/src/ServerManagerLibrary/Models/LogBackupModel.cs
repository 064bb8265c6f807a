using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Backs logs up to files the service keeps.
    /// </summary>
    [Serializable]
    public class LogBackupModel : BaseTemplateLogCollectionModel
    {
        public LogBackupModel() { }
        public LogBackupModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => LogType == LogTypes.EventLogs ? ResultTypes.EventLogBackup : ResultTypes.TextLogBackup;
    }
}
