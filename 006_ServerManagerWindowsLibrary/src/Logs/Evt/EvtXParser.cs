extern alias eventing;
using ServerManagerLibrary;
using XPlatformShared.Data;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using eventing::System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary.Logs.Evt
{
    /// <summary>
    /// Reads an exported event log file (.evtx) through Windows' event log reader; under Mono its
    /// stand-in reads no .evtx files, and opening one fails. As a repository it is read front to back like the
    /// .evt reader: Open, then GetNext until it returns null; it takes no writes.
    /// </summary>
    public class EvtXParser : IDisposable, IRepositoryEventLog
    {
        private EventLogReader reader;
        private DateTime oldestDT;
        private DateTime latestDT;
        private int currentId;

        public EvtXParser(string fileName)
        {
            FileName = fileName;
            reader = new EventLogReader(fileName, PathType.FilePath);
        }

        public EvtXParser(FileInfo fileInfo) : this(fileInfo.FullName) { }

        public string FileName { get; }

        /// <summary>The computer of the first record; null for an empty file.</summary>
        public string GetFirstHost()
        {
            reader.Seek(SeekOrigin.Begin, 0);
            using (var record = reader.ReadEvent())
                return record?.MachineName;
        }

        public void Dispose()
        {
            reader?.Dispose();
            reader = null;
        }

        /// <summary>The file was extracted from a .zip (the extracted copy is read).</summary>
        public bool IsZipFile { get; set; }

        /// <summary>How many records the file holds (it is read through once).</summary>
        public int GetEntryCount()
        {
            var count = 0;
            using (var counter = new EventLogReader(FileName, PathType.FilePath))
            {
                for (var record = counter.ReadEvent(); record != null; record = counter.ReadEvent())
                {
                    record.Dispose();
                    count++;
                }
            }
            return count;
        }

        #region IRepositoryEventLog

        public DataProviderModel DataProviderModel { get => throw new NotImplementedException(); set { } }
        public BaseDataProviderModel BaseDataProviderModel => throw new NotImplementedException();
        public string Host { get; set; }
        public string LogName { get; set; }
        public HashSet<int> EventIds { get; set; }
        public EvriVio.EventLogEntryType? EventLogEntryType { get; set; }

        public void Open()
        {
            Close();
            reader = new EventLogReader(FileName, PathType.FilePath);
            currentId = 0;
        }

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

        /// <summary>The next record in the time range (null at the end, or past latestDT).</summary>
        public CBEventLogEntry GetNext()
        {
            if (reader == null) { return null; }
            for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                using (record)
                {
                    var dt = record.TimeCreated ?? DateTime.MinValue;
                    if (dt < oldestDT)
                        continue;
                    if (latestDT.Ticks != 0 && dt > latestDT)
                        return null;
                    var entry = new CBEventLogEntryEx(record) { Id = currentId++ };
                    if (Host == null)
                        Host = entry.Host;
                    return entry;
                }
            }
            return null;
        }

        public List<CBEventLogEntry> GetRange(DateTime latestDT, int maxCount, out int startIndex, out int totalCount) => throw new NotImplementedException();
        public List<CBEventLogEntry> GetRange(int startIndex, int maxCount, out int totalCount) => throw new NotImplementedException();
        public TableMetaDataModel GetSummary() => throw new NotImplementedException();
        public List<LevelEventIdCountModel> GetTopEventsGroupedByLevel() => throw new NotImplementedException();
        public EventLogLevelSummary GetLevelSummary() => throw new NotImplementedException();
        public List<SourceIdentifier> GetTopEvents(DateTime oldestDT, DateTime latestDT, ushort maxResults) => throw new NotImplementedException();
        public List<SourceIdentifier> GetTopEvents() => throw new NotImplementedException();
        public List<CBEventLogEntry> GetEntries(List<int> eventIds, DateTime oldestDT, DateTime latestDT) => throw new NotImplementedException();
        public List<CBEventLogEntry> GetEntries(EvriVio.EventLogEntryType types, List<int> eventIds, DateTime oldestDT, DateTime latestDT) => throw new NotImplementedException();
        public void SetNotes(BaseEntry e) => throw new NotImplementedException();
        public void SetFlag(int[] ids, FlagTypes flag) => throw new NotImplementedException();
        public CBEventLogEntry GetLastEntry() => throw new NotImplementedException();
        public List<CBEventLogEntry> GetLastEntries() => throw new NotImplementedException();

        /// <summary>The time of the first record (now for an empty file).</summary>
        public DateTime GetOldestDateTime()
        {
            using (var first = new EventLogReader(FileName, PathType.FilePath))
            using (var record = first.ReadEvent())
                return record?.TimeCreated ?? DateTime.Now;
        }

        public void Delete()
        {
            // the file is not deleted: it is the user's export
        }
        public void StartSession() { }
        public void WriteToSession(CBEventLogEntry e) { }
        public Task AppendAsync(List<CBEventLogEntry> entries) => Task.CompletedTask;
        public void CommitSession() { }
        public void CommitAndContinue() { }
        public void StartArchiveSession(DateTime oldesdDT, DateTime latestDT) { }
        public void CommitArchiveSession() { }
        public void CloseSession() { }
        public int Truncate(FilterModel filterModel, DateTime minDT) => 0;
        public void Delete(int id) => throw new NotImplementedException();
        public string FullName => FileName;
        public string GetConnectionInformation() => FileName;
        public string DataProviderName => FileName;
        public string RepositoryHost => throw new NotSupportedException();
        public bool IsAscending => true;
        public string PropertiesDocumentKey => throw new NotImplementedException();
        public string DisplaySize { get => throw new NotImplementedException(); }
        public FilterExecuter<CBEventLogEntry> CreateFilterExecutor(FilterModel filterModel) => throw new NotImplementedException();
        public ListModel<ColumnModel> ColumnModels { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int GetCountYesterday() => throw new NotImplementedException();
        public string Database => Path.GetDirectoryName(FileName);

        #endregion // IRepositoryEventLog
    }
}
