/*
 * Three text log read methods held in a byte: EOF is 0, READALL is 1 and BOF is 2.
 */
namespace ServerManager.Lib.Templates.LogMonitors.TextLog {
	public enum ReadMethods : byte { EOF, READALL, BOF }
}
