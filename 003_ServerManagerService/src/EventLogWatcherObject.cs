/*
 * Exposes remote event log management (reading log properties, changing maximum size and retention
 * mode, clearing, and backing up then clearing) and live event log subscriptions for client
 * sessions. Each subscription owns a CBEventLogWatcher whose callback pushes entries into a queue
 * keyed by host id and log name. A background loop started in PostInitialize drains that queue on
 * each pass. It raises the internal event, then filters, caps and throttles entries for each
 * matching subscription and fires them to the owning session. The subscriptions lock guards both
 * subscription maps, the queue lock guards the queue, and the loop takes the queue lock before the
 * subscriptions lock.
 */
extern alias eventing;
using EvriVio;
using System;
using System.Collections.Generic;
using eventing::System.Diagnostics.Eventing.Reader;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using System.Threading.Tasks;
using ServerManagerWindowsLibrary;
using ServerManagerLibrary;
using ServerManagerService;

public class EventLogWatcherObject : ObjectImplementationBase, IEventLogWatcherObject
{
    /// <summary>
    /// Per-subscription state; session is the owning client session, and calls from any other
    /// session leave the subscription untouched.
    /// </summary>
    class SubsriptionData
    {
        public object session;
        public uint subscriptionId;
        public HostModel host;
        public string log;
        public FilterModel filter;
        public bool info;
        public bool warn;
        public bool crit;
        public bool successAudit;
        public bool failureAudit;
        public CBEventLogWatcher watcher;
        /// <summary>
        /// Built only in ReadSetFilter, together with filter, and used by FilterEntries only when
        /// filter is set and its Type is not None.
        /// </summary>
        public FilterExecuter<CBEventLogEntry> fe;

        /// <summary>
        /// Size and time of the last batch actually delivered; the loop uses them to throttle a
        /// subscription whose last batch was full.
        /// </summary>
        public int LastCount;
        public DateTime? LastTime;
    }

    private const string OBJECT_NAME = "Event Log Watcher Service";
    private const string OBJECT_DESC = "Monitors event log entries.";
    /// <summary>
    /// Delay in milliseconds between loop passes, so a pass starts about 200 ms after the previous
    /// one finished, not on a fixed schedule.
    /// </summary>
    private const int NAGLES_INTERVAL = 200;
    /// <summary>
    /// Maximum entries sent to one subscription per pass, and the LastCount at or above which a
    /// subscription is throttled to one delivery per second.
    /// </summary>
    private const int MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE = 100;

    /// <summary>
    /// Keyed by the client-chosen subscription id; the lock on this dictionary also guards
    /// sessionSubscriptionKeys.
    /// </summary>
    private readonly Dictionary<uint, SubsriptionData> subscriptions = new Dictionary<uint, SubsriptionData>();

    /// <summary>
    /// Lets UnSubscribe dispose every watcher a session owns when that session goes away.
    /// </summary>
    private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();


    /// <summary>
    /// Host id, then log name, then entries received since the last pass; filled by
    /// Watcher_OnEventLogEntryReceived and emptied at the end of every pass.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<string, List<CBEventLogEntry>>> queue = new Dictionary<uint, Dictionary<string, List<CBEventLogEntry>>>();

    /// <summary>
    /// Per host and log limit; the check is Count &gt; queueSize, so a list at 10000 still accepts
    /// one entry and reaches 10001, after which further entries are dropped.
    /// </summary>
    private readonly int queueSize = 10000;

    /// <summary>
    /// Set to the most recently constructed instance.
    /// </summary>
    public static EventLogWatcherObject Instance;
    public EventLogWatcherObject()
        : base("86C375BA7A46469FB129383D275F3818", OBJECT_NAME, OBJECT_DESC)
    {

        Instance = this;
    }

    public override void Initialize(Logger logger)
    {
        base.Initialize(logger);
    }

    public override void PostInitialize()
    {
        base.PostInitialize();

        // NaglesAlgorithm is async void, so Task.Run returns once the loop reaches its first
        // await, and the loop keeps running until cts is cancelled.
        Task.Run(() =>
        {
            NaglesAlgorithm();
        });
    }

