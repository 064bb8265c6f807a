namespace ServerManagerLibrary
{
    /// <summary>The headers of the console's grid columns that BaseDataGrid makes (flag, comments).</summary>
    public static partial class Resources
    {
        public static string FLAG => "Flag";
        public static string COMMENTS => "Comments";
    }
}
