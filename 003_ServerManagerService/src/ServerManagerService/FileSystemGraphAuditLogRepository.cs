/*
 * Stores graph audit log entries for one host and log in a binary .glf file. The file holds a
 * version byte, the host and the log name, then serialized entries in ascending order. Writers
 * call StartSession, then WriteToSession for each entry, then CommitSession, and a named global
 * mutex is held from start to commit; Truncate, SetNotes and SetFlag take the same mutex. Readers
 * open the file and pull entries one at a time through GetNext, and every range, last-entry and
 * oldest-date query is a loop over it. Every rewrite writes a temp file and moves it over the log.
 */
using ServerManagerLibrary;
using ServerManagerLibrary.LogRepository.FileSystem;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public class FileSystemGraphAuditLogRepository : BaseFileSystemLogRepository<GraphAuditLogEntry>, IRepositoryGraphAuditLog
    {
        /// <summary>
        /// Derived from the log name in Initialize; it selects how entry metadata is loaded into
        /// columns.
        /// </summary>
        GraphAuditLogTypes type;
        /// <summary>
        /// Id of the parent data provider model; it is used in RepositoryHost, in DataProviderModel
        /// lookups and in the mutex name.
        /// </summary>
        uint id;
        /// <summary>
        /// Format version of the file, either read from its first byte or set when the file is
        /// created; it is stamped on each written entry and used to parse entries.
        /// </summary>
        GLFVersion version;

        public GraphAuditLogTypes Type { get { return type; } }

        #region Constructors
        public FileSystemGraphAuditLogRepository(string host, string log, FileSystemDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
            : base(logger, cancellationToken)
        {
            Initialize(host, log, model);
        }

        /// <summary>
        /// auxiliary is set before Initialize, so CreateInstance uses the auxiliary overload for
        /// every entry read.
        /// </summary>
        public FileSystemGraphAuditLogRepository(string host, string log, FileSystemDataProviderModel model, string auxiliary, IBaseLogger logger, CancellationToken cancellationToken)
            : base(logger, cancellationToken)
        {
            this.auxiliary = auxiliary;

            Initialize(host, log, model);
        }

        /// <summary>
        /// Initialize is not called here, so id and type keep their default values.
        /// </summary>
        public FileSystemGraphAuditLogRepository(string fileName, IBaseLogger logger, CancellationToken cancellationToken)
            : base(fileName, logger, cancellationToken) { }

        /// <summary>
        /// Builds the file name from the host and the log. For example, host "srv.a" and log "x/y"
        /// give "srv_a_x_y.glf"; the second Replace also clears slashes that came from the host.
        /// CreateMutex runs last because the mutex name is built from id, Host and LogName.
        /// </summary>
        void Initialize(string clientId, string log, FileSystemDataProviderModel model)
        {
            id = model.Parent.Id;
            this.Host = clientId;
            this.LogName = log;
            this.type = GraphAuditLogTypeHelper.Get(log);

            this.BaseDataProviderModel = model;
            this.encoding = model.Unicode ? Encoding.Unicode : Encoding.UTF8;

            this.fileName = Host.Replace(".", "_") + "_" + log.Replace('/', '_') + ".glf";
            this.fileName = this.fileName.Replace("/", "_");
            this.directory = model.Path;
            // Inserts a backslash separator only when the path does not already end with one.
            if (directory.EndsWith("\\"))
                this.fullPath = directory + fileName;
            else
                this.fullPath = directory + "\\" + fileName;
            
            CreateMutex();
        }
        #endregion

        #region IRepositoryGraphAuditLog Members
        public BaseDataProviderModel BaseDataProviderModel { get; private set; }

        /// <summary>
        /// For example, id 5 and host "SRV" give "5\SRV".
        /// </summary>
        public string RepositoryHost { get { return string.Format("{0}\\{1}", id, Host); } }

        public string FullName { get { return Host + "\\" + LogName; } }

        /// <summary>
        /// Always true; GetLastEntries relies on this to treat the last entry read as the newest.
        /// </summary>
        public bool IsAscending
        {
            get { return true; }
        }

        /// <summary>
        /// The getter looks the model up by id on every call, and the setter discards its value.
        /// </summary>
        public DataProviderModel DataProviderModel
        {
            get { return DataProvidersObject.Instance.dat.GetItem(id); }
            set { }
        }

        public string FullPath { get { return fullPath; } }
        #endregion

        #region Write Methods
        /// <summary>
        /// A new file gets Version7 and a header. For an existing file only the version byte is
        /// read, so that appended entries match the file's format, and the file is then reopened
        /// for append. On failure the mutex is released and the error rethrown; on success the
        /// mutex stays held until CommitSession.
        /// </summary>
        public override void StartSession()
        {
            WaitForMutex();

            try
            {
                if (!File.Exists(fullPath))
                {
                    version = GLFVersion.Version7;
                    bw = CreateLogFile(fullPath, FileMode.Create);
                    WriteHeader(bw);
                }
                else
                {
                    using (stream = XFile.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        this.ReadVersionAndEncoding();
                    bw = CreateLogFile(fullPath, FileMode.Append);
                }
            }
            catch (Exception)
            {
                ReleaseMutex();

                throw;
            }
        }

        /// <summary>
        /// Needs the writer opened by StartSession or StartExport; the entry is stamped with the
        /// file's version before it is serialized.
        /// </summary>
        public void WriteToSession(GraphAuditLogEntry e)
        {
            e.Version = (byte)version;
            e.SerializeOut(bw);
        }

        /// <summary>
        /// Errors while closing are swallowed, so the mutex taken by StartSession is always
        /// released.
        /// </summary>
        public override void CommitSession()
        {
            try
            {
                bw.Close();
                bw = null;
            }
            catch (Exception)
            {} //as nothing we can do
            
            ReleaseMutex();
        }
        #endregion

        #region Export
        /// <summary>
        /// Writes a Version0 header to a temp file derived from the log path; entries written after
        /// this carry Version0.
        /// </summary>
        public void StartExport()
        {
            this.bw = CreateTempLogFile(fullPath);
            this.version = GLFVersion.Version0;
            WriteHeader(this.bw);
        }

        public void CommitExport()
        {
            this.bw.Close();
            this.bw = null;
        }
        #endregion

        #region Read Methods
        /// <summary>
        /// A null auxiliary selects the constructor without it. After parsing, the entry's metadata
        /// is copied into column values for this log type.
        /// </summary>
        GraphAuditLogEntry CreateInstance(string auxiliary, BinaryReader br)
        {
            GraphAuditLogEntry e;

            if (auxiliary == null)
                e = new GraphAuditLogEntry(type, version, br);
            else
                e = new GraphAuditLogEntry(auxiliary, this.type, version, br);

            e.LoadMetaDataIntoColumnValues(type);

            return e;
        }

        /// <summary>
        /// Returns null if the reader was not opened by ReadHeader, at end of file, on a truncated
        /// entry, or when an entry is newer than a nonzero latestDT. Entries older than oldestDT
        /// are skipped, but each still uses up an id, so ids stay 1-based positions in the file.
        /// Any other error closes the file and is rethrown wrapped with the host, log, path and
        /// message.
        /// </summary>
        public override GraphAuditLogEntry GetNext()
        {
            if (opened == false)
                return null;

            try
            {
                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    //get next entry..
                    GraphAuditLogEntry e = this.CreateInstance(auxiliary, br);
                    e.Id = currentId++;

                    while (e != null)
                    {
                        //if below the minimum date, skip it..
                        if (e.DateTime.Ticks < oldestDT.Ticks)
                        {
                            // When the skipped entry was the last one, no entry falls within
                            // range.
                            if (br.BaseStream.Position == br.BaseStream.Length) //got to end and no more data..
                                return null;

                            e = this.CreateInstance(auxiliary, br);
                            e.Id = currentId++;
                            continue;
                        }

                        //this is the latest available..
                        if (this.latestDT.Ticks == 0)
                            return e;

                        //latest taken into consideration..
                        if (e.DateTime.Ticks <= latestDT.Ticks)
                            return e;

                        return null;
                    }
                }

                return null;    //end of file / end of reading
            }
            catch (EndOfStreamException)
            { return null; }
            catch (Exception x)
            {
                this.Close();
                
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_READ, new Dictionary<string, object>
                {
                    { Resources.HOST, Host },
                    { Resources.LOG, LogName },
                    { Resources.FILE, fullPath },
                    { Resources.ERROR, x.Message }
                }, x);
            }
        }

        /// <summary>
        /// Reads every remaining entry. It keeps a sliding window of the newest maxCount entries at
        /// or before latestDT, and records the 0-based index of the first later entry, while
        /// counting continues to the end. For example, with ten entries at times 1 to 10, latestDT
        /// 6 and maxCount 3, it returns the entries at times 4, 5 and 6, sets startPosition to 7
        /// and totalCount to 10. If no entry is collected, startPosition becomes totalCount + 1.
        /// </summary>
        public List<GraphAuditLogEntry> GetRange(DateTime latestDT, int maxCount, out int startPosition, out int totalCount)
        {
            List<GraphAuditLogEntry> l = new List<GraphAuditLogEntry>();
            GraphAuditLogEntry e = this.GetNext();

            int i = 0;
            bool max = false;
            startPosition = 0;
            while(e != null)
            {
                if (!max)
                {
                    if (e.DateTime > latestDT)
                    {
                        max = true;
                        startPosition = i;
                    }
                    else
                    {
                        l.Add(e);
                        // Adding and then dropping the head keeps only the newest maxCount
                        // entries.
                        if (l.Count > maxCount)
                            l.RemoveAt(0);
                    }
                }

                i++;
                e = this.GetNext();
            }

            totalCount = i;
            startPosition = startPosition + 1;
            if (l.Count == 0) startPosition = totalCount + 1;

            return l;
        }

        /// <summary>
        /// The reader must already be open. A first pass counts the entries, then the file is
        /// closed and reopened for a second pass. startPosition counts from the newest entry,
        /// starting at 1. For example, with total 10, startPosition 1 and maxCount 3, the skip is
        /// 10 - 0 - 3 = 7, so entries 8 to 10 are returned; startPosition 4 gives entries 5 to 7.
        /// </summary>
        public List<GraphAuditLogEntry> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            List<GraphAuditLogEntry> l = new List<GraphAuditLogEntry>();
            GraphAuditLogEntry e = this.GetNext();

            int i = 0;

            while (e != null)
            {
                i++;
                e = this.GetNext();
            }

            totalCount = i;
            Close();

            // A start beyond the last entry returns an empty list without reopening the file.
            if (startPosition > totalCount)
                return l;
            else
                Open();

            startPosition=startPosition-1;
            // start from last.
            startPosition = totalCount - startPosition - maxCount;
            e = this.GetNext();
            i = 1;

            while (e != null)
            {
                if (i > startPosition)
                {
                    l.Add(e);

                    if (l.Count == maxCount)
                        return l;
                }

                i++;
                e = this.GetNext();
            }

            return l;
        }

        /// <summary>
        /// Opens the file, reads to the end, and returns the last entry GetNext yields, or null if
        /// there is none; the file is closed even on error.
        /// </summary>
        public GraphAuditLogEntry GetLastEntry()
        {
            if (!File.Exists(fullPath))
                throw new FileNotFoundException(Resources.ERROR_FILE_NOT_FOUND, fullPath);

            GraphAuditLogEntry e = null, next;
            this.Open();
            try
            {
                e = this.GetNext();
                while (e != null)
                {
                    next = this.GetNext();

                    if (next == null)
                        break;

                    e = next;
                }
            }
            finally
            {
                this.Close();
            }

            return e;
        }

        /// <summary>
        /// Returns null when the file is missing or yields no entry; otherwise returns a
        /// one-element list holding the newest entry.
        /// </summary>
        public List<GraphAuditLogEntry> GetLastEntries()
        {
            if (!File.Exists(fullPath))
                return null;
            
            List<GraphAuditLogEntry> l = null;
            this.Open();
            try
            {
                if (this.IsAscending)
                {
                    GraphAuditLogEntry e = this.GetNext(), next;
                    while (e != null)
                    {
                        next = this.GetNext();
                        if (next == null)
                            break;

                        e = next;
                    }

                    if (e != null)
                        l = new List<GraphAuditLogEntry> { e };
                }
            }
            finally
            {
                this.Close();
            }

            return l;
        }

        #region Get Oldest
        /// <summary>
        /// Opens the file with both bounds at zero ticks and takes the date of the first entry,
        /// which is the oldest because the file is ascending. If there are no entries, the result
        /// is a DateTime of zero ticks.
        /// </summary>
        public DateTime GetOldestDateTime()
        {
            DateTime min = new DateTime();
            DateTime max = new DateTime();
            this.Open(min, max);
            try
            {
                long l = 0;
                GraphAuditLogEntry e = this.GetNext();
                if (e != null)
                {
                    max = e.DateTime;
                    l = max.Ticks;
                }

                max = new DateTime(l);
            }
            finally
            {
                this.Close();
            }

            return max;
        }
        #endregion

        #endregion

        #region Update Methods
        /// <summary>
        /// Removes the entries dated at or before minDT that match the filter, or all of them when
        /// filterModel is null, and returns how many were removed. The kept entries are copied to a
        /// temp file with a fresh header, which is then moved over the log. The local bw shadows
        /// the field, so an open write session's writer is not touched.
        /// </summary>
        public int Truncate(FilterModel filterModel, DateTime minDT)
        {
            WaitForMutex();

            try
            {
                int removed = 0;
                BinaryWriter bw = null;
                string tmpFileName = null;

                try
                {
                    long min = GetOldestDateTime().Ticks;

                    // The oldest entry is already newer than the cutoff, so nothing qualifies.
                    if (min > minDT.Ticks)
                        return 0;

                    // Zero ticks means GetOldestDateTime found no entry, so the file is deleted
                    // instead of rewritten.
                    if (min == 0)
                    {
                        //file is empty, could just delete
                        this.Delete();
                        return 0;
                    }

                    //1 create a temp file..
                    tmpFileName = XFile.GetTempFileName();
                    bw = CreateTempLogFile(tmpFileName);

                    this.WriteHeader(bw);

                    this.Open();
                    try
                    {
                        //2 read..
                        FilterExecuter<GraphAuditLogEntry> f = null;
                        if (filterModel != null)
                            f = new FilterExecuter<GraphAuditLogEntry>(filterModel);

                        for (GraphAuditLogEntry e = this.GetNext(); e != null; e = this.GetNext())
                        {
                            //a) check date..
                            if (e.DateTime.Ticks <= minDT.Ticks)
                            {
                                //b) apply filter..
                                if (f == null || f.IsMatch(e))
                                {
                                    //may count
                                    removed++;
                                    continue;
                                }
                            }

                            //3 write to new..
                            e.SerializeOut(bw);
                        }
                    }
                    finally
                    {
                        //4 close both..
                        this.Close();
                        if (bw != null)
                        {
                            bw.Close();
                            bw = null;
                        }
                    }

                    //5 move temp to log
                    this.Move(tmpFileName, fullPath);
                    // Cleared after a successful move; if a failure comes earlier, the finally
                    // below passes the leftover temp file to XFile.Delete.
                    tmpFileName = null;
                }
                finally
                {
                    if (bw != null) bw.Close();
                    this.Close();
                    XFile.Delete(tmpFileName);
                }

                return removed;
            }
            finally
            {
                ReleaseMutex();
            }
        }
        #endregion

        #region Delete Methods
        /// <summary>
        /// Removing a single entry by id is not supported and always throws.
        /// </summary>
        public void Delete(int id)
        {
            throw new NotSupportedException();
        }
        #endregion


        #region Misc Methods
        /// <summary>
        /// Copies every entry into a temp file. The first entry that Equals updateEntry and has an
        /// Id of at least updateEntry.Id gets the new notes, and the temp file then replaces the
        /// log. If no entry matches, it throws before the move, and the finally removes the temp
        /// file.
        /// </summary>
        public void SetNotes(BaseEntry updateEntry)
        {
            WaitForMutex();
            string tmpFilename = null;
            try
            {
                bool isSet = false;

                using (stream = XFile.Open(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Reading the version byte from the raw stream first leaves the reader
                    // positioned at the host string that ReadHeader expects.
                    this.ReadVersionAndEncoding();

                    using (br = new BinaryReader(stream, encoding))
                    {
                        this.ReadHeader();

                        tmpFilename = XFile.GetTempFileName();
                        using (var fsTmp = new FileStream(tmpFilename, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            using (var bwTmp = new BinaryWriter(fsTmp, encoding))
                            {
                                this.WriteHeader(bwTmp);

                                for (GraphAuditLogEntry e = this.GetNext(); e != null; e = this.GetNext())
                                {
                                    if (!isSet && Equals(e, updateEntry) && e.Id >= updateEntry.Id)
                                    {
                                        e.Notes = updateEntry.Notes;
                                        isSet = true;
                                    }

                                    e.SerializeOut(bwTmp);
                                }
                            }
                        }
                    }
                }

                if (!isSet) throw new Exception(Resources.FILE_SYSTEM_UPDATE_ERROR);

                this.Move(tmpFilename, fullPath);
            }
            finally
            {
                XFile.Delete(tmpFilename);
                this.Close();
                ReleaseMutex();
            }
        }

        /// <summary>
        /// Scans the entries in file order. The first entry whose position id appears in ids has
        /// its flag updated through UpdateFlag, and the method returns at once, so at most one
        /// entry changes. If no id matches, it throws.
        /// </summary>
        public void SetFlag(int[] ids, FlagTypes flag)
        {
            WaitForMutex();
            try
            {
                using (stream = XFile.Open(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    this.ReadVersionAndEncoding();

                    using (br = new BinaryReader(stream, Encoding.UTF8))
                    {
                        ReadHeader();

                        for (GraphAuditLogEntry e = this.GetNext(); e != null; e = this.GetNext())
                        {
                            foreach (int id in ids)
                                if (e.Id == id)
                                {
                                    this.UpdateFlag(flag);
                                    return;
                                }
                        }

                        throw new Exception(Resources.FILE_SYSTEM_UPDATE_ERROR);
                    }
                }
            }
            finally { this.Close(); ReleaseMutex(); }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads only the first byte of the stream; any version other than Version0 or Version7
        /// raises VersionException.
        /// </summary>
        protected override void ReadVersionAndEncoding()
        {
            version = (GLFVersion)(byte)stream.ReadByte();

            if (version != GLFVersion.Version0 && version != GLFVersion.Version7)
                throw new VersionException(this, (int)version);
        }

        /// <summary>
        /// The host is upper-cased. Resetting currentId to 1 and setting opened is what lets
        /// GetNext start returning entries.
        /// </summary>
        protected override void ReadHeader()
        {
            this.Host = br.ReadString().ToUpper();
            this.LogName = br.ReadString();

            this.currentId = 1;
            this.opened = true;
        }

        /// <summary>
        /// Writes the same layout that ReadVersionAndEncoding and ReadHeader read back: a version
        /// byte, the host, then the log name.
        /// </summary>
        void WriteHeader(BinaryWriter bw)
        {
            bw.Write((byte)version);
            bw.Write(Host);
            bw.WriteString(LogName);
        }
        #endregion

        //and Mutex
        protected override string MutextName
        {
            // The Global\ prefix shares the mutex across Windows sessions. Backslashes in the log
            // name become underscores because a Windows object name may contain no backslash after
            // the prefix. For example, id 5, host "SRV" and log "Sec\Audit" give
            // "Global\CBLMGARep_5_SRV_Sec_Audit".
            get
            {
                string logName = LogName;
                if (logName.Contains("\\"))
                    logName = logName.Replace('\\', '_');

                return string.Format("Global\\CBLMGARep_{0}_{1}_{2}", id, Host, logName);
            }
        }
    }
}
