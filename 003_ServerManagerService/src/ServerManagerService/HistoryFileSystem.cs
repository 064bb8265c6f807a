/*
 * Stores execution results as binary records appended to one history file per executable model or
 * per host and template pair, and reads them back. Each constructor fixes Location at construction
 * time: a configured file-system provider path replaces the default History folder, then a file
 * name built from the model's keys is added. The static helpers build a short-lived instance for
 * one save, truncate or clear. Most readers scan the file from start to end through ReadResult,
 * and on a read failure they log the error and delete the file. Open, GetNext and Close keep a
 * reader in fields across calls, and GetRange uses them for paging.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerService
{
    public class HistoryFileSystem
    {
        /// <summary>
        /// Every Log overload ends here, so it must be set before any logging path runs.
        /// </summary>
        private readonly IBaseLogger logger;
        /// <summary>
        /// Set true by Open when the file does not exist; Close leaves it unchanged.
        /// </summary>
        protected bool isNew = false;
        /// <summary>
        /// GetNext returns null while this is false, so a cursor read needs a successful Open
        /// first.
        /// </summary>
        protected bool opened = false;
        /// <summary>
        /// GetNext skips records whose StartTime is before this; at the default of zero ticks,
        /// nothing is skipped.
        /// </summary>
        protected DateTime oldestDT = default(DateTime);
        /// <summary>
        /// When non-zero, the first record starting after this makes GetNext return null, which
        /// ends the caller's loop.
        /// </summary>
        protected DateTime latestDT = default(DateTime);
        /// <summary>
        /// The cursor reader and stream stay alive between Open and Close, and Close releases both.
        /// </summary>
        protected BinaryReader br = null;
        protected FileStream stream = null;

        /// <summary>
        /// Full path of the .hst file; every read, write, delete and log message uses it.
        /// </summary>
        public String Location { get; private set; }
        public static HistoryFileSystem CreateInstance(IExecutableModel exModel, IBaseLogger logger)
        {
            return new HistoryFileSystem(exModel, logger);
        }

        /// <summary>
        /// Writes one result, or each item of a result collection, to the end of the model's file.
        /// </summary>
        public static void Save(IExecutableModel model, SResultModel resultModel, IBaseLogger logger)
        {
            new HistoryFileSystem(model, logger).Append(resultModel);
        }

        /// <summary>
        /// Returns how many records were removed from the host and template file.
        /// </summary>
        public static int Truncate(HostModel hostModel, TemplateModel templateModel, DateTime minDT, IBaseLogger logger)
        {
            return new HistoryFileSystem(hostModel, templateModel, logger).Truncate(minDT);
        }

        public static int Truncate(IExecutableModel model, DateTime minDT, IBaseLogger logger)
        {
            return new HistoryFileSystem(model, logger).Truncate(minDT);
        }

        public static void Clear(HostModel hostModel, TemplateModel templateModel, IBaseLogger logger)
        {
            new HistoryFileSystem(hostModel, templateModel, logger).Clear();
        }

        /// <summary>
        /// Example: KeyCode "PING" with key parameters "a" and "b" gives the file name
        /// "PING_a_b.hst"; with no parameters the name is "PING_.hst".
        /// </summary>
        private HistoryFileSystem(IExecutableModel exModel, IBaseLogger logger)
        {
            this.logger = logger;
            Location = CBPath.CommonApplicationDataPath + @"\History";

            // The configured path replaces the default only when the history provider exists and
            // is the file-system kind.
            DataProviderModel dpModel = DataProvidersObject.Instance.dat.HistoryModel;
            if (dpModel != null)
            {
                FileSystemDataProviderModel fsModel = dpModel.TypeModel as FileSystemDataProviderModel;
                if (fsModel != null)
                {
                    Location = fsModel.Path;
                }
            }

            string parameterString = string.Join("_", exModel.GetKeyParameters());
            Location = Path.Combine(Location, exModel.KeyCode + "_" + parameterString + ".hst");
        }

        /// <summary>
        /// Example: host id 3 with template id 7 gives the file name "m_3_7.hst" in the same folder
        /// that the other constructor resolves.
        /// </summary>
        private HistoryFileSystem(HostModel hostModel, TemplateModel templateModel, IBaseLogger logger)
        {
            this.logger = logger;
            Location = Path.Combine(CBPath.CommonApplicationDataPath, "History");

            DataProviderModel dpModel = DataProvidersObject.Instance.dat.HistoryModel;
            if (dpModel != null)
            {
                FileSystemDataProviderModel fsModel = dpModel.TypeModel as FileSystemDataProviderModel;
                if (fsModel != null)
                {
                    Location = fsModel.Path;
                }
            }

            Location = Path.Combine(Location, string.Format("m_{0}_{1}.hst", hostModel.Id, templateModel.Id));
        }

        /// <summary>
        /// Creates the folder if needed and opens the file in append mode with no sharing. Any
        /// failure is logged and not rethrown, so callers do not learn whether the write succeeded.
        /// </summary>
        public virtual void Append(SResultModel containerResultModel)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(Location);

                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }

                using (FileStream fs = XFile.Open(Location, FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);

                    // A non-empty collection is stored as separate item records, so readers get
                    // the items back and never the container.
                    IResultModelCollection m = containerResultModel.ResultModel as IResultModelCollection;
                    if (m != null && m.Count > 0)
                    {
                        foreach (SResultModel rm in m.ResultItems)
                        {
                            rm.SerializeOutToHistory(bw);
                        }
                    }
                    else
                    {
                        containerResultModel.SerializeOutToHistory(bw);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.HISTORY_APPEND_ERROR, Resources.ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Builds a result whose start and end times are equal (the given time, or now), appends
        /// it, and returns it to the caller.
        /// </summary>
        public SResultModel Log(ResultState monitorState, String message, DateTime? startedAt = null)
        {
            SResultModel crm = new SResultModel
            {
                Message = message,
                State = monitorState
            };
            crm.StartTime = startedAt ?? DateTime.Now;
            crm.EndTime = crm.StartTime;
            Append(crm);
            return crm;
        }

        /// <summary>
        /// The debug message is logged only when XFile.Delete reports that it removed the file.
        /// </summary>
        public void Clear()
        {
            if (XFile.Delete(Location))
            {
                Log(Level.DEBUG, Resources.HISTORY_DELETED.AppendKvp(Resources.FILE, Location));
            }
        }

        /// <summary>
        /// Reads records until the position reaches the length. Each ReadResult must move the
        /// stream forward, or the loop would not end. After a read error, the records already read
        /// are returned and the file is deleted.
        /// </summary>
        public List<SResultModel> GetHistory()
        {
            List<SResultModel> lst = new List<SResultModel>();

            if (!File.Exists(Location))
            {
                return lst;
            }

            try
            {
                using (FileStream fs = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    BinaryReader br = new BinaryReader(fs, Encoding.UTF8);

                    while (fs.Position < fs.Length)
                    {
                        lst.Add(ReadResult(br));
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.ERROR_FILE_READ, Location, Resources.ERROR, ex.Message);
                XFile.Delete(Location);
            }

            return lst;
        }

        /// <summary>
        /// A maxRowCount of -1 means no limit. With all levels shown as well, this takes the
        /// unfiltered path.
        /// </summary>
        public List<SResultModel> GetHistory(bool showDebug, bool showInfo, bool showNotice, bool showCritical, bool showError, int maxRowCount)
        {
            if (showDebug && showInfo && showNotice && showCritical && showError && maxRowCount==-1)
            {
                return GetHistory();
            }
            if (maxRowCount==-1)
            {
                maxRowCount = int.MaxValue;
            }

            List<SResultModel> lst = new List<SResultModel>();

            if (!File.Exists(Location))
            {
                return lst;
            }

            try
            {
                using (FileStream fs = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    BinaryReader br = new BinaryReader(fs, Encoding.UTF8);

                    while (fs.Position < fs.Length)
                    {
                        SResultModel rm = ReadResult(br);
                        // States whose level has no case here fall through the switch and are
                        // always kept.
                        switch (rm.ResultModel.State.ToLevel())
                        {
                            case Level.DEBUG:
                                if (!showDebug)
                                {
                                    // continue here applies to the while loop, so the record is
                                    // skipped and not added.
                                    continue;
                                }
                                break;

                            case Level.INFO:
                            case Level.RESTART:
                                if (!showInfo)
                                {
                                    continue;
                                }
                                break;

                            case Level.NOTICE:
                                if (!showNotice)
                                {
                                    continue;
                                }
                                break;

                            case Level.CRITICAL:
                            case Level.SHUTDOWN:
                                if (!showCritical)
                                {
                                    continue;
                                }
                                break;

                            case Level.ERROR:
                                if (!showError)
                                {
                                    continue;
                                }
                                break;
                        }

                        lst.Add(rm);

                        // Keeps only the last matching records: with maxRowCount 2 and matches A,
                        // B, C, the result is [B, C]. A limit of 0 leaves the list empty.
                        if (lst.Count > maxRowCount)
                        {
                            lst.RemoveAt(0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.ERROR_FILE_READ, Location, Resources.ERROR, ex.Message);
                XFile.Delete(Location);
            }

            return lst;
        }

        /// <summary>
        /// Keeps records whose StartTime passes dtModel.IsMatch, in file order.
        /// </summary>
        public List<SResultModel> GetHistory(DateCriteriaModel dtModel)
        {
            List<SResultModel> lst = new List<SResultModel>();

            if (!File.Exists(Location))
            {
                return lst;
            }

            try
            {
                using (FileStream fs = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    BinaryReader br = new BinaryReader(fs, Encoding.UTF8);

                    while (fs.Position < fs.Length)
                    {
                        SResultModel rm = ReadResult(br);
                        if (dtModel.IsMatch(rm.StartTime))
                        {
                            lst.Add(rm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.ERROR_FILE_READ, Location, Resources.ERROR, ex.Message);
                XFile.Delete(Location);
            }

            return lst;
        }

        /// <summary>
        /// Keeps only key results whose Key equals netName and whose StartTime matches. This
        /// overload has no catch, so a read error reaches the caller and the file is kept.
        /// </summary>
        public List<SResultModel> GetHistory(string netName, DateCriteriaModel dtModel)
        {
            List<SResultModel> lst = new List<SResultModel>();

            if (!File.Exists(Location))
            {
                return lst;
            }

            using (FileStream fs = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                BinaryReader br = new BinaryReader(fs, Encoding.UTF8);

                while (fs.Position < fs.Length)
                {
                    SResultModel rm = ReadResult(br);
                    BaseKeyResultModel brm = rm.ResultModel as BaseKeyResultModel;
                    if (brm != null)
                    {
                        if (dtModel.IsMatch(rm.StartTime))
                        {
                            if (netName == brm.Key)
                            {
                                lst.Add(rm);
                            }
                        }
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// Returns the first record in the file, or null if the file is missing or empty. Truncate
        /// uses its StartTime to decide whether a rewrite is needed.
        /// </summary>
        SResultModel GetOldestResult()
        {
            SResultModel rm = null;

            if (!File.Exists(Location))
            {
                return rm;
            }

            try
            {
                using (FileStream fs = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    BinaryReader br = new BinaryReader(fs, Encoding.UTF8);

                    if (fs.Position < fs.Length)
                    {
                        return ReadResult(br);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.ERROR_FILE_READ, Location, Resources.ERROR, ex.Message);
                XFile.Delete(Location);
            }

            return rm;
        }

        /// <summary>
        /// Virtual, so a derived class can read its own record type; every reader in this class
        /// goes through it.
        /// </summary>
        public virtual SResultModel ReadResult(BinaryReader br)
        {
            return new SResultModel(br);
        }

        /// <summary>
        /// Copies the records that start at or after minDT into a temp file, counts the rest, and
        /// then replaces the original file. Example: records at 9:00, 10:00 and 11:00 with minDT
        /// 10:00 drop only 9:00 and return 1, because the comparison is strict.
        /// </summary>
        int Truncate(DateTime minDT)
        {
            int deletedCount = 0;
            String tmpPath = null;

            try
            {
                SResultModel rm = GetOldestResult();

                if (rm == null)
                {
                    return 0;
                }

                // A first record starting exactly at minDT still goes on to the rewrite.
                if (rm.StartTime > minDT)
                {
                    return 0;
                }

                if (!File.Exists(Location))
                {
                    return 0;
                }

                tmpPath = XFile.GetTempFileName();

                using (FileStream fsOrig = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.None))
                using (FileStream fsTmp = XFile.Open(tmpPath, FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    BinaryWriter bw = new BinaryWriter(fsTmp, Encoding.UTF8);
                    BinaryReader br = new BinaryReader(fsOrig, Encoding.UTF8);

                    while (fsOrig.Position < fsOrig.Length)
                    {
                        SResultModel crm;

                        try
                        {
                            crm = ReadResult(br);
                        }
                        catch (Exception ex)
                        {
                            // On a read error the copy stops, and the records after that point are
                            // not carried into the replacement file.
                            Log(Level.ERROR, Resources.ERROR_FILE_READ, Location, Resources.ERROR, ex.Message);
                            break;
                        }

                        if (crm.StartTime.Ticks < minDT.Ticks)
                        {
                            deletedCount++;
                        }
                        else
                        {
                            crm.SerializeOut(bw);
                        }
                    }
                }

                // Clearing tmpPath after the move tells the finally block that the temp file is
                // now the history file and must not be deleted.
                XFile.Delete(Location);
                File.Move(tmpPath, Location);
                tmpPath = null;
            }
            finally
            {
                // Reached when any step before the move fails, so the temp file is not left
                // behind.
                if (tmpPath != null)
                {
                    XFile.Delete(tmpPath);
                }
            }

            return deletedCount;
        }

        void Log(Level level, String message, String key, object value)
        {
            Log(level, message.AppendKvp(key, value));
        }

        void Log(Level level, String message, String fileName, String key, object value)
        {
            Log(level, message.AppendKvps(new Dictionary<String, object>()
            {
                {Resources.FILE, fileName},
                {key, value}
            }));
        }

        /// <summary>
        /// GetType gives the runtime type, so a derived class's name appears in the log prefix.
        /// </summary>
        void Log(Level level, String message)
        {
            logger.Log(level, "[" + GetType().Name + "] " + message);
        }

        /// <summary>
        /// Closes any earlier cursor first. A missing file, including one removed between the check
        /// and the open, marks the instance as new and is not an error. Any other failure closes
        /// the cursor and throws a wrapped exception that carries the path.
        /// </summary>
        public void Open()
        {
            Close();

            try
            {
                if (!File.Exists(Location))
                {
                    isNew = true;
                    opened = false;
                    return;
                }

                try
                {
                    // FileShare.Read lets other readers open the file while the cursor is held.
                    stream = XFile.Open(Location, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (FileNotFoundException)
                {
                    isNew = true;
                    opened = false;
                    return;
                }

                br = new BinaryReader(stream, Encoding.UTF8);

                opened = true;
            }
            catch (Exception ex)
            {
                Close();
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_OPEN, new Dictionary<string, object>
                {
                    {Resources.PATH,Location },
                    {Resources.ERROR, ex.Message }
                }, ex);
            }
        }

        /// <summary>
        /// Also resets the date window, so a later Open starts with no date bounds.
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

        /// <summary>
        /// startPosition is 1-based and counted from the newest record; results come newest first.
        /// The caller must Open first. The method counts in one pass, reopens, then collects.
        /// Example: with 10 records, start 1 and max 3, records 8 to 10 are kept and returned as
        /// 10, 9, 8.
        /// </summary>
        public List<SResultModel> GetRange(int startPosition, int maxCount, out int totalCount)
        {
            List<SResultModel> lst = new List<SResultModel>();

            SResultModel m = GetNext();
            int i = 0;
            while (m != null)
            {
                i++;
                m = GetNext();
            }

            totalCount = i;
            Close();

            // The list is still empty here, so a start beyond the end returns no records.
            if (startPosition > totalCount)
            {
                lst.Reverse();
                return lst;
            }

            Open();

            startPosition--;
            int totalRequested = totalCount - startPosition;
            // Example: with 10 records, start 9 and max 5, startPosition becomes 8, totalRequested
            // 2, and the cutoff 10 - 8 - 5 = -3, so maxCount drops to 2 and the result is records
            // 2 and 1.
            startPosition = totalCount - startPosition - maxCount;

            if (totalRequested < maxCount)
            {
                maxCount = totalRequested;
            }

            m = GetNext();
            i = 1;
            while (m != null)
            {
                if (i > startPosition)
                {
                    lst.Add(m);
                    if (lst.Count == maxCount)
                    {
                        lst.Reverse();
                        return lst;
                    }
                }
                i++;
                m = GetNext();
            }

            lst.Reverse();
            return lst;
        }

        /// <summary>
        /// Returns null when the cursor is not open, at the end of the file, or on
        /// EndOfStreamException. Any other failure closes the cursor and throws a wrapped
        /// exception.
        /// </summary>
        private SResultModel GetNext()
        {
            if (!opened)
            {
                return null;
            }

            try
            {
                if (br.BaseStream.Position < br.BaseStream.Length)
                {
                    SResultModel m = ReadResult(br);
                    while (m != null)
                    {
                        if (m.StartTime.Ticks < oldestDT.Ticks)
                        {
                            // Running out of records while skipping older ones ends the pass.
                            if (br.BaseStream.Position == br.BaseStream.Length)
                            {
                                return null;
                            }
                            m = ReadResult(br);
                        }
                        else
                        {
                            // When latestDT is zero, there is no upper bound; otherwise a record
                            // after latestDT returns null in place of the record.
                            return latestDT.Ticks != 0 ? (m.StartTime.Ticks <= latestDT.Ticks ? m : null) : m;
                        }
                    }
                }

                return null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Close();
                throw ExceptionExtensions.Create(Resources.ERROR_FILE_READ, new Dictionary<string, object>
                {
                    {Resources.FILE,Location },
                    {Resources.ERROR, ex.Message }
                }, ex);
            }
        }

        /// <summary>
        /// Writes nothing and returns null when no time is given; otherwise it appends an OK record
        /// whose message includes the time.
        /// </summary>
        public static SResultModel SaveToHistory(IExecutableModel m, DateTime? dt, IBaseLogger logger)
        {
            if (!dt.HasValue)
                return null;
            return HistoryFileSystem.CreateInstance(m, logger).Log(ResultState.OK, Resources.SET_NEXT_TIME_TO_EXECUTE.AppendKvp(Resources.TIME, dt), null);
        }

    }
}
