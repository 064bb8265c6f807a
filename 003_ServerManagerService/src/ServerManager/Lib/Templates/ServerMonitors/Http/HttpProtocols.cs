/*
 * The two protocol choices for an HTTP check, held in a byte: http is 0 and https is 1.
 */
namespace ServerManager.Lib.Templates.ServerMonitors.Http {
	public enum HttpProtocols : byte {
		http,
		https
	}
}
