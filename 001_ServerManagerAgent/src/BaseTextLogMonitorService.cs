/*
 * Reads text log files incrementally and turns their text into filtered, column-parsed log entries
 * for a monitor run. ExecuteAsync walks the configured items and checks each mask's directory. It
 * hands the directory and mask to the directory-checking methods and stops at the first bad item.
 * DownloadLog opens one file and uses the previous run's result (last known length, last entry,
 * pending single-line text) to decide where reading starts. ReadLines then splits the text into
 * entries according to the entry pattern and returns the offset for the next run to resume from.
 * Every entry goes through HandleEntry, which parses columns, records it as the item's last entry
 * and keeps it only if the filters accept it.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerAgent
{
    public abstract partial class BaseTextLogMonitorService<TBaseTemplateLogCollectionModel, TTextLogBaseModel, TItemModel, TItemResultModel> : BaseMonitorService<TBaseTemplateLogCollectionModel> where TBaseTemplateLogCollectionModel : BaseTemplateLogCollectionModel where TTextLogBaseModel : FileSystemBaseModel<TItemModel> where TItemModel : TextLogMonitorBaseItemModel where TItemResultModel : TextLogMonitorItemResultModel
    {
        protected abstract SResultModel CreateResultModel();
        /// <summary>
        /// Lets each derived service supply its own result types; ExecuteAsync uses the mask-only
        /// variant to report an item whose directory cannot be used.
        /// </summary>
        protected abstract TItemResultModel CreateItemResultModel(string mask);
        protected abstract TItemResultModel CreateItemResultModel(string mask, string fileName);

        private ConnectionData cd;

        /// <summary>
        /// Hello response whose Filters list DownloadLog turns into entry filters.
        /// </summary>
        protected HelloResponseModel m;

        private TemplateModel t;

        /// <summary>
        /// Template model; its TypeModel supplies the items and its LogType picks the column parser
        /// in HandleEntry.
        /// </summary>
        private TBaseTemplateLogCollectionModel tm;

        /// <summary>
        /// Polled through Canceled by every read loop in ReadLines, which throws
        /// OperationCanceledException once cancellation is requested.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Regex cache, created on first use in ParseText and kept for the life of the instance.
        /// </summary>
        private Dictionary<string, Regex> compiledRegExs;

        public bool Canceled
        {
            get
            {
                return cts.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Number of handled entries between two progress log messages.
        /// </summary>
        private const int MESSAGE_OUTPUT_FREQ = 1000;

        /// <summary>
        /// Entries since the last progress message; reset to 0 each time it reaches
        /// MESSAGE_OUTPUT_FREQ.
        /// </summary>
        protected int msgInc = 0;

        /// <summary>
        /// Running total shown in progress messages; it is never reset here, so it sums entries
        /// across every file this instance reads.
        /// </summary>
        protected int msgTotal = 0;

        public BaseTextLogMonitorService(ConnectionData cd, object sender, HostModel h, HelloResponseModel m, TemplateModel t, TBaseTemplateLogCollectionModel tm, ISenderLogger l, CancellationTokenSource cts) : base(sender, h, tm, l)
        {
            this.cd = cd;
            this.m = m;
            this.t = t;
            this.tm = tm;
            this.cts = cts;
        }

        /// <summary>
        /// Checks each configured item in order and collects per-file results in the list result.
        /// An item whose mask has no directory part, or whose directory does not exist, adds a
        /// mask-only item result, sets the error message and returns at once, so later items are
        /// not checked.
        /// </summary>
        public override async Task<SResultModel> ExecuteAsync()
        {
            // Throws InvalidCastException if TypeModel is not a TTextLogBaseModel.
            TTextLogBaseModel tm = (TTextLogBaseModel)(object)this.tm.TypeModel;

            SResultModel srm = CreateResultModel();

            // CreateResultModel must return a list collection result, otherwise this cast throws.
            BaseListCollectionResultModel items = (BaseListCollectionResultModel)srm;

            TItemModel[] itemModels = tm.Items.ToArray();

            for (int i = 0; i < itemModels.Length; i++)
            {
                TItemModel itemModel = itemModels[i];

                // For a bare mask such as "*.log" GetDirectoryName returns an empty string, which
                // is the not-specified case below.
                string directory = Path.GetDirectoryName(itemModel.Mask);

                if (string.IsNullOrWhiteSpace(directory))
                {
                    items.Add(CreateItemResultModel(itemModel.Mask));
                    srm.Message = string.Format("{0}. {1}: {2}", Resources.ERROR_DIRECTORY_NOT_SPECIFIED, Resources.ITEM, itemModel);
                    Log(XPlatformShared.Level.Error, srm.Message);
                    return srm;
                }

                if (Directory.Exists(directory) == false)
                {
                    items.Add(CreateItemResultModel(itemModel.Mask));
                    srm.Message = string.Format("{0}. {1}: {2}", Resources.ERROR_DIRECTORY_NOT_FOUND, Resources.ITEM, itemModel);
                    Log(XPlatformShared.Level.Error, srm.Message);
                    return srm;
                }

                // Each item chooses whether its mask is applied below the directory as well or
                // only in it.
                if (itemModel.WatchSubDirectories)
                {
                    await CheckSubDirectoriesAsync(directory, itemModel.Mask, items);
                }
                else
                {
                    await CheckDirectoryAsync(directory, itemModel.Mask, items);
                }
            }

            return srm;
        }

        /// <summary>
        /// Reads the new entries of the file named by the previous result and fills itemRM with
        /// size, modified time, start offset, resume offset and message. Returns only the entries
        /// the filters accept. previousResultItem supplies the file name, so it must not be null.
        /// </summary>
        public async Task<List<TextLogEntry>> DownloadLog(TItemModel itemModel, TItemResultModel itemRM, TItemResultModel previousResultItem)
        {
            List<TextLogEntry> entries = new List<TextLogEntry>();

            string fileName = previousResultItem.FileName;

            // The stored name is converted to a local path for this host before it is opened.
            fileName = fileName.ToLocalPath(Host.Name);

            List<FilterExecuter<TextLogEntry>> fes = null;

            // fes stays null when no filters are configured, which HandleEntry treats as
            // accept-all.
            if (m.Filters != null && m.Filters.Count > 0)
            {
                foreach (FilterModel filter in m.Filters)
                {
                    if (fes == null)
                    {
                        fes = new List<FilterExecuter<TextLogEntry>>();
                    }
                    Log(itemModel, Level.Info, string.Format("Adding filter.  {0}: {1}", Resources.FILTER, filter));
                    FilterExecuter<TextLogEntry> fe = new FilterExecuter<TextLogEntry>(filter);
                    fes.Add(fe);
                }
            }

            Log(XPlatformShared.Level.Debug, "Reading...", fileName);

            StreamReader sr = null;

            try
            {
                FileInfo fi = new FileInfo(fileName);

                // Size and last-write time come from the file system before the stream is opened.
                itemRM.Size = (ulong)fi.Length;

                itemRM.LastModifiedDT = fi.LastWriteTime;

                // Opened with 60 * 1000 as the timeout argument and the shared cancellation
                // source; the entry pattern chooses Unicode decoding.
                sr = await XFile.OpenStreamReaderAsync(fileName, true, itemModel.EntryPatternModel.Unicode, 60 * 1000, cts);

                // An empty file resets the resume offset to 0 and yields no entries, so the file
                // is read from its start next time.
                if (sr.BaseStream.Length == 0)
                {
                    itemRM.LastKnownLength = 0;

                    return entries;
                }

                if (sr.BaseStream.Length < 0)
                {
                    throw new Exception(Resources.ERROR_FILE_LENGTH_NEGATIVE);
                }

                // ReadFromBeginning skips all positioning, so the whole file is read on every run;
                // the other methods resume from the previous result.
                if (itemModel.ReadMethod != ReadMethodTypes.ReadFromBeginning)
                {
                    long lastKnownPosition = -1;

                    TextLogEntry lastEntry = null;

                    // A failed previous run is ignored, so its offset and last entry are not
                    // reused.
                    if (previousResultItem != null && previousResultItem.State != ResultState.FAILED)
                    {
                        lastKnownPosition = previousResultItem.LastKnownLength;

                        lastEntry = previousResultItem.LastEntry;
                    }

                    // With the Default method and no usable previous result, reading starts at
                    // offset 0 and a new file is read in full.
                    if (itemModel.ReadMethod == ReadMethodTypes.Default && lastKnownPosition == -1)
                    {
                        lastKnownPosition = 0;
                    }

                    // Other methods with no usable previous result jump to the end, so only text
                    // written later is read; e.g. a 5000-byte file gives From = 5000 and no
                    // entries on this run.
                    if (lastKnownPosition == -1)
                    {
                        Seek(sr.BaseStream, sr.BaseStream.Length);

                        itemRM.Message = Resources.TEXT_LOG_MONITOR_EOF.AppendKvp(Resources.FILE_LENGTH, sr.BaseStream.Length);

                        Log(Level.Info, itemRM.Message, fileName);
                    }
                    else
                    {
                        // A last known position of 0 needs no seek, so the stream stays at its
                        // start.
                        if (lastKnownPosition > 0)
                        {
                            // The file has shrunk below the saved offset, so the saved last entry
                            // is searched for instead of seeking past the end.
                            if (sr.BaseStream.Length < lastKnownPosition)
                            {
                                Log(XPlatformShared.Level.Error, Resources.TEXT_LOG_MONITOR_FILE_TRUNCATED, new Dictionary<string, object> { { Resources.FILE, fileName }, { Resources.TEXT_LOG_MONITOR_LAST_KNOWN_LENGTH, lastKnownPosition }, { Resources.TEXT_LOG_MONITOR_CURRENT_LENGTH, sr.BaseStream.Length } });

                                if (lastEntry != null)
                                {
                                    // For single-line logs the remaining text is searched for the
                                    // last occurrence of the saved message. The stream moves just
                                    // past it, e.g. found at 120 with a 30-character message gives
                                    // 150. If it is not found, reading restarts at 0.
                                    if (itemModel.EntryPatternModel.DelimitLines && itemModel.EntryPatternModel.DelimiterType == DelimiterTypes.SINGLE_LINE)
                                    {
                                        int i = sr.ReadToEnd().LastIndexOf(lastEntry.Message);

                                        if (i > -1)
                                        {
                                            long newLength = i + lastEntry.Message.Length;

                                            sr.BaseStream.Seek(newLength, SeekOrigin.Begin);
                                        }
                                        else
                                        {
                                            sr.BaseStream.Seek(0, SeekOrigin.Begin);
                                        }
                                    }
                                    else
                                    {
                                        // The returned reader replaces sr, so finally closes
                                        // whichever reader is current.
                                        sr = TextLogAdvanceUtil.AdvanceToLastPosition(itemModel.EntryPatternModel, fileName, sr, lastEntry.Message, null);
                                    }
                                }
                            }
                            else
                            {
                                // Usual case: resume at the saved offset and carry over the
                                // single-line text left incomplete by the previous run.
                                Seek(sr.BaseStream, lastKnownPosition);
                                itemRM.PendingSingleLineData = previousResultItem.PendingSingleLineData;
                            }
                        }
                    }
                }

                itemRM.From = sr.BaseStream.Position;

                // The offset ReadLines returns is stored as the resume point for the next run.
                itemRM.LastKnownLength = ReadLines(fes, itemModel, sr, itemRM.From, itemRM, entries);

                itemRM.Message = itemRM.DownloadMessage;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every path, including cancellation and read errors.
                if (sr != null)
                {
                    sr.Close();
                }
            }

            return entries;
        }

        /// <summary>
        /// Splits the text from the current stream position into entries according to the entry
        /// pattern and passes each to HandleEntry. Returns the offset the next run should resume
        /// from. Each loop checks Canceled before reading.
        /// </summary>
        private long ReadLines(List<FilterExecuter<TextLogEntry>> fes, TItemModel itemModel, StreamReader sr, long lastKnownPosition, TItemResultModel itemRM, List<TextLogEntry> entries)
        {
            int count = 0;

            string e = null;

            // Without delimiting, every line is one entry.
            if (itemModel.EntryPatternModel.DelimitLines == false)
            {
                while (!sr.EndOfStream)
                {
                    if (Canceled)
                    {
                        throw new OperationCanceledException(Resources.CANCELED);
                    }

                    count++;

                    e = sr.ReadLine();

                    // A whitespace-only final line is not handled and the offset before it is
                    // returned, so it is read again next run.
                    if (e != null && e.Length > 0 && string.IsNullOrWhiteSpace(e) && sr.EndOfStream)
                    {
                        return lastKnownPosition;
                    }

                    // A final line beginning with '\0' likewise ends the read without advancing
                    // past it.
                    if (e != null && e.Length > 0 && e[0] == '\0' && sr.EndOfStream)
                    {
                        return lastKnownPosition;
                    }

                    // The offset assumes a two-character CRLF terminator and one byte per
                    // character: a 10-character line advances it by 12.
                    lastKnownPosition += e.Length + 2;

                    HandleEntry(fes, itemModel, e, count, lastKnownPosition, itemRM, entries);
                }
            }
            else
            {
                DelimiterTypes delimiterType = itemModel.EntryPatternModel.DelimiterType;

                switch (delimiterType)
                {
                    case DelimiterTypes.DELIMITER:
                    case DelimiterTypes.PREDEFINED:

                        // The first line always opens an entry without being tested against the
                        // delimiter.
                        bool skippedFirstLine = true;

                        StringBuilder sb = new StringBuilder(4096);

                        string[] split = null;

                        if (itemModel.EntryPatternModel.DelimiterType == DelimiterTypes.PREDEFINED)
                        {
                            // PREDEFINED delimiters are a semicolon-separated list of markers,
                            // empty parts dropped, passed to EntryPatternModel.IsNewLogEntry.
                            split = itemModel.EntryPatternModel.Delimiter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        }

                        while (!sr.EndOfStream)
                        {
                            if (Canceled)
                            {
                                throw new OperationCanceledException(Resources.CANCELED);
                            }

                            count++;

                            e = sr.ReadLine();

                            // At a whitespace-only or '\0'-starting final line, the buffered entry
                            // is flushed and the offset before that line is returned.
                            if (e != null && e.Length > 0 && string.IsNullOrWhiteSpace(e) && sr.EndOfStream)
                            {
                                string lastEntry = sb.ToString();

                                if (!string.IsNullOrEmpty(lastEntry))
                                {
                                    HandleEntry(fes, itemModel, lastEntry, count, lastKnownPosition, itemRM, entries);
                                }

                                return lastKnownPosition;
                            }

                            if (e != null && e.Length > 0 && e[0] == '\0' && sr.EndOfStream)
                            {
                                string lastEntry = sb.ToString();

                                if (!string.IsNullOrEmpty(lastEntry))
                                {
                                    HandleEntry(fes, itemModel, lastEntry, count, lastKnownPosition, itemRM, entries);
                                }

                                return lastKnownPosition;
                            }

                            lastKnownPosition += e.Length + 2;

                            if (skippedFirstLine)
                            {
                                skippedFirstLine = false;

                                // An empty first line is not buffered.
                                if (!string.IsNullOrEmpty(e))
                                {
                                    sb.AppendLine(e);
                                }
                            }
                            else
                            {
                                // With an empty delimiter a blank line closes the buffered entry;
                                // the blank line is then appended to the cleared buffer like any
                                // other line.
                                if (itemModel.EntryPatternModel.Delimiter == string.Empty)
                                {
                                    if (e == string.Empty)
                                    {
                                        HandleEntry(fes, itemModel, sb.ToString(), count, lastKnownPosition, itemRM, entries);

                                        sb.Length = 0;
                                    }
                                }
                                else
                                {
                                    // A line that matches hands the buffered entry on and clears
                                    // the buffer; the line itself then begins the next entry.
                                    // UseRegEx is tested first, so it overrides PREDEFINED and
                                    // literal matching.
                                    if (itemModel.EntryPatternModel.UseRegEx)
                                    {
                                        if (Regex.IsMatch(e, itemModel.EntryPatternModel.Delimiter))
                                        {
                                            HandleEntry(fes, itemModel, sb.ToString(), count, lastKnownPosition, itemRM, entries);

                                            sb.Length = 0;
                                        }
                                    }
                                    else if (itemModel.EntryPatternModel.DelimiterType == DelimiterTypes.PREDEFINED)
                                    {
                                        if (EntryPatternModel.IsNewLogEntry(split, e))
                                        {
                                            HandleEntry(fes, itemModel, sb.ToString(), count, lastKnownPosition, itemRM, entries);

                                            sb.Length = 0;
                                        }
                                    }
                                    else
                                    {
                                        // A literal delimiter must appear at the very start of the
                                        // line.
                                        if (e.StartsWith(itemModel.EntryPatternModel.Delimiter))
                                        {
                                            HandleEntry(fes, itemModel, sb.ToString(), count, lastKnownPosition, itemRM, entries);

                                            sb.Length = 0;
                                        }
                                    }
                                }

                                // AppendLine adds a newline after every buffered line; HandleEntry
                                // strips one trailing CRLF from the finished entry.
                                sb.AppendLine(e);
                            }
                        }

                        // Whatever is still buffered at end of stream is emitted as the last
                        // entry, even though no later delimiter line has followed it.
                        string s = sb.ToString();

                        if (!string.IsNullOrEmpty(s))
                        {
                            HandleEntry(fes, itemModel, s, count, lastKnownPosition, itemRM, entries);
                        }

                        break;
                    case DelimiterTypes.BEGIN_END:

                        string i = null;

                        while (!sr.EndOfStream)
                        {
                            if (Canceled)
                            {
                                throw new OperationCanceledException(Resources.CANCELED);
                            }

                            // An end delimiter given as the two characters backslash and n makes
                            // each newline end an entry. This path reads character by character
                            // and returns from inside the loop, so the outer while runs only once.
                            if (itemModel.EntryPatternModel.EndDelimiter == @"\n")
                            {
                                long designatedPosition = lastKnownPosition;

                                int j = 0;

                                int ch = sr.Read();

                                while (ch != -1)
                                {
                                    char c = (char)ch;

                                    j++;

                                    if (c == '\n')
                                    {
                                        if (i == null)
                                        {
                                            i = string.Empty;
                                        }

                                        // Carriage returns are trimmed from both ends of the line.
                                        e = i.Trim(new char[]{'\r'});

                                        count++;

                                        HandleEntry(fes, itemModel, e, count, lastKnownPosition, itemRM, entries);

                                        // Tracks the offset just after the last complete line; j
                                        // counts characters read, each taken as one byte.
                                        designatedPosition = lastKnownPosition + j;

                                        i = null;

                                        ch = sr.Read();
                                    }
                                    else
                                    {
                                        i += c;

                                        ch = sr.Read();
                                    }
                                }

                                // A trailing line with no newline is left unread by seeking back.
                                // E.g. starting at 100 with "ab\ncd", "ab" is emitted,
                                // designatedPosition becomes 103 and 103 is returned, so "cd" is
                                // read again next time.
                                if (i != null)
                                {
                                    sr.BaseStream.Seek(designatedPosition, SeekOrigin.Begin);
                                }

                                return sr.BaseStream.Position;
                            }
                            else
                            {
                                // Other end delimiters gather lines, joined with CRLF, until a
                                // line closes the entry.
                                count++;

                                i = sr.ReadLine();

                                if (e == null)
                                {
                                    e = i;
                                }
                                else
                                {
                                    e = e + "\r\n" + i;
                                }

                                // An empty end delimiter makes a blank line close the entry; the
                                // blank adds a trailing CRLF that HandleEntry removes.
                                if (itemModel.EntryPatternModel.EndDelimiter == string.Empty)
                                {
                                    if (i == string.Empty)
                                    {
                                        HandleEntry(fes, itemModel, e, count, lastKnownPosition, itemRM, entries);

                                        e = null;
                                    }
                                }
                                else if (itemModel.EntryPatternModel.UseRegEx)
                                {
                                    // The closing line must match the regex, or otherwise end with
                                    // the literal delimiter.
                                    if (Regex.IsMatch(i, itemModel.EntryPatternModel.EndDelimiter))
                                    {
                                        HandleEntry(fes, itemModel, e, count, lastKnownPosition, itemRM, entries);

                                        e = null;
                                    }
                                }
                                else
                                {
                                    if (i.EndsWith(itemModel.EntryPatternModel.EndDelimiter))
                                    {
                                        HandleEntry(fes, itemModel, e, count, lastKnownPosition, itemRM, entries);

                                        e = null;
                                    }
                                }
                            }
                        }

                        // Lines still gathered at end of stream are emitted as one entry even
                        // without an end delimiter.
                        if (!string.IsNullOrEmpty(e))
                        {
                            HandleEntry(fes, itemModel, e, count, lastKnownPosition, itemRM, entries);
                        }

                        break;
                    // Splits on the end delimiter rather than on lines; text after the last
                    // delimiter is kept in PendingSingleLineData and prepended on the next run.
                    case DelimiterTypes.SINGLE_LINE:

                        string singleLineData = itemRM.PendingSingleLineData + sr.ReadToEnd();

                        if (singleLineData.Length > 0)
                        {
                            // E.g. pending "x" plus new text "y|z|w" with delimiter "|" gives
                            // entries "xy|" and "z|" and leaves "w" pending.
                            string[] temp = singleLineData.Split(new string[] { itemModel.EntryPatternModel.EndDelimiter }, StringSplitOptions.None);

                            for (int j = 0; j < temp.Length; j++)
                            {
                                if (j + 1 < temp.Length)
                                {
                                    // The index passed is the piece's position in this split, not
                                    // a running line count.
                                    HandleEntry(fes, itemModel, temp[j] + itemModel.EntryPatternModel.EndDelimiter, j, lastKnownPosition, itemRM, entries);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(temp[j]))
                                    {
                                        itemRM.PendingSingleLineData = temp[j];
                                    }
                                    else
                                    {
                                        // An empty last piece means the text ended exactly on a
                                        // delimiter, so nothing stays pending.
                                        itemRM.PendingSingleLineData = null;
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            // Paths that finish their loop return the stream position; the running
            // lastKnownPosition is returned only by the early exits.
            return sr.BaseStream.Position;
        }

        /// <summary>
        /// Counts, cleans, parses and records one entry, then adds it to entries only if the
        /// filters accept it. lastKnownPosition is used here only to decide whether leading lines
        /// get column parsing.
        /// </summary>
        private void HandleEntry(List<FilterExecuter<TextLogEntry>> fes, TItemModel itemModel, string entry, int index, long lastKnownPosition, TItemResultModel itemRM, List<TextLogEntry> entries)
        {
            if (entry == null)
            {
                return;
            }

            itemRM.NumberOfEntriesDownloaded++;

            msgTotal++;

            msgInc++;

            // E.g. the 1000th, 2000th and later entries of this instance each log the running
            // total.
            if (msgInc == MESSAGE_OUTPUT_FREQ)
            {
                Log(Level.Info, string.Format("{0}  {1}: {2}", Resources.READING, Resources.ENTRIES, msgTotal));

                msgInc = 0;
            }

            // Only one trailing CRLF is removed.
            if (entry.EndsWith("\r\n"))
            {
                entry = entry.Remove(entry.Length - 2);
            }

            TextLogEntry e = new TextLogEntry(entry) { Index = index };

            if (tm.LogType == LogTypes.TEXT_LOG_CONSOLIDATION)
            {
                // Parsing is skipped only when the offset passed is 0 and the index is at most
                // FirstLineNumber. Paths that add the line length before calling always pass a
                // positive offset, so for them parsing always runs.
                if (lastKnownPosition > 0 || index > itemModel.FirstLineNumber)
                {
                    ParseCsv(itemModel.ColumnsModel.Columns, e);
                }
            }

            // This test is separate from the consolidation test, so a consolidation entry also
            // reaches the else branch and is run through the regexes when any exist.
            if (tm.LogType == LogTypes.TEXT_LOG_W3C)
            {
                if (lastKnownPosition > 0 || index > itemModel.FirstLineNumber)
                {
                    ParseWC3(itemModel.ColumnsModel.Columns, e);
                }
            }
            else
            {
                if (itemModel.RegExsModel.Count > 0)
                {
                    ParseText(itemModel, e);
                }
            }

            // Set before filtering, so the last entry read is saved even if the filters drop it;
            // DownloadLog searches for it after truncation.
            itemRM.LastEntry = e;

            if (HandleEntry(fes, e))
            {
                entries.Add(e);
            }
        }

        /// <summary>
        /// Filters are ORed: with none configured every entry passes, otherwise one matching filter
        /// is enough.
        /// </summary>
        private bool HandleEntry(List<FilterExecuter<TextLogEntry>> fes, TextLogEntry e)
        {
            if (fes == null || fes.Count == 0)
            {
                return true;
            }

            foreach (FilterExecuter<TextLogEntry> fe in fes)
            {
                if (fe.IsMatch(e))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Splits on every comma, with no quoting, and maps fields to columns by position. E.g.
        /// "a,b,c" with two columns stores a and b; columns without a field get no value.
        /// </summary>
        private void ParseCsv(ListModel<ColumnModel> columnsModel, TextLogEntry e)
        {
            string[] split = e.Message.Split(new char[] { ',' });

            for (int i=0;i<columnsModel.Count;i++)
            {
                ColumnModel cm = columnsModel.Items[i];
                if (split.Length > i)
                {
                    e.AddColumn(cm, split[i]);
                }
            }
        }
        /// <summary>
        /// Same positional mapping, splitting on single spaces, so consecutive spaces produce empty
        /// fields.
        /// </summary>
        private void ParseWC3(ListModel<ColumnModel> columnsModel, TextLogEntry e)
        {
            string[] split = e.Message.Split(new char[] { ' ' });

            for (int i = 0; i < columnsModel.Count; i++)
            {
                ColumnModel cm = columnsModel.Items[i];
                if (split.Length > i)
                {
                    e.AddColumn(cm, split[i]);
                }
            }
        }

        /// <summary>
        /// Runs each enabled regex over the message and stores every captured group, except the
        /// whole match, in the column whose key equals the group's name.
        /// </summary>
        private void ParseText(TextLogMonitorBaseItemModel model, TextLogEntry entry)
        {
            foreach (RegExModel rem in model.RegExsModel.Items)
            {
                if (rem.Enabled)
                {
                    if (compiledRegExs == null)
                    {
                        compiledRegExs = new Dictionary<string, Regex>();
                    }

                    // Taken from the instance cache, so a regex is shared by every file this
                    // instance reads.
                    Regex re = compiledRegExs.Set(rem);

                    MatchCollection matches = re.Matches(entry.Message);

                    foreach (Match match in matches)
                    {
                        foreach (Group group in match.Groups)
                        {
                            if (!(group is Match))
                            {
                                AddColumn(model.ColumnsModel, entry, group);
                            }
                        }
                    }
                }
            }
        }

        private void AddColumn(ColumnsModel columnsModel, BaseEntry entry, Group group)
        {
            // Groups whose name matches no column key are dropped.
            ColumnModel cm = columnsModel.GetFromKey(group.Name);

            if (cm == null)
            {
                return;
            }

            entry.AddColumn(cm, group.Value);
        }
        /// <summary>
        /// Moves to an absolute offset. A non-seekable stream can only move forward from its start,
        /// by reading and discarding offset bytes one at a time; it throws if the stream has
        /// already been read.
        /// </summary>
        private void Seek(Stream stream, long offset)
        {
            if (stream.CanSeek)
            {
                stream.Seek(offset, SeekOrigin.Begin);
            }
            else
            {
                if (stream.Position != 0)
                {
                    throw new Exception(Resources.ERROR_FILE_STREAM_SEEK_NOT_SUPPORTED);
                }

                for (int i = 0; i < offset; i++)
                {
                    stream.ReadByte();
                }
            }
        }

        /// <summary>
        /// Attaches the file name as a structured property of the log message.
        /// </summary>
        protected void Log(XPlatformShared.Level level, string message, string fileName)
        {
            Log(level, message, new Dictionary<string, object> { { Resources.FILE, fileName } });
        }

        protected void Log(XPlatformShared.Level level, string message, string fileName, string key, object value)
        {
            Log(level, message, new Dictionary<string, object> { { Resources.FILE, fileName }, { key, value } });
        }

        /// <summary>
        /// Prefixes the message with the item's string form.
        /// </summary>
        private void Log(TItemModel itemModel, XPlatformShared.Level level, string message)
        {
            Log(level, string.Format("{0}: {1}", itemModel, message));
        }
    }
}
