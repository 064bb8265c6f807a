// Stand-in for Microsoft.Azure.Relay (Azure Relay hybrid connections), which no registry here serves for net48.
// Only the types and members the object server (AzureServer) and its client (AzureClient) call. It reaches no
// relay service: opening a listener or a connection throws, so only the TCP server and client run.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Azure.Relay
{
    public class TokenProvider
    {
        private TokenProvider()
        {
        }

        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
        {
            return new TokenProvider();
        }
    }

    /// <summary>A relayed connection; the stand-in never makes one.</summary>
    public abstract class HybridConnectionStream : Stream
    {
    }

    public class HybridConnectionListener
    {
        private const string NOT_AVAILABLE = "Azure Relay is not available (stand-in); use the TCP server.";

        public HybridConnectionListener(Uri address, TokenProvider tokenProvider)
        {
        }

        public event EventHandler Connecting;

        public event EventHandler Offline;

        public event EventHandler Online;

        public Task OpenAsync(CancellationToken cancellationToken)
        {
            throw new NotSupportedException(NOT_AVAILABLE);
        }

        public Task CloseAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        public Task<HybridConnectionStream> AcceptConnectionAsync()
        {
            throw new NotSupportedException(NOT_AVAILABLE);
        }
    }

    public class HybridConnectionClient
    {
        public HybridConnectionClient(Uri address, TokenProvider tokenProvider)
        {
        }

        public Task<HybridConnectionStream> CreateConnectionAsync()
        {
            throw new NotSupportedException("Azure Relay is not available (stand-in); use the TCP client.");
        }
    }
}