    #region EventLog Methods
    [ObjectInterface]
    public EventLogProperties GetLog(object sender, uint hostId, string log)
    {
        EventLogProperties eventLogProperties = new EventLogProperties();
        HostModel host = HostsObject.Instance.Get(hostId, true);

        // connect to WMI namespace
        WmiHelper.GetManagementScope(host).Connect();

        using (EventLogSession session = RemoteEventLogManager.GetEventLogSession(host))
        {
            EventLogInformation eventLogInformation = session.GetLogInformation(log, PathType.LogName);

            using (EventLogConfiguration eventLogConfiguration = new EventLogConfiguration(log, session))
            {
                eventLogProperties.LogFilePath = eventLogConfiguration.LogFilePath;

                // FileSize is copied only when present and not negative; otherwise the property
                // keeps its default.
                if (eventLogInformation.FileSize.HasValue)
                {
                    if (eventLogInformation.FileSize.Value > -1)
                    {
                        eventLogProperties.FileSize = eventLogInformation.FileSize.Value;
                    }
                }
                if (eventLogInformation.RecordCount.HasValue)
                {
                    eventLogProperties.RecordCount = eventLogInformation.RecordCount.Value;
                }
                if (eventLogInformation.CreationTime.HasValue)
                {
                    eventLogProperties.CreationTime = eventLogInformation.CreationTime.Value;
                }
                if (eventLogInformation.LastWriteTime.HasValue)
                {
                    eventLogProperties.LastWriteTime = eventLogInformation.LastWriteTime.Value;
                }
                if (eventLogInformation.LastAccessTime.HasValue)
                {
                    eventLogProperties.LastAccessTime = eventLogInformation.LastAccessTime.Value;
                }

                eventLogProperties.LogMode = eventLogConfiguration.LogMode;
                eventLogProperties.maximumSizeInBytes = eventLogConfiguration.MaximumSizeInBytes;

                return eventLogProperties;
            }
        }
    }

    //https://msdn.microsoft.com/en-us/library/system.diagnostics.eventing.reader.eventlogconfiguration_properties(v=vs.110).aspx
    [ObjectInterface]
    public void SetLog(object sender, uint hostId, string log, long maxSize, byte mode)
    {
        HostModel host = HostsObject.Instance.Get(hostId, true);
        using (EventLogSession session = RemoteEventLogManager.GetEventLogSession(host))
        {

            EventLogInformation eventLogInformation = session.GetLogInformation(log, PathType.LogName);
            using (EventLogConfiguration eventLogConfiguration = new EventLogConfiguration(log, session))
            {
                eventLogConfiguration.MaximumSizeInBytes = maxSize;
                // The byte maps straight onto EventLogMode, where 0 is Circular, 1 is AutoBackup
                // and 2 is Retain; SaveChanges below writes size and mode together.
                eventLogConfiguration.LogMode = (EventLogMode)mode;
                eventLogConfiguration.SaveChanges();

                Log(sender, Level.Warning, $"{host} | {log} - {Resources.EVTX_UPDATED}");
            }
        }
    }

    [ObjectInterface]
    public void ClearLog(object sender, uint hostId, string log)
    {
        HostModel host = HostsObject.Instance.Get(hostId, true);
        var scope = WmiHelper.GetManagementScope(host);
        // A null backup file is passed here, while BackupLog passes a path to the same call.
        RemoteEventLogManager.ClearViaEventLogSession(scope, host, log, null, this);

        Log(sender, Level.Warning, $"{host} | {log} - {Resources.EVTX_CLEAR_SUCCESS}");
    }

    [ObjectInterface]
    public string BackupLog(object sender, uint hostId, string log, string backupPath)
    {
        HostModel host = HostsObject.Instance.Get(hostId, true);
        // For a backupPath of D:\Bak and log Application this gives D:\Bak\Application_ followed
        // by a 14-digit local timestamp and .evtx; two calls in the same second produce the same
        // name.
        string backupFile = $"{backupPath}\\{log}_{DateTime.Now:yyyyMMddHHmmss}.evtx";
        var scope = WmiHelper.GetManagementScope(host);
        RemoteEventLogManager.ClearViaEventLogSession(scope, host, log, backupFile, this);

        Log(sender, Level.Warning, $"{host} | {log} - {Resources.EVTX_BACKUP_AND_CLEAR_SUCCESS}");
        // The generated path is returned so the caller learns where the backup was written.
        return backupFile;
    }
    #endregion

    /// <summary>
    /// Called when a session unsubscribes from this object; disposes and removes every watcher that
    /// session created.
    /// </summary>
    public override void UnSubscribe(RemoteObjectAccessProtocolServer oap)
    {
        base.UnSubscribe(oap);
        lock (subscriptions)
        {
            if (sessionSubscriptionKeys.ContainsKey(oap.Session))
            {
                foreach (uint subscriptionId in sessionSubscriptionKeys[oap.Session])
                {
                    subscriptions[subscriptionId].watcher.Dispose();
                    subscriptions.Remove(subscriptionId);
                }
                sessionSubscriptionKeys.Remove(oap.Session);
            }
        }
    }

