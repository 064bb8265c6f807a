/*
 * Imports event log files (.evtx and .evt) into event log repositories of the primary data
 * provider, reporting progress through the supplied delegates. DoWork first counts the entries in
 * the .evtx files to size the progress steps. It then processes the files oldest first by last
 * write time: each file is read entry by entry, optionally filtered, sorted newest first and
 * written to a repository session chosen by host and log name. Cancel signals a token that DoWork
 * polls between files and between entries, and that token is also passed to the output
 * repositories. An error in one file is reported and the next file is processed, while
 * cancellation ends the run with a Canceled message at 100 percent.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using ServerManagerWindowsLibrary.Logs.Evt;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Holds the import settings given to the constructor, plus the cancellation source and the
    /// running progress percentage that DoWork updates.
    /// </summary>
    public class EventLogImporter
    {
        /// <summary>
        /// Number of entries between "importing" progress messages while reading; the write loop
        /// uses a literal 250 for the same purpose, so change both together.
        /// </summary>
        private const int MESSAGE_OUTPUT_FREQ = 250;

        private readonly string[] fileNames;
        /// <summary>
        /// When true and Host is non-empty, Host replaces the host name taken from each file's
        /// first entry.
        /// </summary>
        private readonly bool overrideHost;
        public string Host;
        /// <summary>
        /// Passed only to EvtParser for .evt files; .evtx files do not use it.
        /// </summary>
        private readonly string logType;
        /// <summary>
        /// When true, the target repository for a file's host and log is deleted before that file's
        /// entries are written.
        /// </summary>
        private readonly bool clear;
        /// <summary>
        /// Optional; null means every entry read is imported.
        /// </summary>
        private readonly FilterModel FilterModel;
        /// <summary>
        /// Signalled by Cancel; DoWork polls it and passes its token to every output repository it
        /// creates.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly LogRepositoryObject.OnProgressDelegate onProgressDelegate;
        private readonly LogRepositoryObject.OnProgressLogCompleteDelegate onProgressLogCompleteDelegate;
        /// <summary>
        /// Passed as the first argument of every progress callback and to the completion callback.
        /// </summary>
        private readonly object sender;

        /// <summary>
        /// Running progress percentage, kept as a float so that small per-entry steps such as
        /// 100/1504 add up instead of rounding to zero; PercentComplete truncates it for reporting.
        /// </summary>
        private float percentComplete = 0;

        public EventLogImporter(
            object sender,
            string[] fileNames,
            bool overrideHost,
            string host,
            string logType,
            bool clear,
            FilterModel filterModel,
            LogRepositoryObject.OnProgressDelegate onProgressDelegate,
            LogRepositoryObject.OnProgressLogCompleteDelegate onProgressLogCompleteDelegate
            )
        {
            this.sender = sender;

            this.fileNames = fileNames;
            this.overrideHost = overrideHost;
            this.Host = host;
            this.logType = logType;
            this.clear = clear;
            this.FilterModel = filterModel;
            this.onProgressDelegate = onProgressDelegate;
            this.onProgressLogCompleteDelegate = onProgressLogCompleteDelegate;
        }

        /// <summary>
        /// Only requests cancellation; DoWork stops at its next check and reports Canceled rather
        /// than an error.
        /// </summary>
        public void Cancel()
        {
            this.cts.Cancel();
        }

        private int PercentComplete { get { return (int)this.percentComplete; } }

        private void Step (float step)
        {
            this.percentComplete = this.percentComplete + step;
        }

        /// <summary>
        /// Runs the whole import synchronously on the calling thread; exceptions from the import
        /// are caught and reported through the delegates rather than rethrown.
        /// </summary>
        public void DoWork()
        {
            try
            {
                IRepositoryEventLog repoOut = null;

                // -------------------------------------------------
                // sort files
                var fileInfos = new List<FileInfo>();
                foreach (var fileName in this.fileNames)
                {
                    fileInfos.Add(new FileInfo(fileName));
                }

                // OrderBy is deferred, so the sort by last write time (oldest first) runs when the
                // process loop enumerates it; the count phase below walks the unsorted list.
                var orderdFiles = fileInfos.OrderBy(i => i.LastWriteTime);

                // -------------------------------------------------

                float step;
                var entryTotal = 0;

                // count
                step = 100 / (float)this.fileNames.Length;
                // Count phase: each .evtx file adds 100/fileNames.Length to the percentage, so
                // with four .evtx files this pass reaches 100 before the percentage is reset. Only
                // .evtx files are counted; .evt entries are not part of entryTotal.
                foreach (var fi in fileInfos)
                {
                    if (string.Compare(fi.Extension, ".evtx", true) == 0)
                    {
                        var parser = new EvtXParser(fi.FullName);

                        var count = parser.GetEntryCount();
                        entryTotal = entryTotal + count;

                        this.percentComplete = this.percentComplete + step;

                        this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.EVT_IMPORT_CONTAINS, ServerManagerLibrary.Resources.COUNT, count);
                    }
                }

                // add fileNames.Length for preparation, append, commit, finish
                entryTotal = entryTotal + (this.fileNames.Length * 2);

                // -------------------------------------------------
                // process

                step = 100 / (float)entryTotal;
                // Process phase: the percentage restarts at 0 and advances by 100/entryTotal per
                // entry, plus two extra steps per file. For example, two .evtx files of 1000 and
                // 500 entries give entryTotal 1500 + 2*2 = 1504 and a step of about 0.0665.
                this.percentComplete = 0;

                FilterExecuter<CBEventLogEntry> filter = null;
                // With no filter model every entry is kept; the executor is built once and reused
                // for all files.
                if (this.FilterModel != null)
                {
                    filter = new FilterExecuter<CBEventLogEntry>(this.FilterModel);
                }

                foreach (var fi in orderdFiles)
                {
                    // This check sits outside the per-file try, so a cancel seen here goes to the
                    // outer catch, which reports Canceled.
                    if (this.cts.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(ServerManagerLibrary.Resources.CANCELED);
                    }

                    // Per-file counters: totalCount counts entries read (and is later reused for
                    // entries written), batchCount drives the periodic messages, and filteredCount
                    // counts entries that matched the filter.
                    var totalCount = 0;
                    var batchCount = 0;
                    var filteredCount = 0;

                    var entries = new List<CBEventLogEntry>();
                    // Host and log name come from the file's first entry and then stay fixed, so
                    // all entries of one file go to a single repository.
                    string host = null;
                    string logName = null;
                    try
                    {
                        #region read
                        // read
                        this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.OPENING);

                        IRepositoryEventLog repoIn = null;
                        // The parser is chosen by extension, ignoring case; any other extension
                        // throws NotSupportedException, which the per-file catch reports as an
                        // error for that file.
                        if (string.Compare(fi.Extension, ".evtx", true) == 0)
                        {
                            repoIn = new EvtXParser(fi.FullName);
                        }
                        else if (string.Compare(fi.Extension, ".evt", true) == 0)
                        {
                            repoIn = new EvtParser(this.logType, fi.FullName);
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }

                        try
                        {
                            repoIn.Open();

                            var entry = repoIn.GetNext();
                            while (entry != null)
                            {
                                // A cancellation thrown inside the per-file try is caught by the
                                // per-file catch, which reports Canceled and returns from DoWork.
                                if (this.cts.IsCancellationRequested)
                                {
                                    throw new OperationCanceledException(ServerManagerLibrary.Resources.CANCELED);
                                }

                                totalCount++;
                                batchCount++;

                                // host
                                if (host == null)
                                {
                                    // An empty Host falls back to the entry's host even when
                                    // overrideHost is set.
                                    if (this.overrideHost && !string.IsNullOrEmpty(this.Host))
                                    {
                                        host = this.Host;
                                    }
                                    else
                                    {
                                        host = entry.Host;
                                    }
                                }

                                // log
                                if (logName == null)
                                {
                                    logName = entry.Log;
                                }

                                // filter
                                if (filter == null)
                                {
                                    entries.Add(entry);
                                }
                                else
                                {
                                    // Only matching entries are kept, so filteredCount counts the
                                    // entries the filter let through.
                                    if (filter.IsMatch(entry))
                                    {
                                        entries.Add(entry);

                                        if (this.FilterModel != null)
                                        {
                                            filteredCount++;
                                        }
                                    }
                                }

                                if (batchCount == MESSAGE_OUTPUT_FREQ)
                                {
                                    this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.EVT_IMPORT_IMPORTING, ServerManagerLibrary.Resources.COUNT, totalCount);
                                    batchCount = 0;
                                }

                                Step(step);

                                entry = repoIn.GetNext();
                            }
                            // This is the first of the two extra per-file steps added to
                            // entryTotal; the second follows the save.
                            Step(step);
                            #endregion

                            #region sort/save
                            // sort/save
                            this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.EVT_IMPORT_SORTING, ServerManagerLibrary.Resources.COUNT, totalCount);
                            // Sorts newest first, with Id breaking ties between entries of the
                            // same time. The query is deferred, so both Count() and the write loop
                            // enumerate and sort it.
                            var sorted = entries.OrderByDescending(i => i.TimeGenerated).ThenByDescending(i => i.Id);

                            try
                            {
                                var count = sorted.Count();
                                // A file with no kept entries writes nothing: the repository is
                                // not cleared, no session is opened and no completion notice is
                                // sent.
                                if (count > 0)
                                {
                                    if (this.clear)
                                    {
                                        this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.EVT_IMPORT_REMOVING);
                                        // The four-argument factory call targets the primary data
                                        // provider, with no logger, for this host and log.
                                        repoOut = EventLogRepositoryFactory.Create(host, logName, null, cts.Token);
                                        repoOut.Delete();
                                    }

                                    this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.COMMITTING);

                                    // A fresh repository is created for writing after any delete.
                                    // Entries go through StartSession, then WriteToSession for
                                    // each entry, then CommitSession, and CommitSession is not
                                    // reached if a cancellation or an error interrupts the loop.
                                    repoOut = EventLogRepositoryFactory.Create(host, logName, null, cts.Token);
                                    repoOut.StartSession();

                                    // The counters are reused to count entries written, which
                                    // becomes the COUNT in the success message.
                                    totalCount = 0;
                                    batchCount = 0;
                                    foreach (var sortedEntry in sorted)
                                    {
                                        if (this.cts.IsCancellationRequested)
                                        {
                                            throw new OperationCanceledException(ServerManagerLibrary.Resources.CANCELED);
                                        }

                                        totalCount++;
                                        batchCount++;

                                        repoOut.WriteToSession(sortedEntry);

                                        if (batchCount == 250)
                                        {
                                            this.OnProgressDelegate(fi, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.EVT_IMPORT_WRITTING, ServerManagerLibrary.Resources.COUNT, totalCount);
                                            batchCount = 0;
                                        }
                                    }

                                    repoOut.CommitSession();

                                    // FILTERED is added only when the filter kept at least one
                                    // entry.
                                    var kvps = new Dictionary<string, object>() { { ServerManagerLibrary.Resources.COUNT, totalCount } };
                                    if (filteredCount > 0)
                                    {
                                        kvps.Add(ServerManagerLibrary.Resources.FILTERED, filteredCount);
                                    }

                                    // After the success message, the client is notified of the
                                    // written log, identified by the primary provider's Id, the
                                    // event log type, the host and the log name.
                                    this.OnProgressDelegate(fi, XPlatformShared.Level.Success, ServerManagerLibrary.Resources.EVT_IMPORT_SUCCESS, kvps);

                                    // send notify to client
                                    this.onProgressLogCompleteDelegate(
                                        this.sender,
                                        new LogRepositoryLogModel(
                                            DataProvidersObject.Instance.dat.PrimaryModel.Id,
                                            LogTypes.EventLog,
                                            host,
                                            logName
                                            )
                                        );
                                }
                            }
                            finally
                            {
                                // Closes and disposes the output repository whether the write
                                // succeeded or threw.
                                if (repoOut != null)
                                {
                                    repoOut.Close();
                                    repoOut.Dispose();
                                }
                            }

                            Step(step);
                            #endregion
                        }
                        finally
                        {
                            // The input parser is released even if reading or saving failed; the
                            // exception then reaches the per-file catch.
                            repoIn.Close();
                            repoIn.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A cancel is reported as Canceled with Success level at 100 percent, and
                        // DoWork ends without processing the remaining files or sending the
                        // Completed message.
                        if (this.cts.IsCancellationRequested)
                        {
                            // show status in a progress manner
                            this.onProgressDelegate(this.sender, XPlatformShared.Level.Success, ServerManagerLibrary.Resources.CANCELED, 100);
                            return;
                        }

                        // Any other failure is reported for this file only, and the loop continues
                        // with the next file.
                        this.OnProgressDelegate(fi, XPlatformShared.Level.Error, ServerManagerLibrary.Resources.EVT_IMPORT_ERROR, ServerManagerLibrary.Resources.ERROR, ex.Message);
                    }
                }

                // show status in a progress manner
                this.onProgressDelegate(this.sender, XPlatformShared.Level.Info, ServerManagerLibrary.Resources.EXECUTABLE_STATE_COMPLETED, 100);
            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-file try, such as building a FileInfo,
                // counting entries, or a cancel seen between files.
                if (this.cts.IsCancellationRequested)
                {
                    // show status in a progress manner
                    this.onProgressDelegate(this.sender, XPlatformShared.Level.Success, ServerManagerLibrary.Resources.CANCELED, 100);
                }
                else
                {
                    // show status in a progress manner
                    this.OnProgressDelegate(
                        XPlatformShared.Level.Error,
                        ServerManagerLibrary.Resources.EVT_IMPORT_ERROR,
                        ServerManagerLibrary.Resources.ERROR,
                        ex.Message,
                        100);
                }
            }
        }

        /// <summary>
        /// Prefixes the message with the file name and reports the current truncated percentage;
        /// the other file overloads all end up here.
        /// </summary>
        private void OnProgressDelegate(FileInfo fi, XPlatformShared.Level level, string message)
        {
            this.onProgressDelegate(this.sender, level, fi.Name + " - " + message, this.PercentComplete);
        }

        private void OnProgressDelegate(FileInfo fi, XPlatformShared.Level level, string message, string key, object value)
        {
            var kvps = new Dictionary<string, object>() { { key, value } };
            this.OnProgressDelegate(fi, level, message, kvps);
        }

        /// <summary>
        /// Appends the key/value pairs, formatted by the ToLine extension, after two spaces.
        /// </summary>
        private void OnProgressDelegate(FileInfo fi, XPlatformShared.Level level, string message, Dictionary<string, object> kvps)
        {
            OnProgressDelegate(fi, level, message + "  " + kvps.ToLine());
        }

        /// <summary>
        /// Used only for the final error report: there is no file prefix, and the caller supplies
        /// the percentage instead of the running value.
        /// </summary>
        private void OnProgressDelegate(XPlatformShared.Level level, string message, string key, object value, int percentComplete)
        {
            var kvps = new Dictionary<string, object>() { { key, value } };
            var line = kvps.ToLine();
            this.onProgressDelegate(this.sender, level, message + "  " + line, percentComplete);
        }
    }
}
