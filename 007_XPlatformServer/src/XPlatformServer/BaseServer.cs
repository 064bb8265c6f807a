/*
 * Holds the state and lifecycle shared by server implementations: the logger, the protocol and
 * server configurations, caller data and the list of live sessions. The constructor requires a
 * logger and converts the configured idle timeout from seconds to ticks. For protocol
 * configurations it falls back first to the "protocols" configuration section and then to an empty
 * dictionary. Subclasses call Start to run their Run method on a dedicated thread, and can point
 * idleTimeoutTimer at IdleTimeOutTimerCallback, which drops sessions that are closed or idle.
 * Close is left to each subclass.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Configuration;
using XPlatformShared.Protocols;

namespace XPlatformServer
{
    public abstract class BaseServer : IServer
    {
        #region Members

        public Logger Logger { get; set; }

        public Dictionary<ushort, ProtocolConfiguration> ProtocolConfigurations { get; set; }

        public ServerConfiguration ServerConfiguration { get; set; }

        public object UserData { get; protected set; }

        private long IdleTimeoutInTicks { get; set; }

        protected Timer idleTimeoutTimer;

        protected bool signalClose;

        protected List<Session> sessions = new List<Session>();

        protected Thread t;

        protected const int TIMER_INTERVAL = 5000;

        #endregion

        #region Constructor

        protected BaseServer(ServerConfiguration serverConfiguration, Dictionary<ushort, ProtocolConfiguration> protocolConfigurations = null, Logger logger = null, object userData = null)
        {
            // A null logger throws ArgumentNullException before anything else is set up.
            Logger = logger ?? throw new ArgumentNullException("logger");
            Logger = logger;

            Logger.Log(Level.Verbose, $"Execution Mode: {(Debugger.IsAttached ? "Debug" : "Release")}");

            // Store the server configuration and compute the idle timeout
            ServerConfiguration = serverConfiguration;
            // serverConfiguration has a default of null but is dereferenced here, so callers must
            // supply one. For example, an IdleTimeout of 60 seconds becomes 600,000,000 ticks.
            IdleTimeoutInTicks = TimeSpan.FromSeconds(ServerConfiguration.IdleTimeout).Ticks;

            // Load the protocols if the caller did not provide any
            if (protocolConfigurations == null)
            {
                // This path is taken only when the caller passed nothing. A missing section yields
                // null, which is handled next.
                protocolConfigurations = (Dictionary<ushort, ProtocolConfiguration>)ConfigurationManager.GetSection("protocols");
            }
            if (protocolConfigurations == null)
            {
                protocolConfigurations = new Dictionary<ushort, ProtocolConfiguration>();
            }
            ProtocolConfigurations = protocolConfigurations;

            // Store the userData if the caller passed any in
            UserData = userData;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the count without taking the sessions lock, so the value can already be out of
        /// date when it is used.
        /// </summary>
        public int SessionCount
        {
            get
            {
                return this.sessions.Count;
            }
        }

        /// <summary>
        /// Each call creates a new thread and overwrites t.
        /// </summary>
        protected void Start()
        {
            // Start a thread to listen for incoming requests
            this.t = new Thread(new ThreadStart(Run));
            this.t.Name = "CBTCPSRV";
            this.t.Start();
        }

        /// <summary>
        /// Works in two phases. It picks sessions under the lock, then logs, removes and closes
        /// them outside it. For example, with a 60-second timeout, a session last active 61 seconds
        /// ago has a tick difference of 610,000,000, which exceeds 600,000,000, so it is picked.
        /// Sessions that are already closed are removed without a warning.
        /// </summary>
        protected void IdleTimeOutTimerCallback(object state)
        {
            try
            {
                // Rebuild the list of sessions and then closing them.  This is protected(locked) sync versus try catch, so we don't compound a problem
                List<Session> idleSessions = null;
                lock (sessions)
                {
                    // Process idle time reset
                    DateTime now = DateTime.Now;

                    // Process idle sessions
                    foreach (Session session in sessions)
                    {
                        if (session.IsClosed == true || (now.Ticks - session.LastActivityAt.Ticks > IdleTimeoutInTicks))
                        {
                            if (idleSessions == null)
                            {

                                idleSessions = new List<Session>();
                            }
                            idleSessions.Add(session);
                        }
                    }
                }

                // Close idle sessions
                if (idleSessions != null)
                {
                    foreach (Session session in idleSessions)
                    {
                        if (session.IsClosed == false)
                        {
                            session.Log(Level.Warning, "Idle connection detected.");
                        }

                        // The lock is taken again for each removal because the accept loop and
                        // Close may change the list between the two phases. Removing a session
                        // that has already gone does nothing.
                        lock (sessions)
                        {
                            sessions.Remove(session);
                        }

                        if (session.IsClosed == false)
                        {
                            session.Close();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Exceptions are logged here so that they never leave the timer callback.
                Logger.Log(err);
            }
        }

        public abstract void Close();

        protected abstract void Run();

        #endregion
    }
}
