/*
 * Lists hosts and logs for a folder of log files by opening each matching file with the repository
 * for its kind and reading host and log name from its header. GetLogs streams (host, log) pairs
 * for one extension, ToIndex groups them by uppercase host, and each public method picks the
 * extension, repository and shape of result. Every call rescans the folder, since nothing is
 * cached. GetMetaDataAsync reuses these scans on a worker thread.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using Resources = ServerManagerLibrary.Resources;

namespace ServerManagerService
{
    /// <summary>
    /// Index of a file-system data provider: the log files in its folder, one per log, each
    /// naming its host and log in its header. Event logs are *.elf, syslogs *.slf, text logs *.tlf,
    /// Graph audit logs *.glf and SNMP traps *.snmpf. The file system keeps no monitor tables.
    /// </summary>
    public class LMFileSystem : IRepository
    {
        /// <summary>
        /// Only Path, the folder scanned, is read from these settings.
        /// </summary>
        private readonly FileSystemDataProviderModel model;
        private readonly IBaseLogger logger;
        /// <summary>
        /// Checked before each file in GetLogs and passed to every repository and to Task.Run.
        /// </summary>
        private readonly CancellationToken cancellationToken;

        public LMFileSystem(FileSystemDataProviderModel model, IBaseLogger logger, CancellationToken cancellationToken)
        {
            this.model = model;
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Nothing to release, as each file repository is opened and disposed inside GetLogs.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Host and log of each file with the extension, read from the file headers. A file that
        /// cannot be read is logged and left out.
        /// </summary>
        private IEnumerable<Tuple<string, string>> GetLogs<T>(string extension, Func<string, BaseFileSystemLogRepository<T>> create) where T : BaseEntry
        {
            // An unset or missing folder gives an empty sequence rather than an error.
            if (string.IsNullOrEmpty(model.Path) || !Directory.Exists(model.Path))
            {
                yield break;
            }

            foreach (string file in Directory.GetFiles(model.Path, "*" + extension))
            {
                // Outside the try, so cancellation ends the enumeration instead of being logged as
                // a read failure.
                cancellationToken.ThrowIfCancellationRequested();
                Tuple<string, string> log = null;
                try
                {
                    using (var repository = create(file))
                    {
                        repository.Open();
                        log = Tuple.Create(repository.Host, repository.LogName);
                        repository.Close();
                    }
                }
                catch (Exception ex)
                {
                    logger?.Log(Level.Warning, $"[{nameof(LMFileSystem)}] {Resources.ERROR_FILE_READ}  {Resources.FILE}: {file}  {Resources.ERROR}: {ex.Message}");
                }
                // A file that failed to open, or whose header names no host, is skipped.
                if (log != null && log.Item1 != null)
                {
                    yield return log;
                }
            }
        }

        private static Dictionary<string, List<string>> ToIndex(IEnumerable<Tuple<string, string>> logs)
        {
            var results = new Dictionary<string, List<string>>();
            foreach (var log in logs)
            {
                // Upper case merges spellings: files for web01 and WEB01 with logs System and
                // Application give WEB01 -> [System, Application].
                string host = log.Item1.ToUpper();
                if (!results.TryGetValue(host, out List<string> list))
                {
                    list = new List<string>();
                    results.Add(host, list);
                }
                // Log names are not deduplicated, so two files naming the same host and log list
                // that log twice.
                list.Add(log.Item2);
            }
            return results;
        }

        public Dictionary<string, List<string>> GetEventLogs()
        {
            return ToIndex(GetLogs(".elf", file => new FileSystemEventLogRepository(file, logger, cancellationToken)));
        }

        public List<string> GetSyslogs()
        {
            // Keeps only distinct uppercase host names and drops each host's log names.
            return GetLogs(".slf", file => new FileSystemSyslogRepository(file, logger, cancellationToken)).Select(l => l.Item1.ToUpper()).Distinct().ToList();
        }

        public List<string> GetSnmpTraps()
        {
            return GetLogs(".snmpf", file => new FileSystemSnmpTrapRepository(file, logger, cancellationToken)).Select(l => l.Item1.ToUpper()).Distinct().ToList();
        }

        public Dictionary<string, List<string>> GetTextLogs()
        {
            return ToIndex(GetLogs(".tlf", file => new FileSystemTextLogRepository(file, logger, cancellationToken)));
        }

        public List<string> GetTextLogs(string computer)
        {
            // Rescans all text log files; an unknown computer gives a new empty list.
            return GetTextLogs().TryGetValue(computer.ToUpper(), out List<string> logs) ? logs : new List<string>();
        }

        public Dictionary<string, List<string>> GetGraphAuditLogs()
        {
            return ToIndex(GetLogs(".glf", file => new FileSystemGraphAuditLogRepository(file, logger, cancellationToken)));
        }

        public Dictionary<string, List<string>> GetMonitors()
        {
            // Always empty, as there are no monitor tables.
            return new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// The folder, the bytes its log files take and the number of logs of each kind.
        /// </summary>
        public Task<MetaDataModel> GetMetaDataAsync()
        {
            return Task.Run(() =>
            {
                var vm = new MetaDataModel();
                vm.MetaData.Add(Resources.PATH, model.Path);

                ulong size = 0;
                if (!string.IsNullOrEmpty(model.Path) && Directory.Exists(model.Path))
                {
                    // Size covers every file in the folder, not only files with the log
                    // extensions.
                    foreach (string file in Directory.GetFiles(model.Path))
                    {
                        size += (ulong)new FileInfo(file).Length;
                    }
                }
                vm.MetaData.Add(Resources.SIZE, size.ToFileSystemString());

                // Each of these three calls rescans and reopens its kind of log file.
                int eventLogCount = GetEventLogs().Sum(kvp => kvp.Value.Count);
                // Counts distinct syslog hosts, not files.
                int syslogCount = GetSyslogs().Count;
                int textLogCount = GetTextLogs().Sum(kvp => kvp.Value.Count);
                // The total adds only event logs, syslog hosts and text logs, so Graph audit logs
                // and SNMP traps are not counted.
                vm.MetaData.Add(Resources.REPOSITORY_STATS_LOG_COUNT, (eventLogCount + syslogCount + textLogCount).ToIntegerString());
                vm.MetaData.Add(Resources.REPOSITORY_STATS_EVENT_LOG_COUNT, eventLogCount.ToIntegerString());
                vm.MetaData.Add(Resources.REPOSITORY_STATS_SYSLOG_COUNT, syslogCount.ToIntegerString());
                vm.MetaData.Add(Resources.REPOSITORY_STATS_TEXT_LOG_COUNT, textLogCount.ToIntegerString());
                return vm;
            }, cancellationToken);
        }
    }
}
