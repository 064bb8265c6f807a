/*
 * Adds the console's document and dialog strings to the partial Resources class as fixed English
 * literals, each also reachable through Resources.ResourceManager by its exact property name.
 */
namespace ServerManagerLibrary
{
    /// <summary>The strings of the console's documents and dialogs.</summary>
    public static partial class Resources
    {
        public static string SERVICE_LOGON_AS => "Service Log On As";
        public static string RESTARTING_SERVICE_LOGON_AS => "The service's log-on account is being changed and the service restarted.";
        /// <summary>
        /// This key is separate from SERVICE_RESTART_SUCCESS in the shell strings; a lookup by name
        /// does not treat the two as one, so use the key the calling screen asks for.
        /// </summary>
        public static string RESTART_SERVICE_SUCCESS => "The service was restarted.";
        public static string COLUMN => "Column";
        public static string HOST_INVENTORY => "Host Inventory";
        public static string DASHBOARD => "Dashboard";
        public static string FIRST => "First";
        public static string MINIMUM => "Minimum";
        public static string MAXIMUM => "Maximum";
        public static string THRESHOLD_WARNING_TITLE => "Warning threshold";
        public static string THRESHOLD_CRITICAL_TITLE => "Critical threshold";
        public static string TEMPLATE_COUNT => "Templates";
        /// <summary>
        /// A yes/no confirmation, unlike the short titles from OPTIONS to SSH_SHELL.
        /// </summary>
        public static string CONFIRM_DISABLE_TRAY_ICON => "The tray icon will no longer start when you sign in to Windows. Continue?";
        public static string MISC_OPTIONS_CLIENT_LOCALE_UPDATED => "The language was changed; restart the console to see all of it in the new language.";
        public static string SNMP_OID => "SNMP OID";
        /// <summary>
        /// States the rule for a community name (not empty, no spaces); the check itself has to be
        /// done by a validator, and this string only reports the result.
        /// </summary>
        public static string SNMP_ERROR_INVALID_COMMUNITY_NAME => "A community name cannot be empty or hold spaces.";
        public static string IMPORT_SERVER_MANAGER_2018 => "Import Server Manager 2018";
        public static string OPTIONS => "Options";
        public static string GENERAL => "General";
        public static string SETTINGS => "Settings";
        public static string WINDOWS => "Windows";
        public static string SFTP => "SFTP";
        public static string FTP => "FTP";
        public static string SNMP => "SNMP";
        public static string SSH => "SSH";
        public static string SSH_SHELL => "SSH Shell";
    }
}
