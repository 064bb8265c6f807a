/*
 * Byte codes for each filter kind, implicitly numbered in declared order from ActiveDirectory at 0
 * to EventLogAccountManagementSecurityGroup at 9.
 */
namespace ServerManager.Lib.Filters {
    public enum FilterTypes : byte {
        ActiveDirectory,
        EventLogSimple,
        EventLogComplex,
        EventLogAccountManagementUserAccount,
        EventLogFailedLogon,
        EventLogSuccessLogon,
        Syslog,
        TextLog,
        CSV,
        EventLogAccountManagementSecurityGroup,
    }
}
