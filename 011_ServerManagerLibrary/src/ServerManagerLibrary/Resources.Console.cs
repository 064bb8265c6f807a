namespace ServerManagerLibrary
{
    /// <summary>The strings of the console's shell: explorer, its commands and sign-in.</summary>
    public static partial class Resources
    {
        public static string DATA_PROVIDERS => "Data Providers";
        public static string DELETE => "Delete";
        public static string DELETE_PROMPT => "Delete this object?";
        public static string DIRECTORY_SERVICES => "Directory Services";
        public static string DISABLE => "Disable";
        public static string ENABLE => "Enable";
        public static string EXPLORER => "Explorer";
        public static string NEW_GROUP => "New Group";
        public static string REPORTS => "Reports";
        public static string SCHEDULES => "Schedules";
        public static string SELECT_NO_ITEM_SELECTED => "No item is selected.";
        public static string VALIDATION_ERRORS => "Please correct the validation errors.";
    }
}
