using EvriVio;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// SNMP trap entry that is built from an ISnmpTrapEntry (a search document) and gets a
    /// caller-assigned id.
    /// </summary>
    public class SnmpTrapEntryEx : SnmpTrapEntry
    {
        public SnmpTrapEntryEx()
        {
        }

        public SnmpTrapEntryEx(int id, ISnmpTrapEntry e)
        {
            Id = id;
            Host = e.Host;
            DateTime = e.Date;
            Flag = e.Flag;
            Notes = e.Notes;
            Index = e.Index;
            TrapOid = e.TrapOid;
            Oid = e.Oid;
            DataType = (SnmpDataTypes)e.DataType;
            Value = e.Value;
        }

        /// <summary>
        /// Same as the id-only constructor, plus the auxiliary value.
        /// </summary>
        public SnmpTrapEntryEx(int id, string auxiliary, ISnmpTrapEntry e)
            : this(id, e)
        {
            Auxiliary = auxiliary;
        }
    }
}
