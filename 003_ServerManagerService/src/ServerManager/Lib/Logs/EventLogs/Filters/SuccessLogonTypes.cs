namespace ServerManager.Lib.Logs.EventLogs.Filters {
    /// <summary>
    /// Bit flags in the 32-bit Types of success-logon filters and reports, combined with OR. They
    /// take the bits of Reports.LogMonitors.SuccessLogonReportTypes for the same events.
    /// </summary>
    public static class SuccessLogonTypes {
        /// <summary>Kerberos authentication ticket granted, 672 (ACCOUNT_LOGON_672).</summary>
        public const uint Kerberos                     = 0x00000002;
        /// <summary>The same bit as Kerberos, under the name the reports use.</summary>
        public const uint KerberosAuthenticationTicket = Kerberos;
        /// <summary>Kerberos ticket requested, 4768 (ACCOUNT_LOGON_4768).</summary>
        public const uint KerberosPreAuthentication    = 0x00000004;
        /// <summary>Logons as a whole (LOGON_SUMMARY).</summary>
        public const uint Summary                      = 0x00010000;
        /// <summary>Successful logon, 528.</summary>
        public const uint Netlogon                     = 0x00020000;
        /// <summary>User logoff, 538.</summary>
        public const uint Ntlma                        = 0x00040000;
        /// <summary>Network logon, 540.</summary>
        public const uint LogonWithExplicitCredentials = 0x00080000;
        /// <summary>User-initiated logoff, 551.</summary>
        public const uint Workstation                  = 0x00100000;
        /// <summary>Successful logon, 4624.</summary>
        public const uint AccountLogon                 = 0x01000000;
        /// <summary>Account logged off, 4634.</summary>
        public const uint TerminalServiceDisconnected  = 0x02000000;
        /// <summary>User-initiated logoff, 4647.</summary>
        public const uint UserInitiatedLoggedOff       = 0x04000000;
    }
}