    #region Event Log Subscription
    [ObjectInterface]
    public void ReadSetFilter(object sender, uint subscriptionId, bool info, bool warn, bool crit, bool successAudit, bool failureAudit, FilterModel filter)
    {
        SessionBase session = ((Sender)sender).Session;

        lock (subscriptions)
        {
            // A filter with a positive Id is replaced by the stored copy when one exists;
            // otherwise the filter as sent is used.
            if (filter != null && filter.Id > 0)
            {
                FilterModel fltr = FiltersObject.Instance.dat.GetItem(filter.Id);
                if (fltr != null)
                {
                    filter = fltr;
                }
            }

            // Changes apply only to an existing subscription owned by the caller; any other id is
            // ignored without error.
            if (subscriptions.ContainsKey(subscriptionId) && Equals(subscriptions[subscriptionId].session, session))
            {
                SubsriptionData sd = subscriptions[subscriptionId];
                sd.filter = filter;
                // A new executer is built on every call so it always matches the filter stored
                // alongside it.
                sd.fe = new FilterExecuter<CBEventLogEntry>(filter);
                sd.info = info;
                sd.warn = warn;
                sd.crit = crit;
                sd.successAudit = successAudit;
                sd.failureAudit = failureAudit;

                Log(sender, Level.Info, $"{Resources.RT_VIEWER_FILTER_UPDATED}  {Resources.IP}: {session.Address}  {Resources.USER}: {session.UserName} {Resources.HOST}: {sd.host}  {Resources.FILTER}: {filter}");

            }
        }
    }

    [ObjectInterface]
    public void SubscribeToEventLog(object sender, uint subscriptionId, string host, string log)
    {
        SessionBase session = ((Sender)sender).Session;
        HostModel hostModel = HostsObject.Instance.dat.GetItem(host);

        if (hostModel == null)
        {
            // A host not found by name gets a fresh model that is not added to the host store.
            hostModel = new HostModel(host);
        }

        lock (subscriptions)
        {
            SubsriptionData subscription;

            if (!subscriptions.ContainsKey(subscriptionId))
            {
                // A new id is registered both in subscriptions and in the caller's session list so
                // that session cleanup can find it.
                subscription = new SubsriptionData() { subscriptionId = subscriptionId, session = session };

                subscriptions.Add(subscriptionId, subscription);

                List<uint> sessionSubscriptionKeys;
                if (this.sessionSubscriptionKeys.ContainsKey(session))
                {

                    sessionSubscriptionKeys = this.sessionSubscriptionKeys[session];
                }
                else
                {
                    sessionSubscriptionKeys = new List<uint>();
                    this.sessionSubscriptionKeys.Add(session, sessionSubscriptionKeys);
                }
                if (!sessionSubscriptionKeys.Contains(subscriptionId))
                {
                    sessionSubscriptionKeys.Add(subscriptionId);
                }
            }
            else
            {
                subscription = subscriptions[subscriptionId];
                // An id already owned by another session is left unchanged and the call returns
                // silently.
                if (!Equals(subscription.session, session))
                {
                    return;
                }
            }

            // A watcher for a different host or log is disposed here so that the branch below
            // creates one for the new source.
            if (subscription.watcher != null && (!Equals(subscription.host, hostModel) || subscription.log != log))
            {
                subscription.watcher.Dispose();
                subscription.watcher = null;
            }

            subscription.host = hostModel;
            subscription.log = log;


            Log(sender, Level.Info, $@"{Resources.EVENT_LOG_VIEWER_SUBSCRIBING}  {Resources.HOST}: {hostModel}  {Resources.LOG}: {log}");

            // A repeat subscribe with the same id and source reuses the existing watcher and only
            // reconnects it if needed. A changed host or log gets a new watcher for that source.
            if (subscription.watcher != null)
            {
                if (!subscription.watcher.IsConnected)
                {
                    subscription.watcher.Connect();
                }
            }
            else
            {
                subscription.watcher = new CBEventLogWatcher(session, hostModel, log, this);
                // The handler is attached before Connect so that entries raised once the watcher
                // is connected reach the queue.
                subscription.watcher.OnEventLogEntryReceived += Watcher_OnEventLogEntryReceived;
                subscription.watcher.Connect();
            }
        }
    }

