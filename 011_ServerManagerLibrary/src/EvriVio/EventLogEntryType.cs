using System;

namespace EvriVio
{
    /// <summary>
    /// The type (level) of an event log entry. The values are those the Windows event log stores in
    /// a record's EventType field, so a record's value casts straight to this enum; they are flags,
    /// so a filter can hold several types at once. The other spellings are aliases.
    /// </summary>
    [Flags]
    public enum EventLogEntryType : ushort
    {
        /// <summary>
        /// EVENTLOG_SUCCESS: a record written with no type.
        /// </summary>
        Success = 0x0000,
        Error = 0x0001,
        Warning = 0x0002,
        Information = 0x0004,
        SuccessAudit = 0x0008,
        FailureAudit = 0x0010,
        /// <summary>
        /// The critical level of .evtx records; the legacy .evt format has no such type.
        /// </summary>
        Critical = 0x0020,

        SuccessfulAudit = SuccessAudit,
        AuditSuccess = SuccessAudit,
        SUCCESSAUDIT = SuccessAudit,
        AuditFailure = FailureAudit,
        FAILURE_AUDIT = FailureAudit,
    }
}
