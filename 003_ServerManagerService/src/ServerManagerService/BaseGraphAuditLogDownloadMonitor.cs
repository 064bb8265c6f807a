using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// What the monitors that download Microsoft Graph audit logs share: logging with the log's
    /// name, and splitting an entry into the columns of its log by the log's expressions.
    /// </summary>
    public abstract class BaseGraphAuditLogDownloadMonitor : BaseFunctionMonitor
    {
        /// <summary>Compiled expressions, by pattern.</summary>
        private readonly Dictionary<string, Regex> compiledRegExs = new Dictionary<string, Regex>();

        protected BaseGraphAuditLogDownloadMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        /// <summary>Logs the message with the name of the log it is about.</summary>
        protected void Log(NameItemModel itemModel, Level level, string message)
        {
            Log(level, message.AppendKvp(Resources.LOG, itemModel?.Name));
        }

        /// <summary>
        /// Fills the entry's columns that are still empty: a column takes the string value of the
        /// JSON property of its key in the entry as Graph returned it (its detail when there is no
        /// JSON).
        /// </summary>
        protected void ParseEntry(GraphAuditLogMonitorBaseItemModel itemModel, GraphAuditLogEntry entry)
        {
            var json = entry.Json ?? entry.Detail;
            foreach (var column in itemModel.ColumnsModel.Columns)
            {
                if (string.IsNullOrEmpty(column.Key) || entry.ColumnValueModels.ContainsKey(column.Key))
                    continue;
                if (!string.IsNullOrEmpty(json))
                {
                    var regex = compiledRegExs.Set(new RegExModel { Pattern = "\"" + Regex.Escape(column.Key) + "\"\\s*:\\s*\"(?<value>[^\"]*)\"" });
                    var match = regex.Match(json);
                    if (match.Success)
                        entry.AddColumn(column, match.Groups["value"].Value);
                }
            }
        }
    }
}
