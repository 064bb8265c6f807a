// The numbers and table column names LogRepositoryObject.MonitorHashCheckPaging.cs is written with.
public partial class LogRepositoryObject
{
    private const int ZERO = 0;
    private const int ONE = 1;
    private const int THOUSAND = 1000;

    /// <summary>
    /// Separators of progress messages, and the keys of the columns of the tables the readers
    /// return (the same keys the other readers write out, e.g. "LEVEL_IMAGE", "TIME").
    /// </summary>
    private static class Constants
    {
        public const string TWO_SPACE = "  ";
        public const string COLON_SPACE = ": ";
        public const string SPACED_HYPHEN = " - ";

        public const string DATABASE = "DATABASE";
        public const string FLAG = "FLAG";
        public const string HOST = "HOST";
        public const string LEVEL = "LEVEL";
        public const string LEVEL_IMAGE = "LEVEL_IMAGE";
        public const string LOG = "LOG";
        public const string LOG_TYPE = "LOG_TYPE";
        public const string MESSAGE = "MESSAGE";
        public const string RECORD_ID = "RECORD_ID";
        public const string STATUS = "STATUS";
        public const string TABLE = "TABLE";
        public const string TIME = "TIME";
    }
}
