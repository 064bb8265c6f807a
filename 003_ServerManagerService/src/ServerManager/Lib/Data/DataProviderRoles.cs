/*
 * Byte codes for the role a data provider fills, with Undefined as the zero default.
 */
namespace ServerManager.Lib.Data {
    public enum DataProviderRoles : byte {
        Undefined             = 0,
        History               = 1,
        LogRepository         = 2,
        ArchiveLogRepository  = 3,
        AuxilaryLogRepository = 4,
        ActionOutput          = 5,
    }
}
