/*
 * Two mail receive types held in a byte: POP3 is 0 and IMAP is 1.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.Email {
	public enum EmailRecvTypes : byte {
		POP3, IMAP
	}
}
