namespace ServerManagerLibrary
{
    /// <summary>
    /// Strings that must match what Windows itself uses: the names of the built-in event logs and
    /// the filters of the file dialogs.
    /// </summary>
    public static class I18NResources
    {
        public static string EVENT_LOG_APPLICATION => "Application";
        public static string EVENT_LOG_SECURITY => "Security";
        public static string EVENT_LOG_SYSTEM => "System";
        public static string SELECT_FILENAME_FILTER_ALL => "Logs and archives (*.evtx;*.evt;*.csv;*.log;*.txt;*.zip;*.cbx;*.cbx2;*.signed)|*.evtx;*.evt;*.csv;*.log;*.txt;*.zip;*.cbx;*.cbx2;*.signed|All files (*.*)|*.*";
        public static string SELECT_FILENAME_FILTER_DATX => "Exported objects (*.datx)|*.datx";
        public static string SELECT_FILENAME_FILTER_EVTX => "Event logs (*.evtx;*.evt)|*.evtx;*.evt";
        public static string SELECT_FILENAME_FILTER_ZIP => "Backups (*.zip)|*.zip";
        /// <summary>The text an HTML report shows when it found nothing; {0} is the detail.</summary>
        public static string EMPTY_REPORT => "<p class=\"empty\">The report found no entries. {0}</p>";
    }
}
