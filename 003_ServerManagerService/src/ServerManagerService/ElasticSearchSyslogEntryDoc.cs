/*
 * Adds the syslog fields of a SyslogEntry to the shared base document. The base constructor fills
 * the common fields first, then priority and facility are stored as plain integers cast from their
 * source values.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    public class ElasticSearchSyslogEntryDoc : BaseElasticSearchEntryDoc, ISyslogEntry
    {
        public int Index { get; set; }
        public int Priority { get; set; }
        public int Facility { get; set; }
        public string Message { get; set; }

        public ElasticSearchSyslogEntryDoc() { }

        public ElasticSearchSyslogEntryDoc(SyslogEntry e) : base(e)
        {
            Priority = (int)e.Priority;
            Facility = (int)e.Facility;
            Message = e.Message;
            Index = e.Index;
        }
    }
}
