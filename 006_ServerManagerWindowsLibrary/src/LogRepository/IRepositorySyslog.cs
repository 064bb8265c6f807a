/*
 * Syslog repository contract with a synchronous single-entry append and an asynchronous list
 * append, both yielding bool. It adds facility and priority summaries and also defines an entry
 * shape with index, priority, facility and message.
 */
using ServerManagerLibrary;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerManagerWindowsLibrary.LogRepository
{
    public interface IRepositorySyslog : IRepositoryLog<SyslogEntry>
    {
        bool Append(SyslogEntry e);
        Task<bool> AppendAsync(List<SyslogEntry> entries);

        SyslogFacilitySummary GetFacilitySummary();

        SyslogPrioritySummary GetPrioritySummary();

        string RepositoryHost { get; }
    }
}

namespace ServerManagerWindowsLibrary
{
    public interface ISyslogEntry : IBaseLogEntry
    {
        int Index { get; set; }
        int Priority { get; set; }
        int Facility { get; set; }
        string Message { get; set; }
    }
}
