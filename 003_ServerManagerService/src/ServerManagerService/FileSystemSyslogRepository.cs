/*
 * Keeps one host's syslog entries in one binary file and serves appends, reads, range queries,
 * summaries and rewrites over it. Writes go through a named mutex: Append and the edit methods
 * take and release it themselves, while StartSession takes it and CommitSession releases it, so
 * those two must be paired around WriteToSession calls. Reads go through the base class's Open,
 * GetNext and Close, where GetNext numbers entries from 1 in file order and applies the oldest and
 * latest date bounds. Truncate and SetNotes copy the kept entries to a temp file and move it over
 * the original.
 */
namespace ServerManagerService;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.IO;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;

/// <summary>
/// Stores the syslog entries of one host in a single binary file ("{host}_Syslog.slf" in the
/// provider's folder): a version byte, an encoding byte, the host, then the entries
/// (SyslogEntry.SerializeOut) appended in arrival order. Writers serialize through a named mutex
/// per provider id and host.
/// </summary>
public class FileSystemSyslogRepository : BaseFileSystemLogRepository<SyslogEntry>, IRepositorySyslog
{
    /// <summary>
    /// The parent data provider's id, set only by Initialize; it keys the mutex name,
    /// RepositoryHost and PropertiesDocumentKey, and stays 0 for the fullPath constructors.
    /// </summary>
    uint id;
    /// <summary>The file format version (the first byte); there is one, 0.</summary>
    const byte VERSION = 0;
    /// <summary>
    /// Read by ReadVersionAndEncoding or set to VERSION before a new header is written; WriteHeader
    /// writes it back as the first byte.
    /// </summary>
    byte version;

    public FileSystemSyslogRepository(string host, FileSystemDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken) : base(logger, cancellationToken)
    {
        Initialize(host, model);
    }

    /// <summary>
    /// A non-null auxiliary is passed to every SyslogEntry that GetNext reads.
    /// </summary>
    public FileSystemSyslogRepository(string host, FileSystemDataProviderModel model, string auxiliary, IBaseLogger logger, CancellationToken cancellationToken) : base(logger, cancellationToken)
    {
        this.auxiliary = auxiliary;
        Initialize(host, model);
    }

    public FileSystemSyslogRepository(string fullPath, IBaseLogger logger, CancellationToken cancellationToken) : base(fullPath, logger, cancellationToken)
    {

    }

    /// <summary>
    /// Unlike Initialize, this sets no id, provider model or derived file name; the path is used as
    /// given.
    /// </summary>
    public FileSystemSyslogRepository(string host, string fullPath, IBaseLogger logger, CancellationToken cancellationToken) : base(fullPath, logger, cancellationToken)
    {
        Host = host;
        LogName = "Syslog";
    }

