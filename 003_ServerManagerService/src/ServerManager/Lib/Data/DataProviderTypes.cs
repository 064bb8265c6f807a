/*
 * Byte codes for a data provider's storage backend, with FileSystem as zero.
 */
namespace ServerManager.Lib.Data {
    public enum DataProviderTypes : byte {
        FileSystem,
        SqlServer,
        MySQL,
        Oracle,
    }
}
