using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatformServer
{
    /// <summary>
    /// The server end of a client connection: it starts the protocols the client asks for, when the server
    /// is configured with them.
    /// </summary>
    public class Session : SessionBase
    {
        private readonly TlsConfiguration tlsConfiguration;

        private readonly Dictionary<ushort, ProtocolConfiguration> protocolConfigurations;

        /// <summary>What the server was given for its sessions (the ObjectsServer).</summary>
        public object UserData { get; private set; }

        public Session(Stream stream, string address, TlsConfiguration tlsConfiguration, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations, Logger logger, object userData)
            : base(stream, address, logger)
        {
            this.tlsConfiguration = tlsConfiguration;
            this.protocolConfigurations = protocolConfigurations ?? new Dictionary<ushort, ProtocolConfiguration>();
            UserData = userData;
        }

        protected override ProtocolConfiguration GetProtocolConfiguration(ushort protocolId)
        {
            return protocolConfigurations.TryGetValue(protocolId, out ProtocolConfiguration configuration) ? configuration : null;
        }

        /// <summary>Accepts the client's certificate unless one is required, and then only a valid one.</summary>
        public bool TlsCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (tlsConfiguration == null || !tlsConfiguration.RequireRemoteCertificate)
            {
                return true;
            }
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Log(Level.Error, $"Client certificate refused: {sslPolicyErrors}");
            }
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public X509Certificate TlsCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            return localCertificates != null && localCertificates.Count > 0 ? localCertificates[0] : null;
        }

        /// <summary>
        /// The certificate of the machine's personal store whose subject (CN) or thumbprint is the given name,
        /// that has a private key and is valid now (the latest to expire first); null when there is none.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStore(string name, Logger logger)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                DateTime now = DateTime.Now;
                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.HasPrivateKey && c.NotBefore <= now && now <= c.NotAfter)
                    .Where(c => string.Equals(c.Thumbprint, name?.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.GetNameInfo(X509NameType.SimpleName, false), name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Subject, name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                logger?.Log(Level.Error, $"Unable to read the certificate store: {ex.Message}");
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
