using System;
using System.Collections.Generic;
using Microsoft.Azure.Relay;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatform.Client
{
    /// <summary>
    /// A connection to the object server through an Azure Relay hybrid connection (the configuration's
    /// AzureConfiguration).
    /// </summary>
    public class AzureClient : BaseClient
    {
        public AzureClient(ServerConfiguration serverConfiguration, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations)
            : base(serverConfiguration, protocolConfigurations, XPlatformShared.Logger.Instance)
        {
        }

        public override void Connect()
        {
            AzureConfiguration azure = serverConfiguration.AzureConfiguration;
            TokenProvider tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(azure.KeyName, azure.Key);
            HybridConnectionClient client = new HybridConnectionClient(new Uri($"sb://{azure.RelayNamespace}/{azure.ConnectionName}"), tokenProvider);
            // Blocks until the relay connection exists. If it fails, the exception comes out of
            // Connect before Stream is assigned, so IsConnected stays false and BeginRead never
            // runs.
            Stream = client.CreateConnectionAsync().GetAwaiter().GetResult();
            BeginRead();
        }
    }
}
