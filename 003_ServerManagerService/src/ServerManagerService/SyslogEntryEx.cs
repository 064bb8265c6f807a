/*
 * Builds a syslog entry from an incoming ISyslogEntry, giving it an id and, in one overload, an
 * auxiliary string; both copying constructors bind it to the shared syslog server model.
 */
using System;

using EvriVio;
using ServerManagerLibrary;

using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    public class SyslogEntryEx : SyslogEntry
    {
        public SyslogEntryEx()
            : base()
        {
            
        }

        public SyslogEntryEx(int id, ISyslogEntry e) : 
            base(SyslogServerObject.Instance.Model)
        {
            Id = id;
            Host = e.Host;
            // The incoming priority and facility are cast to the enums of this entry's own types.
            Priority = (Priority)e.Priority;
            Facility = (Facility)e.Facility;
            dt = e.Date;
            message = e.Message;
            Index = e.Index;
        }

        public SyslogEntryEx(int id, string auxiliary, ISyslogEntry e) :
            base(SyslogServerObject.Instance.Model)
        {
            this.auxiliary = auxiliary;
            Id = id;
            Host = e.Host;
            Priority = (Priority)e.Priority;
            Facility = (Facility)e.Facility;
            dt = e.Date;
            message = e.Message;
            Index = e.Index;
        }
    }
}
