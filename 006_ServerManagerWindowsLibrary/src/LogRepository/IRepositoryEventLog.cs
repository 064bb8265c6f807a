/*
 * Event log repository contract over CBEventLogEntry, built on the generic log repository. It adds
 * a level summary, top-event queries by date range or grouped by level, lookups by event id within
 * a date range, and an asynchronous batch append.
 */
using EvriVio;
using XPlatformShared.Data;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary.LogRepository
{
    public interface IRepositoryEventLog : IRepositoryLog<CBEventLogEntry>
    {
        List<CBEventLogEntry> GetLastEntries();
        EventLogLevelSummary GetLevelSummary();
        List<SourceIdentifier> GetTopEvents(DateTime oldestDT, DateTime latestDT, ushort maxResults);
        List<LevelEventIdCountModel> GetTopEventsGroupedByLevel();
        List<CBEventLogEntry> GetEntries(List<int> eventIds, DateTime oldestDT, DateTime latestDT);
        /// <summary>
        /// Same lookup as the overload above, with an EventLogEntryType argument added to narrow
        /// the selection.
        /// </summary>
        List<CBEventLogEntry> GetEntries(EventLogEntryType types, List<int> eventIds, DateTime oldestDT, DateTime latestDT);

        string RepositoryHost { get; }
        bool IsAscending { get; }
        Task AppendAsync(List<CBEventLogEntry> entries);
        HashSet<int> EventIds { get; set; }
        EventLogEntryType? EventLogEntryType { get; set; }
    }
}