    /// <summary>
    /// Derives the file path from the host and the model's folder and creates the mutex;
    /// mutex-guarded calls rely on it having run.
    /// </summary>
    void Initialize(string host, FileSystemDataProviderModel model)
    {
        id = model.Parent.Id;
        Host = host;
        LogName = "Syslog";
        BaseDataProviderModel = model;

        encoding = model.Unicode ? Encoding.Unicode : Encoding.UTF8;

        // Every character other than a letter, digit, underscore or hyphen becomes an underscore,
        // so host "srv.01" gives "srv_01_Syslog.slf".
        fileName = string.Concat((Host + "_" + LogName).Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_')) + ".slf";
        directory = model.Path;
        // Joins folder and name with exactly one backslash whether or not the configured path ends
        // with one.
        if (directory.EndsWith(@"\"))
        {
            fullPath = directory + fileName;
        }
        else
        {
            fullPath = directory + "\\" + fileName;
        }

        CreateMutex();
    }

    public BaseDataProviderModel BaseDataProviderModel { get; private set; }

    /// <summary>
    /// With id 5 and Host "SRV" this is "5\SRV", and PropertiesDocumentKey below is
    /// "PRL5_SRV\Syslog".
    /// </summary>
    public string RepositoryHost => $"{id}\\{Host}";

    public string FullName => $"{Host}\\Syslog";

    public string PropertiesDocumentKey => $"PRL{id}_{FullName}";

    /// <summary>
    /// Looked up by id on every read; the setter discards the value.
    /// </summary>
    public DataProviderModel DataProviderModel { get => DataProvidersObject.Instance.dat.GetItem(id); set { } }

    public string FullPath => fullPath!;

    /// <summary>
    /// Leaves the mutex held on success so the caller can stream entries in; only a failure
    /// releases it here. An existing file keeps its own version and encoding, read from its first
    /// two bytes before the append writer is opened.
    /// </summary>
    public override void StartSession()
    {
        WaitForMutex();
        try
        {
            if (!File.Exists(fullPath))
            {
                version = VERSION;
                bw = CreateLogFile(fullPath, FileMode.Create);
                WriteHeader(bw);
            }
            else
            {
                using (stream = XFile.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    ReadVersionAndEncoding();
                bw = CreateLogFile(fullPath, FileMode.Append);
            }
        }
        catch (Exception)
        {
            ReleaseMutex();
            throw;
        }
    }

    public void WriteToSession(SyslogEntry e)
    {
        e.SerializeOut(bw!);
    }

    /// <summary>
    /// Exceptions from closing the writer are swallowed so the mutex is released even then.
    /// </summary>
    public override void CommitSession()
    {
        try
        {
            bw!.Close();
            bw = null;
        }
        catch (Exception)
        {
        }

        ReleaseMutex();
    }

    /// <summary>
    /// Writes a fresh header to the writer CreateTempLogFile returns for fullPath, without taking
    /// the mutex; CommitExport only closes that writer.
    /// </summary>
    public void StartExport()
    {
        bw = CreateTempLogFile(fullPath!);
        version = VERSION;
        WriteHeader(bw);
    }

    public void CommitExport()
    {
        bw!.Close();
        bw = null;
    }

    /// <summary>
    /// Returns true only when the file did not exist and this call created it with a new header.
    /// The writer is closed and the mutex released in finally, so each call opens and closes the
    /// file once.
    /// </summary>
    public bool Append(SyslogEntry e)
    {
        WaitForMutex();
        try
        {
            var ret = File.Exists(fullPath);

            if (!ret)
            {
                version = VERSION;
                bw = CreateLogFile(fullPath!, FileMode.Create);
                WriteHeader(bw);
            }
            else
            {
                using (stream = XFile.Open(fullPath!, FileMode.Open, FileAccess.Read, FileShare.Read))
                    ReadVersionAndEncoding();
                bw = CreateLogFile(fullPath!, FileMode.Append);
            }

            WriteToSession(e);

            return !ret;
        }
        finally
        {
            if (bw != null)
            {
                bw.Close();
                bw = null;
            }
            ReleaseMutex();
        }
    }

    /// <summary>
    /// Writes the whole list under one mutex hold; an empty list still creates a missing file with
    /// its header.
    /// </summary>
    public bool Append(List<SyslogEntry> entries)
    {
        WaitForMutex();
        try
        {
            var ret = File.Exists(fullPath);

            if (!ret)
            {
                version = VERSION;
                bw = CreateLogFile(fullPath!, FileMode.Create);
                WriteHeader(bw);
            }
            else
            {
                using (stream = XFile.Open(fullPath!, FileMode.Open, FileAccess.Read, FileShare.Read))
                    ReadVersionAndEncoding();
                bw = CreateLogFile(fullPath!, FileMode.Append);
            }

            foreach (var e in entries)
                WriteToSession(e);

            return !ret;
        }
        finally
        {
            if (bw != null)
            {
                bw.Close();
                bw = null;
            }
            ReleaseMutex();
        }
    }

    /// <summary>
    /// Returns null when not opened, at the end of the stream, or at the first entry newer than
    /// latestDT, so reading stops there rather than skipping ahead. Entries older than oldestDT are
    /// skipped but still consume an id, so Id stays the entry's 1-based position in the file.
    /// </summary>
    public override SyslogEntry? GetNext()
    {
        if (!opened)
            return null;
        try
        {
            if (br!.BaseStream.Position >= br.BaseStream.Length)
                return null;
            SyslogEntry? e;
            if (auxiliary == null)
            {
                e = new SyslogEntry(br);
            }
            else
            {
                e = new SyslogEntry(auxiliary, br);
            }
            e.Id = currentId++;
            while (e != null)
            {
                if (e.DateTime.Ticks < oldestDT.Ticks)
                {
                    // Checked before reading another entry so a file ending in old entries returns
                    // null instead of reading past the end.
                    if (br.BaseStream.Position == br.BaseStream.Length)
                    {
                        return null;
                    }
                    if (auxiliary == null)
                    {
                        e = new SyslogEntry(br);
                    }
                    else
                    {
                        e = new SyslogEntry(auxiliary, br);
                    }
                    e.Id = currentId++;
                    continue;
                }
                // A zero latestDT means no upper bound.
                if (latestDT.Ticks == 0)
                    return e;
                if (e.DateTime.Ticks <= latestDT.Ticks)
                    return e;
                return null;
            }
            return null;
        }
        catch (EndOfStreamException)
        {
            // An entry cut short at the end of the file ends the read as if the end had been
            // reached.
            return null;
        }
        catch (Exception e)
        {
            // Any other read failure closes the reader before rethrowing with host, log and file
            // path attached.
            Close();
            throw ExceptionExtensions.Create(Resources.ERROR_FILE_READ, new Dictionary<string, object>
            {
                { Resources.HOST, Host },
                { Resources.LOG, LogName },
                { Resources.FILE, fullPath! },
                { Resources.ERROR, e.Message }
            }, e);
        }
    }

    /// <summary>
    /// Reads from an already opened reader to the end, since GetNext returns null until Open has
    /// run. Entries up to latestDT fill a window keeping only the last maxCount; startPosition
    /// becomes the 1-based position of the first later entry, and totalCount counts every entry
    /// read. Example: ten entries timed 1 to 10, latestDT 6 and maxCount 3 give [4, 5, 6],
    /// startPosition 7 and totalCount 10.
    /// </summary>
    public List<SyslogEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
    {
        var l = new List<SyslogEntry>();

        var e = GetNext();
        int count = 0;

        bool found = false;
        startPosition = 0;
        while (e != null)
        {
            if (!found)
            {
                if (e.DateTime > latestDT)
                {
                    found = true;
                    startPosition = count;
                }
                else
                {
                    l.Add(e);
                    if (l.Count > maxCount)
                        l.RemoveAt(0);
                }
            }
            ++count;
            e = GetNext();
        }
        totalCount = count;
        // When no entry is later than latestDT, startPosition stays 0 and becomes 1 here.
        startPosition++;        // 0 based to 1 based

        // With no entries at or before latestDT, startPosition points one past the last entry.
        if (l.Count == 0)
            startPosition = totalCount + 1;

        return l;
    }

    /// <summary>
    /// Positions count from the end of the file: startPosition 1 is the newest entry, and up to
    /// maxCount entries are returned in file order ending at that position. A first pass counts,
    /// then the reader is reopened for a second pass. With 10 entries, startPosition 1 and maxCount
    /// 3 keep counts above 7, giving entries 8 to 10; startPosition 9 gives range 2, a start of -1
    /// and entries 1 and 2.
    /// </summary>
    public List<SyslogEntry> GetRange(int startPosition, int maxCount, out int totalCount)
    {
        // return SNMP entries from the BEGINNING, which is BOTTOM of file
        var l = new List<SyslogEntry>();

        var e = GetNext();
        int count = 0;

        while (e != null)
        {
            ++count;
            e = GetNext();
        }
        totalCount = count;
        Close();
        // A start past the end returns an empty list with the reader closed; the second pass below
        // does not close it.
        if (startPosition > totalCount)
            return l;
        Open();

        // REVERSE THE SUPPLIED PARAMETERS
        --startPosition;        // convert 1 based to 0 based

        int range = totalCount - startPosition;
        startPosition = totalCount - startPosition - maxCount;

        // Near the start of the file fewer than maxCount entries remain, so the count is cut to
        // what is there.
        if (range < maxCount)
            maxCount = range;

        e = GetNext();
        count = 1;
        while (e != null)
        {
            if (count > startPosition)
            {
                l.Add(e);
                if (l.Count == maxCount)
                    return l;
            }
            ++count;
            e = GetNext();
        }
        return l;
    }

    /// <summary>
    /// Opens and closes its own reader and walks every entry; returns null for a missing or empty
    /// file.
    /// </summary>
    public SyslogEntry? GetLastEntry()
    {
        if (!File.Exists(fullPath))
            return null;
        SyslogEntry? lastE = null;
        Open();
        try
        {
            var e = GetNext();
            while (e != null)
            {
                var l = GetNext();
                if (l == null)
                    break;
                e = l;
            }
            lastE = e;
        }
        finally
        {
            Close();
        }
        return lastE;
    }

    /// <summary>
    /// Takes the first entry's time as the oldest. The bounds passed to Open are zero, which
    /// GetNext treats as no upper limit and which no entry time falls below. An empty file gives
    /// zero ticks, which Truncate reads as a new file.
    /// </summary>
    public DateTime GetOldestDateTime()
    {
        DateTime time = default;
        Open(oldestDT: time, latestDT: time);
        try
        {
            long minTicks = 0;
            var e = GetNext();
            if (e != null)
            {
                time = e.DateTime;
                minTicks = time.Ticks;
            }

            time = new DateTime(minTicks);
        }
        finally
        {
            Close();
        }
        return time;
    }

    /// <summary>
    /// Removes entries dated at or before minDT that match the filter, or every such entry when
    /// filterModel is null, and returns how many were removed. Kept entries are copied in order to
    /// a temp file that then replaces the log, all under the mutex.
    /// </summary>
    public int Truncate(FilterModel? filterModel, DateTime minDT)
    {
        WaitForMutex();
        try
        {
            int count = 0;
            BinaryWriter? bw = null;
            string? tmpFile = null;
            try
            {
                long oldestTickCount = GetOldestDateTime().Ticks;
                // Nothing is old enough when even the first entry is newer than minDT.
                if (oldestTickCount > minDT.Ticks)
                    return 0;

                // Zero ticks comes from a file with no entries; such a file is deleted instead of
                // rewritten.
                if (oldestTickCount == 0)   // new file
                {
                    Delete();
                    return 0;
                }

                tmpFile = XFile.GetTempFileName();
                bw = CreateTempLogFile(tmpFile);

                WriteHeader(bw);

                Open();

                try
                {
                    FilterExecuter<SyslogEntry>? filterExecuter = null;
                    if (filterModel != null)
                        filterExecuter = new FilterExecuter<SyslogEntry>(filterModel);

                    SyslogEntry? e = GetNext();
                    while (e != null)
                    {
                        if (e.DateTime.Ticks <= minDT.Ticks &&
                            ((filterExecuter == null || filterExecuter.IsMatch(e))))
                        {
                            ++count;
                        }
                        else
                        {
                            e.SerializeOut(bw);
                        }
                        e = GetNext();
                    }
                }
                finally
                {
                    Close();
                    // only need to close this to replace physical file but needs to be here incase earlier exception
                    if (bw != null)
                    {
                        bw.Close();
                        bw = null;
                    }
                }

                Move(tmpFile, fullPath!);
                // Cleared so the outer finally does not target the temp path once it has been
                // moved into place.
                tmpFile = null;
            }
            finally
            {
                bw?.Close();
                Close();
                XFile.Delete(tmpFile);
            }
            return count;
        }
        finally
        {
            ReleaseMutex();
        }
    }

    public void Delete(int id)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Rewrites the whole file through a temp copy, setting Notes on the first entry that Equals
    /// updateEntry and whose Id is at least updateEntry.Id. When none matches it throws before the
    /// original is replaced, and a leftover temp file is deleted in finally.
    /// </summary>
    public void SetNotes(BaseEntry updateEntry)
    {
        WaitForMutex();
        try
        {
            string? tmpFile = null;
            try
            {
                bool foundEntry = false;
                using (stream = XFile.Open(fullPath!, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    ReadVersionAndEncoding();

                    using (br = new BinaryReader(stream, encoding))
                    {
                        // ReadHeader resets ids to 1 and marks the reader open, which GetNext
                        // needs before it returns entries.
                        ReadHeader();

                        tmpFile = XFile.GetTempFileName();
                        using (FileStream writeStream = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            using BinaryWriter bw = new BinaryWriter(writeStream, encoding);
                            WriteHeader(bw);

                            var e = GetNext();
                            while (e != null)
                            {
                                if (!foundEntry && e.Equals(updateEntry) && e.Id >= updateEntry.Id)
                                {
                                    e.Notes = updateEntry.Notes;
                                    foundEntry = true;
                                }

                                e.SerializeOut(bw);

                                e = GetNext();
                            }
                        }
                    }
                }

                if (!foundEntry)
                    throw new Exception(Resources.FILE_SYSTEM_UPDATE_ERROR);

                Move(tmpFile!, fullPath!);
            }
            finally
            {
                XFile.Delete(tmpFile);
                Close();
            }
        }
        finally
        {
            ReleaseMutex();
        }
    }

    /// <summary>
    /// Flags only the first entry in file order whose Id is in ids, then returns; throws when none
    /// matches. UpdateFlag runs while the reader sits just past that entry.
    /// </summary>
    public void SetFlag(int[] ids, FlagTypes flag)
    {
        WaitForMutex();
        try
        {
            using (stream = XFile.Open(fullPath!, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                ReadVersionAndEncoding();

                using (br = new BinaryReader(stream, encoding))
                {
                    ReadHeader();

                    var e = GetNext();
                    while (e != null)
                    {
                        foreach (var id in ids)
                            if (e.Id == id)
                            {
                                UpdateFlag(flag);
                                return;
                            }
                        e = GetNext();
                    }
                }
            }

            throw new Exception(Resources.FILE_SYSTEM_UPDATE_ERROR);
        }
        finally
        {
            Close();
            ReleaseMutex();
        }
    }

    /// <summary>
    /// Byte 0 is the version, and any value above VERSION is refused; byte 1 is the encoding, where
    /// 1 means UTF-16 (Encoding.Unicode) and anything else UTF-8.
    /// </summary>
    protected override void ReadVersionAndEncoding()
    {
        version = (byte)stream!.ReadByte();
        if (version > VERSION)
            throw new VersionException(this, version);
        encoding = (stream.ReadByte() == 1) ? Encoding.Unicode : Encoding.UTF8;
    }

    protected override void ReadHeader()
    {
        // The stored host replaces Host, in upper case.
        Host = br!.ReadString().ToUpper();
        currentId = 1; // For historical reasons id is 1 based.
        opened = true;
    }

    /// <summary>
    /// Mirrors ReadVersionAndEncoding and ReadHeader: version byte, encoding byte, then the host
    /// string.
    /// </summary>
    void WriteHeader(BinaryWriter bw)
    {
        bw.Write(version);
        bw.Write((byte)((encoding == Encoding.Unicode) ? 1 : 0));

        bw.WriteString(Host);
    }

    /// <summary>
    /// The Global prefix puts the mutex in the machine-wide namespace, so writers in other sessions
    /// on the same machine contend for it too.
    /// </summary>
    protected override string MutextName => $"Global\\CBLMSyslogRep_{id}_{Host}";

    #region Syslog

    /// <summary>
    /// Runs Append synchronously and wraps its result in a completed task.
    /// </summary>
    public Task<bool> AppendAsync(List<SyslogEntry> entries)
    {
        return Task.FromResult(Append(entries));
    }

    /// <summary>
    /// Loads every entry GetNext returns into memory with its own Open and Close; both summaries
    /// group this list.
    /// </summary>
    List<SyslogEntry> ReadAll()
    {
        var entries = new List<SyslogEntry>();
        Open();
        try
        {
            for (var e = GetNext(); e != null; e = GetNext())
                entries.Add(e);
        }
        finally
        {
            Close();
        }
        return entries;
    }

    /// <summary>
    /// Sets one count for each facility value that occurs in the file.
    /// </summary>
    public SyslogFacilitySummary GetFacilitySummary()
    {
        var summary = new SyslogFacilitySummary();
        foreach (var g in ReadAll().GroupBy(e => e.Facility))
            summary.Counts[g.Key] = g.Count();
        return summary;
    }

    public SyslogPrioritySummary GetPrioritySummary()
    {
        var summary = new SyslogPrioritySummary();
        foreach (var g in ReadAll().GroupBy(e => e.Priority))
            summary.Counts[g.Key] = g.Count();
        return summary;
    }

    #endregion
}
