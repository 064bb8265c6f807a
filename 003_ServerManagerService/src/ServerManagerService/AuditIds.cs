using XPlatformServer;

namespace ServerManagerService
{
    /// <summary>
    /// The event ids of the service's audit entries (who created, changed, deleted or
    /// (un)assigned an item), after those of the server.
    /// </summary>
    public class AuditIds : BaseAuditIds
    {
        public static readonly int Created = 100;
        public static readonly int Updated = 101;
        public static readonly int Deleted = 102;
        public static readonly int Assigned = 103;
        public static readonly int UnAssigned = 104;
    }
}
