/*
 * Listens for TCP clients and turns each accepted connection into a Session. The constructor loads
 * the TLS certificate when TLS is enabled and then calls Start. Run binds the listening socket,
 * starts the idle-timeout timer and loops on Accept. For each client it wraps the stream in TLS
 * when configured, registers the session and starts its reads. Close sets signalClose, stops the
 * timer, closes the listening socket to end the blocked Accept, and closes every registered
 * session. Errors raised while closing are not logged.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using XPlatformShared;
using XPlatformShared.Configuration;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;

namespace XPlatformServer
{
    public class Server : BaseServer
    {
        private Socket         socket;
        /// <summary>
        /// Stays null when TLS is disabled; EnableTls uses it as the server certificate.
        /// </summary>
        private X509Certificate2 certificate = null;

        public Server(ServerConfiguration serverConfiguration, Dictionary<ushort, XPlatformShared.Protocols.ProtocolConfiguration> protocolConfigurations = null, Logger logger = null, Object userData = null) : base(serverConfiguration, protocolConfigurations, logger, userData)
        {
            if (serverConfiguration.TlsConfiguration.Enabled)
            {
                // The certificate is looked up by its configured name. If none is found,
                // construction stops with an exception before any socket is opened.
                certificate = Session.GetCertificateFromStore(this.ServerConfiguration.TlsConfiguration.Certificate, this.Logger);
                if (certificate == null)
                {
                    throw new Exception("Valid SSL Certificate not found.".AppendKvp("Name", this.ServerConfiguration.TlsConfiguration.Certificate));
                }
                this.Log(Level.DEBUG, "Applying TLS 1.2 encryption.".AppendKvpsOnNewLine(new Dictionary<string, object>()
                {
                    { "Certificate", this.ServerConfiguration.TlsConfiguration.Certificate},
                    { "Thumbprint", this.certificate.Thumbprint},
                    { "Serial Number", this.certificate.GetSerialNumberString()},
                    { "Subject", this.certificate.Subject},
                    { "Subject Name", this.certificate.SubjectName},
                    { "Effective Date", this.certificate.GetEffectiveDateString()},
                    { "Expiration Date", this.certificate.GetExpirationDateString()},
                    { "Issued By", this.certificate.Issuer},
                    { "Friendly Name", this.certificate.FriendlyName},
                }));
            }
            // Called last, so the certificate is in place before connections are accepted.
            Start();
        }

        public override void Close()
        {
            // Set first, so the exceptions caused by closing the socket below count as shutdown
            // and are not logged.
            signalClose = true;
            if (this.idleTimeoutTimer != null)
            {
                this.idleTimeoutTimer.Dispose();
            }
            if (socket != null)
            {
                // Closing the listening socket makes the blocked Accept in Run throw, which ends
                // the loop.
                socket.Close();
            }

            lock(this.sessions)
            {
                // Sessions are closed from a copy and the list is cleared afterwards, under the
                // same lock the accept loop uses when it adds sessions.
                foreach (var openSession in this.sessions.ToArray())
                {
                    openSession.Close();
                }
                this.sessions.Clear();
            }
        }


        private void EnableTls(Session session)
        {
            RemoteCertificateValidationCallback tlsCertificateValidationCallback = new RemoteCertificateValidationCallback(session.TlsCertificateValidationCallback);
            LocalCertificateSelectionCallback tlsCertificateSelectionCallback = new LocalCertificateSelectionCallback(session.TlsCertificateSelectionCallback);
            // Disposing the SslStream also closes the underlying NetworkStream and its socket.
            SslStream sslStream = new SslStream(session.Stream, leaveInnerStreamOpen: false, tlsCertificateValidationCallback, tlsCertificateSelectionCallback, EncryptionPolicy.RequireEncryption);
            // session.Stream is replaced before the handshake, so later reads and writes go
            // through the encrypted stream. The handshake that follows allows only TLS 1.2, asks
            // for a client certificate when RequireRemoteCertificate is set, and checks revocation
            // when configured. It runs on the accept loop, so the next client waits until it
            // finishes or fails.
            session.Stream = sslStream;
            ((SslStream)session.Stream).AuthenticateAsServer(certificate, this.ServerConfiguration.TlsConfiguration.RequireRemoteCertificate, SslProtocols.Tls12, this.ServerConfiguration.TlsConfiguration.CheckCertificateRevocation);
        }

        protected override void Run()
        {
            try
            {
                // InterNetwork limits the listener to IPv4.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The configured timeouts are in seconds and are converted to milliseconds.
                socket.ReceiveTimeout = ServerConfiguration.ReceiveTimeout.ToMillisecondsFromSeconds();
                socket.SendTimeout = ServerConfiguration.SendTimeout.ToMillisecondsFromSeconds();
                // An empty host means all IPv4 interfaces. The value is written back into the
                // configuration, so the log line below shows 0.0.0.0.
                if (String.IsNullOrEmpty(this.ServerConfiguration.Host))
                {
                    this.ServerConfiguration.Host = "0.0.0.0";
                }
                socket.Bind(new IPEndPoint(IPAddress.Parse(ServerConfiguration.Host), (Int32)ServerConfiguration.Port));
                // Up to 64 pending connections can queue while the loop is busy with a client.
                socket.Listen(64);

                Log(Level.DEBUG, String.Format("Listening on {0}:{1}...", this.ServerConfiguration.Host, this.ServerConfiguration.Port));

                // Created only once the socket is listening; Close disposes it.
                this.idleTimeoutTimer = new Timer(new TimerCallback(IdleTimeOutTimerCallback), null, TIMER_INTERVAL, TIMER_INTERVAL);

                while (!signalClose)
                {
                    //Client connected...
                    Socket clientSocket = socket.Accept();

                    try
                    {
                        string remoteIP = ((IPEndPoint)clientSocket.RemoteEndPoint).Address.ToString();

                        // The NetworkStream owns the client socket, so closing the session's
                        // stream also closes the socket.
                        Session session = new Session(new NetworkStream(clientSocket, true), remoteIP, this.ServerConfiguration.TlsConfiguration, this.ProtocolConfigurations, this.Logger, this.UserData);
                        
                        try
                        {
                            if ((this.ServerConfiguration.TlsConfiguration != null) && (this.ServerConfiguration.TlsConfiguration.Enabled))
                            {
                                EnableTls(session);
                            }

                            session.Log(Level.DEBUG, "Connected.");

                            // A session is registered only after TLS setup succeeds, so Close
                            // never handles a session whose handshake failed.
                            lock(this.sessions)
                            {
                                this.sessions.Add(session);
                            }

                            // Reading starts last, once the session is in the list.
                            session.BeginRead();

                        }
                        catch (Exception ex)
                        {
                            if (!this.signalClose)
                            {
                                session.Log(Level.ERROR, ex.Message);
                            }
                            // A failed setup closes only this session, and the loop goes on
                            // accepting.
                            session.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!this.signalClose)
                        {
                            this.Logger.Log(Level.ERROR, ex.Message);
                        }
                    }

                    // Also checked after each client, so a close requested during setup ends the
                    // loop without another Accept.
                    if (signalClose)
                    {
                        break;
                    }
                }
            }
            catch(SocketException ex)
            {
                // Accept throws a SocketException once Close has shut the listener; it is logged
                // only when no close was requested. Any exception ends Run, and the listener is
                // not reopened.
                if (!this.signalClose)
                {
                    this.Logger.Log(Level.ERROR, ex.Message);
                }
            }
            catch (Exception ex)
            {
                this.Logger.Log(Level.ERROR, ex.Message);
            }
        }



        private void Log(Level level, string message)
        {
            this.Logger.Log(level, String.Format("Server - {0}", message));
        }

    }

}
