/*
 * Connects a socket synchronously to a host and port.
 */
namespace System.Net.Sockets
{
    public static class SocketExtensions
    {
		public static void Connect(this Socket socket, string host, int port, TimeSpan timeout)
        {
            socket.Connect(host, port);
        }
    }
}
