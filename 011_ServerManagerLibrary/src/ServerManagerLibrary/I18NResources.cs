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
    }
}
