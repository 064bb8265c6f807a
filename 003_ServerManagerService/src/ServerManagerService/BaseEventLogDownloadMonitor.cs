extern alias eventing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using eventing::System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Security;
using System.Text.RegularExpressions;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformWindowsShared.Wmi;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// What the monitors that download Windows event logs share: the iteration over a log's
    /// entries from a start time, read through an EventLogReader on the host's event log session
    /// for application logs (IsApplicationLog), through WMI (Win32_NTLogEvent) on the monitor's
    /// management scope for the others. Without a sort order the entries come as WMI returns them; with one they are read
    /// first, sorted by time (and record number) and counted in sortedCount. InitializeEntryIteration
    /// starts an iteration and GetNextEntry gives its entries until it returns null.
    /// </summary>
    public abstract class BaseEventLogDownloadMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// The reader of an unsorted iteration over an application log's event log session.
        /// </summary>
        protected EventLogReader reader;
        /// <summary>The unsorted WMI results of the current iteration.</summary>
        protected ManagementObjectCollection.ManagementObjectEnumerator mgmtObjEnumerator;
        /// <summary>The sorted entries of the current iteration.</summary>
        protected IEnumerator<CBEventLogEntry> drsEnumerator;
        /// <summary>How many entries the current sorted iteration holds.</summary>
        protected int sortedCount;
        /// <summary>How often (in entries) reading progress is logged.</summary>
        protected const int MESSAGE_OUTPUT_FREQ = 1000;
        /// <summary>The log being read is the Security log.</summary>
        protected bool isSecurityLog;

        /// <summary>Compiled expressions, by pattern.</summary>
        private readonly Dictionary<string, Regex> compiledRegExs = new Dictionary<string, Regex>();

        protected BaseEventLogDownloadMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
        }

        public override bool RequiresManagementScope => true;

        /// <summary>
        /// Starts an iteration over the entries of the log written after startDT, and before
        /// startDT + batchTimeSpan when a batch is given. Returns the end of the batch, or null.
        /// </summary>
        protected DateTime? InitializeEntryIteration(EventLogBaseItemModel itemModel, ListSortDirection? sortDirection, DateTime startDT, TimeSpan? batchTimeSpan = null)
        {
            reader = null;
            mgmtObjEnumerator = null;
            drsEnumerator = null;

            if (itemModel.IsApplicationLog)
            {
                return InitializeReaderIteration(itemModel, sortDirection, startDT);
            }

            DateTime? endDT = null;
            var query = string.Format("SELECT * FROM Win32_NTLogEvent WHERE Logfile = '{0}' AND TimeGenerated > '{1}'",
                itemModel.Name.Replace("'", "\\'"), ManagementDateTimeConverter.ToDmtfDateTime(startDT));
            if (batchTimeSpan.HasValue)
            {
                endDT = startDT + batchTimeSpan.Value;
                query += string.Format(" AND TimeGenerated <= '{0}'", ManagementDateTimeConverter.ToDmtfDateTime(endDT.Value));
            }

            var searcher = new ManagementObjectSearcher(ManagementScope, new ObjectQuery(query));
            var isSecurityLog = string.Equals(itemModel.Name, "Security", StringComparison.OrdinalIgnoreCase);
            if (sortDirection == null)
            {
                mgmtObjEnumerator = searcher.Get().GetEnumerator();
                return endDT;
            }

            var entries = new List<CBEventLogEntry>();
            foreach (ManagementObject mo in searcher.Get())
            {
                ThrowIfCancellationRequested();
                entries.Add(new CBEventLogEntryEx(itemModel.Name, mo, isSecurityLog));
            }
            SetSorted(entries, sortDirection);
            return endDT;
        }

        /// <summary>
        /// Starts an iteration over an application log's entries written since startDT (no batches),
        /// read through an EventLogReader; sorted ones are read at once.
        /// </summary>
        private DateTime? InitializeReaderIteration(EventLogBaseItemModel itemModel, ListSortDirection? sortDirection, DateTime startDT)
        {
            // timediff compares in milliseconds; "&lt;" is the "<" escaped inside the QueryList.
            var query = string.Format("<QueryList><Query Id=\"0\" Path=\"{0}\"><Select Path=\"{0}\">*[System[TimeCreated[timediff(@SystemTime) &lt;={1}]]]</Select></Query></QueryList>",
                SecurityElement.Escape(itemModel.Name), (DateTime.Now.Ticks - startDT.Ticks) / TimeSpan.TicksPerMillisecond);
            var elq = new EventLogQuery(itemModel.Name, PathType.LogName, query) { Session = RemoteEventLogManager.GetEventLogSession(Host) };
            reader = new EventLogReader(elq) { BatchSize = WmiUtil.DEFAULT_BLOCKSIZE };
            if (sortDirection == null)
            {
                return null;
            }

            var entries = new List<CBEventLogEntry>();
            using (reader)
            {
                for (var entry = ReadEvent(); entry != null; entry = ReadEvent())
                {
                    ThrowIfCancellationRequested();
                    entries.Add(entry);
                }
            }
            reader = null;
            SetSorted(entries, sortDirection);
            return null;
        }

        /// <summary>Sorts the entries by time (and record number) for GetNextEntry.</summary>
        private void SetSorted(List<CBEventLogEntry> entries, ListSortDirection? sortDirection)
        {
            var sorted = sortDirection == ListSortDirection.Ascending
                ? entries.OrderBy(e => e.TimeGenerated).ThenBy(e => e.RecordNumber)
                : entries.OrderByDescending(e => e.TimeGenerated).ThenByDescending(e => e.RecordNumber);
            var list = sorted.ToList();
            sortedCount = list.Count;
            drsEnumerator = list.GetEnumerator();
        }

        /// <summary>The next entry of the current iteration, or null at its end.</summary>
        protected CBEventLogEntry GetNextEntry(EventLogBaseItemModel itemModel)
        {
            if (drsEnumerator != null)
            {
                return drsEnumerator.MoveNext() ? drsEnumerator.Current : null;
            }
            if (mgmtObjEnumerator != null)
            {
                var isSecurityLog = string.Equals(itemModel.Name, "Security", StringComparison.OrdinalIgnoreCase);
                return mgmtObjEnumerator.MoveNext() ? new CBEventLogEntryEx(itemModel.Name, (ManagementObject)mgmtObjEnumerator.Current, isSecurityLog) : null;
            }
            if (reader != null)
            {
                return ReadEvent();
            }
            return null;
        }

        private CBEventLogEntry ReadEvent()
        {
            using (var record = reader.ReadEvent())
            {
                return record == null ? null : new CBEventLogEntryEx(record);
            }
        }

        /// <summary>Logs the message with the name of the log it is about.</summary>
        protected void Log(NameItemModel itemModel, Level level, string message)
        {
            Log(level, message.AppendKvp(Resources.LOG, itemModel?.Name));
        }

        /// <summary>Logs the message with one detail and the name of the log it is about.</summary>
        protected void Log(NameItemModel itemModel, Level level, string message, string key, object value)
        {
            Log(itemModel, level, message.AppendKvp(key, value));
        }

        /// <summary>
        /// Fills the entry's columns: each named group of the log's expressions that matches the
        /// entry's message gives the value of the column of that key.
        /// </summary>
        protected void ParseEntry(EventLogMonitorBaseItemModel itemModel, CBEventLogEntry entry)
        {
            if (string.IsNullOrEmpty(entry.Message))
                return;
            foreach (var regExModel in itemModel.RegExsModel)
            {
                if (!regExModel.Enabled || string.IsNullOrEmpty(regExModel.Pattern))
                    continue;
                var regex = compiledRegExs.Set(regExModel);
                foreach (Match match in regex.Matches(entry.Message))
                {
                    foreach (var name in regex.GetGroupNames())
                    {
                        var group = match.Groups[name];
                        var column = itemModel.ColumnsModel.Columns.FirstOrDefault(c => c.Key == name);
                        if (group.Success && column != null)
                            entry.AddColumn(column, group.Value);
                    }
                }
            }
        }
    }
}
