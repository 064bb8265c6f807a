namespace ServerManagerLibrary
{
    /// <summary>The strings of the service's objects and log monitors (entries not found, ...).</summary>
    public static partial class Resources
    {
        public static string LOG_MONITOR_ENTRY_NOT_FOUND_WITHIN => "No matching entry within";
    }
}
