/*
 * Reads Windows event log entries for each configured log and uploads them through a remote call.
 * For each log, the remote side gives the last stored entry time (the start of the current minute
 * when there is none). Entries since then are loaded either with an EventLogReader XPath query
 * (application logs) or a WMI Win32_NTLogEvent query, parsed with regex columns, de-duplicated by
 * host and record number in a DataTable, and sorted by time then id. Download then walks the
 * sorted rows through GetNextEntry, drops entries by age, user filter and configured filters, and
 * sends the rest to MonitorLogEntriesAsync. The enumerator fields and isSecurityLog carry per-log
 * state between these methods and are reset in Download's finally.
 */
extern alias eventing;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Collections.Generic;
using System.Data;
using eventing::System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerAgent
{
    public class EventLogsMonitorController : IExecuteAsync, IDisposable, IBaseLogger
    {
        /// <summary>
        /// DataTable column names. Their order matters: GetNextEntry reads the entry by column
        /// index 2, which must stay ENTRY_COLUMN.
        /// </summary>
        private static readonly string ID_COLUMN = "recordNumber";
        private static readonly string DATE_TIME_COLUMN = "dateTime";
        private static readonly string ENTRY_COLUMN = "entry";

        private XPlatformShared.Logger logger;
        private CancellationTokenSource cts;

        private ConnectionData cd;
        private TemplateModel templateModel;
        private EventLogMonitorModel typeModel;

        /// <summary>
        /// WMI scope and result enumerator, used only by the non-application path; both are cleared
        /// at the end of InitializeEntryIteration and again in Download's finally.
        /// </summary>
        private ManagementScope ms = null;
        private ManagementObjectCollection.ManagementObjectEnumerator mgmtObjEnumerator = null;

        /// <summary>
        /// Enumerator over the sorted DataRow array built by InitializeEntryIteration; GetNextEntry
        /// reads entries from it.
        /// </summary>
        private System.Collections.IEnumerator drsEnumerator = null;

        /// <summary>
        /// Set by ExecuteAsync before each log, passed to the WMI entry constructor, and reset to
        /// false in Download's finally.
        /// </summary>
        private bool isSecurityLog = false;

        /// <summary>
        /// Created on first use in ParseEntry and kept for the controller's lifetime, so every log
        /// shares it.
        /// </summary>
        private Dictionary<string, System.Text.RegularExpressions.Regex> compiledRegExs = null;

        /// <summary>
        /// Lower-cased user names, null until Initialize completes; a null list makes IncludeUser
        /// call Initialize again.
        /// </summary>
        private List<string> IncludeUsers = null;

        private List<string> ExcludeUsers = null;

        /// <summary>
        /// Passed to IsADUserValid on every check and kept across logs.
        /// </summary>
        readonly Dictionary<string, bool> userHash = new Dictionary<string, bool>();

        /// <summary>
        /// Fetched on first need; while it stays null, each later call tries again.
        /// </summary>
        DirectoryEntry DefaultDirectoryEntry = null;
        private ServerManagerLibrary.HelloResponseModel m;

        /// <summary>
        /// cd supplies the remote proxy (roap) and object id (oid) for both remote calls; m
        /// supplies the entry filters; cts is checked throughout the read loops.
        /// </summary>
        public EventLogsMonitorController(ConnectionData cd, ServerManagerLibrary.HelloResponseModel m, TemplateModel templateModel, EventLogMonitorModel typeModel, XPlatformShared.Logger logger, CancellationTokenSource cts)
        {
            this.cd = cd;
            this.m = m;
            this.templateModel = templateModel;
            this.typeModel = typeModel;
            this.logger = logger;
            this.cts = cts;
        }

        private void ThrowIfCancellationRequested()
        {
            this.cts.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Releases references and disposes the WMI enumerator if one is still open; the logger and
        /// token source it was given are dropped but not disposed.
        /// </summary>
        public void Dispose()
        {
            this.logger = null;
            this.cts = null;
            this.cd = null;
            this.templateModel = null;
            this.typeModel = null;
            this.ms = null;
            if (mgmtObjEnumerator != null)
            {
                mgmtObjEnumerator.Dispose();
                mgmtObjEnumerator = null;
            }
            this.drsEnumerator = null;
        }

        /// <summary>
        /// Processes the configured logs one after another, awaiting each, then forces a garbage
        /// collection once all logs are done.
        /// </summary>
        public async Task ExecuteAsync()
        {
            foreach (var i in this.typeModel.ItemModels)
            {
                // Must be set before DownloadLog, because Download's finally resets it to false
                // after every log.
                this.isSecurityLog = i.Name == I18NResources.EVENT_LOG_SECURITY;
                await DownloadLog(i);
            }
            GC.Collect();
        }

        private void Log(EventLogBaseItemModel itemModel, Level level, string message)
        {
            this.logger.Log(level, this.GetType().Name + "/" + this.templateModel + "/" + itemModel + ": " + message);
        }

        /// <summary>
        /// Wraps one key/value pair in a dictionary and routes the text through the public
        /// Log(level, message).
        /// </summary>
        private void Log(EventLogBaseItemModel itemModel, Level level, string message, string key, object value)
        {
            var kvps = new Dictionary<string, object>();
            kvps.Add(key, value);
            Log(level, this.GetType().Name + "/" + this.templateModel + "/" + itemModel + ": " + message + "  " + System.Collections.Generic.DictionaryExtensions.ToLine(kvps));
        }

        /// <summary>
        /// The public overloads satisfy IBaseLogger; Initialize and IncludeUser pass this.Log as a
        /// callback to the directory helpers.
        /// </summary>
        public void Log(Level level, string message)
        {
            this.logger.Log(level, this.GetType().Name + "/" + this.templateModel + ": " + message);
        }

        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message + "  " + kvps.ToLine());
        }

        /// <summary>
        /// A progress line is written after every 1000 newly added rows.
        /// </summary>
        protected const int MESSAGE_OUTPUT_FREQ = 1000;

        /// <summary>
        /// A zero-ticks time means no earlier entry is known; it is replaced by now truncated to
        /// the minute, so 14:37:52 becomes 14:37:00 and only entries from that minute on are read.
        /// </summary>
        private DateTime GetStartDT(EventLogMonitorItemModel itemModel, DateTime lastEntryDT)
        {
            if (lastEntryDT.Ticks == 0)
            {
                var ndt = DateTime.Now;
                ndt = new DateTime(ndt.Year, ndt.Month, ndt.Day, ndt.Hour, ndt.Minute, 0);
                lastEntryDT = ndt;
            }

            Log(itemModel, Level.Info, "Uploading entries since " + lastEntryDT.ToString() + "...");
            return lastEntryDT;
        }

        /// <summary>
        /// Builds the optional filter list, fetches the start time remotely, runs Download and
        /// records the outcome on a per-log result model.
        /// </summary>
        private async Task DownloadLog(EventLogMonitorItemModel itemModel)
        {
            var itemRM = new EventLogConsolidationItemResultModel(itemModel.Name);
            try
            {
                List<FilterExecuter<CBEventLogEntry>> fes = null;
                // fes stays null when there are no filters, which Download treats as accept-all;
                // an empty list would instead reject every entry.
                if (this.m.Filters != null && this.m.Filters.Count > 0)
                {
                    foreach (var f in this.m.Filters)
                    {
                        if (fes == null)
                        {
                            fes = new List<FilterExecuter<CBEventLogEntry>>();
                        }
                        Log(itemModel, Level.Info, "Adding filter.  " + Resources.FILTER + ": " + f);
                        var fe = new FilterExecuter<CBEventLogEntry>(f);
                        fes.Add(fe);
                    }
                }

                Log(itemModel, Level.Info, "Reading...");

                // The remote side returns the newest stored entry time for this template and log;
                // default(DateTime) is turned into a start time by GetStartDT.
                DateTime dt = (DateTime)await cd.roap.InvokeMethodAsync(cd.oid, "GetLastEventLogEntryDateTime", new object[] { this, templateModel.Id, itemModel.Name }, null, null);
                dt = GetStartDT(itemModel, dt);
                itemRM.DownloadFromDT = dt;
                await Download(cd, itemModel, itemRM, dt, fes);

                itemRM.SetDownloadMessage();
                Log(itemModel, Level.Info, itemRM.Message);
            }
            catch (Exception e)
            {
                // With IgnoreNotFoundErrors set, a missing log is left out and the loop goes on to
                // the next log. Every other exception is recorded on the result and logged, and the
                // loop goes on to the next log.
                if (e is eventing::System.Diagnostics.Eventing.Reader.EventLogNotFoundException)
                {
                    if (this.typeModel.IgnoreNotFoundErrors)
                    {
                        return;
                    }
                }
                itemRM.Exception = e.InnerException != null ? e.InnerException : e;
                Log(itemModel, Level.Error, itemRM.Exception.Message + "\r\n" + e.StackTrace);
            }
        }

        static readonly string DUPLICATE_ERROR = "{0}  {1}: {2}\r\n{3}:\r\n\r\n{4}\r\n\r\n{5}:\r\n\r\n{6}";

        /// <summary>
        /// Loads and sorts the log rows, walks them, counts downloaded, duplicate, filtered and
        /// written entries, uploads the kept ones in one call and sets the result message.
        /// </summary>
        private async Task<DateTime?> Download(ConnectionData cd, EventLogMonitorItemModel itemModel, EventLogConsolidationItemResultModel itemRM, DateTime startDT, List<FilterExecuter<CBEventLogEntry>> fes)
        {
            try
            {
                var dtEnd = this.InitializeEntryIteration(itemModel, startDT);

                // InitializeEntryIteration returns early on cancellation without building the row
                // enumerator; this check turns that into an OperationCanceledException, which
                // DownloadLog records on the result.
                if (this.cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException(Resources.CANCELED);
                }

                CBEventLogEntry entry = null;
                CBEventLogEntry lastEntry = null;
                int count = 0;
                List<CBEventLogEntry> entries = new List<CBEventLogEntry>();
                while ((entry = GetNextEntry(itemModel)) != null)
                {
                    if (this.cts.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(Resources.CANCELED);
                    }

                    lastEntry = entry;

                    itemRM.NumberOfEntriesDownloaded++;

                    // Entries older than the start time are counted as duplicates and not added;
                    // for example, with a start of 10:00:00, an entry at 09:59:59 lands here.
                    // Entries rejected by FilterUser are skipped without being counted.
                    if (entry.DateTime.Ticks < startDT.Ticks)
                    {
                        itemRM.NumberOfDuplicateEntriesDownloaded++;
                    }
                    else if (this.FilterUser(entry))
                    {
                        continue;
                    }
                    else
                    {
                        // An entry is kept if any one filter matches; with no filter list, every
                        // remaining entry is kept.
                        if (fes != null)
                        {
                            bool include = false;
                            foreach (var fe in fes)
                            {
                                if (fe.IsMatch(entry))
                                {
                                    include = true;
                                    break;
                                }
                            }
                            if (!include)
                            {
                                itemRM.NumberOfEntriesFiltered++;
                                continue;
                            }
                        }
                        entries.Add(entry);
                        itemRM.NumberOfEntriesWritten++;
                        count++;
                    }
                }

                // Include last entry, if not already included.
                if (lastEntry != null && !entries.Contains(lastEntry))
                {
                    // Rows arrive sorted by time then id, so lastEntry is the newest entry read.
                    // It is added even when it was counted as a duplicate or was rejected by a
                    // user or entry filter, and it adds one to the written count. When it was
                    // already added, Contains finds the same object.
                    entries.Add(lastEntry);
                    itemRM.NumberOfEntriesWritten++;
                    count++;
                }

                Log(itemModel, Level.Info, "Uploading " + count + " entries...");

                // Sends the start time, the total downloaded count and all kept entries in one
                // call; the token source is passed so the upload can observe cancellation.
                await cd.roap.InvokeMethodAsync(cd.oid, "MonitorLogEntriesAsync", new object[] { this, this.templateModel.Id, itemModel.Name, startDT, itemRM.NumberOfEntriesDownloaded, entries.ToArray() }, null, this.cts);
                entries.Clear();

                var kvps = new Dictionary<string, object>
                {
                    { Resources.COUNT, count }
                };
                if (dtEnd != null)
                {
                    kvps.Add(Resources.TIME_RANGE, startDT + " - " + dtEnd);
                }
                else
                {
                    kvps.Add(Resources.SINCE, startDT);
                }

                itemRM.Message = Resources.EVENT_LOG_MONITOR_COMMIT + "  " + kvps.ToLine();

                return dtEnd;
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the next log starts with no
                // enumerators, no scope and isSecurityLog false.
                if (mgmtObjEnumerator != null)
                {
                    mgmtObjEnumerator.Dispose();
                    mgmtObjEnumerator = null;
                }
                this.drsEnumerator = null;
                this.ms = null;
                this.isSecurityLog = false;
            }
        }

        /// <summary>
        /// XPath condition on event age, with {0} in milliseconds; the less-than sign is written as
        /// &amp;lt; because the condition is placed inside the XML query text.
        /// </summary>
        static readonly string ID_COLUMN_QRY = "*[System[TimeCreated[timediff(@SystemTime) &lt;={0}]]]";
        /// <summary>
        /// The ${0} and ${1} tokens are filled with string.Replace, not string.Format; ${0} is the
        /// log name and ${1} the condition.
        /// </summary>
        static readonly string QUERY_FORMAT = @"<QueryList><Query Id=""0"" Path=""${0}""><Select Path=""${0}"">${1}</Select></Query></QueryList>";
        /// <summary>
        /// Reads all entries since startDT into a keyed DataTable, logs and drops duplicate ids,
        /// then sorts the rows and stores their enumerator in drsEnumerator. Application logs use
        /// EventLogReader; other logs use WMI.
        /// </summary>
        protected DateTime? InitializeEntryIteration(EventLogMonitorBaseItemModel itemModel, DateTime startDT)
        {
            DateTime? dtEnd = null;
            if (itemModel.IsApplicationLog)
            {
                // Age limit in milliseconds: a start 5 minutes ago gives 3,000,000,000 ticks, and
                // dividing by 10000 gives 300000, so the condition reads timediff(@SystemTime)
                // &lt;=300000.
                var timeSpan = new TimeSpan(DateTime.Now.Ticks - startDT.Ticks);

                var cond = string.Format(ID_COLUMN_QRY, timeSpan.Ticks / 10000);

                var queryXML = QUERY_FORMAT.Replace("${0}", itemModel.Name).Replace("${1}", cond);

                // The session and reader are disposed once the rows are copied; only the converted
                // entries held in the table outlive them.
                using (var session = RemoteEventLogManager.GetEventLogSession(null))
                {
                    var elq = new EventLogQuery(itemModel.Name, PathType.LogName, queryXML);
                    elq.Session = session;

                    using (var reader = new EventLogReader(elq))
                    {
                        reader.BatchSize = WmiUtil.DEFAULT_BLOCKSIZE;

                        // Build expensive DataTable so we can keep just one copy of each log entry in memory.
                        DataTable dt = new DataTable();
                        DataColumn id = dt.Columns.Add(ID_COLUMN, typeof(ulong));
                        dt.PrimaryKey = new DataColumn[] { id };
                        dt.Columns.Add(DATE_TIME_COLUMN, typeof(DateTime));
                        dt.Columns.Add(ENTRY_COLUMN, typeof(CBEventLogEntry));

                        int progress = 0;
                        int rowCount = 0;
                        // Caches shared by every record converted in this read, created anew for
                        // each call.
                        Dictionary<int, string> templateHash = new Dictionary<int, string>();
                        Dictionary<string, string> messagehash = new Dictionary<string, string>();
                        var winLogEntry = reader.ReadEvent();
                        while (winLogEntry != null)
                        {
                            var logEntry = new CBEventLogEntryEx(winLogEntry, templateHash, messagehash);

                            // The record is disposed straight after conversion, so ParseEntry and
                            // the table work only with logEntry.
                            winLogEntry.Dispose();

                            this.ParseEntry(itemModel, logEntry);

                            // Add to table.
                            // Unique id is combination of log entry record number and host hashcode.
                            ulong rowID = ((ulong)logEntry.Host.GetHashCode() << 32) | logEntry.RecordNumber;
                            // The id puts the Host hash in the upper 32 bits and the record number
                            // in the lower ones; for example, hash 0x12345678 and record 42 give
                            // 0x123456780000002A.
                            if (!dt.Rows.Contains(rowID))
                            {
                                dt.Rows.Add(rowID, logEntry.DateTime, logEntry);
                                rowCount++;
                                progress++;
                                if (progress == MESSAGE_OUTPUT_FREQ)
                                {
                                    Log(itemModel, Level.Info, Resources.EVENT_LOG_MONITOR_DOWNLOADED, Resources.COUNT, rowCount);
                                    progress = 0;
                                }
                            }
                            else
                            {
                                // Record dup records
                                // The duplicate log entry could contain info about a host that isn't included in the duplicate.
                                // You can't rely on log order ... entries aren't guaranteed to be ordered by ID.
                                var existingRow = dt.Rows.Find(rowID);
                                // The first row with an id is kept; a later entry with the same id
                                // is only logged, together with the stored one, and is not added.
                                if (existingRow != null)
                                {
                                    var existingEntry = (CBEventLogEntry)existingRow[ENTRY_COLUMN];
                                    Log(itemModel, Level.Warning, string.Format(DUPLICATE_ERROR, Resources.EVT_DOWNLOAD_DUPLICATE_ENTRY_ERROR, Resources.ID, logEntry.RecordNumber, Resources.EXISTING, existingEntry, Resources.DUPLICATE, logEntry));
                                }
                            }

                            if (this.cts.IsCancellationRequested)
                            {
                                // On cancellation, drsEnumerator is left unset and Download's next
                                // check throws.
                                return dtEnd;
                            }
                            winLogEntry = reader.ReadEvent();
                        }

                        if (dt.Rows.Count > 1)
                        {
                            Log(itemModel, Level.Info, "Sorting " + dt.Rows.Count + " entries...");
                        }

                        // Must order resulting DataRow[] after filtering.
                        // Order by both dateTime and ID.
                        // If sorted by more than one column, the ID must be last.
                        DataRow[] dr = dt.Select("", DATE_TIME_COLUMN + " asc, " + ID_COLUMN + " asc", DataViewRowState.CurrentRows);
                        // Set only after the whole log has been read and sorted.
                        drsEnumerator = dr.GetEnumerator();
                    }
                }
            }
            else
            {
                // WMI scope on the local host; GetEnumerator runs its query against it.
                this.ms = WmiUtil.GetManagementScope(NetworkUtil.LocalHostName, null, null, null, null);

                // Fills mgmtObjEnumerator, which the loop below drains.
                dtEnd = GetEnumerator(itemModel, startDT);

                try
                {
                    // Build expensive DataTable so we can keep just one copy of each log entry in memory.
                    DataTable dt = new DataTable();
                    DataColumn id = dt.Columns.Add(ID_COLUMN, typeof(ulong));
                    dt.PrimaryKey = new DataColumn[] { id };
                    dt.Columns.Add(DATE_TIME_COLUMN, typeof(DateTime));
                    dt.Columns.Add(ENTRY_COLUMN, typeof(CBEventLogEntry));
                    int progress = 0;
                    int rowCount = 0;

                    while (this.mgmtObjEnumerator.MoveNext())
                    {
                        CBEventLogEntryEx logEntry;
                        // Each WMI object is disposed as soon as its data is copied into the
                        // entry.
                        using (var mo = (ManagementObject)mgmtObjEnumerator.Current)
                        {
                            logEntry = new CBEventLogEntryEx(itemModel.Name, mo, this.isSecurityLog);
                        }

                        this.ParseEntry(itemModel, logEntry);

                        // Add to table.
                        // Unique id is combination of log entry record number and host hashcode.
                        ulong rowID = ((ulong)logEntry.Host.GetHashCode() << 32) | logEntry.RecordNumber;
                        // Same host-and-record id and duplicate handling as the application-log
                        // path.
                        if (!dt.Rows.Contains(rowID))
                        {
                            dt.Rows.Add(rowID, logEntry.DateTime, logEntry);
                            rowCount++;
                            progress++;
                            if (progress == MESSAGE_OUTPUT_FREQ)
                            {
                                Log(itemModel, Level.Info, "Downloaded " + rowCount + " events...");
                                progress = 0;
                            }
                        }
                        else
                        {
                            // Record dup records
                            // The duplicate log entry could contain info about a host that isn't included in the duplicate.
                            // You can't rely on log order ... entries aren't guaranteed to be ordered by ID.
                            var existingRow = dt.Rows.Find(rowID);
                            if (existingRow != null)
                            {
                                var existingEntry = (CBEventLogEntry)existingRow[ENTRY_COLUMN];
                                Log(itemModel, Level.Warning, string.Format(DUPLICATE_ERROR, Resources.EVT_DOWNLOAD_DUPLICATE_ENTRY_ERROR, Resources.ID, logEntry.RecordNumber, Resources.EXISTING, existingEntry, Resources.DUPLICATE, logEntry));
                            }
                        }

                        if (this.cts.IsCancellationRequested)
                        {
                            return dtEnd;
                        }
                    }

                    if (dt.Rows.Count > 1)
                    {
                        Log(itemModel, Level.Info, "Sorting " + dt.Rows.Count + " entries...");
                    }
                    else if (Logger.Instance.LogDebug)
                    {
                        Log(itemModel, Level.Debug, "No entries downloaded");
                    }

                    // Must order resulting DataRow[] after filtering.
                    // Order by both dateTime and ID.
                    // If sorted by more than one column, the ID must be last.
                    DataRow[] dr = dt.Select("", DATE_TIME_COLUMN + " asc, " + ID_COLUMN + " asc", DataViewRowState.CurrentRows);
                    // From here on, Download reads the sorted rows through GetNextEntry.
                    this.drsEnumerator = dr.GetEnumerator();
                }
                finally
                {
                    // Disposes the forward-only WMI enumerator once its rows are copied; this also
                    // runs on the early cancellation return and on exceptions.
                    this.ms = null;
                    if (this.mgmtObjEnumerator != null)
                    {
                        this.mgmtObjEnumerator.Dispose();
                        this.mgmtObjEnumerator = null;
                    }
                }
            }

            return dtEnd;
        }

        /// <summary>
        /// Builds and starts a WMI query for the log's entries generated at or after startDT and
        /// stores the result enumerator in mgmtObjEnumerator.
        /// </summary>
        private DateTime? GetEnumerator(EventLogBaseItemModel itemModel, DateTime startDT)
        {
            var dtEnd = (DateTime?)null;

            // TimeGenerated is compared as a DMTF string in UTC: fourteen digits for the date and
            // time, six zero microsecond digits and a +000 offset.
            string query = "Select * from Win32_NTLogEvent Where Logfile = '" + WmiUtil.Escape(itemModel.Name) + "' and TimeGenerated >= '" + startDT.ToUniversalTime().ToString("yyyyMMddHHmmss.000000+000") + "'";

            if (Logger.Instance.LogDebug)
            {
                Log(itemModel, Level.Debug, "WMI Command: " + query);
            }

            var selectQuery = new SelectQuery(query);

            var mos = new ManagementObjectSearcher(this.ms, selectQuery);
            mos.Options.BlockSize = WmiUtil.DEFAULT_BLOCKSIZE;
            // Semisynchronous, forward-only retrieval in blocks; with Rewindable false, the
            // results can be walked only once, which is why InitializeEntryIteration copies them
            // into a table.
            mos.Options.DirectRead = false;
            mos.Options.EnumerateDeep = false;
            mos.Options.ReturnImmediately = true;
            mos.Options.Rewindable = false;
            mos.Options.UseAmendedQualifiers = false;

            if (this.cts.IsCancellationRequested)
            {
                throw new OperationCanceledException(Resources.CANCELED);
            }

            if (dtEnd != null)
            {
                Log(itemModel, Level.Info, "Requesting entries between " + startDT.ToDisplayString() + " and " + ((DateTime)dtEnd).ToDisplayString() + "...");
            }
            else
            {
                Log(itemModel, Level.Info, "Requesting entries since " + startDT.ToDisplayString() + "...");
            }

            // Get runs the query; the enumerator lives in the field until InitializeEntryIteration
            // disposes it.
            this.mgmtObjEnumerator = mos.Get().GetEnumerator();

            return dtEnd;
        }

        /// <summary>
        /// Returns the next entry from the WMI enumerator if one is open, otherwise from the sorted
        /// rows; null ends Download's loop.
        /// </summary>
        private CBEventLogEntry GetNextEntry(EventLogMonitorBaseItemModel itemModel)
        {
            CBEventLogEntry rv = null;

            if (mgmtObjEnumerator != null)
            {
                if (mgmtObjEnumerator.MoveNext())
                {
                    using (var mo = (ManagementObject)mgmtObjEnumerator.Current)
                    {
                        rv = new CBEventLogEntryEx(itemModel.Name, mo, this.isSecurityLog);
                    }
                    this.ParseEntry(itemModel, rv);
                }
                return rv;
            }
            else if (this.drsEnumerator != null)
            {
                if (this.drsEnumerator.MoveNext())
                {
                    // Column index 2 is ENTRY_COLUMN; the regex columns are applied again to the
                    // stored entry as it is handed out.
                    rv = (CBEventLogEntry)((System.Data.DataRow)this.drsEnumerator.Current)[2];
                    this.ParseEntry(itemModel, rv);
                }
                return rv;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Runs each enabled regex of the log model over the entry's message and stores every
        /// captured group whose name maps to a configured column.
        /// </summary>
        private void ParseEntry(EventLogMonitorBaseItemModel model, CBEventLogEntry entry)
        {
            foreach (var regExModel in model.RegExsModel.Items)
            {
                if (regExModel.Enabled)
                {
                    if (this.compiledRegExs == null)
                    {
                        this.compiledRegExs = new Dictionary<string, Regex>();
                    }
                    // The shared dictionary is handed to Set together with the regex model, and
                    // the Regex it returns is run on the message.
                    var matches = compiledRegExs.Set(regExModel).Matches(entry.Message);
                    foreach (Match match in matches)
                    {
                        foreach (Group g in match.Groups)
                        {
                            // Group 0 is the Match itself, so only the capture groups reach
                            // AddColumn; groups that took no part in the match still pass, with an
                            // empty Value.
                            if (!(g is Match)) // Match is a subclass of Group and we don't want to log those as the subgroups in a match will show up as groups.
                            {
                                this.AddColumn(model.ColumnsModel, entry, g);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The group's name is looked up as a column key; groups without a matching column are
        /// ignored.
        /// </summary>
        private void AddColumn(ColumnsModel columnsModel, BaseEntry entry, System.Text.RegularExpressions.Group group)
        {
            var column = columnsModel.GetFromKey(group.Name);
            if (column == null)
            {
                return;
            }

            entry.AddColumn(column, group.Value);
        }

        /// <summary>
        /// Returns true when the entry must be dropped: only entries with a string ACCOUNT_NAME
        /// value that IncludeUser rejects. Entries without that column are kept.
        /// </summary>
        private bool FilterUser(CBEventLogEntry e)
        {
            if (e.ColumnValueModels != null && e.ColumnValueModels.Count > 0 && e.ColumnValueModels.ContainsKey("ACCOUNT_NAME"))
            {
                string userColumn = e.ColumnValueModels["ACCOUNT_NAME"]?.Value as string;
                if (userColumn != null)
                {
                    if (!IncludeUser(this.userHash, userColumn))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the lower-cased include and exclude lists from the template's user filters,
        /// expanding each item through the directory when AD validation is on.
        /// </summary>
        void Initialize()
        {
            var model = this.templateModel.TypeModel as LogMonitorModel;
            if (model == null)
            {
                return;
            }
            ThrowIfCancellationRequested();

            var includeNames_ = new List<string>();
            var excludeNames_ = new List<string>();
            if (model.UserFiltersModel.ValidateADUsers)
            {
                if (this.DefaultDirectoryEntry == null)
                {
                    this.DefaultDirectoryEntry = DirectoryEntryExtensions.GetDefaultDirectoryEntry(this.Log);
                }
                // Returning here leaves both lists null, so IncludeUser calls Initialize again on
                // its next check.
                if (this.DefaultDirectoryEntry == null)
                {
                    return;
                }
                foreach (var i in model.UserFiltersModel.IncludeUsers.Items)
                {
                    ThrowIfCancellationRequested();
                    var ii = DirectoryEntryExtensions.GetUserList(DefaultDirectoryEntry, i, this.Log);
                    if (ii != null)
                    {
                        includeNames_.AddRange(ii);
                    }
                }
                foreach (var i in model.UserFiltersModel.ExcludeUsers.Items)
                {
                    ThrowIfCancellationRequested();
                    var ii = DirectoryEntryExtensions.GetUserList(DefaultDirectoryEntry, i, this.Log);
                    if (ii != null)
                    {
                        excludeNames_.AddRange(ii);
                    }
                }
            }
            else
            {
                includeNames_.AddRange(model.UserFiltersModel.IncludeUsers.Items);
                excludeNames_.AddRange(model.UserFiltersModel.ExcludeUsers.Items);
            }

            // Lower-cased so that the checks in IncludeUser, which lower-case the user too, ignore
            // case.
            this.IncludeUsers = includeNames_.ConvertAll(i => i.ToLower());
            this.ExcludeUsers = excludeNames_.ConvertAll(i => i.ToLower());
        }

        /// <summary>
        /// Decides whether a user passes: a non-empty include list wins, and a user found in it can
        /// still be removed by the exclude list. For example, with include [user1, user2] and
        /// exclude [user2], USER1 passes, user2 fails and user3 fails.
        /// </summary>
        private bool IncludeUser(Dictionary<string, bool> userHash, string user)
        {
            // Initialize can leave the lists null, so this check may run it on every call.
            if (this.IncludeUsers == null || this.ExcludeUsers == null)
            {
                Initialize();
            }
            var emMonitorModel = this.templateModel.TypeModel as LogMonitorModel;
            if (emMonitorModel == null)
            {
                // Without a LogMonitorModel, every non-empty user is rejected, while an empty user
                // name still passes.
                return false;
            }
            if (string.IsNullOrEmpty(user))
            {
                return true;
            }
            user = user.ToLower();

            // With AD validation on, a missing directory entry or a user that fails validation
            // rejects the user before the lists are consulted.
            if (emMonitorModel.UserFiltersModel.ValidateADUsers)
            {
                if (this.DefaultDirectoryEntry == null)
                {
                    this.DefaultDirectoryEntry = DirectoryEntryExtensions.GetDefaultDirectoryEntry(this.Log);
                }
                if (this.DefaultDirectoryEntry == null)
                {
                    return false;
                }

                if (!DirectoryEntryExtensions.IsADUserValid(DefaultDirectoryEntry, userHash, user))
                {
                    if (Logger.Instance.LogDebug)
                    {
                        Log(Level.Debug, Resources.USER_FILTER_EXCLUDING.AppendKvp(Resources.USER, user));
                    }
                    return false;
                }
            }

            if (this.IncludeUsers != null && this.IncludeUsers.Count > 0)
            {
                bool include = this.IncludeUsers.Contains(user);
                if (include)
                {
                    if (this.ExcludeUsers != null && this.ExcludeUsers.Count > 0)
                    {
                        include = this.ExcludeUsers.Contains(user) == false;
                    }
                }

                if (include)
                {
                    if (Logger.Instance.LogDebug)
                    {
                        Log(Level.Debug, Resources.USER_FILTER_INCLUDING.AppendKvp(Resources.USER, user));
                    }
                }
                return include;
            }
            else if (this.ExcludeUsers != null && this.ExcludeUsers.Count > 0)
            {
                // With only an exclude list, any user not in it passes.
                var exclude = this.ExcludeUsers.Contains(user);
                if (exclude)
                {
                    if (Logger.Instance.LogDebug)
                    {
                        Log(Level.Debug, Resources.USER_FILTER_EXCLUDING.AppendKvp(Resources.USER, user));
                    }
                }
                return exclude == false;
            }
            else
            {
                // With neither list holding names, every user passes.
                return true;
            }
        }
    }
}
