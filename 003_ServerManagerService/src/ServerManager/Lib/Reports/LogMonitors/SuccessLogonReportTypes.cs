/*
 * Bit flags selecting successful logon reports; each single constant holds one distinct bit, so
 * any set of them combines into one uint with bitwise OR.
 */
namespace ServerManager.Lib.Reports.LogMonitors {
    public static class SuccessLogonReportTypes {
        public const uint ACCOUNT_LOGON_SUMMARY =     0x00000001;
        public const uint ACCOUNT_LOGON_672     =     0x00000002;
        public const uint ACCOUNT_LOGON_4768    =     0x00000004;
        /// <summary>
        /// Logon flags start at bit 16, apart from the account logon flags in bits 0 to 2.
        /// </summary>
        public const uint LOGON_SUMMARY         =     0x00010000;
        public const uint LOGON_528             =     0x00020000;
        public const uint LOGON_538             =     0x00040000;
        public const uint LOGON_540             =     0x00080000;
        public const uint LOGON_551             =     0x00100000;
        /// <summary>
        /// Jumps to bit 24, leaving the bits 0x00200000 to 0x00800000 unused.
        /// </summary>
        public const uint LOGON_4624            =     0x01000000;
        public const uint LOGON_4634            =     0x02000000;
        public const uint LOGON_4647            =     0x04000000;
        /// <summary>
        /// ORs every flag: 0x00000007 | 0x001F0000 | 0x07000000 gives 0x071F0007.
        /// </summary>
        public const uint ALL = ACCOUNT_LOGON_SUMMARY | ACCOUNT_LOGON_672 | ACCOUNT_LOGON_4768 | LOGON_SUMMARY | LOGON_528 | LOGON_538 | LOGON_540 | LOGON_551 | LOGON_4624 | LOGON_4634 | LOGON_4647;
    }
}
