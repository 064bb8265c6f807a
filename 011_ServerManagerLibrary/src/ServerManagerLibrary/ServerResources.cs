namespace ServerManagerLibrary
{
    /// <summary>
    /// Strings of the service's syslog receiver that the other string files do not have.
    /// </summary>
    public static partial class Resources
    {
        public static string SYSLOG_DEVICES => "Syslog devices";
        public static string SYSLOG_SERVER_START_ERROR => "Syslog server failed to start.";
        public static string SYSLOG_SERVER_RECV_ERROR => "Syslog server receive error.";
        public static string PROTOCOL => "Protocol";
    }
}
