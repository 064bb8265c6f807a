namespace EvriVio
{
    /// <summary>
    /// Data type of an SNMP variable binding; the values are the BER tags the types travel with.
    /// </summary>
    public enum SnmpDataTypes : byte
    {
        Int32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
    }
}
