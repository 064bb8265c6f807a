/*
 * Byte-backed codes for each kind of action, numbered explicitly from 1, so a default zero value
 * matches no member.
 */
namespace ServerManager.Lib.Actions {
    public enum ActionTypes : byte {
        Email = 1,
        EventLog = 2,
        File = 3,
        MessageBox = 4,
        SMS = 5,
        SnmpTrap = 6,
        Sound = 7,
        ManageProcess = 8,
        ManageService = 9,
        Syslog = 10,
        Database = 11,
    }
}
