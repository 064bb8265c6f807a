/*
 * Bit flags selecting failed logon reports; each single constant holds one distinct bit, so they
 * combine with bitwise OR and are tested with AND.
 */
namespace ServerManager.Lib.Reports.LogMonitors {
    public static class FailureLogonReportTypes {
        public const uint ACCOUNT_LOGON_FAILURE_SUMMARY =      0x00000001;
        public const uint ACCOUNT_LOGON_FAILURE_672     =      0x00000002;
        public const uint ACCOUNT_LOGON_FAILURE_675     =      0x00000004;
        public const uint ACCOUNT_LOGON_FAILURE_680     =      0x00000008;
        /// <summary>
        /// Logon failure flags sit in the upper 16 bits starting at 0x00010000, apart from the
        /// account logon failure flags in the low bits.
        /// </summary>
        public const uint LOGON_FAILURE_SUMMARY         =      0x00010000;
        public const uint LOGON_FAILURE_XP              =      0x00020000;
        public const uint LOGON_FAILURE_4625            =      0x00040000;

        /// <summary>
        /// Combined masks: ACCOUNT_LOGON_FAILURE_ALL is 0x0000000F, LOGON_FAILURE_ALL is
        /// 0x00070000, and ALL is 0x0007000F.
        /// </summary>
        public const uint ACCOUNT_LOGON_FAILURE_ALL = ACCOUNT_LOGON_FAILURE_SUMMARY | ACCOUNT_LOGON_FAILURE_672 | ACCOUNT_LOGON_FAILURE_675 | ACCOUNT_LOGON_FAILURE_680;
        public const uint LOGON_FAILURE_ALL         = LOGON_FAILURE_SUMMARY         | LOGON_FAILURE_XP          | LOGON_FAILURE_4625;
        public const uint ALL = ACCOUNT_LOGON_FAILURE_ALL | LOGON_FAILURE_ALL;
    }
}