    [ObjectInterface]
    public void UnSubscribeFromEventLog(object sender, uint subscriptionId)
    {
        SessionBase session = ((Sender)sender).Session;

        lock (subscriptions)
        {
            // Only the owner can remove a subscription; the id is still removed from the caller's
            // own key list below either way.
            if (subscriptions.ContainsKey(subscriptionId) && Equals(subscriptions[subscriptionId].session, session))
            {
                SubsriptionData subscription = subscriptions[subscriptionId];

                subscription.watcher.Dispose();
                subscriptions.Remove(subscriptionId);

                Log(sender, Level.Info, $@"{Resources.LOG_VIEWER_SUBSCRIBED} {Resources.HOST}: {subscription.host}  {Resources.LOG}: {subscription.log}");
            }

            if (sessionSubscriptionKeys.ContainsKey(session))
            {
                sessionSubscriptionKeys[session].Remove(subscriptionId);
            }
        }
    }

    /// <summary>
    /// Clients receive this event through FireEventSubscriptions, which names it by the string
    /// "EntriesReceivedEvent", so that string must keep matching this name.
    /// </summary>
    [ObjectInterface]
    public event EventLogEntriesReceivedEventDelegate EntriesReceivedEvent;


    internal delegate void InternalEventLogEntriesReceivedEventDelegate(uint id, List<CBEventLogEntry> entries);

    /// <summary>
    /// In-process listeners get each queued host and log batch unfiltered and uncapped, keyed by
    /// host id, before any subscription filtering.
    /// </summary>
    internal event InternalEventLogEntriesReceivedEventDelegate InternalEntriesReceivedEvent;
    #endregion

    /// <summary>
    /// Runs on the watcher's side and takes only the queue lock, so it waits while a loop pass is
    /// in progress.
    /// </summary>
    private void Watcher_OnEventLogEntryReceived(object session, HostModel hostModel, string log, CBEventLogEntry entry)
    {

        lock (queue)
        {
            if (!queue.ContainsKey(hostModel.Id))
            {
                queue.Add(hostModel.Id, new Dictionary<string, List<CBEventLogEntry>>());
            }
            Dictionary<string, List<CBEventLogEntry>> hostQueue = queue[hostModel.Id];
            if (!hostQueue.ContainsKey(log))
            {
                hostQueue.Add(log, new List<CBEventLogEntry>());
            }
            if (hostQueue[log].Count > queueSize)
            {
                Log(Level.Warning, $"{Resources.RT_QUEUE_FULL}  {Resources.HOST}: {hostModel}  {Resources.LOG}: {log}");
            }
            else
            {
                hostQueue[log].Add(entry);
            }
        }
    }

