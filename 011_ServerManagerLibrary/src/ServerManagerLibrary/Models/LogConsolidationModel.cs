using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Collects the entries of logs into the service's log repository.
    /// </summary>
    [Serializable]
    public class LogConsolidationModel : BaseTemplateLogCollectionModel
    {
        public LogConsolidationModel() { }
        public LogConsolidationModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => LogType == LogTypes.EventLogs ? ResultTypes.EventLogConsolidation : ResultTypes.TextLogConsolidation;
    }
}
