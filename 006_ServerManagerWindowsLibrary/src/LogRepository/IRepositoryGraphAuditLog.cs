/*
 * Graph audit log repository contract that adds retrieval of the last entries. It also defines a
 * read-only entry shape with log, status, correlation id, metadata and detail text.
 */
using ServerManagerLibrary;
using System.Collections.Generic;

namespace ServerManagerWindowsLibrary.LogRepository
{
    public interface IRepositoryGraphAuditLog : IRepositoryLog<GraphAuditLogEntry>
    {
        List<GraphAuditLogEntry> GetLastEntries();
    }
}

namespace ServerManagerWindowsLibrary
{
    public interface IGraphAuditLogEntry : IBaseLogEntry
    {
        string Log { get; }
        string Status { get; }
        string CorrelationId { get; }
        string MetaData { get; }
        string Detail { get; }
    }
}
