/*
 * Whether matching criteria exclude (0) or include (1) entries.
 */
namespace ServerManager.Lib.Logs.Filters {
    public enum CriteriaVisibility : byte {
        Exclude,
        Include,
    }
}
