namespace ServerManager.Lib.Filters.Complex {
    /// <summary>
    /// The one-byte tag in front of each node of a stored criteria tree: a group (which holds
    /// children) or a single criterion.
    /// </summary>
    public enum CriteriaTypes : byte {
        Group = 1,
        Criteria = 2,
    }
}
