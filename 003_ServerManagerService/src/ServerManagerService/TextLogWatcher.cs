/*
 * Turns a host's text log into numbered entries and serves filtered pages of them to one listener
 * through OnLogEntryReceived. Connect starts a background Watch task that opens the file through
 * FileSystemService, reads it with ReadNew, sends a first or last page, then polls the file's
 * length, reading on from the saved byte position and resetting all state when the length drops
 * below it. The entries list, the filtered list, the pending multi-line buffer and the position
 * are shared between that task and the paging methods, and are guarded by sync. Send copies a page
 * under the lock and raises the event after releasing it. The tailing flag decides whether new
 * entries push the last page again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Reads a text log of a host for a viewer: splits the file into entries by the entry
    /// pattern, keeps those that pass the filter, and hands out pages of them
    /// (OnLogEntryReceived). While tailing it reads what is appended to the file about once a
    /// second and sends the last page again when new entries arrive. SignalClose stops it.
    /// </summary>
    public class TextLogWatcher
    {
        /// <summary>How often the file is checked for new text while tailing.</summary>
        private static readonly TimeSpan POLL_INTERVAL = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The response carries either a page of entries or, when Watch fails, the exception;
        /// session, host and log name let a listener route it.
        /// </summary>
        public delegate void LogEntryReceivedHandler(object session, HostModel hostModel, string log, RealTimeTextLogReadResponse readResponse);

        public event LogEntryReceivedHandler OnLogEntryReceived;

        private readonly object session;
        private readonly HostModel hostModel;
        private readonly string log;
        private readonly EntryPatternModel entryPatternModel;
        private readonly ObjectImplementationBase owner;
        private readonly object sync = new object();
        /// <summary>
        /// Every entry read since the last reset, in file order; an entry's Index is its place
        /// here, so filtered entries keep their position in the whole log.
        /// </summary>
        private readonly List<TextLogEntry> entries = new List<TextLogEntry>();
        /// <summary>
        /// Lines of a multi-line entry not yet closed by the first line of the next entry; used
        /// only when DelimitLines is set.
        /// </summary>
        private readonly StringBuilder pending = new StringBuilder();
        private FilterExecuter<TextLogEntry> filter;
        /// <summary>
        /// The entries that pass the filter, in the same order; pages are cut from this list, and
        /// SetFilter replaces it as a whole.
        /// </summary>
        private List<TextLogEntry> filtered = new List<TextLogEntry>();
        /// <summary>
        /// Source of the token of the newest Watch task; Connect replaces it, so SignalClose
        /// cancels that task.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Byte offset just past the last text read; the next read seeks here.
        /// </summary>
        private long position;
        private int pageSize;
        /// <summary>
        /// Zero-based index of the page last sent, already clamped by Send.
        /// </summary>
        private int page;
        private bool tailing;

        public TextLogWatcher(object session, HostModel hostModel, string log, EntryPatternModel entryPatternModel,
            FilterModel filterModel, int pageSize, ObjectImplementationBase owner)
        {
            this.session = session;
            this.hostModel = hostModel;
            this.log = log;
            this.entryPatternModel = entryPatternModel ?? new EntryPatternModel();
            this.filter = filterModel == null ? null : new FilterExecuter<TextLogEntry>(filterModel);
            // A size below 1 is raised to 1, so the page count in Send never divides by zero.
            this.pageSize = Math.Max(1, pageSize);
            this.owner = owner;
        }

        /// <summary>
        /// Reads the file and sends its last page (tail) or its first page; a tail keeps reading
        /// what is appended until SignalClose.
        /// </summary>
        public void Connect(bool tail)
        {
            // Cancels an earlier watch so its polling loop ends; the new task gets its own token
            // source.
            SignalClose();
            var tokenSource = new CancellationTokenSource();
            cts = tokenSource;
            tailing = tail;
            // Reading runs on the thread pool, so Connect returns before the first page is sent.
            Task.Run(() => Watch(tokenSource.Token));
        }

        /// <summary>Goes back to the end of the file and follows it.</summary>
        public void StartTail()
        {
            tailing = true;
            // With no watch, or one already stopped, tailing needs a new Connect; a running task
            // already follows the file, so only the last page is sent.
            if (cts == null || cts.IsCancellationRequested)
            {
                Connect(true);
                return;
            }
            ViewLastPage(pageSize);
        }

        public void SignalClose()
        {
            cts?.Cancel();
        }

        /// <summary>Applies another filter to the entries read so far and sends the page again.</summary>
        public void SetFilter(FilterModel filterModel)
        {
            lock (sync)
            {
                filter = filterModel == null ? null : new FilterExecuter<TextLogEntry>(filterModel);
                // Every entry read so far is filtered again, so counts and pages reflect the new
                // filter at once.
                filtered = entries.Where(IsMatch).ToList();
            }
            RePopulate(pageSize);
        }

        /// <summary>
        /// Sends the current page again without the Clear flag; Send clamps the page if it no
        /// longer exists.
        /// </summary>
        public void RePopulate(int pageSize) => Send(pageSize, page, false);

        public void ViewFirstPage(int pageSize)
        {
            // Paging backward stops tailing so appended entries do not pull the view to the end;
            // ViewNextPage leaves the flag as it is.
            tailing = false;
            Send(pageSize, 0, true);
        }

        public void ViewPreviousPage(int pageSize)
        {
            tailing = false;
            Send(pageSize, page - 1, true);
        }

        public void ViewNextPage(int pageSize) => Send(pageSize, page + 1, true);

        /// <summary>
        /// Send clamps int.MaxValue to the last page, e.g. 25 filtered entries at size 10 give page
        /// index 2.
        /// </summary>
        public void ViewLastPage(int pageSize) => Send(pageSize, int.MaxValue, true);

        private bool IsMatch(TextLogEntry e) => filter == null || filter.IsMatch(e);

        private async Task Watch(CancellationToken token)
        {
            try
            {
                // The linked token source lets the file service's calls stop with this watch's
                // token.
                using (var fsService = new FileSystemService(hostModel, CancellationTokenSource.CreateLinkedTokenSource(token)))
                {
                    // The first read takes all text after position, which for a new watcher is the
                    // whole file, before any page is sent.
                    ReadNew(await fsService.OpenAsync(log, entryPatternModel.Unicode));
                    if (tailing)
                    {
                        ViewLastPage(pageSize);
                    }
                    else
                    {
                        ViewFirstPage(pageSize);
                    }
                    while (!token.IsCancellationRequested)
                    {
                        // On close the delay throws OperationCanceledException, which is caught
                        // below so stopping is silent.
                        await Task.Delay(POLL_INTERVAL, token);
                        var info = fsService.GetFileInfo(log);
                        if (info.Item1 < position)
                        {
                            // The file was rolled over or cut: read it again from the start.
                            lock (sync)
                            {
                                entries.Clear();
                                filtered.Clear();
                                pending.Length = 0;
                                position = 0;
                            }
                        }
                        // The file is reopened only when it grew; the last page is sent again only
                        // while tailing and when at least one new entry passed the filter.
                        if (info.Item1 > position && ReadNew(await fsService.OpenAsync(log, entryPatternModel.Unicode)) && tailing)
                        {
                            ViewLastPage(pageSize);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged with host and log name and sent to the listener as
                // an error response; the loop is inside the try, so the task then ends.
                owner?.Logger?.Log(Level.Error, ex.Message.AppendKvp(Resources.HOST, hostModel.Name).AppendKvp(Resources.LOG, log));
                OnLogEntryReceived?.Invoke(session, hostModel, log, new RealTimeTextLogReadResponse(ex) { Host = hostModel.Name, Log = log });
            }
        }

        /// <summary>
        /// Reads the text after the last position read and splits it into entries. True when
        /// entries passing the filter were added.
        /// </summary>
        private bool ReadNew(StreamReader reader)
        {
            using (reader)
            {
                // On a stream that cannot seek, position is neither used nor advanced.
                if (reader.BaseStream.CanSeek)
                {
                    reader.BaseStream.Seek(position, SeekOrigin.Begin);
                }
                var added = false;
                string line;
                lock (sync)
                {
                    // The whole read runs under sync, so paging calls never see half of a batch.
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!entryPatternModel.DelimitLines)
                        {
                            // Without DelimitLines each line is one entry.
                            added |= Add(line);
                        }
                        else
                        {
                            // A line that starts a new entry closes the pending one; while pending
                            // is empty nothing is closed.
                            if (pending.Length > 0 && IsNewEntry(line))
                            {
                                // AppendLine puts a newline after every line, so only the trailing
                                // one is trimmed; the inner newlines of a multi-line entry stay.
                                added |= Add(pending.ToString().TrimEnd('\r', '\n'));
                                pending.Length = 0;
                            }
                            pending.AppendLine(line);
                        }
                    }
                    // Without seeking the old position is kept.
                    position = reader.BaseStream.CanSeek ? reader.BaseStream.Position : position;
                    // The entry still pending at the end of the read is added now, so the last
                    // entry of the file is part of this read.
                    if (entryPatternModel.DelimitLines && pending.Length > 0)
                    {
                        added |= Add(pending.ToString().TrimEnd('\r', '\n'));
                        pending.Length = 0;
                    }
                }
                return added;
            }
        }

        private bool IsNewEntry(string line)
        {
            // A null delimiter counts as empty.
            var delimiter = entryPatternModel.Delimiter ?? string.Empty;
            switch (entryPatternModel.DelimiterType)
            {
                case DelimiterTypes.Service:
                    // Several patterns are separated by semicolons; "a;;b" gives a and b, since
                    // empty parts are dropped.
                    return EntryPatternModel.IsNewLogEntry(delimiter.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), line);
                default:
                    if (delimiter.Length == 0)
                    {
                        // With no delimiter, an empty line starts a new entry.
                        return line.Length == 0;
                    }
                    // Regex.IsMatch finds the pattern anywhere in the line; without UseRegEx the
                    // delimiter must be an ordinal prefix.
                    return entryPatternModel.UseRegEx ? Regex.IsMatch(line, delimiter) : line.StartsWith(delimiter, StringComparison.Ordinal);
            }
        }

        private bool Add(string text)
        {
            // Index is the count before adding, the zero-based place among all entries, including
            // those filtered out.
            var entry = new TextLogEntry(text) { Host = hostModel.Name, Log = log, Index = entries.Count };
            entries.Add(entry);
            // A filtered-out entry stays in entries, so a later SetFilter can show it.
            if (!IsMatch(entry))
            {
                return false;
            }
            filtered.Add(entry);
            return true;
        }

        /// <summary>Sends the page (clamped to the pages there are) to the listener.</summary>
        private void Send(int size, int requestedPage, bool clear)
        {
            RealTimeTextLogReadResponse response;
            lock (sync)
            {
                // The requested size becomes the watcher's size for later polls and resends.
                pageSize = Math.Max(1, size);
                // Ceiling division with at least one page: 25 entries at size 10 give (25 + 9) /
                // 10 = 3 pages; no entries give 1.
                var totalPages = Math.Max(1, (filtered.Count + pageSize - 1) / pageSize);
                // With 3 pages a request for 5 gives index 2 and a request for -1 gives index 0.
                page = Math.Max(0, Math.Min(requestedPage, totalPages - 1));
                var items = filtered.Skip(page * pageSize).Take(pageSize).ToList();
                // Page numbers go out one-based and capped at ushort.MaxValue; OldestPosition and
                // LatestPosition are the Index of the page's first and last entry, 0 for an empty
                // page.
                response = new RealTimeTextLogReadResponse
                {
                    Host = hostModel.Name,
                    Log = log,
                    Entries = items,
                    State = LogReaderStates.ReadComplete,
                    CurrentPage = (ushort)Math.Min(page + 1, ushort.MaxValue),
                    TotalPages = (ushort)Math.Min(totalPages, ushort.MaxValue),
                    TotalEntryCount = entries.Count,
                    FilteredCount = filtered.Count,
                    Clear = clear,
                    AutoAdvance = tailing,
                    OldestPosition = items.Count > 0 ? items[0].Index : 0,
                    LatestPosition = items.Count > 0 ? items[items.Count - 1].Index : 0,
                };
            }
            // Raised after the lock is released, so a slow listener does not hold up the reading
            // task.
            OnLogEntryReceived?.Invoke(session, hostModel, log, response);
        }
    }
}
