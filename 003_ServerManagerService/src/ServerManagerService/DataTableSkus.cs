namespace ServerManagerService
{
    /// <summary>
    /// The tags a report's action text may hold, replaced by the report's values.
    /// </summary>
    public static class DataTableSkus
    {
        public const string TAG_LOG = "{LOG}";
        public const string TAG_FILTER = "{FILTER}";
        public const string TAG_DATE_RANGE = "{DATE_RANGE}";
    }
}
