/*
 * Text log repository contract adding a single-entry append, plus an entry shape holding an index
 * and a message.
 */
using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary.LogRepository
{
    public interface IRepositoryTextLog : IRepositoryLog<TextLogEntry>
    {
        void Append(TextLogEntry e);
    }
}

namespace ServerManagerWindowsLibrary
{
    public interface ITextLogEntry : IBaseLogEntry
    {
        int Index { get; set; }
        string Message { get; set; }
    }
}
