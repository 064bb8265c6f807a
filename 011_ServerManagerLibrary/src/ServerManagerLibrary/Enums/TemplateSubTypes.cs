namespace ServerManagerLibrary
{
    /// <summary>
    /// The variant of a template within its type (which log a consolidation reads, which default
    /// host template it is). The other spellings are aliases.
    /// </summary>
    public enum TemplateSubTypes : ushort
    {
        None = 0,
        Consolidation = 1,
        Scan = 2,
        EventLog = 3,
        Syslog = 4,
        TextCustomLog = 5,
        TextApacheAccessLog = 6,
        TextApacheErrorLog = 7,
        GraphAuditLog = 8,
        SnmpTrap = 9,
        Host_Icmp_Default = 10,
        SNMP_Default = 11,

        /// <summary>Every subtype.</summary>
        All = 65535,
    }
}
