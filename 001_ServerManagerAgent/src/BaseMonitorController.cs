/*
 * Runs the agent side of a monitoring session. Controller is a worker thread that wakes every
 * minute and, once the connect schedule is due, connects and authenticates to the configured
 * server and locates the remote object whose id is OBJECT_ID. It then sends Hello and repeats
 * KeepAlive about once a minute for as long as the server's reply says to keep alive. Templates in
 * each reply become monitor controllers built by ServiceFactory, and each of these runs its
 * service and reports the result over the same ConnectionData. When the server's four-part version
 * is newer, the agent streams an installer through a download event and starts it.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerAgent
{
    /// <summary>
    /// Built by Controller.Connect and shared with every monitor controller, so all remote calls in
    /// a session go through the same client and object definition.
    /// </summary>
    public class ConnectionData
    {
        public XPlatform.Client.BaseClient client;
        public XPlatformShared.Protocols.RemoteObjectAccessProtocolClient roap;
        /// <summary>
        /// The interface definition whose ObjectInterface.Id equals Controller.OBJECT_ID; every
        /// InvokeMethodAsync and subscription in this code targets it.
        /// </summary>
        public XPlatformShared.Protocols.ObjectInterfaceDefinition oid;
    }
    /// <summary>
    /// Base for the per-template controllers: a subclass constructor must assign service,
    /// ExecuteAsync runs it, and the outcome is always sent back to the server, even when the
    /// service throws.
    /// </summary>
    public abstract class BaseMonitorController<M, S> : IExecuteAsync, IDisposable, ISenderLogger 
                                where M : BaseTemplateTypeModel
                                where S : BaseMonitorService<M>
    {
        private Logger logger;
        protected CancellationTokenSource cts;
        protected ConnectionData cd;
        /// <summary>
        /// Holds the Hello or KeepAlive reply only when the six-argument constructor is used; it
        /// stays null otherwise.
        /// </summary>
        protected HelloResponseModel response { get; private set; } = null;
        protected TemplateModel templateModel;
        protected M typeModel;
        protected HostModel hostModel;
        protected ManagementScope ManagementScope;

        /// <summary>
        /// Left null here and assigned by each subclass constructor; ExecuteServiceAsync throws
        /// NotImplementedException if it is still null.
        /// </summary>
        protected BaseMonitorService<M> service;
       


        /// <summary>
        /// hostModel is built from the DNS host name before the subclass body runs, so subclasses
        /// can pass it straight to their services.
        /// </summary>
        public BaseMonitorController(ConnectionData cd,TemplateModel templateModel, M typeModel, Logger logger, CancellationTokenSource cts)
        {
            this.cd = cd;
            this.response = response;
            this.typeModel = typeModel;
            this.templateModel = templateModel;
            this.logger = logger;
            this.cts = cts;
            this.hostModel = new HostModel(Dns.GetHostName());
        }
        /// <summary>
        /// Used by the text log controllers, which also pass the server reply on to their services.
        /// </summary>
        public BaseMonitorController(ConnectionData cd, HelloResponseModel response, TemplateModel templateModel, M typeModel, Logger logger, CancellationTokenSource cts) : this(cd, templateModel, typeModel, logger, cts)
        {
            this.response = response;
        }

        /// <summary>
        /// Only drops references; it closes no connection and disposes no token source, because
        /// Controller closes the shared connection itself.
        /// </summary>
        public void Dispose()
        {
            logger = null;
            cts = null;
            cd = null;
            response = null;
            templateModel = null;
            typeModel = null;
        }
        /// <summary>
        /// Entry point for running a template; by default it only delegates, and subclasses may
        /// override it.
        /// </summary>
        public virtual Task ExecuteAsync()
        {
            return ExecuteServiceAsync();
        }

        /// <summary>
        /// Builds a WMI scope for the local host; it is only requested when the type model sets
        /// UsesManagementScope.
        /// </summary>
        protected ManagementScope GetManagementScope()
        {
            return WmiHelper.GetManagementScope(new HostModel(NetworkUtil.LocalHostName));
        }
        /// <summary>
        /// Runs the service, logs its state and message at the matching level, and then reports the
        /// result model to the server's ExecuteMonitorAsync together with this controller and the
        /// template id.
        /// </summary>
        public async Task ExecuteServiceAsync()
        {
            if (service == null) throw new NotImplementedException();
            if (typeModel.UsesManagementScope)
            {
                service.ManagementScope = GetManagementScope();
            }
            SResultModel resultModel;
            
            try
            {
                resultModel = await service.ExecuteAsync();

                Log(resultModel.State.ToLevel(), resultModel.DisplayMessage);
            }
            catch (Exception ex)
            {
                Log(ex);

                resultModel = new SResultModel();
                resultModel.Exception = ex;
                resultModel.EndTime = DateTime.Now;
            }
            // This call is made outside the try block, so if sending the report fails the
            // exception reaches the caller; ProcessTemplates catches and logs it.
            await cd.roap.InvokeMethodAsync(cd.oid, "ExecuteMonitorAsync", new object[]
            {
                this,
                templateModel.Id,
                resultModel
            }, null, cts);

            GC.Collect();
        }
        #region ISenderLogger implementation
        /// <summary>
        /// The sender argument is ignored; each message is prefixed with the concrete class name
        /// and the template, for example "RegistryController/&lt;template&gt;: message".
        /// </summary>
        public void Log(object sender, Level level, string message)
        {
            logger.Log(level, $"{GetType().Name}/{templateModel}: {message}");
        }
        /// <summary>
        /// Key/value pairs are written onto the same line after two spaces and then go through the
        /// prefixed overload.
        /// </summary>
        public void Log(object sender, Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, $"{message}  {kvps.ToLine()}");
        }
        public void Log(Level level, string message)
        {
            logger.Log(level, $"{GetType().Name}/{templateModel}: {message}");
        }
        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            Log(level, $"{message}  {kvps.ToLine()}");
        }
        /// <summary>
        /// Exceptions are passed on without the class/template prefix.
        /// </summary>
        public void Log(Exception ex)
        {
            logger.Log(ex);
        }
        #endregion
    }
    /// <summary>
    /// The constructor calls Start, so the background loop begins as soon as the object is built;
    /// Run blocks the worker thread on the async loop until it ends.
    /// </summary>
    public class Controller : WorkerThread
    {
        /// <summary>
        /// Compared with the ObjectInterface.Id of each definition the server returns in Connect.
        /// </summary>
        public const string OBJECT_ID = "856D98CA752243AAB8DB2311F6293E71";
        private const int TRUNCATE_COUNTER = 60;
        private readonly Logger logger;
        private readonly CancellationTokenSource cts;

        private ConnectionData cd;
        /// <summary>
        /// Set to the construction time, so the first pass of the loop connects as soon as the
        /// clock has moved past it.
        /// </summary>
        private DateTime nextConnectTime = DateTime.Now;
        /// <summary>
        /// Defaults to one connection per minute and is replaced in HelloAsync when the server
        /// sends a different fixed schedule.
        /// </summary>
        private FixedScheduleModel connectSchedule = new FixedScheduleModel { FrequencyType = FrequencyTypes.MinuteIncrements, EveryXMinutes = 1, IsDirty = false };
        /// <summary>
        /// The download fields are shared between DownloadLatestVersionFromServer, which polls
        /// isDownloadingUpdate, and the event callback, which writes chunks; downloadFS is touched
        /// under lock(this).
        /// </summary>
        private bool isDownloadingUpdate;
        private string downloadFileName;
        private System.IO.FileStream downloadFS;
        private uint downloadUpdateSubscriptionId;

        /// <summary>
        /// Set only after a fully successful Connect and used as the base time for the next
        /// scheduled connection.
        /// </summary>
        private DateTime? lastConnectTime;

        public Controller(Logger logger,CancellationTokenSource cts)
        {
            this.logger = logger;
            this.cts = cts;

            Start();
        }

        public void Dispose()
        {
            SignalClose();
        }

        protected override void Run()
        {
            BackgroundThread().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks once a minute whether a connection is due. A session blocks the loop until the
        /// server ends keep-alive or an error occurs, and the error is logged so the loop
        /// continues.
        /// </summary>
        private async Task BackgroundThread()
        {
            try
            {

                while (!cts.IsCancellationRequested)
                {
                    DateTime now = DateTime.Now;
                    if (nextConnectTime < now)
                    {
                        try
                        {
                            await ExecuteAsync();
                            Logger.Instance.HouseKeep();
                        }
                        catch (Exception ex)
                        {
                            Log(Level.Error, ex.Message);
                        }
                        finally
                        {
                            GC.Collect();
                        }
                    }
                    // Cancelling cts interrupts this delay with TaskCanceledException, which is
                    // swallowed below and ends the loop quietly.
                    await System.Threading.Tasks.Task.Delay(60000, cts.Token);
                }

            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                Log(Level.Error, ex.Message);
                Program.Instance.Stop();
            }

        }
        private void Log(Exception ex)
        {
            logger.Log(ex);
        }
        private void Log(Level level, string message)
        {
            logger.Log(level, message);
        }
        private void Log(EventLogBaseItemModel itemModel, Level level, string message)
        {
            Log(level, $"{itemModel} - {message}");
        }

        /// <summary>
        /// Reads the "server" configuration section and connects as user "anonymous". It registers
        /// keep-alive as protocol 1, Windows authentication as 2 and remote object access as 16,
        /// and picks the Azure or direct client from configuration. Authentication must succeed
        /// before keep-alive and object access are started.
        /// </summary>
        private ConnectionData Connect()
        {
            var serverSection = (XPlatformShared.Configuration.ServerConfiguration)System.Configuration.ConfigurationManager.GetSection("server");
            if (serverSection == null)
            {
                throw new Exception(Resources.IPC_SERVER_CONFIG_NOT_FOUND);
            }
            var ismsModel = new IpcServerModel(serverSection);
            ismsModel.User = "anonymous";
           
            XPlatform.Client.BaseClient client = null;
            try
            {
                var protocols = new Dictionary<ushort, XPlatformShared.Protocols.ProtocolConfiguration>();
                protocols.Add(1, new XPlatformShared.Protocols.ProtocolConfiguration(1, typeof(XPlatformShared.Protocols.KeepAlive.KeepAliveProtocol)));
                protocols.Add(2, new XPlatformShared.Protocols.ProtocolConfiguration(2, typeof(XPlatformShared.Protocols.WinAuth.WinAuthProtocolClient)));
                protocols.Add(16, new XPlatformShared.Protocols.ProtocolConfiguration(16, typeof(XPlatformShared.Protocols.RemoteObjectAccessProtocolClient)));

                if (ismsModel.InternalModel.AzureConfiguration.Enabled)
                {
                    client = new XPlatform.Client.AzureClient(ismsModel.InternalModel, protocols);
                }
                else
                {
                    client = new XPlatform.Client.Client(ismsModel.InternalModel, protocols, logger, true);
                }

                client.Connect();

                var auth = client.Initialize(2) as XPlatformShared.Protocols.WinAuth.WinAuthProtocolClient;
                auth.Authenticate(ismsModel.User);
                if (auth.IsAuthenticated == false)
                {
                    throw new Exception(Resources.ERROR_ACCESS_DENIED);
                }

                client.Initialize(1);
                Log(Level.Info, Resources.AUTHENTICATED + "  " + Resources.USER + ": " + ismsModel.User);

                //initialize the Remote Object Access Protocol
                var roap = (XPlatformShared.Protocols.RemoteObjectAccessProtocolClient)client.Initialize(16);
                XPlatformShared.Protocols.ObjectInterfaceDefinition[] objectInterfaceDefinitions = roap.GetInterfaceDefinitions();
                // A server that returns no definitions at all is reported as KeyNotFoundException;
                // a list without the expected id gives the object-not-found error below.
                if (objectInterfaceDefinitions == null)
                {
                    throw new System.Collections.Generic.KeyNotFoundException();
                }
                var oid = objectInterfaceDefinitions.Where(i => i.ObjectInterface.Id == OBJECT_ID).FirstOrDefault();
                if (oid == null)
                {
                    throw new Exception($"{Resources.ERROR_OBJECT_NOT_FOUND}  {GetType()}");
                }

                lastConnectTime = DateTime.Now;
                return new ConnectionData { client = client, roap = roap, oid = oid };
            }
            catch (Exception)
            {
                // On any failure the client is closed if it connected, and the exception is
                // rethrown so ExecuteAsync logs it and clears cd.
                if (client != null)
                {
                    if (client.IsConnected)
                    {
                        client.Close();
                    }
                }
                throw;
            }
        }
        /// <summary>
        /// Expects cd to be set; it is only called from the finally block that follows a successful
        /// Connect.
        /// </summary>
        private void CloseConnection()
        {
            if (cd.client != null)
            {
                cd.client.Close();
                Log(Level.Info, Resources.DISCONNECTED + "  " + Resources.HOST + ": " + cd.client);
            }
        }

        /// <summary>
        /// Gathers the host name, the local IP and the FQDN before connecting, runs Hello, and then
        /// repeats KeepAlive rounds until the server returns KeepAlive false.
        /// </summary>
        private async Task ExecuteAsync()
        {
            try
            {
                 string localhost = NetworkUtil.LocalHostName;
                
                string localIpAddress = GetLocalIpAddress(localhost);
                string fqdn = NetworkUtil.GetFQDN();

                cd = Connect();
                try
                {
                    DateTime startTime = DateTime.Now;
                    bool keepAlive = await HelloAsync(localhost, localIpAddress, fqdn);
                    while (keepAlive)
                    {
                        // Pauses between KeepAlive rounds, passing the session start time, a 60000
                        // ms period and the cancellation token.
                        await ThreadHelper.SleepAsync(startTime, 60000, cts.Token);
                        keepAlive = await ProcessKeepAliveTemplates();
                    }
                }
                finally
                {
                    // Runs whether the loop ends normally or by exception, so the connection is
                    // closed before the error reaches the catch below.
                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // cd is cleared only on error, so UnsubscribeFromDownloadAsync finds no connection
                // and returns early.
                cd = null;
                Log(Level.Error, ex.Message);
            }
        }
        /// <summary>
        /// Sends this agent's identity and version, then acts on the reply in order: log it, send
        /// inventory if asked, adopt a new schedule, compute the next connect time, run templates,
        /// and maybe update. Returns the server's KeepAlive flag.
        /// </summary>
        private async Task<bool> HelloAsync(string localhost, string localIpAddress, string fqdn)
        {
            string version = AboutViewModel.Version;

            //send Agent Keep Alive
            object result = await cd.roap.InvokeMethodAsync(cd.oid, "Hello", new object[]
            {
                this,
                localIpAddress,
                localhost,
                fqdn,
                AboutViewModel.AssemblyTitle,
                version
            });
            //process HelloResponse
            var m = (HelloResponseModel)result;

            var kvps = new Dictionary<string, object>
            {
                { Resources.SERVER_VERSION, m.Version },
                { Resources.TEMPLATES, m.TemplateNames},
                { Resources.SCHEDULE, m.ConnectionSchedule}
            };
            Log(Level.Info, Resources.AGENT_SESSION_STARTED.AppendKvpsOnNewLine(kvps));

            if (m.Inventory)
            {
                await ProcessInventory();
            }
            // The schedule is replaced only when the server sends a non-null fixed model that
            // differs from the current one.
            if (m.ConnectionSchedule.FixedModel != null && connectSchedule.Equals(m.ConnectionSchedule.FixedModel) == false)
            {
                connectSchedule = m.ConnectionSchedule.FixedModel;
            }

            // lastConnectTime is normally set by Connect; if it is missing, DateTime's default
            // value is used as the base.
            if (lastConnectTime == null) lastConnectTime = new DateTime();
            nextConnectTime = connectSchedule.CalculateNextTime(DateTime.Now, lastConnectTime.Value, false, false, false);
            Log(Level.Info, "".AppendKvpsOnNewLine(new Dictionary<string, object> { { Resources.SCHEDULE, connectSchedule }, { Resources.NEXT_TIME_TITLE, nextConnectTime } }));

            //process templates
            if (m.Templates != null && m.Templates.Count > 0)
            {
                await ProcessTemplates(m);
            }

            string[] localVersion = version.Split('.');
            string[] remoteVersion = m.Version.Split('.');

            if (localVersion.Length == 4 && remoteVersion.Length == 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (Convert.ToInt32(localVersion[i]) > Convert.ToInt32(remoteVersion[i]))
                    {
                        break;
                    }
                    else if (Convert.ToInt32(localVersion[i]) < Convert.ToInt32(remoteVersion[i]))
                    {
                        await DownloadLatestVersionFromServer();
                        break;
                    }
                }
            }
            return m.KeepAlive;
        }
        /// <summary>
        /// Collects OS details, CPU, memory and disk data for the local host and sends them to the
        /// server's Inventory method without a cancellation source.
        /// </summary>
        private async Task ProcessInventory()
        {
            HostModel hostModel = new HostModel(NetworkUtil.LocalHostName);
            Log(Level.Info, $"{Resources.AGENT_SENDING_HOST_INVENTORY}  {Resources.HOST}: {hostModel} ...");

            HostInventoryModel hostInventoryModel = new HostInventoryModel();

            var result = InventoryOperatingSystemService.Execute(hostModel);
            // The positions 0 to 5 of the OS service result are mapped to fields here; position 4
            // is also what GetLocalIpAddress returns.
            hostInventoryModel.OSVersion = result[0];
            hostInventoryModel.OSBulidNumber = result[1];
            hostInventoryModel.Locale = result[2];
            hostInventoryModel.MacAddress = result[3];
            hostInventoryModel.LocalIp = result[4];
            hostInventoryModel.RemoteIp = result[5];

            hostInventoryModel.CpuMonitorRM = InventoryCpuService.Execute(hostModel);
            hostInventoryModel.MemoryMonitorRM = InventoryMemoryService.Execute(hostModel);
            hostInventoryModel.DiskSpaceMonitorRM = InventoryDiskSpaceService.Execute(hostModel,logger);



            await cd.roap.InvokeMethodAsync(cd.oid, "Inventory", new object[]
            {
                this,
                hostInventoryModel
            }, null, null);
        }
        /// <summary>
        /// Same template handling as HelloAsync, but without inventory, schedule or version checks;
        /// returns the server's KeepAlive flag.
        /// </summary>
        private async Task<bool> ProcessKeepAliveTemplates()
        {
            //send KeepAlive
            object result = await cd.roap.InvokeMethodAsync(cd.oid, "KeepAlive", new object[]
            {
                this
            });

            var m = (HelloResponseModel)result;

            //process templates
            if (m.Templates != null && m.Templates.Count > 0)
            {
                await ProcessTemplates(m);
            }
            return m.KeepAlive;
        }
        private string GetLocalIpAddress(string hostName)
        {
            var result = InventoryOperatingSystemService.Execute(new HostModel(hostName));
            return result[4];
        }


        /// <summary>
        /// Each template runs inside its own try block, so one failing template is logged and the
        /// rest still run.
        /// </summary>
        private async Task ProcessTemplates(HelloResponseModel m)
        {
            foreach (TemplateModel templateModel in m.Templates)
            {
                try
                {
                    using (var service = ServiceFactory.CreateService(cd, m, templateModel, logger,  cts))
                    {
                        // The factory may return null, for example for a template it has no
                        // controller for; such templates are skipped without logging.
                        if (service != null)
                        {
                            Log(Level.Info, Resources.EXECUTING.AppendKvps(new Dictionary<string, object> { { Resources.TEMPLATE, templateModel.Name } }));

                            await service.ExecuteAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(ex);
                }
            }
        }

        /// <summary>
        /// Subscribes to DownloadEvent first, because the subscription id is sent in
        /// SubscribeToDownload. Then it polls every 3 s until the connection drops, the callback
        /// clears isDownloadingUpdate, or cts is cancelled.
        /// </summary>
        private async Task DownloadLatestVersionFromServer()
        {
            Log(Level.Warning, Resources.AGENT_DOWNLOADING_UPDATE);

            downloadUpdateSubscriptionId = await cd.roap.SubscribeAsync(cd.oid, "DownloadEvent", OnDownloadEventReceived);
            // The flag is raised before the server is asked to send data, so a callback that
            // clears it early is not overwritten.
            isDownloadingUpdate = true;
            await cd.roap.InvokeMethodAsync(cd.oid, "SubscribeToDownload", new object[]
            {
                this,
                downloadUpdateSubscriptionId
            });


            while (cd.client.IsConnected && isDownloadingUpdate)
            {
                if (cts.IsCancellationRequested)
                {
                    break;
                }
                await System.Threading.Tasks.Task.Delay(3000);
            }
            // Closes any partly written file left by a transfer that stopped before its last
            // chunk.
            lock (this)
            {
                downloadFS?.Close();
                downloadFS = null;
            }

        }

        /// <summary>
        /// Each event carries a byte chunk in parameters[1] and a last-chunk flag in parameters[2].
        /// The first chunk deletes any old installer in the temp folder and opens a new file. The
        /// last chunk closes the file, starts unsubscribing without waiting and launches the
        /// installer with silent arguments.
        /// </summary>
        private void OnDownloadEventReceived(XPlatformShared.Protocols.ObjectInterfaceDefinition oid, XPlatformShared.Protocols.Event e, object[] parameters)
        {
            try
            {
                lock (this)
                {
                    if (downloadFS == null)
                    {
                        downloadFileName = System.IO.Path.Combine(XPlatformShared.IO.XFile.GetTempPath(), "ServerManagerAgentInstaller.exe");
                        if (System.IO.File.Exists(downloadFileName))
                        {
                            XPlatformShared.IO.XFile.Delete(downloadFileName);
                        }
                        downloadFS = new System.IO.FileStream(downloadFileName, System.IO.FileMode.OpenOrCreate);
                    }

                    byte[] bytes = (byte[])parameters[1];
                    bool last = (bool)parameters[2];


                    if (bytes != null && bytes.Length > 0)
                    {
                        downloadFS.Write(bytes, 0, bytes.Length);
                    }
                    if (last)
                    {
                        downloadFS.Close();
                        downloadFS = null;
                        UnsubscribeFromDownloadAsync().FireAndForget();
                        Log(Level.Warning, Resources.AGENT_LAUNCHING_INSTALLER.AppendKvp(Resources.FILE, downloadFileName));

                        var psi = new System.Diagnostics.ProcessStartInfo(downloadFileName)
                        {
                            Arguments = "-q -norestart ISSILENT=1"
                        };
                        // Launch the file
                        System.Diagnostics.Process.Start(psi);
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the file is closed and the flag is cleared, which ends the polling loop
                // in DownloadLatestVersionFromServer.
                Log(ex);

                downloadFS?.Close();
                downloadFS = null;

                isDownloadingUpdate = false;
            }

        }
        /// <summary>
        /// Returns when there is no subscription (id 0) or no connection. cd is read once into a
        /// local, and the id is zeroed before awaiting, so a second call returns early. Clearing
        /// isDownloadingUpdate at the end lets the polling loop finish.
        /// </summary>
        private async Task UnsubscribeFromDownloadAsync()
        {
            if (downloadUpdateSubscriptionId == 0)
            {
                return;
            }

            var _cd = cd;
            if (_cd == null)
            {
                return;
            }

            var subscriptionId = downloadUpdateSubscriptionId;
            downloadUpdateSubscriptionId = 0;
            await _cd.roap.UnSubscribeFromEventAsync(_cd.oid, subscriptionId);
            await _cd.roap.InvokeMethodAsync(_cd.oid, "UnSubscribeFromDownload", new object[]
            {
                this,
                subscriptionId
            });
            isDownloadingUpdate = false;
        }
    }
}
