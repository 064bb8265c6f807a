using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ServerManagerService
{
    /// <summary>
    /// Tells whether an exception leaves the connection to the host usable.
    /// </summary>
    public static class ConnectionExceptionExtensions
    {
        /// <summary>The RPC server is unavailable (the host cannot be reached).</summary>
        private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
        /// <summary>The remote procedure call failed.</summary>
        private const int RPC_S_CALL_FAILED = unchecked((int)0x800706BE);

        /// <summary>
        /// False when the exception (or one it wraps) says the host could not be reached: the
        /// connection has to be made again.
        /// </summary>
        public static bool CheckConnection(this Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException || e is IOException)
                    return false;
                if (e is COMException com && (com.ErrorCode == RPC_S_SERVER_UNAVAILABLE || com.ErrorCode == RPC_S_CALL_FAILED))
                    return false;
            }
            return true;
        }
    }
}
