/*
 * SNMP trap repository contract whose Append takes one entry or a list and returns a bool. It also
 * defines an entry shape with index, data type, trap OID, OID and value.
 */
using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary.LogRepository
{
    public interface IRepositorySnmpTrap : IRepositoryLog<SnmpTrapEntry>
    {
        bool Append(SnmpTrapEntry e);
        bool Append(System.Collections.Generic.List<SnmpTrapEntry> entries);

        string RepositoryHost { get; }
    }
}

namespace ServerManagerWindowsLibrary
{
    public interface ISnmpTrapEntry : IBaseLogEntry
    {
        int Index { get; set; }
        int DataType { get; set; }
        string TrapOid { get; set; }
        string Oid { get; set; }
        string Value { get; set; }
    }
}
