/*
 * Base class for a repository that reads entries of type T from one binary log file. Open and
 * Close manage a read-only stream and reader; the subclass supplies the version, encoding and
 * header parsing, and GetNext, which returns entries in order until it returns null. The summary
 * and count methods each open the file, walk it with GetNext and close it in a finally block.
 * Archive sessions and Delete are serialized through a named mutex whose acquisitions are counted
 * in mutexRefCount. WaitForMutex does nothing until CreateMutex has set m. Writer helpers and Move
 * let a subclass write a temporary file and rename it over the target.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Formatting;
using XPlatformShared.IO;
namespace ServerManagerService
{
    public abstract class BaseFileSystemLogRepository<T> : IDisposable where T : BaseEntry
    {
        #region Members
        protected string auxiliary;
        protected BinaryReader br;
        protected BinaryWriter bw;
        protected FileStream stream;
        protected string directory;
        protected string fileName;
        protected string fullPath;
        protected string tmpFilename;
        /// <summary>
        /// Set to true by Open when the file does not exist yet.
        /// </summary>
        protected bool isNew;
        protected bool opened;
        /// <summary>
        /// Date bounds set by Open(DateTime, DateTime) and reset to default by every Close.
        /// </summary>
        protected DateTime oldestDT;
        protected DateTime latestDT;
        protected Encoding encoding = Encoding.UTF8;
        protected int currentId = 1;
        protected CancellationToken cancellationToken;
        private readonly IBaseLogger logger;
        /// <summary>
        /// Null until CreateMutex runs. While it is null, WaitForMutex and ReleaseMutex do nothing.
        /// </summary>
        protected Mutex m;
        /// <summary>
        /// Counts acquisitions of m that have not been released yet, so ReleaseMutex releases only
        /// what was actually acquired.
        /// </summary>
        protected int mutexRefCount = 0;
        #endregion Members
        #region Properties
        public ListModel<ColumnModel> ColumnModels { get; set; }
        public string Database { get { return directory; } }
        #endregion Properties
        #region Constructors
        protected BaseFileSystemLogRepository(IBaseLogger logger, CancellationToken cancellationToken)
        {
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }
        /// <summary>
        /// Splits fullPath into its directory and file name. Database and DatabaseName both return
        /// that directory.
        /// </summary>
        protected BaseFileSystemLogRepository(string fullPath, IBaseLogger logger, CancellationToken cancellationToken) : this(logger, cancellationToken)
        {
            this.fullPath = fullPath;
            FileInfo fileInfo = new FileInfo(fullPath);
            directory = fileInfo.DirectoryName;
            fileName = fileInfo.Name;
        }
        #endregion Constructors
        #region IDisposable members
        /// <summary>
        /// Nulls each object after disposing it, so a second Dispose call skips everything.
        /// </summary>
        public void Dispose()
        {
            if (br != null)
            {
                br.Dispose();
                br = null;
            }
            if (bw != null)
            {
                bw.Dispose();
                bw = null;
            }
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
            if (m != null)
            {
                m.Dispose();
                m = null;
            }
        }
        #endregion IDisposable members
        #region Overload Open Methods
        /// <summary>
        /// Calls Close first, so each Open starts reading from the beginning of the file. A missing
        /// file does not throw: it leaves isNew true and opened false.
        /// </summary>
        public void Open()
        {
            Close();
            try
            {
                if (!File.Exists(fullPath))
                {
                    isNew = true;
                    opened = false;
                    return;
                }
                try
                {
                    // Catches the case where the file is removed between the Exists check and the
                    // open.
                    stream = XFile.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (FileNotFoundException)
                {
                    isNew = true;
                    opened = false;
                    return;
                }
                // The version and encoding are read from the raw stream before the BinaryReader is
                // created, because the reader is built with that encoding.
                ReadVersionAndEncoding();
                br = new BinaryReader(stream, encoding);
                ReadHeader();
                opened = true;
            }
            catch (Exception ex)
            {
                // On any failure the stream is closed. The error is rethrown with the path and the
                // original message attached.
                Close();
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_OPEN, new Dictionary<string, object>()
                {
                    { Resources.PATH, fullPath },
                    { Resources.ERROR, ex.Message }
                }, ex);
            }
        }
        /// <summary>
        /// The bounds are assigned after Open because Open calls Close, which resets them to
        /// default.
        /// </summary>
        public void Open(DateTime oldestDT, DateTime latestDT)
        {
            Open();
            this.oldestDT = oldestDT;
            this.latestDT = latestDT;
        }
        /// <summary>
        /// Releases only the reader and the read stream. The writer, temp file and mutex are left
        /// to CloseSession or Dispose.
        /// </summary>
        public void Close()
        {
            if (br != null)
            {
                br.Close();
                br = null;
            }
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
            oldestDT = default(DateTime);
            latestDT = default(DateTime);
            opened = false;
        }
        #endregion Overload Open Methods
        #region Overload Start Methods
        /// <summary>
        /// A truncate session sets only the upper bound, leaves oldestDT at default, and takes no
        /// mutex.
        /// </summary>
        public void StartTruncateSession(DateTime latestDT)
        {
            Open(default(DateTime), latestDT);
        }
        /// <summary>
        /// The mutex is taken before opening. If Open throws, the mutex is released so the count
        /// does not leak. On success it stays held until CommitArchiveSession or CloseSession.
        /// </summary>
        public void StartArchiveSession(DateTime oldestDT, DateTime latestDT)
        {
            WaitForMutex();
            try
            {
                Open(oldestDT, latestDT);
            }
            catch (Exception)
            {
                ReleaseMutex();
                throw;
            }
        }
        #endregion Overload Start Methods
        #region Commit Methods
        public void CommitArchiveSession()
        {
            ReleaseMutex();
        }
        /// <summary>
        /// Closes any writer and deletes any leftover temp file. Errors are swallowed so that
        /// ReleaseMutex always runs.
        /// </summary>
        public void CloseSession()
        {
            try
            {
                if (bw != null)
                {
                    bw.Close();
                    bw = null;
                }
                if (tmpFilename != null)
                {
                    XFile.Delete(tmpFilename);
                    tmpFilename = null;
                }
            }
            catch (Exception)
            {
                /* don't care */
            }
            ReleaseMutex();
        }
        #endregion Commit Methods
        #region Methods
        public void BeginTransaction()
        {
        }
        protected void CreateMutex()
        {
            string mutextName = MutextName;
            if (mutextName.Length > 260)
            {// Mutex names are limited to a maximum of 260 characters, but can be as small as 1 character.
                mutextName = mutextName.Substring(0, 260);
            }
            // Not initially owned. The created flag is discarded, so every instance that uses the
            // same name shares one system mutex.
            m = new Mutex(false, mutextName, out _);
        }
        protected void WaitForMutex()
        {
            try
            {
                if (m != null)
                {
                    // Blocks with no timeout. The cancellation token is not checked here.
                    m.WaitOne();
                    ++mutexRefCount;
                }
            }
            catch (AbandonedMutexException ex)
            {
                Log(Level.Warning, Resources.ERROR_ABANDONED_MUTEX.AppendKvp(Resources.ERROR, ex.Message));
                // An abandoned mutex is still acquired by this wait, so it must be counted.
                ++mutexRefCount;
            }
        }
        protected void ReleaseMutex()
        {
            // The count guard turns an extra release, such as CloseSession after
            // CommitArchiveSession, into a no-op. Releasing an unowned Mutex would throw.
            if (m != null && mutexRefCount > 0)
            {
                m.ReleaseMutex();
                --mutexRefCount;
            }
        }
        #endregion Methods
        #region Properties
        public string DatabaseName
        {
            get
            {
                return directory;
            }
        }
        public string Host { get; set; }
        public string LogName { get; set; }
        #endregion Properties
        #region Abstract Methods
        /// <summary>
        /// Must return null at the end of the file, because every scanning loop here stops on null.
        /// </summary>
        public abstract T GetNext();
        public abstract void StartSession();
        public abstract void CommitSession();
        protected abstract string MutextName { get; }
        protected abstract void ReadVersionAndEncoding();
        protected abstract void ReadHeader();
        #endregion
        #region Utilities
        public FilterExecuter<T> CreateFilterExecutor(FilterModel filterModel)
        {
            return new FilterExecuter<T>(filterModel);
        }
        public string GetConnectionInformation()
        {
            return fullPath;
        }
        /// <summary>
        /// Reads every entry and keeps only the dates of the first and last ones, not a minimum and
        /// maximum. If the file runs newest-first, they are swapped: a first entry at 10:00 and a
        /// last at 08:00 give OldestDT 08:00 and LatestDT 10:00. An empty file leaves both dates
        /// unset and the count at 0.
        /// </summary>
        public TableMetaDataModel GetSummary()
        {
            TableMetaDataModel summary = new TableMetaDataModel { Table = fileName };
            Open();
            DateTime? first = null;
            DateTime? latest = null;
            try
            {
                T entry = GetNext();
                int numberOfEntries = 0;
                while (entry != null)
                {
                    if (numberOfEntries == 0)
                    {
                        first = entry.DateTime;
                    }
                    latest = entry.DateTime;
                    ++numberOfEntries;
                    entry = GetNext();
                }
                if (first.HasValue && latest.HasValue)
                {
                    if (first > latest)
                    {
                        summary.OldestDT = latest;
                        summary.LatestDT = first;
                    }
                    else
                    {
                        summary.OldestDT = first;
                        summary.LatestDT = latest;
                    }
                }
                // The int count is stored as uint.
                summary.NumberOfEntries = (uint)numberOfEntries;
                FileInfo fi = new FileInfo(fullPath);
                summary.DataSize = fi.GetLength();
                return summary;
            }
            finally
            {
                Close();
            }
        }
        /// <summary>
        /// Closes this instance's reader first so it does not hold the file. The delete then runs
        /// under the mutex, which is released even if it fails.
        /// </summary>
        public virtual void Delete()
        {
            Close();
            WaitForMutex();
            try
            {
                XFile.Delete(fullPath);
            }
            finally
            {
                ReleaseMutex();
            }
        }
        public string DisplaySize
        {
            get
            {
                FileInfo fi = new FileInfo(fullPath);
                return BinarySize.Format(fi.GetLength());
            }
        }
        /// <summary>
        /// Counts entries by walking the file with GetNext until it returns null.
        /// </summary>
        public int GetEntryCount()
        {
            Open();
            try
            {
                T entry = GetNext();
                int entryCount = 0;
                while (entry != null)
                {
                    entry = GetNext();
                    ++entryCount;
                }
                return entryCount;
            }
            finally
            {
                Close();
            }
        }
        /// <summary>
        /// Uses local time and the half-open window from yesterday 00:00 up to, but not including,
        /// today 00:00. For example, at 14:30 an entry from yesterday at 23:59 counts, but one from
        /// today at 00:00 does not.
        /// </summary>
        public int GetCountYesterday()
        {
            DateTime now = DateTime.Now;
            DateTime today = new DateTime(now.Year, now.Month, now.Day);
            DateTime yesterday = today.AddDays(-1);
            Open();
            try
            {
                T entry = GetNext();
                int entryCount = 0;
                while (entry != null)
                {
                    if (entry.DateTime >= yesterday && entry.DateTime < today)
                    {
                        ++entryCount;
                    }
                    entry = GetNext();
                }
                return entryCount;
            }
            finally
            {
                Close();
            }
        }
        /// <summary>
        /// Opens the file for writing with no sharing, using a mode the caller picks. Failures are
        /// wrapped the same way as in Open.
        /// </summary>
        protected BinaryWriter CreateLogFile(string fileName, FileMode fileMode)
        {
            try
            {
                return new BinaryWriter(XFile.Open(fileName, fileMode, FileAccess.Write, FileShare.None), encoding);
            }
            catch (Exception ex)
            {
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_OPEN, new Dictionary<string, object>()
                {
                    { Resources.PATH, fileName },
                    { Resources.ERROR, ex.Message}
                }, ex);
            }
        }
        /// <summary>
        /// FileMode.Create truncates a temp file that already exists.
        /// </summary>
        protected BinaryWriter CreateTempLogFile(string fileName)
        {
            try
            {
                return new BinaryWriter(XFile.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None), encoding);
            }
            catch (Exception ex)
            {
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_OPEN, new Dictionary<string, object>()
                {
                    { Resources.PATH, fileName },
                    { Resources.ERROR, ex.Message}
                }, ex);
            }
        }
        /// <summary>
        /// Does nothing if either path is null or empty.
        /// </summary>
        protected void Move(string source, string dest)
        {
            if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(dest))
            {
                /* Delete the destination file in case it exists. */
                XFile.Delete(dest);
                /* Avoid mutiple exceptions if log file is in use. */
                for (int i = 0; File.Exists(dest) && i < 30; ++i)
                {
                    // Repeats the delete up to 30 times, sleeping one second after each try, so it
                    // can wait about 30 seconds for a file in use.
                    XFile.Delete(dest);
                    Thread.Sleep(1000);
                }
                /* Move (i.e. rename the source to the destination filename). */
                XFile.Move(source, dest, false);
            }
        }
        /// <summary>
        /// Steps back one byte and overwrites the byte just read or written with the flag, which
        /// leaves the position where it was. The stream must be writable and its position at least
        /// 1.
        /// </summary>
        protected void UpdateFlag(FlagTypes flag)
        {
            stream.Position = (stream.Position - 1);
            stream.WriteByte((byte)flag);
        }
        #endregion Utilities
        #region Overrides
        public override string ToString()
        {
            return fullPath;
        }

        /// <summary>
        /// Prefixes each message with the runtime type name. Does nothing if no logger was given.
        /// </summary>
        public virtual void Log(Level level, string message)
        {
            logger?.Log(level, $"[{GetType().Name}] {message}");
        }
        #endregion Overrides
        #region ILogSession Members
        public void CommitAndContinue()
        {
        }
        #endregion ILogSession Members
    }
}
