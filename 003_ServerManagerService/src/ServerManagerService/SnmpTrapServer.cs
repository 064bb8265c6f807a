/*
 * Runs an SNMP trap receiver on SharpSnmpLib and turns each received trap into host-tagged entries
 * for subscribers. Start reloads the configuration model, builds membership providers from the
 * configured communities, maps v1 traps, v2/v3 traps and informs to handlers, registers SNMPv3
 * users and binds the engine to the configured address and port. Each trap is handed to a
 * background task that maps the sender address to a host through a cache of ClientId entries,
 * finding or creating the HostModel, and then raises OnSnmpTrapReceived. One single-slot semaphore
 * serializes start, stop, user re-registration and trap handling, while a lock on the cache guards
 * it against ClearCache and HouseKeep.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Pipeline;
using Lextm.SharpSnmpLib.Security;
using ServerManagerLibrary;
using XPlatformShared;


namespace ServerManagerService
{
    /// <summary>
    /// Implements ILogger and IErrorHandler so the instance itself can be handed to
    /// SnmpApplicationFactory and to FireAndForget as `this`.
    /// </summary>
    public class SnmpTrapServer : BaseServer, ILogger, IErrorHandler
    {
        /// <summary>
        /// Raised once per handled trap, after the sender has been resolved to a host, with one
        /// entry per variable in the trap.
        /// </summary>
        public event TrapReceived OnSnmpTrapReceived;
        /// <summary>
        /// Raised from OpenOrCreateHostModel whenever a sender is resolved to a host, both for a
        /// new cache entry and for an expired entry whose host name changed.
        /// </summary>
        public event NewRemoteSnmpClient OnNewRemoteSnmpClient;
		public delegate void TrapReceived(HostModel hostModel, string oid, List<SnmpTrapEntry> entries);
		public delegate void NewRemoteSnmpClient(HostModel hostModel);
		public delegate void RemoteSnmpClientExpired(UInt32 hostId);

		/// <summary>
		/// Assigned by Start from the stored configuration, and read by nearly every other member,
		/// so Start must run before users are registered or traps arrive.
		/// </summary>
		private SnmpTrapServerModel Model;

        private SnmpEngine engine;
        private Listener listener;
        /// <summary>
        /// Public counters and flags updated by start, stop, trap handling and cache maintenance.
        /// </summary>
        public SnmpTrapServerStatsModel stats = new SnmpTrapServerStatsModel();
        /// <summary>
        /// Keyed by the sender address string from NetworkUtil.GetAddress. It is guarded by locking
        /// on the dictionary itself, because ClearCache and HouseKeep do not take the semaphore.
        /// </summary>
        private readonly Dictionary<string, ClientId> clientCache = new Dictionary<string, ClientId>();
        /// <summary>
        /// Running sequence number given to every trap entry; it is only incremented while the
        /// semaphore is held, so numbers are not reused.
        /// </summary>
        private int index = 1;

        /// <summary>
        /// A single slot, so at most one of Start, SignalStopAsyc, InitializeUsersAsync or a trap
        /// handler runs at a time.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);


        public SnmpTrapServer() : base()
        {
        }



		#region serverStuff


		public override void Start()
        {
            // The base start runs before the configuration is read, whether or not the server
            // turns out to be enabled.
            base.Start();

            // Configuration is re-read on every start, so edits take effect after a restart.
            this.Model = new SnmpTrapServerModel(SnmpTrapServerObject.Instance.Read(this));
            this.stats.IsEnabled = this.Model.Enabled;
            // When disabled, no listener or engine is created and stats.IsRunning keeps its
            // previous value.
            if (this.Model.Enabled == false)
                return;

            try
            {
                // Waits with the cancellation token; if a stop has already cancelled it, the wait
                // throws and the outer catch records the error. No release is needed then, because
                // the slot was never taken.
                semaphoreSlim.Wait(this.cts.Token);
                try
                {
                    // Create a listener object.
                    listener = new Listener();
                    listener.ExceptionRaised += Listener_ExceptionRaised;
                    var providers = new List<IMembershipProvider>();

                    // Each community adds three providers, including its own v3 provider; for
                    // example, two communities give six providers, two of them v3.
                    foreach (var community in this.Model.Communities)
                    {
                        providers.Add(new Version1MembershipProvider(new OctetString(community), new OctetString(community)));
                        providers.Add(new Version2MembershipProvider(new OctetString(community), new OctetString(community)));
                        providers.Add(new Version3MembershipProvider());
                    }

                    // With no communities configured, the fallback is a v1, v2 and v3 set using
                    // the community "public".
                    if (providers.Count == 0)
                    {
                        providers.Add(new Version1MembershipProvider(new OctetString("public"), new OctetString("public")));
                        providers.Add(new Version2MembershipProvider(new OctetString("public"), new OctetString("public")));
                        providers.Add(new Version3MembershipProvider());
                    }

                    var composedMembershipProvider = new ComposedMembershipProvider(providers.ToArray());

                    var v1 = new TrapV1MessageHandler();
                    v1.MessageReceived += WatcherTrapV1Received;

                    var v2 = new TrapV2MessageHandler();
                    v2.MessageReceived += WatcherTrapV2Received;

                    var h2 = new InformRequestMessageHandler();
                    h2.MessageReceived += Inform_MessageReceived;

                    // Version strings route v1 traps to one handler, and v2/v3 traps and informs
                    // to two others, all ending in WatcherTrapReceived.
                    var messageHandlerFactory = new MessageHandlerFactory(new[]
                                                                            {
                                                                                new HandlerMapping("v1", "TRAPV1", v1),
                                                                                new HandlerMapping("v2,v3", "TRAPV2", v2),
                                                                                new HandlerMapping("v2,v3", "INFORM", h2)
                                                                            });

                    SnmpApplicationFactory appfactory = new SnmpApplicationFactory(
                                                        this,
                                                        new ObjectStore(),
                                                        composedMembershipProvider,
                                                        messageHandlerFactory);

                    // Runs after the listener exists, so the registered users are copied into
                    // listener.Users before the engine starts.
                    InitializeUsers();

                    // Create an engine for our listener
                    engine = new SnmpEngine(appfactory, listener, new EngineGroup());
                    




                    // add our bindings
                    if (string.IsNullOrEmpty(Model.BindAddress))
                    {
                        // An empty BindAddress listens on IPAddress.Any on the configured port.
                        this.engine.Listener.AddBinding(new IPEndPoint(IPAddress.Any, (int)Model.Port));
                    }
                    else
                    {
                        // IPAddress.Parse throws for a malformed address; the catch below logs it
                        // and the server stays stopped.
                        this.engine.Listener.AddBinding(new IPEndPoint(IPAddress.Parse(Model.BindAddress), (int)Model.Port));
                    }

                    // Start the listener.
                    engine.Start();
                    // Set only after engine.Start returns, so a failed bind leaves it false.
                    this.stats.IsRunning = true;
                }
                finally
                {
                    semaphoreSlim.Release();
                }

                // Logged after the semaphore is released, so logging does not hold up trap
                // handlers waiting for the slot.
                this.Log(Level.INFO, $"{Resources.STARTED}  {Resources.BIND_ADDRESS}: {this.Model.BindAddress}  {Resources.PORT}: {this.Model.Port}");
            }
            catch (System.Exception ex)
            {
                // Failure records its message in stats and disposes any engine that was created,
                // so a later start begins from a fresh engine.
                this.stats.IsRunning = false;
                this.stats.LastErrorMessage = ex.Message;

                this.Log(Level.ERROR, $"{Resources.SNMP_TRAP_SERVER_START_ERROR}  {Resources.PORT}: {this.Model.Port}  {Resources.ERROR}: {ex.Message}");

                if (engine != null)
                {
                    engine.Dispose();
                    engine = null;
                }
            }
        }


        /// <summary>
        /// With debug logging on, walks the exception and each InnerException, writing type and
        /// message, then appends the outer message and stack trace. Otherwise it writes only the
        /// outer message. Any failure while logging is caught and logged on its own, so it does not
        /// escape into the listener's event.
        /// </summary>
        private void Listener_ExceptionRaised(object sender, ExceptionRaisedEventArgs e)
        {
            try
            {
                if (Logger.Instance.LogDebug == true)
                {
                    var stringBuilder = new StringBuilder();
                    for (var ex = e.Exception; ex is not null; ex = ex.InnerException)
                    {
                        stringBuilder.AppendLine($"{Resources.TYPE}: {ex.GetType()}");
                        stringBuilder.AppendLine($"{Resources.MESSAGE}: {ex.Message}");
                    }

                    var kvps = new Dictionary<string, object>
                    {
                        { Resources.ERROR, e.Exception.Message },
                        { Resources.STACKTRACE, e.Exception.StackTrace }
                    };

                    var inner = $"{stringBuilder}{kvps.ToMultiLine()}";
                    this.Log(Level.ERROR, $"{Resources.SNMP_TRAP_SERVER_RECV_ERROR}\r\n{inner}");
                }
                else
                {
                    this.Log(Level.ERROR, Resources.SNMP_TRAP_SERVER_RECV_ERROR.AppendKvp(Resources.ERROR, e.Exception.Message));
                }
            }
            catch (System.Exception ex)
            {
                this.Log(Level.ERROR, $"{ex.Message}");
            }
        }

        /// <summary>
        /// Returns at once; the stop runs as a background task, and FireAndForget receives this
        /// object.
        /// </summary>
        public override void SignalStop()
        {
#pragma warning disable VSTHRD110 // Observe result of async calls
            SignalStopAsyc().FireAndForget(this);
#pragma warning restore VSTHRD110 // Observe result of async calls
        }

        private async Task SignalStopAsyc()
        {
            // Waits on the same token it then cancels, so once one stop has run, later waits on
            // this token, including a second stop, end in cancellation.
            await semaphoreSlim.WaitAsync(this.cts.Token);
            try
            {
                // Cancelling before disposal also makes any Start still waiting for the slot give
                // up instead of starting afterwards.
                this.cts.Cancel();

                // The engine is disposed before the listener it was built on, and both fields are
                // cleared.
                if (this.engine is not null)
                {
                    engine.Dispose();
                    engine = null;
                }
                if (this.listener is not null)
                {
                    listener.Dispose();
                    listener = null;
                }
                this.stats.IsRunning = false;
                this.Log(Level.INFO, Resources.STOPPED);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }




        /// <summary>
        /// Reports on the listener field, not on stats.IsRunning.
        /// </summary>
        public bool IsRunning()
        {
            return this.listener is not null;
        }
        #endregion










        #region snmp stuff
        /// <summary>
        /// Public way to rebuild the user registry at runtime; taking the semaphore keeps it from
        /// overlapping Start, stop or trap handling.
        /// </summary>
        public async Task InitializeUsersAsync()
        {
            await semaphoreSlim.WaitAsync(this.cts.Token);
            try
            {
                InitializeUsers();
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }
        /// <summary>
        /// Builds a fresh registry from the enabled configured users, then adds users and engine
        /// IDs derived from hosts. If a listener exists, its user list is replaced wholesale with
        /// the result. A failure for one user is logged and that user is skipped, while a failure
        /// outside the loop abandons the whole rebuild and leaves listener.Users unchanged.
        /// </summary>
        private void InitializeUsers()
        {
            this.Log(Level.INFO, Resources.SNMP_REGISTERING_USERS);

            try
            {
                var userReg = new Lextm.SharpSnmpLib.Security.UserRegistry();

                // Iterates a copy of the items made by ToArray.
                foreach (SnmpUserModel model in this.Model.Users.Items.ToArray())
                {
                    if (model.Enabled == true)
                    {
                        try
                        {
                            // When two enabled users share a name, the first one registered wins
                            // and later ones are skipped silently.
                            if (userReg.Find(new OctetString(model.Name)) is not null)
                            {
                                continue;
                            }

                            var user = CreateUserFromModel(model);
                            userReg.Add(user);
                            this.Log(Level.INFO, Resources.SNMP_REGISTER_COMPLETE.AppendKvps(new Dictionary<string, object> {
                                { Resources.USER, model.Name }, 
                                { Resources.SNMP_PRIVACY_PROVIDER, model.PrivacyMethodType },
                                { Resources.SNMP_AUTH_PROVIDER, model.AuthMethodType }
                            }));
                        }
                        catch (Exception ex)
                        {
                            this.Log(Level.ERROR, Resources.SNMP_REGISTER_USER_ERROR.AppendKvps(new Dictionary<string, object> {
                                    { Resources.USER, model.Name },
                                    { Resources.ERROR, ex.Message }
                                }));
                        }
                    }
                }

                InitializeEngineIds(userReg);

                // The count includes users added by InitializeEngineIds from host settings, not
                // only configured users.
                this.Log(Level.INFO, Resources.SNMP_REGISTER_COMPLETE.AppendKvps(new Dictionary<string, object> { { Resources.COUNT, userReg.Count } }));

                if (listener is not null)
                {
                    listener.Users.Clear();
                    foreach (var u in userReg.GetUsers())
                    {
                        listener.Users.Add(u);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log(Level.ERROR, Resources.SNMP_REGISTER_USER_ERROR.AppendKvps(new Dictionary<string, object> { { Resources.ERROR, ex.Message } }));
            }
        }


        /// <summary>
        /// Maps the model's authentication and privacy types to SharpSnmpLib providers. An
        /// authentication type not listed leaves auth null, and any privacy type not listed falls
        /// back to DefaultPrivacyProvider over that auth. Every provider starts with an empty
        /// EngineIds list so AddEngineId can append to it.
        /// </summary>
        private User CreateUserFromModel(SnmpUserModel m)
        {
            IPrivacyProvider privacy = null;
            IAuthenticationProvider auth = null;
            OctetString userName = new OctetString(m.Name);

            switch (m.AuthMethodType)
            {
                case AuthenticationMethodTypes.MD5:
                    // The MD5 type uses a fixed phrase, while MD5_Pswd uses the model's
                    // AuthPhrase.
                    auth = new MD5AuthenticationProvider(new OctetString("authentication"));
                    break;

                case AuthenticationMethodTypes.MD5_Pswd:
                    auth = new MD5AuthenticationProvider(new OctetString(m.AuthPhrase));
                    break;

                case AuthenticationMethodTypes.SHA1:
                    auth = new SHA1AuthenticationProvider(new OctetString(m.AuthPhrase));
                    break;

                case AuthenticationMethodTypes.SHA256:
                    auth = new SHA256AuthenticationProvider(new OctetString(m.AuthPhrase));
                    break;

                case AuthenticationMethodTypes.SHA384:
                    auth = new SHA384AuthenticationProvider(new OctetString(m.AuthPhrase));
                    break;

                case AuthenticationMethodTypes.SHA512:
                    auth = new SHA512AuthenticationProvider(new OctetString(m.AuthPhrase));
                    break;
            }

            switch (m.PrivacyMethodType)
            {
                case PrivacyMethodTypes.AES128:
                    privacy = new BouncyCastleAESPrivacyProvider(new OctetString(m.PrivacyPhrase), auth) { EngineIds = new List<OctetString>() };
                    break;

                case PrivacyMethodTypes.AES192:
                    privacy = new BouncyCastleAES192PrivacyProvider(new OctetString(m.PrivacyPhrase), auth) { EngineIds = new List<OctetString>() };
                    break;

                case PrivacyMethodTypes.AES256:
                    privacy = new BouncyCastleAES256PrivacyProvider(new OctetString(m.PrivacyPhrase), auth) { EngineIds = new List<OctetString>() };
                    break;

                case PrivacyMethodTypes.DES:
                    privacy = new BouncyCastleDESPrivacyProvider(new OctetString(m.PrivacyPhrase), auth) { EngineIds = new List<OctetString>() };
                    break;

                default:
                    privacy = new DefaultPrivacyProvider(auth) { EngineIds = new List<OctetString>() };
                    break;
            }

            var user = new Lextm.SharpSnmpLib.Security.User(userName, privacy);
            return user;
        }

        /// <summary>
        /// Considers every host in HostsObject; only hosts that yield a v3 user model contribute
        /// engine IDs.
        /// </summary>
        private void InitializeEngineIds(UserRegistry users)
        {
            foreach (HostModel h in HostsObject.Instance.dat.Items)
            {
                var m = CreateSnmpUserModel(h);
                if (m is not null)
                {
                    AddEngineId(users, h, m);
                }
            }
        }
        /// <summary>
        /// Returns null unless the host's SNMP client is enabled, uses V3 and has an EngineId; an
        /// empty user name becomes "neither".
        /// </summary>
        private SnmpUserModel? CreateSnmpUserModel(HostModel host)
        {
            if (host.SnmpClientModel.Enabled == false)
                return null;

            if (host.SnmpClientModel.Version != SnmpVersionTypes.V3)
                return null;


            // if engine id not present no point in continuing
            if (String.IsNullOrEmpty(host.SnmpClientModel.EngineId))
                return null;

            string userName = host.SnmpClientModel.UserName;

            if (String.IsNullOrEmpty(userName))
                userName = "neither";

            return new SnmpUserModel()
            {
                Name = userName,
                PrivacyMethodType = host.SnmpClientModel.PrivacyMethod,
                PrivacyPhrase = host.SnmpClientModel.PrivacyPswd,
                AuthMethodType = host.SnmpClientModel.AuthenticationMethod,
                AuthPhrase = host.SnmpClientModel.AuthPswd
            };
        }

        /// <summary>
        /// Converts the host's EngineId and optional TrapEngineId with ByteTool.Convert and appends
        /// each one not already present to the named user's provider. If that user already exists,
        /// from configuration or from an earlier host, its existing provider is reused and this
        /// host's auth and privacy settings are not applied. For example, two hosts with blank user
        /// names both add their IDs to the single "neither" user. Errors are logged and do not stop
        /// the other hosts.
        /// </summary>
        private void AddEngineId(UserRegistry users, HostModel h, SnmpUserModel m)
        {
            try
            {
                // if engine id not present no point in continuing
                if (String.IsNullOrEmpty(h.SnmpClientModel.EngineId))
                    return;

                var engineIds = new List<OctetString>();
                if (String.IsNullOrEmpty(h.SnmpClientModel.EngineId) == false)
                    engineIds.Add(new OctetString(ByteTool.Convert(h.SnmpClientModel.EngineId)));

                if (String.IsNullOrEmpty(h.SnmpClientModel.TrapEngineId) == false)
                    engineIds.Add(new OctetString(ByteTool.Convert(h.SnmpClientModel.TrapEngineId)));



                // UserRegistry.Find returns the user's privacy provider, which is where the engine
                // ID list lives.
                IPrivacyProvider privacy = users.Find(new OctetString(m.Name));
                if (privacy == null)
                {
                    users.Add(CreateUserFromModel(m));
                    privacy = users.Find(new OctetString(m.Name));
                }
                if (privacy is not null)
                {
                    var ids = privacy.EngineIds;
                    if (ids is not null)
                    {
                        foreach (OctetString s in engineIds)
                        {
                            // The Contains check keeps an ID shared by several hosts from being
                            // added twice.
                            if (!ids.Contains(s))
                            {
                                ids.Add(s);
                                Log(Level.INFO, Resources.SNMP_REGISTER_COMPLETE.AppendKvps(new Dictionary<string, object> {
                                        { Resources.HOST, h },
                                        { Resources.USER, m.Name }, 
                                        { Resources.SNMP_PRIVACY_PROVIDER, m.PrivacyMethodType },
                                        { Resources.SNMP_AUTH_PROVIDER, m.AuthMethodType },
                                        { Resources.DEVICE_ID, s.ToHexString() }
                                    }));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log(Level.ERROR, Resources.SNMP_REGISTER_ENGINEID_ERROR.AppendKvps(new Dictionary<string, object> { { Resources.ERROR, ex.Message } }));
            }
        }

        /// <summary>
        /// After clearing, the next trap from any sender is treated as new: the host is looked up
        /// again, OnNewRemoteSnmpClient fires and CummulativeConnectionCount rises.
        /// </summary>
        public void ClearCache()
        {
            lock (clientCache)
            {
                clientCache.Clear();
                this.stats.ActiveClientCount = clientCache.Count;
            }
        }



        /// <summary>
        /// Informs reach the same path as traps, using the inform message's Enterprise as the OID.
        /// </summary>
        private void Inform_MessageReceived(object sender, InformRequestMessageReceivedEventArgs e)
        {
            WatcherTrapReceived(e.Sender, e.InformRequestMessage.Enterprise, e.InformRequestMessage.Variables());
        }

        /// <summary>
        /// Returns immediately, so the listener's receive path is not held up by the semaphore
        /// wait, host resolution or subscribers.
        /// </summary>
        private void WatcherTrapReceived(IPEndPoint endPoint, ObjectIdentifier oid, IList<Variable> variables)
        {
#pragma warning disable VSTHRD110 // Observe result of async calls
            WatcherTrapReceivedAsync(endPoint, oid, variables).FireAndForget(this);
#pragma warning restore VSTHRD110 // Observe result of async calls
        }

        private async Task WatcherTrapReceivedAsync(IPEndPoint endPoint, ObjectIdentifier oid, IList<Variable> variables)
        {
            this.Log(Level.DEBUG, $"Trap received.  IP: {endPoint.Address}  OID: {oid}");

            // Waits up to 120000 ms (two minutes); if the slot is not free by then, the trap is
            // dropped without being counted. This return comes before the try, so nothing is
            // released.
            if (!await semaphoreSlim.WaitAsync(120000))
                return;
            try
            {
                // Counts only traps that obtained the slot, including ones later dropped for
                // having no host.
                this.stats.TrapReceiveCount++;
                this.stats.LastTrapDT = DateTime.Now;

                ClientId clientId;
                var isNew = false;
                var ip = NetworkUtil.GetAddress(endPoint);
                lock (clientCache)
                {
                    if (clientCache.ContainsKey(ip))
                    {
                        clientId = clientCache[ip];
                        // For an expired entry, the host name is resolved again, and the host
                        // model is replaced only if it is missing or its name differs ignoring
                        // case; the entry's time is then refreshed.
                        if (clientId.IsExpired)
                        {
                            var hostname = GetHostNameFromIp(ip);
                            if (clientId.HostModel is null || string.Compare(clientId.HostModel.Name, hostname, true) != 0)
                            {
                                clientId.HostModel = OpenOrCreateHostModel(hostname);
                                // This return runs inside the try, so the finally still releases
                                // the slot. The entry keeps a null host and its old time, so the
                                // next trap from that sender resolves again.
                                if (clientId.HostModel is null)
                                    return;
                            }

                            clientId.DateTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        // Host resolution and host creation run inside the cache lock, so
                        // ClearCache and HouseKeep wait for them.
                        var hostname = GetHostNameFromIp(ip);
                        var hostModel = OpenOrCreateHostModel(hostname);
                        // An excluded or unknown sender is not cached, so every trap from it
                        // repeats the lookup and the warning.
                        if (hostModel is null)
                            return;

                        clientId = new ClientId(ip, hostModel);
                        clientCache.Add(ip, clientId);
                        this.stats.ActiveClientCount = clientCache.Count;

                        // Incremented only when a sender is added to the cache, so an expired
                        // sender that is refreshed is not counted again.
                        ++this.stats.CummulativeConnectionCount;
                        isNew = true;
                    }
                }

                // Entries are built only when someone subscribes, so without subscribers index
                // does not advance.
                if (OnSnmpTrapReceived is not null)
                {
                    var trapEntries = new List<SnmpTrapEntry>();
                    foreach (Variable v in variables)
                    {
                        SnmpVariableModelEx sv = new SnmpVariableModelEx(v);
                        // Example: if index is 5 and a trap carries 3 variables, the entries get
                        // 5, 6 and 7, and the next trap starts at 8.
                        SnmpTrapEntry trapEntry = new SnmpTrapEntry(clientId.HostModel.Name, oid.ToString(), sv, this.Model) { Index = index++ };
                        trapEntries.Add(trapEntry);
                    }

                    // A new sender's monitors may not have started yet (a host just made gets them on the scheduler's next pass).
                    if (isNew)
                        SnmpTrapServerObject.Instance.WaitForMonitors(clientId.HostModel);
                    // Subscribers run while the semaphore is held, so slow handling delays other
                    // traps, user re-registration and stop.
                    OnSnmpTrapReceived(clientId.HostModel, oid.ToString(), trapEntries);
                }
            }
            catch (Exception ex)
            {
                this.Log(Level.ERROR, ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// v1 and v2 traps share one path, differing only in how the message exposes its variables.
        /// </summary>
        private void WatcherTrapV1Received(object sender, TrapV1MessageReceivedEventArgs e)
        {
            WatcherTrapReceived(e.Sender, e.TrapV1Message.Enterprise, e.TrapV1Message.Scope.Pdu.Variables);
        }

        private void WatcherTrapV2Received(object sender, TrapV2MessageReceivedEventArgs e)
        {
            WatcherTrapReceived(e.Sender, e.TrapV2Message.Enterprise, e.TrapV2Message.Scope.Pdu.Variables);
        }

        /// <summary>
        /// Returns null for a name in the exclusion list, or for an unknown host when SaveAll is
        /// off, which logs a warning. With SaveAll on, an unknown host is created in the group
        /// named by SNMP_DEVICES, and that group is created first if missing. A found or created
        /// host then raises OnNewRemoteSnmpClient, has its assignments synchronized (newHost marks
        /// a fresh host) and receives default templates.
        /// </summary>
        protected HostModel? OpenOrCreateHostModel(string? host)
        {
            if (Model.HostAssignmentsModel.Exclusions.Contains(host))
                return null;



            bool newHost = false;
            HostModel? hostModel = HostsObject.Instance.dat.GetItem(host);

            // If we are saving all the devices that we retrieve then we have to create them 
            if (hostModel is null && Model.SaveAll)
            {
                hostModel = new HostModel(host);
                var parentGroup = GroupsObject.Instance.GetGroup(ExplorerObjectTypes.Host, Resources.SNMP_DEVICES);
                if (parentGroup is null)
                {
                    parentGroup = new GroupModel(ExplorerObjectTypes.Host, Resources.SNMP_DEVICES);
                    parentGroup = GroupsObject.Instance.Create(null, parentGroup);
                }
                hostModel.GroupAssignmentsModel.AddId(parentGroup.Id);
                HostsObject.Instance.Create(this, hostModel);
                newHost = true;
            }

            if (hostModel is null)
            {
                this.Log(Level.WARN, Resources.ERROR_OBJECT_NOT_FOUND.AppendKvp(Resources.HOST, host));
                return null;
            }


            // Register the snmp client
            OnNewRemoteSnmpClient?.Invoke(hostModel);


            // Assign the host to the assignments
            HostsObject.Instance.SynchronizeAssignments(hostModel, this.Model.HostAssignmentsModel, newHost);


            // Now start assigning devices to templates
            if (Model.SaveAll)
            {
                // SaveAll and MonitorAll are independent, so a host can receive both the SNMP
                // default template and the ICMP host template.
                var defaultTemplate = TemplatesObject.Instance.GetTemplateModel(this.Model.HostAssignmentsModel.TemplatesModel, TemplateSubTypes.SNMP_Default);
                AssignTemplate(defaultTemplate, hostModel, TemplateTypes.SNMPHostDevicesObsolete);
            }

            if (this.Model.MonitorAll)
            {
                var defaultTemplate = TemplatesObject.Instance.GetTemplateModel(this.Model.HostAssignmentsModel.TemplatesModel, TemplateSubTypes.Host_Icmp_Default);
                AssignTemplate(defaultTemplate, hostModel, TemplateTypes.Host);
            }

            return hostModel;
        }

        /// <summary>
        /// Skips a host that already has a template of this type. Otherwise it uses the given
        /// default, then the template with the type's default name, and finally a newly created
        /// template, and assigns the host to it.
        /// </summary>
        private void AssignTemplate(TemplateModel? defaultTemplate, HostModel hostModel, TemplateTypes type)
        {
            if (HostsObject.Instance.IsTemplateTypeAssigned(hostModel, type) == false)
            {
                TemplateModel? template = defaultTemplate;
                if (template is null)
                {
                    template = TemplatesObject.Instance.GetTemplateWithDefaultName(type);
                }

                if (template is null)
                {
                    template = new TemplateModel(type);
                    TemplatesObject.Instance.Create(null, template);
                }
                HostsObject.Instance.AssignHostsToTemplate(null, template.Id, new UInt32[] { hostModel.Id }, true);
            }
        }

        /// <summary>
        /// Expired entries are gathered into a list first, because removing from a Dictionary while
        /// enumerating it throws InvalidOperationException. The list is created only when something
        /// has expired.
        /// </summary>
        protected override void HouseKeep()
        {
            lock (clientCache)
            {
                List<ClientId>? tmp = null;
                foreach (var kvp in clientCache)
                {
                    if (kvp.Value.IsExpired == false)
                        continue;

                    if (tmp is null)
                    {
                        tmp = new List<ClientId>();
                    }

                    tmp.Add(kvp.Value);
                }


                if (tmp is not null)
                {
                    foreach (var a in tmp)
                    {
                        // Removal uses the entry's own ipAddress as the key, and the active count
                        // is refreshed after each removal.
                        clientCache.Remove(a.ipAddress);
                        this.stats.ActiveClientCount = clientCache.Count;
                    }

                }
            }
        }

        /// <summary>
        /// Chooses how a sender becomes a host name from IdMethodType; any other setting uses the
        /// address string itself, so hosts are then named by IP.
        /// </summary>
        private string GetHostNameFromIp(string ip)
        {
            switch (this.Model.IdMethodType)
            {
                case HostIdMethodTypes.HostResolution:
                    return NetworkUtil.TryResolveHost(ip);
                case HostIdMethodTypes.IP2FQDN:
                    return NetworkUtil.TryGetFQDNFromIp(ip);
                default:
                    return ip;
            }
        }
        #endregion










        #region log messages
        /// <summary>
        /// Routes IErrorHandler reports to the same exception log as the rest of the server.
        /// </summary>
        public void HandleError(Exception ex)
        {
            Log(ex);
        }


        public void Log(Level level, String message)
        {
            SnmpTrapServerObject.Instance.Log(level, message);
        }

        private void Log(Exception ex)
        {
            SnmpTrapServerObject.Instance.Log(ex);
        }

        /// <summary>
        /// Receives request contexts from the SNMP pipeline. A context with LastException is logged
        /// as an error with the request and sender; otherwise the request is logged at debug level
        /// with the sender.
        /// </summary>
        public void Log(ISnmpContext context)
        {
            if (context.LastException is not null)
            {
                SnmpTrapServerObject.Instance.Log(Level.ERROR, context.LastException.Message.AppendKvps(new Dictionary<string, object> {
                        { Resources.OBJECT, context.Request },
                        { Resources.IP, context.Sender }
                    }));
            }
            else
            {
                SnmpTrapServerObject.Instance.Log(Level.DEBUG, $"{context.Request}".AppendKvp(Resources.IP, context.Sender));
            }
        }

        #endregion
    }
}
