// Stand-in for Windows' System.Diagnostics.Eventing.Reader EventLogQuery, EventLogReader,
// EventRecord and EventProperty, which Mono lacks: a query on a log name reads the entries of
// Mono's System.Diagnostics.EventLog store as event records. Of the XPath queries only the forms
// the project builds are understood: "*" and *[System[TimeCreated[timediff(@SystemTime) <= N]]],
// alone or inside a QueryList. Reading exported .evtx files (PathType.FilePath) is not available.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>What to read: a log (or file) and an XPath query or QueryList.</summary>
    public class EventLogQuery
    {
        private static readonly Regex TIME_DIFF = new Regex(@"^\*\[System\[TimeCreated\[timediff\(@SystemTime\)\s*<=\s*(\d+)\]\]\]$");

        public EventLogQuery(string path, PathType pathType) : this(path, pathType, null) { }

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            PathType = pathType;
            Query = query;
        }

        public string Path { get; }
        public PathType PathType { get; }
        public string Query { get; }
        public EventLogSession Session { get; set; }

        /// <summary>
        /// The log the query reads and the oldest time it takes (null for all). A QueryList's
        /// Select path names the log.
        /// </summary>
        internal string Parse(out DateTime? since)
        {
            since = null;
            var log = Path;
            var select = Query?.Trim();
            if (!string.IsNullOrEmpty(select) && select.StartsWith("<"))
            {
                try
                {
                    var element = XDocument.Parse(select).Descendants("Select").Single();
                    log = (string)element.Attribute("Path") ?? log;
                    select = element.Value.Trim();
                }
                catch (Exception e)
                {
                    throw new EventLogException("The specified query is invalid.", e);
                }
            }
            if (string.IsNullOrEmpty(select) || select == "*")
            {
                return log;
            }
            var match = TIME_DIFF.Match(select);
            if (!match.Success)
            {
                throw new EventLogException("The specified query is invalid: the stand-in reads \"*\" and timediff(@SystemTime) queries only.");
            }
            since = DateTime.Now - TimeSpan.FromMilliseconds(long.Parse(match.Groups[1].Value));
            return log;
        }
    }

    /// <summary>Reads the records of a query one by one.</summary>
    public class EventLogReader : IDisposable
    {
        private EventLog log;
        private readonly DateTime? since;
        private int position;

        public EventLogReader(string path, PathType pathType) : this(new EventLogQuery(path, pathType)) { }

        public EventLogReader(EventLogQuery eventQuery)
        {
            if (eventQuery.PathType == PathType.FilePath)
            {
                throw FileNotAvailable(eventQuery.Path);
            }
            var logName = eventQuery.Parse(out since);
            log = (eventQuery.Session ?? new EventLogSession()).OpenLog(logName);
        }

        /// <summary>How many records a read fetches at once; the store is read entry by entry.</summary>
        public int BatchSize { get; set; } = 64;

        /// <summary>The next record of the query, or null at the end.</summary>
        public EventRecord ReadEvent()
        {
            if (log == null)
            {
                throw new ObjectDisposedException(nameof(EventLogReader));
            }
            var entries = log.Entries;
            while (position < entries.Count)
            {
                var entry = entries[position++];
                if (since == null || entry.TimeGenerated >= since.Value)
                {
                    return new EventRecord(log.Log, entry);
                }
            }
            return null;
        }

        /// <summary>Moves to a record position, counted from the start, the current record or the end.</summary>
        public void Seek(SeekOrigin origin, long offset)
        {
            var start = origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? position : log.Entries.Count;
            position = (int)Math.Max(0, start + offset);
        }

        public void Dispose()
        {
            log?.Dispose();
            log = null;
        }

        internal static EventLogException FileNotAvailable(string path)
        {
            return new EventLogException($"Reading event log files (.evtx) is not available here: {path}");
        }
    }

    /// <summary>An event of a log, read from an entry of Mono's store.</summary>
    public class EventRecord : IDisposable
    {
        private readonly EventLogEntry entry;

        internal EventRecord(string logName, EventLogEntry entry)
        {
            LogName = logName;
            this.entry = entry;
        }

        public string LogName { get; }
        /// <summary>The event id: the low 16 bits of the entry's instance id, as Windows gives them.</summary>
        public int Id => (int)(entry.InstanceId & 0xFFFF);
        public long? RecordId => entry.Index;
        public string MachineName => entry.MachineName;
        public DateTime? TimeCreated => entry.TimeGenerated;
        public string ProviderName => entry.Source;
        public int? Task => entry.CategoryNumber;
        public string TaskDisplayName => entry.Category;
        /// <summary>Audits are logged at level 0 (LogAlways) with their audit keyword; the others at their own level.</summary>
        public byte? Level
        {
            get
            {
                switch (entry.EntryType)
                {
                    case EventLogEntryType.Error:
                        return (byte)StandardEventLevel.Error;
                    case EventLogEntryType.Warning:
                        return (byte)StandardEventLevel.Warning;
                    case EventLogEntryType.SuccessAudit:
                    case EventLogEntryType.FailureAudit:
                        return (byte)StandardEventLevel.LogAlways;
                    default:
                        return (byte)StandardEventLevel.Informational;
                }
            }
        }
        public IEnumerable<string> KeywordsDisplayNames
        {
            get
            {
                switch (entry.EntryType)
                {
                    case EventLogEntryType.SuccessAudit:
                        return new[] { "Audit Success" };
                    case EventLogEntryType.FailureAudit:
                        return new[] { "Audit Failure" };
                    default:
                        return new[] { "Classic" };
                }
            }
        }
        /// <summary>The store keeps the account's name, not its SID: none is given.</summary>
        public SecurityIdentifier UserId => null;
        /// <summary>The entry's insertion strings, then its data when it has some.</summary>
        public IList<EventProperty> Properties
        {
            get
            {
                var properties = (entry.ReplacementStrings ?? new string[0]).Select(s => new EventProperty(s)).ToList();
                if (entry.Data != null && entry.Data.Length > 0)
                {
                    properties.Add(new EventProperty(entry.Data));
                }
                return properties;
            }
        }

        public string FormatDescription() => entry.Message;

        public void Dispose() { }
    }

    /// <summary>A value of an event's data.</summary>
    public sealed class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
