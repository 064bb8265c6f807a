/*
 * Reads a legacy binary event log file forward and turns each record into a CBEventLogEntry,
 * filtered to a time window. Open reads the 48-byte header and leaves the stream just past it.
 * GetNext then reads one EvtEntry at a time, skips records older than the window and stops at the
 * header's EndOffset or at the first record past the window. Record times are moved by a
 * local-time offset worked out once in Initialize. User names are cached by SID for the life of
 * the parser. Many repository-interface members throw NotImplementedException or do nothing, so
 * the parser works as a forward-only reader.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using EvriVio.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerWindowsLibrary.Logs.Evt
{
    public class EvtParser : IRepositoryEventLog, IEvtReader
    {
        /// <summary>
        /// This fills the struct with the local time zone's bias and names; its return value is not
        /// used.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern int GetTimeZoneInformation(out TimeZoneInformation lpTimeZoneInformation);

        /// <summary>
        /// Eight 16-bit fields in the order of the Win32 SYSTEMTIME struct. It is used only as a
        /// member of TimeZoneInformation.
        /// </summary>
        struct SystemTime
        {
            public short year;
            public short month;
            public short dayOfWeek;
            public short day;
            public short hour;
            public short minute;
            public short second;
            public short milliseconds;
        }

        /// <summary>
        /// Sequential layout with inline 32-character Unicode strings makes this match
        /// TIME_ZONE_INFORMATION, whose biases are minutes with UTC = local time + bias.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TimeZoneInformation
        {
            public int bias;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string standardName;

            public SystemTime standardDate;
            public int standardBias;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string daylightName;

            public SystemTime daylightDate;
            public int daylightBias;
        }
        public DataProviderModel DataProviderModel { get => throw new NotImplementedException(); set { } }
        public BaseDataProviderModel BaseDataProviderModel => throw new NotImplementedException();

        public FileInfo FileInfo { get; set; }
        public string FileName { get; set; }
        public string Host { get; set; }
        public string LogName { get; set; }
        public HashSet<int> EventIds { get; set; }
        public EvriVio.EventLogEntryType? EventLogEntryType { get; set; }
        /// <summary>
        /// A count of seconds subtracted from every record timestamp in GetTime. It is set once in
        /// Initialize.
        /// </summary>
        private uint dateTimeOffset;
        private EvtHeader hdr;
        /// <summary>
        /// SID key to resolved user name. Open and Close do not clear it, so the names carry over
        /// between sessions.
        /// </summary>
        readonly Dictionary<string, string> users = new Dictionary<string, string>();
        private FileStream fs;
        private BinaryReader br;
        private bool opened = false;
        /// <summary>
        /// The 1-based Id handed to each returned entry. Open resets it to 1.
        /// </summary>
        protected int currentId = 1;
        /// <summary>
        /// Both bounds default to tick 0. A zero oldestDT skips nothing, and GetNext treats a zero
        /// latestDT as having no upper bound.
        /// </summary>
        private DateTime oldestDT;
        private DateTime latestDT;

        /// <summary>
        /// The constructors only record the file and compute the time offset; no stream is open
        /// until Open is called.
        /// </summary>
        public EvtParser(string log, string fileName)
        {
            FileName = fileName;
            FileInfo = new FileInfo(fileName);
            LogName = log;
            Initialize();
        }

        public EvtParser(string log, FileInfo fileInfo)
        {
            FileInfo = fileInfo;
            FileName = fileInfo.FullName;
            LogName = log;
            Initialize();
        }

        /// <summary>
        /// This can be called more than once. Once it runs, opened is false and GetNext returns
        /// null until Open is called again.
        /// </summary>
        public void Dispose()
        {
            if (br != null)
            {
                br.Dispose();
                br = null;
            }
            if (fs != null)
            {
                fs.Dispose();
                fs = null;
            }
            opened = false;
        }

        private void Initialize()
        {
            // This is the fallback when the native call is unavailable: the current UTC offset
            // negated, so UTC+2 gives bias -120 and daylightBias stays 0.
            TimeZoneInformation rtz = new TimeZoneInformation { bias = -(int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes };
            // The offset in seconds is bias*60 + daylightBias*60. With bias -60 and daylightBias
            // -60 this is -7200 cast to uint, and GetTime's unsigned subtraction wraps so that
            // 7200 seconds are added.
            try { GetTimeZoneInformation(out rtz); } catch (TypeLoadException) { }   // no kernel32 under Mono: the local offset above stands
            // adjust 
            dateTimeOffset = (uint)(rtz.bias * 60 + rtz.daylightBias * 60);
        }

        /// <summary>
        /// A missing file returns with opened still false instead of throwing. Any other failure
        /// closes the stream and is rethrown wrapped with the file name.
        /// </summary>
        public void Open()
        {
            // A reopen drops any earlier stream, so reading starts again from the first record.
            Close();
            try
            {
                if (!System.IO.File.Exists(FileName))
                {
                    return;
                }

                fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                br = new BinaryReader(fs);
                byte[] bytes = new byte[48];
                br.Read(bytes, 0, bytes.Length);
                hdr = new EvtHeader(bytes);
                currentId = 1;
                opened = true;
            }
            catch (Exception ex)
            {
                Close();
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_OPEN,
                    new Dictionary<string, object> { { Resources.FILE, FileName }, { Resources.ERROR, ex.Message } },
                    ex);
            }
        }

        /// <summary>
        /// The window is stored before opening, so the first GetNext already filters with it.
        /// </summary>
        public void Open(DateTime oldestDT, DateTime latestDT)
        {
            this.oldestDT = oldestDT;
            this.latestDT = latestDT;
            Open();
        }

        public void Close()
        {
            Dispose();
        }


        public string GetFirstHost()
        {
            // This opens and closes the file itself, so it ends any reading session already in
            // progress.
            Open();
            try
            {
                // A missing file leaves no reader, and a position equal to the header's EndOffset
                // means there are no records.
                if (!opened || br.BaseStream.Position == hdr.EndOffset)
                {
                    return null;
                }
                var e = new EvtEntry(br);
                return e?.ComputerName;
            }
            finally 
            { 
                Close(); 
            }
        }

        /// <summary>
        /// Returns the next record in [oldestDT, latestDT], or null when the parser is not open, at
        /// EndOffset, or past the window. For example, with a window of 10:00-12:00, records at
        /// 9:00 and 9:30 are skipped, 10:30 is returned, and 12:30 returns null with the stream
        /// already past that record.
        /// </summary>
        public CBEventLogEntry GetNext()
        {
            if (!opened) { return null; }

            if (br.BaseStream.Position == hdr.EndOffset)
            {
                return null;
            }
            EvtEntry e = new EvtEntry(br);
            // Host is taken from the first record read and is kept for later records.
            if (e != null && Host == null)
            {
                Host = e.ComputerName;
            }
            long timeGenerated = 0;
            while (e != null)
            {
                timeGenerated = GetTime(e.rec.TimeGenerated);
                if (timeGenerated < oldestDT.Ticks)  // before the range, skip
                {
                    if (br.BaseStream.Position == hdr.EndOffset)
                    {
                        return null;
                    }
                    e = new EvtEntry(br);
                }
                else  // at or past the start of the range
                {
                    if (latestDT.Ticks == 0 || timeGenerated <= latestDT.Ticks)  // within range
                    {
                        break;
                    }
                    else
                    { // greater than range, done
                        return null;
                    }
                }
            }
            if (e == null)
            {
                return null;
            }

            CBEventLogEntry entry = CreateEntry(e);
            // Ids count only the entries returned, not the ones skipped.
            entry.Id = currentId++;
            entry.TimeGenerated = timeGenerated;

            // The cache key is the SID's bytes. A null or empty SID keys to an empty string.
            string sidKey = GetUserSidKey(e.UserSid);
            // UserSidHelper runs once per distinct SID; later records with the same SID get the
            // cached name.
            if (users.ContainsKey(sidKey))
            {
                entry.User = users[sidKey];
            }
            else
            {
                entry.User = UserSidHelper.GetUserSidStr(e.UserSid);
                users.Add(sidKey, entry.User);
            }

            // A missing category becomes an empty string, and a trailing CRLF is trimmed.
            entry.Category = entry.LoadString(e.rec.EventCategory, "CategoryMessageFile");
            if (entry.Category == null)
            {
                entry.Category = string.Empty;
            }
            else if (entry.Category.EndsWith("\r\n"))
            {
                entry.Category = entry.Category.Remove(entry.Category.Length - 2);
            }
            entry.SavedMessage = entry.LoadString(e.rec.EventID, "EventMessageFile");
            return entry;
        }

        public List<CBEventLogEntry> GetRange(DateTime latestDT, int maxCount, out int startIndex, out int totalCount)
        {
            throw new NotImplementedException();
        }

        public List<CBEventLogEntry> GetRange(int startIndex, int maxCount, out int totalCount)
        {
            throw new NotImplementedException();
        }

        private string GetUserSidKey(byte[] bytes)
        {
            // Bytes {1, 5} give "01-05". A null SID gives the empty string, so all null SIDs share
            // one cache entry.
            string retVal = string.Empty;
            if (bytes != null)
            {
                // Each SID has its own key, as "01-05-00-...".
                retVal = BitConverter.ToString(bytes);
            }

            return retVal;
        }

        public TableMetaDataModel GetSummary()
        {
            throw new NotImplementedException();
        }

        public List<LevelEventIdCountModel> GetTopEventsGroupedByLevel()
        {
            throw new NotImplementedException();
        }

        public int GetEntryCount()
        {
            throw new NotImplementedException();
        }

        public EventLogLevelSummary GetLevelSummary()
        {
            throw new NotImplementedException();
        }

        public List<SourceIdentifier> GetTopEvents(DateTime oldestDT, DateTime latestDT, ushort maxResults)
        {
            throw new NotImplementedException();
        }

        public List<SourceIdentifier> GetTopEvents()
        {
            throw new NotImplementedException();
        }

        public List<CBEventLogEntry> GetEntries(List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            throw new NotImplementedException();
        }

        public void SetNotes(BaseEntry e)
        {
            throw new NotImplementedException();
        }

        public void SetFlag(int[] ids, FlagTypes flag)
        {
            throw new NotImplementedException();
        }

        public CBEventLogEntry GetLastEntry()
        {
            throw new NotImplementedException();
        }

        public List<CBEventLogEntry> GetLastEntries()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This seeks to just past the 48-byte header and reads the first record. The read position
        /// moves, so a following GetNext resumes after that first record. It returns DateTime.Now
        /// when the parser is not open or the log has no records.
        /// </summary>
        public DateTime GetOldestDateTime()
        {
            if (!opened) { return DateTime.Now; }

            br.BaseStream.Seek(48, SeekOrigin.Begin);

            if (br.BaseStream.Position == hdr.EndOffset)
            {
                return DateTime.Now;
            }
            EvtEntry e = new EvtEntry(br);
            return new DateTime(GetTime(e.rec.TimeGenerated));
        }

        public void Delete()
        {
            // we won't delete, they can via the event viewer if they so desire
        }
        /// <summary>
        /// Every session and write member is a no-op, because this class only reads.
        /// </summary>
        public void StartSession() { }
        public void WriteToSession(CBEventLogEntry e) { }

        public Task AppendAsync(List<CBEventLogEntry> entries)
        {
            return Task.CompletedTask;
        }

        public void CommitSession() { }
        public void CommitAndContinue() { }
        public void StartArchiveSession(DateTime oldesdDT, DateTime latestDT) { }
        public void CommitArchiveSession() { }
        public void CloseSession() { }

        /// <summary>
        /// Reports that no entries were removed.
        /// </summary>
        public int Truncate(FilterModel filterModel, DateTime minDT)
        {
            return 0;
        }

        public void Delete(int id)
        {
            throw new NotImplementedException();
        }

        public string FullName => FileName;

        public string GetConnectionInformation()
        {
            return FileName;
        }

        public string DataProviderName => FileName;

        /// <summary>
        /// Reads four bytes little-endian and advances offset by 4; bytes 01 02 00 00 give 513.
        /// </summary>
        public static uint ReadUInt(byte[] buf, ref int offset)
        {
            return (uint)(buf[offset++] +
                          (buf[offset++] << 8) +
                          (buf[offset++] << 16) +
                         (buf[offset++] << 24));
        }
        /// <summary>
        /// Reads two bytes little-endian and advances offset by 2.
        /// </summary>
        public static ushort ReadUInt16(byte[] buf, ref int offset)
        {
            return (ushort)(buf[offset++] +
                (ushort)(buf[offset++] << 8));
        }
        /// <summary>
        /// This turns seconds since 1970-01-01, less dateTimeOffset, into DateTime ticks. With time
        /// 86400 and an offset of 0, the result is the ticks of 1970-01-02.
        /// </summary>
        private long GetTime(uint time)
        {
            var epoch = new DateTime(1970, 01, 01, 00, 00, 00);
            uint secondsSinceEpoch = time - dateTimeOffset;
            var timespan = new TimeSpan(0, 0, (int)secondsSinceEpoch);
            return timespan.Ticks + epoch.Ticks;
        }

        #region IRepositoryEventLog

        public string RepositoryHost => throw new NotSupportedException();

        /// <summary>
        /// Entries come back in file order, oldest first.
        /// </summary>
        public bool IsAscending => true;

        public string PropertiesDocumentKey => throw new NotImplementedException();     // we don't need this at this point

        public List<CBEventLogEntry> GetEntries(EvriVio.EventLogEntryType types, List<int> eventIds, DateTime oldestDT, DateTime latestDT)
        {
            throw new NotImplementedException();
        }

        public string DisplaySize { get => throw new NotImplementedException(); }

        /// <summary>
        /// EventType is cast directly to the level enum, so its numeric values must match those of
        /// EvriVio.EventLogEntryType.
        /// </summary>
        private CBEventLogEntry CreateEntry(EvtEntry e)
        {
            CBEventLogEntry entry = new CBEventLogEntry(LogName, false)
            {
                Host = e.ComputerName,
                Source = e.SourceName,
                Level = (EvriVio.EventLogEntryType)e.rec.EventType,
                EventIdentifier = e.rec.EventID,
                Data = e.Data,
                CategoryId = e.rec.EventCategory,
                InsertionStrings = e.Strings
            };
            return entry;
        }

        public FilterExecuter<CBEventLogEntry> CreateFilterExecutor(FilterModel filterModel)
        {
            throw new NotImplementedException();
        }

        public ListModel<ColumnModel> ColumnModels { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int GetCountYesterday()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// This is the folder that holds the log file, not a database name.
        /// </summary>
        public string Database => FileInfo.Directory.FullName;
        #endregion // IRepositoryEventLog
    }
}