    /// <summary>
    /// Runs for the lifetime of the object, every 200 ms, and batches everything queued since the
    /// last pass. An exception in a pass is logged and the loop goes on with the next pass.
    /// </summary>
    public async void NaglesAlgorithm()
    {
        try
        {
            if (Logger.Instance.LogDebug)
            {
                Log(Level.Debug, $"NaglesAlgorithm {Resources.STARTED}");
            }

            while (!cts.IsCancellationRequested)
            {
                try
                {
                // The whole pass runs under the queue lock, including InternalEntriesReceivedEvent
                // handlers and FireEventSubscriptions, so watcher callbacks block until the pass
                // ends.
                lock (queue)
                {
                    // iterate over queued results for all hosts
                    foreach (KeyValuePair<uint, Dictionary<string, List<CBEventLogEntry>>> hostQueue in queue)
                    {
                        // iterate over queued results for host log per host
                        foreach (KeyValuePair<string, List<CBEventLogEntry>> logQueue in hostQueue.Value)
                        {
                            // notify internal listeners that entries received
                            if (InternalEntriesReceivedEvent != null)
                            {
                                InternalEntriesReceivedEvent(hostQueue.Key, logQueue.Value);
                            }

                            // notify subscriptions that entries received if host and log match
                            lock (subscriptions)
                            {
                                foreach (SubsriptionData data in subscriptions.Values)
                                {
                                    uint id = data.host.Id;
                                    // A subscription whose host Id is 0 matches queued entries
                                    // from any host id.
                                    if ((id == 0 || id == hostQueue.Key)
                                        && data.log == logQueue.Key && logQueue.Value.Count > 0)
                                    {
                                        // Delivers when nothing was sent yet, when the last batch
                                        // held fewer than 100 entries, or when more than one
                                        // second has passed. Example: 100 entries sent at time t;
                                        // a pass at t+0.2 s is skipped with a warning, one at
                                        // t+1.2 s delivers again.
                                        if (!data.LastTime.HasValue || data.LastCount < MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE || ((data.LastTime.Value + TimeSpan.FromSeconds(1)) < DateTime.Now))
                                        {
                                            CBEventLogEntry[] entries = FilterEntries(data, logQueue.Value);
                                            if (entries != null && entries.Length > 0)
                                            {
                                                // Keeps the newest entries: with 250 filtered
                                                // entries, dropped is 150 and indexes 150 to 249 are
                                                // copied.
                                                if (entries.Length > MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE)
                                                {
                                                    int dropped = entries.Length - MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE;

                                                    CBEventLogEntry[] limited = new CBEventLogEntry[MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE];
                                                    Array.Copy(entries, dropped, limited, 0, MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE);

                                                    entries = limited;

                                                    Log(Level.Warning, $"{Resources.RT_ENTRIES_DROPPED}".AppendKvps(new Dictionary<string, object>() { { Resources.HOST, data.host }, { Resources.LOG, data.log }, { Resources.COUNT, dropped } }));
                                                }

                                                // Sent only to the owning session, addressed by
                                                // subscription id.
                                                FireEventSubscriptions("EntriesReceivedEvent", data.subscriptionId, new object[] { data.subscriptionId, entries }, data.session, false);

                                                // Updated only when a non-empty batch is sent, so a
                                                // pass whose filter matches nothing leaves the
                                                // throttle state as it was.
                                                data.LastCount = entries.Length;
                                                data.LastTime = DateTime.Now;
                                            }
                                        }
                                        else
                                        {
                                            Log(Level.Warning, $"{Resources.RT_SUBSCRIPTION_DROPPED}".AppendKvps(new Dictionary<string, object>() { { Resources.HOST, data.host }, { Resources.LOG, data.log }, { Resources.COUNT, logQueue.Value.Count } }));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Entries for logs with no matching subscription are discarded here as well,
                    // since only the internal event saw them.
                    queue.Clear();
                }
                }
                catch (Exception ex)
                {
                    Log(Level.Error, Resources.UNHANDLED_EXCEPTION, new Dictionary<string, object>() { { Resources.MESSAGE, ex.Message }, { Resources.STACKTRACE, ex.StackTrace } });
                    // A failed pass drops its entries as a finished pass does, so they are not
                    // sent again on every following pass.
                    lock (queue)
                    {
                        queue.Clear();
                    }
                }

                await Task.Delay(NAGLES_INTERVAL);
            }

            if (Logger.Instance.LogDebug)
            {
                Log(Level.Debug, $"NaglesAlgorithm {Resources.STOPPED}");
            }
        }
        catch (Exception e)
        {
            // Reached only by an exception outside the per-pass try, which ends the loop for good.
            Log(Level.Error, Resources.UNHANDLED_EXCEPTION, new Dictionary<string, object>() { { Resources.MESSAGE, e.Message }, { Resources.STACKTRACE, e.StackTrace } });
        }
    }

    /// <summary>
    /// Keeps input order and returns an empty array, never null, when nothing passes.
    /// </summary>
    private CBEventLogEntry[] FilterEntries(SubsriptionData data, List<CBEventLogEntry> entries)
    {
        List<CBEventLogEntry> list = new List<CBEventLogEntry>();

        foreach (CBEventLogEntry item in entries)
        {

            // Each level is dropped unless its flag is set; a level outside these five skips this
            // check and goes straight to the filter test.
            switch (item.Level)
            {

                case EvriVio.EventLogEntryType.Information:
                    if (!data.info)
                        continue;
                    break;

                case EvriVio.EventLogEntryType.Warning:
                    if (!data.warn)
                        continue;
                    break;

                case EvriVio.EventLogEntryType.Error:
                    if (!data.crit)
                        continue;
                    break;

                case EvriVio.EventLogEntryType.SuccessAudit:
                    if (!data.successAudit)
                        continue;
                    break;

                case EvriVio.EventLogEntryType.FailureAudit:
                    if (!data.failureAudit)
                        continue;
                    break;

                default:
                    break;
            }
            // A missing filter or one of Type None lets every entry that passed the level check
            // through.
            if (data.filter == null || data.filter.Type == FilterTypes.None || data.fe.IsMatch(item))
            {
                list.Add(item);
            }
        }
        return list.ToArray();

    }
}
