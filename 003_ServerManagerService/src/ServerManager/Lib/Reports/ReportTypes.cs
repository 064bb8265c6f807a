/*
 * Byte codes for report kinds, implicitly numbered in declared order; the _Reserved members occupy
 * slots 6, 16, 18 and 20, so removing one would renumber every member after it, such as Syslog at
 * 17.
 */
namespace ServerManager.Lib.Reports {
    public enum ReportTypes : byte {
        Summary,
        ErrorSummary,
        DuplicateFiles,
        AccessPermissions,
        FileExtension,
        LargestFiles,
        _Reserved02,
        RecentlyAccessedFiles,
        LeastAccessedFiles,
        FailedLogons,
        SuccessLogons,
        LogonSessions,
        AccountLockout,
        AccountManagement,
        NewAccounts,
        EventLog,
        _Reserved03,
        Syslog,
        _Reserved04,
        TextLog,
        _Reserved05,
        ObjectAccess,
        AccountLockout2,
        SecurityGroupManagement,
    }
}
