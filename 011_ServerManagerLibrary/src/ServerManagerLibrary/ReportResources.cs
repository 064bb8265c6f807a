namespace ServerManagerLibrary
{
    /// <summary>
    /// Column names of the security event log reports that the other string files do not have.
    /// </summary>
    public static partial class Resources
    {
        public static string ACCOUNT => "Account";
        public static string ACCESS => "Access";
        public static string CHANGED_BY => "Changed by";
        public static string LOCKED_OUT => "Locked out";
        public static string LOGOFF_TIME => "Logoff time";
        public static string LOGON_TIME => "Logon time";
        public static string LOGON_TYPE => "Logon type";
        public static string MEMBER => "Member";
        public static string OBJECT_TYPE => "Object type";
        public static string PROCESS => "Process";
        public static string WORKSTATION => "Workstation";
    }
}
