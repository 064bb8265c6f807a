/*
 * Serves client sessions that arrive through an Azure Relay hybrid connection instead of a local
 * socket. The constructor starts BaseServer's listener thread, and that thread's Run blocks on
 * RunAsync. RunAsync opens a HybridConnectionListener using a shared access signature token built
 * from AzureConfiguration, starts the shared idle-timeout timer, and then wraps each accepted
 * relay stream in a Session, adds it to the shared sessions list and starts it reading. Close sets
 * signalClose, cancels the token source, whose registration closes the listener, disposes of the
 * timer and closes every session.
 */
using Microsoft.Azure.Relay;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatformServer
{
    public class AzureServer : BaseServer
    {
        #region Members

        /// <summary>
        /// Cancelled only by Close. It is used to open and close the listener, and a callback
        /// registered on it closes the listener on cancellation.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        #endregion

        #region Constructor

        public AzureServer(ServerConfiguration serverConfiguration = null, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations = null, Logger logger = null, object userData = null)
            : base(serverConfiguration, protocolConfigurations, logger, userData)
        {
            // The listener thread starts before the constructor returns, so RunAsync may already
            // be connecting when the caller gets the object.
            Start();
        }

        #endregion

        #region Methods

        public override void Close()
        {
            this.signalClose = true;

            // Cancel Relay
            this.cts.Cancel();

            // Stop the local listenter
            if (idleTimeoutTimer != null)
            {
                idleTimeoutTimer.Dispose();
            }

            // The sessions list is shared with the accept loop and the idle-timer callback, so
            // every change to it happens under this lock.
            lock (sessions)
            {
                foreach (Session session in sessions)
                {
                    session.Close();
                }
                sessions.Clear();
            }
        }

        /// <summary>
        /// GetResult keeps the listener thread blocked until RunAsync ends. Any exception, such as
        /// a cancelled OpenAsync, is logged as critical and the thread then ends.
        /// </summary>
        protected override void Run()
        {
            try
            {
                Log(Level.Verbose, "Starting (1) ...");
                RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception err)
            {
                Logger.Log(Level.Critical, err.Message);
            }
        }

        private async Task RunAsync()
        {
            Log(Level.Verbose, "Starting (2) ...");
            AzureConfiguration azureConfiguration = ServerConfiguration.AzureConfiguration;

            TokenProvider tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(azureConfiguration.KeyName, azureConfiguration.Key);
            var listener = new HybridConnectionListener(new Uri(string.Format("sb://{0}/{1}", azureConfiguration.RelayNamespace, azureConfiguration.ConnectionName)), tokenProvider);

            Log(Level.Verbose, "Starting (3) ...");

            // Subscribe to the status events.
            listener.Connecting += (o, e) => { Log(Level.Verbose, "Connecting"); };
            listener.Offline += (o, e) => { Log(Level.Verbose, "Offline"); };
            listener.Online += (o, e) => { Log(Level.Verbose, "Online"); };

            // Opening the listener establishes the control channel to
            // the Azure Relay service. The control channel is continuously 
            // maintained, and is reestablished when connectivity is disrupted.
            await listener.OpenAsync(cts.Token);
            Log(Level.Verbose, "Listening...");

            // When Close cancels the token, this callback closes the listener, which causes the
            // pending AcceptConnectionAsync to return null and ends the loop below.
            cts.Token.Register(() => listener.CloseAsync(CancellationToken.None));

            // Create idle timeout timer
            idleTimeoutTimer = new Timer(IdleTimeOutTimerCallback, null, TIMER_INTERVAL, TIMER_INTERVAL);

            do
            {
                // Accept the next available, pending connection request. 
                HybridConnectionStream relayConnection = await listener.AcceptConnectionAsync();
                if (relayConnection == null)
                {
                    break;
                }

                // Every relay session gets the same fixed endpoint label.
                string endPoint = $"remote";
                Session session = new Session(relayConnection, endPoint, ServerConfiguration.TlsConfiguration , ProtocolConfigurations, Logger, UserData);

                session.Log(Level.Verbose, "Connected.");
                lock (sessions)
                {
                    sessions.Add(session);
                }

                // Start listening for packets
                session.BeginRead();
            }
            while (!signalClose);

            // signalClose is checked only after each accepted connection, so the loop usually ends
            // through the null accept rather than through this condition.
            await listener.CloseAsync(cts.Token);
        }

        private void Log(Level level, string message)
        {
            Logger.Log(level, $"AzureServer - {message}");
        }

        #endregion
    }
}
