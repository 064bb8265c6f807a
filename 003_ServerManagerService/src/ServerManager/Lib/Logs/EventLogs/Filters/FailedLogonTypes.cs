namespace ServerManager.Lib.Logs.EventLogs.Filters {
    /// <summary>
    /// Bit flags in the 32-bit Types of failed-logon filters and reports, combined with OR. They
    /// take the bits of Reports.LogMonitors.FailureLogonReportTypes for the same events.
    /// </summary>
    public static class FailedLogonTypes {
        /// <summary>Account logon failures as a whole (ACCOUNT_LOGON_FAILURE_SUMMARY).</summary>
        public const uint AccountLogon              = 0x00000001;
        /// <summary>Kerberos ticket failures, 672 / 4768.</summary>
        public const uint Kerberos                  = 0x00000002;
        /// <summary>Kerberos pre-authentication failures, 675 / 4771.</summary>
        public const uint KerberosPreAuthentication = 0x00000004;
        /// <summary>NTLM authentication failures, 680 / 4776.</summary>
        public const uint NTLMAuthentication        = 0x00000008;
        /// <summary>Logon failures as a whole (LOGON_FAILURE_SUMMARY).</summary>
        public const uint Workstation               = 0x00010000;
        /// <summary>Pre-Vista logon failures, 529 to 535 and 539 (LOGON_FAILURE_XP).</summary>
        public const uint Netlogon                  = 0x00020000;
        /// <summary>Logon failure 4625.</summary>
        public const uint FailLogon                 = 0x00040000;
    }
}
