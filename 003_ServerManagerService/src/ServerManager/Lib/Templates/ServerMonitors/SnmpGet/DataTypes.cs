/*
 * Value types for an SNMP get on the default int base, running from Int32 at 0 to TimeSpan at 4.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.SnmpGet {
	public enum DataTypes {
		Int32,
		UInt32,
		UInt64,
		String,
		TimeSpan
	}
}
