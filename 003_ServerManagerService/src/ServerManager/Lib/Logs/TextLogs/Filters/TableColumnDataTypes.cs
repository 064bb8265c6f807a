/*
 * Column value kinds for text log tables: Decimal (0) or String (1).
 */
namespace ServerManager.Lib.Logs.TextLogs.Filters {
    public enum TableColumnDataTypes : byte {
        Decimal,
        String,
    }
}
