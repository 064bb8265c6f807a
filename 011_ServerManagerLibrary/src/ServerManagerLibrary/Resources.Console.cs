/*
 * Adds the console shell's labels, prompts and messages to the partial Resources class as
 * read-only properties, each returning a fixed English literal. Resources.ResourceManager finds a
 * string by reflecting on the public static property with exactly that name, so the property names
 * act as lookup keys. Renaming one makes a lookup by the old name return null, and two names that
 * differ only in case are not matched to each other.
 */
namespace ServerManagerLibrary
{
    /// <summary>The strings of the console's shell: explorer, its commands and sign-in.</summary>
    public static partial class Resources
    {
        /// <summary>
        /// DATA_PROVIDERS through SCHEDULES are short titles for the explorer and its commands, and
        /// DELETE_PROMPT is the question asked before a delete.
        /// </summary>
        public static string DATA_PROVIDERS => "Data Providers";
        public static string DELETE => "Delete";
        public static string DELETE_PROMPT => "Delete this object?";
        public static string DIRECTORY_SERVICES => "Directory Services";
        public static string DISABLE => "Disable";
        public static string ENABLE => "Enable";
        public static string EXPLORER => "Explorer";
        public static string MONITOR_HIERARCHY => "Monitor Hierarchy";
        public static string NEW => "New";
        public static string NEW_GROUP => "New Group";
        public static string PROPERTIES => "Properties";
        public static string REPORTS => "Reports";
        public static string RUN => "Run";
        public static string SCHEDULES => "Schedules";
        /// <summary>
        /// This is the singular form for a missing selection; SELECT_NO_ITEMS_SELECTED below is the
        /// plural counterpart, so choose by whether the command works on one item or several.
        /// </summary>
        public static string SELECT_NO_ITEM_SELECTED => "No item is selected.";
        /// <summary>
        /// A general message for a form with errors; VALIDATION_ERROR_HOST, VALIDATION_ERROR_VALUE
        /// and VALIDATION_ERROR_NAME further down each name a single empty field instead.
        /// </summary>
        public static string VALIDATION_ERRORS => "Please correct the validation errors.";
        public static string BACKUP_SUCCESS_MESSAGE => "The configuration was backed up.";
        /// <summary>
        /// Pairs with CLEAR_CONFIGURATIONS_SUCCESS: the prompt is a yes/no question and the success
        /// is a statement.
        /// </summary>
        public static string CLEAR_CONFIGURATIONS_PROMPT => "Delete every configuration of the service? This cannot be undone.";
        public static string CLEAR_CONFIGURATIONS_SUCCESS => "The configuration was cleared.";
        public static string ENTRY_PATTERN_HELP => "Tell how the lines of the log are split into entries, then test the pattern.";
        /// <summary>
        /// Worded as a yes/no question, like PROMPT_START_SERVICE and UPDATE_PROMPT, so it fits a
        /// dialog with yes and no buttons.
        /// </summary>
        public static string ERROR_CONSOLE_LOGIN_VERSION => "The console and the service are of different versions. Update the console?";
        public static string ERROR_UAC => "Access denied: run the console as an administrator.";
        public static string EXPORT_TITLE => "Export";
        public static string KEY_VALUES => "Key Values";
        public static string SERVER_OUTPUT => "Server Output";
        public static string MESSAGES => "Messages";
        public static string VERBOSE => "Verbose";
        public static string GROUPS => "Groups";
        public static string HISTORY => "History";
        public static string TEMPLATE_ASSIGNMENTS => "Template Assignments";
        public static string REPORT_ASSIGNMENTS => "Report Assignments";
        public static string HOST_ASSIGNMENTS => "Host Assignments";
        public static string TEMPLATE_TEST => "Template Test";
        public static string LOG_REPOSITORY_HOSTS => "Log Repository Hosts";
        public static string AUTO_CONFIGS => "Auto Configs";
        public static string EVALUATION => "Evaluation";
        public static string NEW_REPORT => "New Report";
        public static string NEW_TEMPLATE => "New Template";
        public static string NOT_BUILT_YET => "This part of the console is not built yet.";
        public static string SAVE_CHANGES_PROMPT => "Save the changes?";
        public static string NETWORK => "Network";
        public static string PROMPT_START_SERVICE => "The service could not be reached. Start it?";
        public static string RESTARTING_SERVICE => "Restarting the service...";
        public static string RESTORE_CONFIGURATIONS_PROMPT => "Replace the service's configuration with the backup?";
        public static string RESTORE_CONFIGURATIONS_SUCCESS => "The configuration was restored.";
        public static string SAVE_AS_TITLE => "Save As";
        public static string SELECT_FILENAME_EVTX_TITLE => "Select Event Log Files";
        public static string SELECT_FILENAME_FORMAT_NOT_SUPPORTED => "This file format is not supported.";
        public static string SELECT_FILENAME_TITLE => "Select a File";
        public static string SELECT_FILENAME_TITLE_ZIP => "Select a Backup File";
        public static string SELECT_NO_ITEMS_SELECTED => "No items are selected.";
        public static string SERVICE => "Service";
        public static string SERVICE_RESTART_SUCCESS => "The service was started.";
        public static string SERVICE_START_ERROR => "The service could not be started.";
        /// <summary>
        /// Holds the format items {0} and {1}, so it must go through string.Format with at least
        /// two arguments, or string.Format throws a FormatException. For example, the arguments
        /// "Svc" and "HOST1" give "The service Svc was started on HOST1. Sign in again."
        /// </summary>
        public static string SERVICE_START_SUCCESS => "The service {0} was started on {1}. Sign in again.";
        public static string SERVICE_STOP_ERROR => "The service could not be stopped.";
        public static string SERVICE_STOP_SUCCESS => "The service was stopped.";
        public static string UPDATE_PROMPT => "A new version is available. Download it now?";
        public static string VALIDATION_ERROR_HOST => "Enter a host.";
        public static string VALIDATION_ERROR_VALUE => "Enter a value.";
        public static string VALIDATION_ERROR_NAME => "Enter a name.";
    }
}
