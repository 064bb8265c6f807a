namespace EvriVio
{
    /// <summary>
    /// Syslog severity (RFC 5424): the low three bits of a message's PRI value, 0 the most severe.
    /// After the eight severities come the priorities an alert is routed with downstream. The other
    /// spellings are aliases.
    /// </summary>
    public enum Priority : byte
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Informational = 6,
        Debug = 7,

        Comment = 8,
        Low = 9,
        Medium = 10,
        NeedsAttention = 11,
        Urgent = 12,

        Emerg = Emergency,
        Crit = Critical,
        Warn = Warning,
        Info = Informational,
        Information = Informational,
        INFORMATIONAL = Informational,
        DEBUG = Debug,
    }
}
