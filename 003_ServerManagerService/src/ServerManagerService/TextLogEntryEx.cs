/*
 * Wraps a text log entry with a caller-supplied numeric id and, in the second constructor, an
 * auxiliary string. It copies host, date, message and index from the source entry into the
 * inherited fields.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System.Runtime.CompilerServices;
namespace ServerManagerService
{
    public class TextLogEntryEx : TextLogEntry
    {
        public TextLogEntryEx()
        {
        }
        public TextLogEntryEx(int id, ITextLogEntry e)
        {
            Id = id;
            Host = e.Host;
            dt = e.Date;
            message = e.Message;
            Index = e.Index;
        }
        public TextLogEntryEx(int id, string auxiliary, ITextLogEntry e)
        {
            this.auxiliary = auxiliary;
            Id = id;
            Host = e.Host;
            dt = e.Date;
            message = e.Message;
            Index = e.Index;
        }
 
    }
}
