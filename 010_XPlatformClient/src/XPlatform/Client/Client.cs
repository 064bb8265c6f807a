/*
 * Opens the session to the object server over TCP and, when the configuration enables TLS, over
 * TLS 1.2 as well. Connect opens the socket with the configured send timeout and wraps its stream
 * in an SslStream that authenticates the server by host name. It then assigns the outermost stream
 * and starts reading. Close ends the session before closing the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatform.Client
{
    /// <summary>
    /// A TCP connection to the object server at the configuration's host and port, with TLS 1.2 when the
    /// configuration enables it.
    /// </summary>
    public class Client : BaseClient
    {
        private readonly bool validateServerCertificate;

        private TcpClient tcpClient;

        /// <param name="validateServerCertificate">With TLS: accept only a server certificate that is valid for the host.</param>
        public Client(ServerConfiguration serverConfiguration, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations, Logger logger, bool validateServerCertificate)
            : base(serverConfiguration, protocolConfigurations, logger)
        {
            this.validateServerCertificate = validateServerCertificate;
        }

        public override void Connect()
        {
            tcpClient = new TcpClient();
            tcpClient.SendTimeout = serverConfiguration.SendTimeout.ToMillisecondsFromSeconds();
            // The port is cast to int for TcpClient. A connection failure throws here, before
            // Stream is set.
            tcpClient.Connect(serverConfiguration.Host, (int)serverConfiguration.Port);

            Stream stream = tcpClient.GetStream();
            TlsConfiguration tls = serverConfiguration.TlsConfiguration;
            if (tls != null && tls.Enabled)
            {
                // Passing false means disposing the SslStream also closes the network stream
                // beneath it.
                SslStream sslStream = new SslStream(stream, false, ValidateServerCertificate);
                // Sends no client certificate. The host name given here is what the certificate is
                // checked against, so a mismatch shows up as a policy error in the callback.
                sslStream.AuthenticateAsClient(serverConfiguration.Host, null, SslProtocols.Tls12, tls.CheckCertificateRevocation);
                stream = sslStream;
            }

            // Assigned only after the handshake, so BeginRead reads decrypted data and never the
            // raw TLS stream.
            Stream = stream;
            BeginRead();
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Log(Level.Warning, $"Server certificate: {sslPolicyErrors}");
            }
            // Errors are logged either way. With validateServerCertificate false, a certificate
            // with errors still returns true and is accepted; with it true, only
            // SslPolicyErrors.None passes.
            return !validateServerCertificate || sslPolicyErrors == SslPolicyErrors.None;
        }

        public override void Close()
        {
            base.Close();
            // The null check covers a Close call made before Connect has created the socket.
            tcpClient?.Close();
        }
    }
}
