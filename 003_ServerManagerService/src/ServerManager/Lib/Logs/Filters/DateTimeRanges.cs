/*
 * Byte codes for date filter windows, numbered in declared order from IGNORE at 0, the default,
 * through LAST_X_HOURS at 12 and CUSTOM at 13.
 */
namespace ServerManager.Lib.Logs.Filters {
    public enum DateTimeRanges : byte {
        IGNORE,
        LAST_7_DAYS,
        LAST_30_DAYS,
        LAST_90_DAYS,
        TODAY,
        YESTERDAY,
        THIS_WEEK,
        LAST_WEEK,
        THIS_MONTH,
        LAST_MONTH,
        THIS_YEAR,
        LAST_YEAR,
        LAST_X_HOURS,
        CUSTOM,
    }
}
