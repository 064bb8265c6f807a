/*
 * Two ways of addressing an Oracle database: EZCONNECT (0) or TNS (1).
 */
namespace ServerManager.Lib.Data.Oracle {
    public enum OracleConnectionTypes {
        EZCONNECT,
        TNS,
    }
}
