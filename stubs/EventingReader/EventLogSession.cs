// Stand-in for Windows' System.Diagnostics.Eventing.Reader.EventLogSession, which Mono lacks: a
// session on this machine works on Mono's System.Diagnostics.EventLog store (file-backed with
// MONO_EVENTLOG_TYPE=local:<dir>); a remote host is not reachable here, so a session on one fails
// like a failed RPC call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>A connection to the event logs of this machine or of a remote host.</summary>
    public class EventLogSession : IDisposable
    {
        private readonly string server;

        public EventLogSession() { }

        public EventLogSession(string server) : this(server, null, null, null, SessionAuthentication.Default) { }

        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
            if (!IsLocal(server))
            {
                this.server = server;
            }
        }

        /// <summary>The names of the logs of the store.</summary>
        public IEnumerable<string> GetLogNames()
        {
            ThrowIfRemote();
            return EventLog.GetEventLogs().Select(l => l.Log).ToList();
        }

        /// <summary>Removes every entry of the log.</summary>
        public void ClearLog(string logName)
        {
            ClearLog(logName, null);
        }

        /// <summary>
        /// Removes every entry of the log; with a backup path the log is first exported, which is
        /// not available here (see ExportLogAndMessages), so the log is then left as it is.
        /// </summary>
        public void ClearLog(string logName, string backupPath)
        {
            if (backupPath != null)
            {
                ExportLogAndMessages(logName, PathType.LogName, null, backupPath);
            }
            using (var log = OpenLog(logName))
            {
                log.Clear();
            }
        }

        /// <summary>Exporting writes an .evtx file, a format the stand-in does not write.</summary>
        public void ExportLogAndMessages(string path, PathType pathType, string query, string targetFilePath)
        {
            ThrowIfRemote();
            OpenLog(path).Dispose();
            throw new EventLogException($"Exporting event logs to .evtx files is not available here: {targetFilePath}");
        }

        /// <summary>The size, record count and times of the log.</summary>
        public EventLogInformation GetLogInformation(string logName, PathType pathType)
        {
            if (pathType == PathType.FilePath)
            {
                throw EventLogReader.FileNotAvailable(logName);
            }
            using (var log = OpenLog(logName))
            {
                var information = new EventLogInformation { RecordCount = log.Entries.Count };
                var directory = LogDirectory(logName);
                if (directory != null && Directory.Exists(directory))
                {
                    var info = new DirectoryInfo(directory);
                    var files = info.GetFiles();
                    information.FileSize = files.Sum(f => f.Length);
                    information.CreationTime = info.CreationTime;
                    information.LastWriteTime = files.Length == 0 ? info.LastWriteTime : files.Max(f => f.LastWriteTime);
                    information.LastAccessTime = info.LastAccessTime;
                }
                return information;
            }
        }

        public void Dispose() { }

        /// <summary>Opens the log of the store, or throws EventLogNotFoundException.</summary>
        internal EventLog OpenLog(string logName)
        {
            ThrowIfRemote();
            if (string.IsNullOrEmpty(logName) || !EventLog.Exists(logName))
            {
                throw new EventLogNotFoundException();
            }
            return new EventLog(logName);
        }

        /// <summary>The folder of the log in Mono's file-backed store (MONO_EVENTLOG_TYPE=local:dir), or null.</summary>
        internal static string LogDirectory(string logName)
        {
            var type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            if (type == null || !type.StartsWith("local:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return Path.Combine(type.Substring("local:".Length), logName);
        }

        internal void ThrowIfRemote()
        {
            if (server != null)
            {
                throw new EventLogException($"The RPC server is unavailable: {server}");
            }
        }

        private static bool IsLocal(string server)
        {
            return string.IsNullOrEmpty(server) || server == "." || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The size, record count and times of a log.</summary>
    public sealed class EventLogInformation
    {
        internal EventLogInformation() { }

        public long? FileSize { get; internal set; }
        public long? RecordCount { get; internal set; }
        public DateTime? CreationTime { get; internal set; }
        public DateTime? LastWriteTime { get; internal set; }
        public DateTime? LastAccessTime { get; internal set; }
    }

    /// <summary>
    /// The settings of a log. The store keeps no settings of its own: the log's mode and maximum
    /// size saved with SaveChanges are kept by this process.
    /// </summary>
    public class EventLogConfiguration : IDisposable
    {
        private static readonly Dictionary<string, Tuple<EventLogMode, long>> saved = new Dictionary<string, Tuple<EventLogMode, long>>(StringComparer.OrdinalIgnoreCase);
        private readonly string logName;

        public EventLogConfiguration(string logName, EventLogSession session)
        {
            session = session ?? new EventLogSession();
            using (var log = session.OpenLog(logName))
            {
                this.logName = logName;
                var directory = EventLogSession.LogDirectory(logName);
                LogFilePath = directory ?? string.Empty;
                // The provider that owns the log: the first source registered to it.
                OwningProviderName = directory != null && Directory.Exists(directory)
                    ? Directory.GetDirectories(directory).Select(Path.GetFileName).Where(n => !string.Equals(n, logName, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n).FirstOrDefault()
                    : null;
            }
            lock (saved)
            {
                if (saved.TryGetValue(logName, out var settings))
                {
                    LogMode = settings.Item1;
                    MaximumSizeInBytes = settings.Item2;
                }
                else
                {
                    LogMode = EventLogMode.Circular;
                    MaximumSizeInBytes = 20 * 1024 * 1024;
                }
            }
        }

        public string LogFilePath { get; }
        public string OwningProviderName { get; }
        public EventLogMode LogMode { get; set; }
        public long MaximumSizeInBytes { get; set; }

        public void SaveChanges()
        {
            lock (saved)
            {
                saved[logName] = Tuple.Create(LogMode, MaximumSizeInBytes);
            }
        }

        public void Dispose() { }
    }
}
