using System;
using System.Collections.Generic;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatform.Client
{
    /// <summary>
    /// A connection to the object server. After Connect, Initialize starts each protocol the client was given
    /// (sign-in first: the server refuses object access until a sign-in succeeds) and returns this end of it,
    /// e.g. a WinAuthProtocolClient or a RemoteObjectAccessProtocolClient.
    /// </summary>
    public abstract class BaseClient : SessionBase
    {
        protected readonly ServerConfiguration serverConfiguration;

        protected readonly Dictionary<ushort, ProtocolConfiguration> protocolConfigurations;

        protected BaseClient(ServerConfiguration serverConfiguration, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations, Logger logger)
            : base(null, serverConfiguration.Host, logger)
        {
            this.serverConfiguration = serverConfiguration;
            this.protocolConfigurations = protocolConfigurations;
        }

        public bool IsConnected
        {
            get { return Stream != null && !IsClosed; }
        }

        public abstract void Connect();

        /// <summary>Starts a protocol at both ends and returns this end of it.</summary>
        public object Initialize(ushort protocolId)
        {
            if (!protocolConfigurations.TryGetValue(protocolId, out ProtocolConfiguration configuration))
            {
                throw new KeyNotFoundException($"Protocol {protocolId} is not configured.");
            }
            return InitializeProtocol(configuration);
        }

        public override string ToString()
        {
            return $"{serverConfiguration.Host}:{serverConfiguration.Port}";
        }
    }
}
