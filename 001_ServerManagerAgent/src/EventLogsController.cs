/*
 * Reads entries from the local Windows event logs named in typeModel and sends them to the remote
 * side through cd.roap, one log after another. ExecuteAsync calls DownloadLog for each item.
 * DownloadLog asks the remote side for the last saved entry time, works out a start time, then
 * calls Download once, or once per fixed time window when batching. Download has
 * InitializeEntryIteration load every entry in range into a DataTable keyed by host and record
 * number and sorted newest first, then drains it through GetNextEntry, counts and filters entries,
 * and uploads the rest. The enumerator fields, ms and isSecurityLog are state shared by these
 * calls and are reset in Download's finally, so downloads must not overlap.
 */
extern alias eventing;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using eventing::System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerAgent
{
    /// <summary>
    /// Watching Event Logs.
    /// </summary>
    public class EventLogsController : IExecuteAsync, IDisposable, IBaseLogger
    {
        private Logger logger;
        private CancellationTokenSource cts;
        private ConnectionData cd;
        private TemplateModel templateModel;
        private EventLogConsolidationModel typeModel;
        /// <summary>
        /// WMI scope for the local host, set only on the non-application path of
        /// InitializeEntryIteration and used by GetEnumerator to run its query.
        /// </summary>
        private ManagementScope ms;
        /// <summary>
        /// Live WMI result enumerator; GetNextEntry reads from it first whenever it is non-null,
        /// and falls back to drsEnumerator otherwise.
        /// </summary>
        private ManagementObjectCollection.ManagementObjectEnumerator mgmtObjEnumerator;
        /// <summary>
        /// Number of newly added rows between two progress log lines while reading.
        /// </summary>
        protected const int MESSAGE_OUTPUT_FREQ = 1000;
        /// <summary>
        /// Largest entry count sent as an array in one SaveEventLogEntriesAsync call; a larger set
        /// goes through Upload as a compressed file.
        /// </summary>
        protected const int MAX_ARRAY_SIZE = 500;
        /// <summary>
        /// Column names of the DataTable used to drop repeated records and to sort by time.
        /// </summary>
        private static readonly string ID_COLUMN = "recordNumber";
        private static readonly string DATE_TIME_COLUMN = "dateTime";
        private static readonly string ENTRY_COLUMN = "entry";
        /// <summary>
        /// Enumerator over the sorted DataRow array built by InitializeEntryIteration, which is the
        /// usual source for GetNextEntry.
        /// </summary>
        private IEnumerator drsEnumerator;
        /// <summary>
        /// Passed to CBEventLogEntryEx when entries are built from WMI objects.
        /// </summary>
        private bool isSecurityLog = false;
        /// <summary>
        /// Regex cache, created on first use in ParseEntry and kept for the life of the controller,
        /// so each pattern is looked up once across all logs.
        /// </summary>
        private Dictionary<string, Regex> compiledRegExs;
        /// <summary>
        /// Source of filter models, looked up by an item's FilterId.
        /// </summary>
        private HelloResponseModel m;

        /// <summary>
        /// Only stores references; nothing is queried until ExecuteAsync runs.
        /// </summary>
        public EventLogsController(ConnectionData cd, HelloResponseModel m, TemplateModel templateModel, EventLogConsolidationModel typeModel, Logger logger, CancellationTokenSource cts)
        {
            this.cd = cd;
            this.m = m;
            this.templateModel = templateModel;
            this.typeModel = typeModel;
            this.logger = logger;
            this.cts = cts;
        }

        /// <summary>
        /// Drops the held references and disposes any WMI enumerator still open.
        /// </summary>
        public void Dispose()
        {
            logger = null;
            cts = null;
            cd = null;
            templateModel = null;
            typeModel = null;
            ms = null;

            mgmtObjEnumerator?.Dispose();
            mgmtObjEnumerator = null;

            drsEnumerator = null;
        }

        /// <summary>
        /// Downloads all the event logs in the model. Serially.
        /// </summary>
        public async Task ExecuteAsync()
        {
            // DownloadLog catches every exception itself, so a failing log does not stop the loop
            // from going on to the next item.
            foreach (var i in typeModel.ItemModels)
            {
                isSecurityLog = (i.Name == I18NResources.EVENT_LOG_SECURITY);
                await DownloadLog(i);
            }

            GC.Collect();
        }

        /// <summary>
        /// Log item level.
        /// </summary>
        private void Log(EventLogBaseItemModel itemModel, Level level, string message)
        {
            // Prefix is class, template, then item, so every item line can be traced to its log.
            logger.Log(level, $"{nameof(EventLogsController)}/{templateModel}/{itemModel}: {message}");
        }

        private void Log(EventLogBaseItemModel itemModel, Level level, string message, string key, object value)
        {
            // The single pair is wrapped in a dictionary so ToLine formats it the same way as the
            // multi-pair overload.
            var h = new Dictionary<string, object>();
            h.Add(key, value);
            Log(level, $"{nameof(EventLogsController)}/{templateModel}/{itemModel}: {message}  {h.ToLine()}");
        }

        /// <summary>
        /// Log template level, for debugging purposes.
        /// </summary>
        public void Log(Level level, string message)
        {
            logger.Log(level, $"{nameof(EventLogsController)}/{templateModel}: {message}");
        }

        /// <summary>
        /// The formatted pairs go after two spaces, then through the template-level prefix.
        /// </summary>
        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, message + "  " + kvps.ToLine());
        }

        /// <summary>
        /// If last entry date-time is 1/1/0001, indicating a first time download, sets it to one hour ago,
        /// or to the start of the initial download days if any are configured.  Otherwise keeps it.
        /// </summary>
        private DateTime GetStartDT(EventLogConsolidationItemModel itemModel, DateTime lastEntryDT)
        {
            // Zero ticks is DateTime.MinValue. With InitialDownloadDays 0 and the clock at 10:30,
            // the start becomes 09:30 that day.
            if (lastEntryDT.Ticks == 0)
            {
                var initialDays = itemModel.InitialDownloadDays;

                if (initialDays == 0)
                {
                    lastEntryDT = DateTime.Now.AddHours(-1);
                }
                else
                {
                    lastEntryDT = DateTimeExtensionsEx.GetMinimumTicks(initialDays);
                }
            }

            // Logged for first and later runs alike, showing where reading will begin.
            Log(itemModel, Level.INFO, Resources.UPLOADING.AppendKvp(Resources.SINCE, lastEntryDT));
            return lastEntryDT;
        }

        private async Task DownloadLog(EventLogConsolidationItemModel itemModel)
        {
            // Collects counters, the final message and any exception for this one log.
            var itemRM = new EventLogConsolidationItemResultModel(itemModel.Name);

            try
            {
                FilterModel fm = null;
                FilterExecuter<CBEventLogEntry> fe = null;

                // FilterId is nullable; a null id makes the lifted comparison false, so no filter
                // is looked up.
                if (itemModel.FilterId > 0)
                {
                    fm = m.GetFilterModel(itemModel.FilterId.Value);

                    // An id with no matching model leaves fe null and the log is read unfiltered.
                    if (fm != null)
                    {
                        fe = new FilterExecuter<CBEventLogEntry>(fm);
                    }
                }

                if (fm != null)
                {
                    Log(itemModel, Level.INFO, Resources.READING.AppendKvp(Resources.FILTER, fm.Name));
                }
                else
                {
                    Log(itemModel, Level.INFO, Resources.READING);
                }

                //
                // Get the start date-time
                //

                var lastEntryDT = (DateTime)await cd.roap.InvokeMethodAsync(cd.oid, "GetLastEventLogEntryDateTime", new object[] { this, templateModel.Id, itemModel.Name }, null, null);
                // The remote call returned the time of the last entry already saved for this
                // template and log; GetStartDT replaces a zero value with a real start.
                lastEntryDT = GetStartDT(itemModel, lastEntryDT);
                // Recorded so the result shows where this run began.
                itemRM.DownloadFromDT = lastEntryDT;

                //
                // Download.
                //

                Exception batchException = null;

                // With BatchHours set, each Download covers one window and returns its end, which
                // becomes the next start, until the start passes itemRM.StartTime. Example: start
                // 08:00, two hours, StartTime 13:00 gives windows 08–10, 10–12 and 12–14, then
                // 14:00 ends the loop. Without BatchHours, or without Batch, one unbounded
                // download is made.
                if (itemModel.Batch)
                {
                    if (itemModel.BatchHours.HasValue)
                    {
                        var timeSpan = TimeSpan.FromHours(itemModel.BatchHours.Value);

                        while (lastEntryDT <= itemRM.StartTime)
                        {
                            // Cancellation between windows throws past the inner catch to the
                            // outer one.
                            cts.Token.ThrowIfCancellationRequested();

                            try
                            {
                                var dtEnd = await Download(cd, itemModel, itemRM, lastEntryDT, fe, timeSpan);

                                // A null end means the pass was not windowed; application logs
                                // always return null, so they finish after one pass.
                                if (!dtEnd.HasValue)
                                {
                                    break;
                                }

                                lastEntryDT = dtEnd.Value;
                            }
                            catch (Exception e)
                            {
                                // Kept instead of thrown so the steps below can test it: clearing
                                // is skipped and the exception is rethrown afterwards.
                                batchException = e;
                                break;
                            }
                        }
                    }
                    else
                    {
                        await Download(cd, itemModel, itemRM, lastEntryDT, fe);
                    }
                }
                else
                {
                    await Download(cd, itemModel, itemRM, lastEntryDT, fe);
                }

                //
                // Clear log, if requested.
                //

                if (batchException == null && itemModel.Clear)
                {
                    // Only reached when every download succeeded; a failure to clear is logged but
                    // does not mark the result as failed.
                    try
                    {
                        Log(itemModel, Level.DEBUG, "Clearing...");
                        var hm = new HostModel(NetworkUtil.LocalHostName);
                        RemoteEventLogManager.Clear(ms, hm, itemModel, null, this);
                        Log(itemModel, Level.INFO, "Cleared.");
                    }
                    catch (Exception e)
                    {
                        Log(itemModel, Level.ERROR, "Failed to clear. " + e.Message);
                    }
                }

                if (batchException != null)
                {
                    // Download sets Message after each successful window, so it is emptied here to
                    // keep a success text from being reported next to the error.
                    itemRM.Message = null;
                    // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the failed
                    // batch for the catch below.
                    ExceptionDispatchInfo.Capture(batchException).Throw();
                }

                itemRM.SetDownloadMessage();
                Log(itemModel, Level.INFO, itemRM.Message);
            }
            catch (Exception e)
            {
                // With IgnoreNotFoundErrors set, a missing log is left out, and ExecuteAsync goes on
                // to the next log, instead of being recorded on the result model.
                if ((e is eventing::System.Diagnostics.Eventing.Reader.EventLogNotFoundException) && typeModel.IgnoreNotFoundErrors)
                {
                    // With IgnoreNotFoundErrors set, itemRM gets no Exception, so the missing log
                    // leaves no error behind.
                    return;
                }

                // When the exception wraps another, the inner one is stored and its message
                // logged, followed by the outer stack trace.
                itemRM.Exception = e.InnerException ?? e;
                Log(itemModel, Level.ERROR, itemRM.Exception.Message + "\r\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Loads and sorts all entries in range, applies the time and filter checks, uploads what
        /// is kept, sets itemRM.Message and returns the window end, or null when the pass was
        /// unbounded.
        /// </summary>
        private async Task<DateTime?> Download(ConnectionData cd, EventLogConsolidationItemModel itemModel, EventLogConsolidationItemResultModel itemRM, DateTime startDT,
            FilterExecuter<CBEventLogEntry> fe, TimeSpan? batchTimeSpan = null)
        {
            // Set for each download, since the finally below clears it after every batch.
            isSecurityLog = (itemModel.Name == I18NResources.EVENT_LOG_SECURITY);
            try
            {
                // Every entry in range is read, deduplicated and sorted here before any is counted
                // below.
                var dtEnd = InitializeEntryIteration(itemModel, startDT, batchTimeSpan);

                // InitializeEntryIteration returns early on cancellation, so this check keeps a
                // partial set from being uploaded.
                if (cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException(Resources.CANCELED);
                }

                CBEventLogEntry entry = null;
                var batchCount = 0;
                var entries = new List<CBEventLogEntry>();

                while ((entry = GetNextEntry(itemModel)) != null)
                {
                    if (cts.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(Resources.CANCELED);
                    }

                    // Downloaded counts every entry; each one then adds to exactly one of
                    // duplicate, filtered or written.
                    itemRM.NumberOfEntriesDownloaded++;

                    // Only entries strictly older than startDT count as duplicates; an entry at
                    // exactly startDT is kept.
                    if (entry.DateTime.Ticks < startDT.Ticks)
                    {
                        itemRM.NumberOfDuplicateEntriesDownloaded++;
                        continue;
                    }

                    if ((fe != null) && !fe.IsMatch(entry))
                    {
                        itemRM.NumberOfEntriesFiltered++;
                        continue;
                    }

                    entries.Add(entry);
                    itemRM.NumberOfEntriesWritten++;
                    // batchCount counts entries kept in this call only, while
                    // NumberOfEntriesWritten adds up across all windows.
                    batchCount++;
                }

                Log(itemModel, Level.INFO, $"Uploading {batchCount} entries...");

                //
                // Upload.
                //

                if (entries.Count <= MAX_ARRAY_SIZE)
                {
                    // Up to 500 entries go in one call with the cancellation source; 501 or more
                    // go through Upload. An empty set still makes the call with an empty array.
                    await cd.roap.InvokeMethodAsync(cd.oid, "SaveEventLogEntriesAsync", new object[] { this, templateModel.Id, itemModel.Name, entries.ToArray() }, null, cts);
                }
                else
                {
                    await Upload(itemModel.Name, entries);
                }

                entries.Clear();

                //
                // Log finish.
                //

                var kvps = new Dictionary<string, object> { { Resources.COUNT, batchCount } };

                // A windowed pass reports its time range, an unbounded one only its start.
                if (dtEnd.HasValue)
                {
                    kvps.Add(Resources.TIME_RANGE, $"{startDT} - {dtEnd.Value}");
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
                // Runs on success, cancellation or error, so the next window or log starts with no
                // enumerator, no scope and isSecurityLog false.
                mgmtObjEnumerator?.Dispose();
                mgmtObjEnumerator = null;

                drsEnumerator = null;
                ms = null;
                isSecurityLog = false;
            }
        }

        /// <summary>
        /// Fills drsEnumerator with the entries of one log, newest first, and returns the window
        /// end for WMI reads that use a time span.
        /// </summary>
        protected DateTime? InitializeEntryIteration(EventLogMonitorBaseItemModel itemModel, DateTime startDT, TimeSpan? batchTimeSpan)
        {
            DateTime? batchEndDT = null;

            // Application logs are read with EventLogReader and an XPath query; batchTimeSpan is
            // not used here and the method returns null.
            if (itemModel.IsApplicationLog)
            {
                var now = DateTime.Now;
                // queryDT is the age of the start time. With start 09:30 and now 10:30 it is one
                // hour, 3,600,000 ms, and timediff keeps events created no more than that many
                // milliseconds before now.
                var queryDT = new TimeSpan(now.Ticks - startDT.Ticks);
                // The "<=" is written as "&lt;=" because the expression is embedded in the XML
                // QueryList.
                var left = $@"*[System[TimeCreated[timediff(@SystemTime) &lt;={(queryDT.Ticks / TimeSpan.TicksPerMillisecond)}]]]";
                var query = $"<QueryList><Query Id=\"0\" Path=\"{itemModel.Name}\"><Select Path=\"{itemModel.Name}\">{left}</Select></Query></QueryList>";

                using (var eventLogSession = RemoteEventLogManager.GetEventLogSession(null))
                {
                    var elq = new EventLogQuery(itemModel.Name, PathType.LogName, query);
                    elq.Session = eventLogSession;

                    using (var eventLogReader = new EventLogReader(elq))
                    {
                        // Sets how many records the reader fetches from the log at a time.
                        eventLogReader.BatchSize = WmiUtil.DEFAULT_BLOCKSIZE;

                        var dt = new DataTable();
                        var idColumn = dt.Columns.Add(ID_COLUMN, typeof(ulong));
                        dt.PrimaryKey = new[] { idColumn };
                        dt.Columns.Add(DATE_TIME_COLUMN, typeof(DateTime));
                        dt.Columns.Add(ENTRY_COLUMN, typeof(CBEventLogEntry));
                        var progress = 0;
                        var total = 0;

                        // The same two dictionaries are handed to every entry built from this
                        // reader.
                        var standardNames = new Dictionary<int, string>();
                        var customNames = new Dictionary<string, string>();

                        for (EventRecord er = eventLogReader.ReadEvent(); er != null; er = eventLogReader.ReadEvent())
                        {
                            var e = new CBEventLogEntryEx(er, standardNames, customNames);
                            er.Dispose();
                            ParseEntry(itemModel, e);

                            // The host hash fills the upper 32 bits and the record number the
                            // lower; hash 0x12345678 with record 42 gives 0x123456780000002A.
                            var rowKey = ((ulong)e.Host.GetHashCode() << 32) | e.RecordNumber;

                            // A repeated key keeps the first row; the second copy is only logged
                            // as a warning beside the first.
                            if (!dt.Rows.Contains(rowKey))
                            {
                                dt.Rows.Add(rowKey, e.DateTime, e);
                                total++;
                                progress++;

                                if (progress == MESSAGE_OUTPUT_FREQ)
                                {
                                    Log(itemModel, Level.INFO, Resources.EVENT_LOG_MONITOR_DOWNLOADED, Resources.COUNT, total);
                                    progress = 0;
                                }
                            }
                            else
                            {
                                var rw = dt.Rows.Find(rowKey);

                                if (rw != null)
                                {
                                    var existingEntry = (CBEventLogEntry)rw[ENTRY_COLUMN];
                                    Log(itemModel, Level.WARNING, $"{Resources.EVT_DOWNLOAD_DUPLICATE_ENTRY_ERROR}  {Resources.ID}: {e.RecordNumber}\r\n{Resources.EXISTING}:\r\n\r\n{existingEntry}\r\n\r\n{Resources.DUPLICATE}:\r\n\r\n{e}");
                                }
                            }

                            // Returning here leaves drsEnumerator unset, so GetNextEntry yields no
                            // entries.
                            if (cts.IsCancellationRequested)
                            {
                                return batchEndDT;
                            }
                        }

                        if (dt.Rows.Count > 1)
                        {
                            Log(itemModel, Level.INFO, $"Sorting {dt.Rows.Count} entries...");
                        }

                        // A null filter selects all current rows; ties on time are ordered by key,
                        // highest first.
                        var drs = dt.Select(null, DATE_TIME_COLUMN + " desc, " + ID_COLUMN + " desc", DataViewRowState.CurrentRows);
                        drsEnumerator = drs.GetEnumerator();
                    }
                }
            }
            else
            {
                // Other logs are read through WMI's Win32_NTLogEvent class on the local host.
                ms = WmiUtil.GetManagementScope(NetworkUtil.LocalHostName, null, null, null, null);

                // GetEnumerator runs the query and leaves the live results in mgmtObjEnumerator.
                batchEndDT = GetEnumerator(itemModel, startDT, batchTimeSpan);

                try
                {
                    var dt = new DataTable();
                    var idColumn = dt.Columns.Add(ID_COLUMN, typeof(ulong));
                    dt.PrimaryKey = new[] { idColumn };
                    dt.Columns.Add(DATE_TIME_COLUMN, typeof(DateTime));
                    dt.Columns.Add(ENTRY_COLUMN, typeof(CBEventLogEntry));
                    var progress = 0;
                    var total = 0;

                    // The WMI results are copied into the same kind of keyed table as above, so
                    // both paths deduplicate and sort the same way.
                    while (mgmtObjEnumerator.MoveNext())
                    {
                        CBEventLogEntryEx e;

                        using (var mo = (ManagementObject)mgmtObjEnumerator.Current)
                        {
                            e = new CBEventLogEntryEx(itemModel.Name, mo, isSecurityLog);
                        }

                        ParseEntry(itemModel, e);

                        var rowKey = ((ulong)e.Host.GetHashCode() << 32) | e.RecordNumber;

                        if (!dt.Rows.Contains(rowKey))
                        {
                            dt.Rows.Add(rowKey, e.DateTime, e);
                            total++;
                            progress++;

                            if (progress == MESSAGE_OUTPUT_FREQ)
                            {
                                Log(itemModel, Level.INFO, $"Downloaded {total} events...");
                                progress = 0;
                            }
                        }
                        else
                        {
                            var rw = dt.Rows.Find(rowKey);

                            if (rw != null)
                            {
                                var existingEntry = (CBEventLogEntry)rw[ENTRY_COLUMN];
                                Log(itemModel, Level.WARNING, $"{Resources.EVT_DOWNLOAD_DUPLICATE_ENTRY_ERROR}  {Resources.ID}: {e.RecordNumber}\r\n{Resources.EXISTING}:\r\n\r\n{existingEntry}\r\n\r\n{Resources.DUPLICATE}:\r\n\r\n{e}");
                            }
                        }

                        if (cts.IsCancellationRequested)
                        {
                            // Returns null even for a windowed read; Download then throws on the
                            // cancellation flag.
                            return null;
                        }
                    }

                    if (dt.Rows.Count > 1)
                    {
                        Log(itemModel, Level.INFO, $"Sorting {dt.Rows.Count} entries...");
                    }
                    else if (Logger.Instance.LogDebug)
                    {
                        Log(itemModel, Level.DEBUG, $"No entries downloaded");
                    }

                    var drs = dt.Select(null, DATE_TIME_COLUMN + " desc, " + ID_COLUMN + " desc", DataViewRowState.CurrentRows);
                    drsEnumerator = drs.GetEnumerator();
                }
                finally
                {
                    // Runs even on an exception or early return, so the WMI enumerator is disposed
                    // and cleared and GetNextEntry then reads the sorted rows.
                    ms = null;

                    if (mgmtObjEnumerator != null)
                    {
                        mgmtObjEnumerator.Dispose();
                        mgmtObjEnumerator = null;
                    }
                }
            }
            return batchEndDT;
        }

        /// <summary>
        /// Builds a WQL query for the log since startDT, or for one window when a span is given,
        /// runs it on ms and stores the result enumerator.
        /// </summary>
        private DateTime? GetEnumerator(EventLogBaseItemModel itemModel, DateTime startDT, TimeSpan? batchTimeSpan)
        {
            DateTime? batchEndDT = null;
            string wql;

            if (!batchTimeSpan.HasValue)
            {
                // Times are converted to UTC and written in WMI's DMTF datetime form with a +000
                // offset, so the comparison does not depend on the local time zone.
                wql = string.Format("Select * from Win32_NTLogEvent Where Logfile = '{0}' and TimeGenerated >= '{1:yyyyMMddHHmmss.000000+000}'",
                    WmiUtil.Escape(itemModel.Name),
                    startDT.ToUniversalTime()); //yyyyMMddHHmmss.000000+000
            }
            else
            {
                //
                // Batched.
                //

                batchEndDT = startDT + batchTimeSpan.Value;

                // The window is half-open, start included and end excluded, so consecutive windows
                // from DownloadLog neither overlap nor leave gaps.
                wql = string.Format("Select * from Win32_NTLogEvent Where Logfile = '{0}' and TimeGenerated >= '{1:yyyyMMddHHmmss.000000+000}' and TimeGenerated < '{2:yyyyMMddHHmmss.000000+000}'",
                    WmiUtil.Escape(itemModel.Name),
                    startDT.ToUniversalTime(),
                    batchEndDT.Value.ToUniversalTime()); //yyyyMMddHHmmss.000000+000
            }

            if (Logger.Instance.LogDebug)
            {
                Log(itemModel, Level.DEBUG, "WMI Command: " + wql);
            }

            var sq = new SelectQuery(wql);
            var mos = new ManagementObjectSearcher(ms, sq);
            // ReturnImmediately with Rewindable off gives a forward-only enumeration that can be
            // read once as results arrive, without keeping them for rewinding.
            mos.Options.BlockSize = WmiUtil.DEFAULT_BLOCKSIZE;
            mos.Options.DirectRead = false;
            mos.Options.EnumerateDeep = false;
            mos.Options.ReturnImmediately = true;
            mos.Options.Rewindable = false;
            mos.Options.UseAmendedQualifiers = false;

            // Checked before the query runs, since the query itself can take time on a large log.
            if (cts.IsCancellationRequested)
            {
                throw new OperationCanceledException(Resources.CANCELED);
            }

            if (batchEndDT.HasValue)
            {
                Log(itemModel, Level.INFO, "Requesting entries between " + startDT.ToDisplayString() + " and " + batchEndDT.Value.ToDisplayString() + "...");
            }
            else
            {
                Log(itemModel, Level.INFO, "Requesting entries since " + startDT.ToDisplayString() + "...");
            }

            // Get starts the query; InitializeEntryIteration then drains this enumerator.
            mgmtObjEnumerator = mos.Get().GetEnumerator();
            return batchEndDT;
        }

        /// <summary>
        /// Gets entries from Event Log stack or List.
        /// </summary>
        private CBEventLogEntry GetNextEntry(EventLogMonitorBaseItemModel itemModel)
        {
            CBEventLogEntry e = null;

            if (mgmtObjEnumerator != null)
            {
                if (mgmtObjEnumerator.MoveNext())
                {
                    using (var mo = (ManagementObject)mgmtObjEnumerator.Current)
                    {
                        e = new CBEventLogEntryEx(itemModel.Name, mo, isSecurityLog);
                    }

                    ParseEntry(itemModel, e);
                }

                return e;
            }

            if (drsEnumerator != null)
            {
                if (drsEnumerator.MoveNext())
                {
                    // Index 2 is ENTRY_COLUMN, the third column added to the table; ParseEntry is
                    // applied to the entry again here.
                    e = (CBEventLogEntry)((DataRow)drsEnumerator.Current)[2];
                    ParseEntry(itemModel, e);
                }

                return e;
            }

            return null;
        }

        /// <summary>
        /// For each enabled pattern, every match in the message adds its captured groups as columns
        /// on the entry.
        /// </summary>
        private void ParseEntry(EventLogMonitorBaseItemModel model, CBEventLogEntry entry)
        {
            foreach (var regExModel in model.RegExsModel.Items)
            {
                if (!regExModel.Enabled)
                {
                    continue;
                }

                if (compiledRegExs == null)
                {
                    compiledRegExs = new Dictionary<string, Regex>();
                }

                // Set returns the regex for this model, using compiledRegExs as its cache.
                var regEx = compiledRegExs.Set(regExModel);
                var matches = regEx.Matches(entry.Message);

                foreach (Match match in matches)
                {
                    foreach (Group cap in match.Groups)
                    {
                        // Groups[0] is the Match itself, i.e. the whole matched text, so only the
                        // capture groups reach AddColumn.
                        if (!(cap is Match))
                        {
                            AddColumn(model.ColumnsModel, entry, cap);
                        }
                    }
                }
            }
        }

        private void AddColumn(ColumnsModel columnsModel, BaseEntry entry, Group group)
        {
            // Groups whose name has no column model, such as unnamed numbered groups without a
            // matching key, are skipped.
            var cm = columnsModel.GetFromKey(group.Name);

            if (cm == null)
            {
                return;
            }

            entry.AddColumn(cm, group.Value);
        }

        /// <summary>
        /// Writes the entries to a temporary .dat file, compresses it, deletes the uncompressed
        /// file and sends the compressed one; the finally deletes both files whether the send
        /// succeeds or fails.
        /// </summary>
        private async Task Upload(string log, List<CBEventLogEntry> entries)
        {
            var hm = new HostModel(NetworkUtil.LocalHostName);
            string outputFileName = null;
            // The "N" format gives 32 hex digits with no hyphens, so each upload gets its own file
            // name in the temp folder.
            var fileKey = Guid.NewGuid().ToString("N");
            var fileName = fileKey + ".dat";
            var dat = new EventLogEntriesDat(fileName, XFile.GetTempPath(), true);

            try
            {
                dat.Log = log;
                dat.Entries = entries.ToArray();
                dat.Save();
                outputFileName = XFile.Compress(dat.FileName);
                XFile.Delete(dat.FileName);
                await cd.roap.SendFileAsync(cd.oid, new FileInfo(outputFileName), templateModel.Id, null);
            }
            finally
            {
                XFile.Delete(dat.FileName);
                XFile.Delete(outputFileName);
            }
        }
    }
}
