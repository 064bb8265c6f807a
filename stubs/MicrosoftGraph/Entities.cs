// Stand-in for the Microsoft Graph client (Microsoft.Graph 4.x): the audit records that the
// service's Graph audit log monitors read (directory audits, sign-ins, risk detections), with
// the fields they keep. Requests never return them here (Microsoft Graph can't be reached).
using System;

namespace Microsoft.Graph
{
    /// <summary>A Graph object, known by its id.</summary>
    public class Entity
    {
        public string Id { get; set; }
    }

    /// <summary>A record of the directory audit log.</summary>
    public class DirectoryAudit : Entity
    {
        public DateTimeOffset? ActivityDateTime { get; set; }
        public string ActivityDisplayName { get; set; }
        public string Category { get; set; }
        public string CorrelationId { get; set; }
        public string LoggedByService { get; set; }
        public string OperationType { get; set; }
        public string Result { get; set; }
        public string ResultReason { get; set; }
    }

    /// <summary>The outcome of a sign-in: 0 for success, otherwise the error and its reason.</summary>
    public class SignInStatus
    {
        public int? ErrorCode { get; set; }
        public string FailureReason { get; set; }
    }

    /// <summary>A record of the sign-in log.</summary>
    public class SignIn : Entity
    {
        public DateTimeOffset? CreatedDateTime { get; set; }
        public string UserDisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string AppDisplayName { get; set; }
        public string ClientAppUsed { get; set; }
        public string IpAddress { get; set; }
        public string CorrelationId { get; set; }
        public SignInStatus Status { get; set; }
    }

    /// <summary>A risk detected by Identity Protection.</summary>
    public class RiskDetection : Entity
    {
        public DateTimeOffset? ActivityDateTime { get; set; }
        public DateTimeOffset? DetectedDateTime { get; set; }
        public string RiskEventType { get; set; }
        public string RiskLevel { get; set; }
        public string RiskState { get; set; }
        public string UserDisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string IpAddress { get; set; }
        public string CorrelationId { get; set; }
    }
}
