/*
 * Adds the result texts of the directory, disk, retention and task monitors to the partial
 * Resources class, each a fixed English literal looked up by its property name.
 */
namespace ServerManagerLibrary
{
    /// <summary>The strings of the directory, disk, retention and task monitors.</summary>
    public static partial class Resources
    {
        public static string USER_NOT_FOUND => "User account not found.";
        public static string ACCOUNT_DISABLED => "User account is disabled.";
        public static string ACCOUNT_LOCKED => "User account is locked out.";
        public static string DEFRAG_RECOMMENDED => "Defragmentation is recommended.";
        public static string ARCHIVED => "Archived";
        public static string ARCHIVE_DELETED => "Deleted from archive";
        public static string TIMEOUT => "The operation timed out.";
    }
}
