using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The Microsoft Graph audit logs: directory audits (Azure AD audit log), sign-ins and
    /// identity risk detections. The other spellings are aliases.
    /// </summary>
    public enum GraphAuditLogTypes : byte
    {
        None = 0,
        DirectoryAudit = 1,
        SignInAudit = 2,
        RiskEvents = 3,

        Audit = DirectoryAudit,
        DIRECTORY_AUDIT = DirectoryAudit,
        AZURE_AD = DirectoryAudit,
        SignIns = SignInAudit,
        SIGN_IN_AUDIT = SignInAudit,
        AD_LOGON = SignInAudit,
        Identity_Risk_Events = RiskEvents,
        RISK_DETECTIONS = RiskEvents,
        RISK_DETECTION_AUDIT = RiskEvents,
    }

    /// <summary>
    /// The Graph audit log type of a log name as the repositories store it: "Audit", "SignIns",
    /// "Identity Risk Events".
    /// </summary>
    public static class GraphAuditLogTypeHelper
    {
        public const string AUDIT = "Audit";
        public const string SIGN_INS = "SignIns";
        public const string IDENTITY_RISK_EVENTS = "Identity Risk Events";

        public static GraphAuditLogTypes Get(string log)
        {
            if (string.Equals(log, AUDIT, StringComparison.OrdinalIgnoreCase))
                return GraphAuditLogTypes.DirectoryAudit;
            if (string.Equals(log, SIGN_INS, StringComparison.OrdinalIgnoreCase))
                return GraphAuditLogTypes.SignInAudit;
            if (string.Equals(log, IDENTITY_RISK_EVENTS, StringComparison.OrdinalIgnoreCase))
                return GraphAuditLogTypes.RiskEvents;
            return GraphAuditLogTypes.None;
        }
    }
}
