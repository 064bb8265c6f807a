/*
 * Gives remote clients interactive SSH shells, one shell per subscription id, with each
 * subscription tracked against the session that made it. A client calls SubscribeToShell to create
 * or reconnect a shell, WriteLine to send it input and UnSubscribeFromShell to dispose it. Shell
 * output comes back through SshResponse, which raises SshResponseEvent only toward the session
 * that owns the matching subscription. Both dictionaries are read and changed only while locked on
 * the subscriptions dictionary, so they stay in step. When a connection unsubscribes from the
 * whole object, every shell that connection holds is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using ServerManagerService;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Protocols;
using Roap = XPlatformShared.Protocols.Roap;

public class SshShellObject : ObjectImplementationBase, ISshShellObject {
    /// <summary>
    /// Assigned by the constructor, so it refers to the most recently constructed instance.
    /// </summary>
    public static SshShellObject Instance;

    private const string OBJECT_NAME = "SSH Shell Service";
    private const string OBJECT_DESC = "Proxies SSH Shell through Harborview.";

    /// <summary>
    /// The session is stored as object and compared by reference with SessionBase values, so a
    /// match needs the same session object.
    /// </summary>
    class SubsriptionData {
        public object session;
        public uint subscriptionId;
        public HostModel host;
        public SshShell shell;
    }

    private readonly Dictionary<uint, SubsriptionData> subscriptions = new Dictionary<uint, SubsriptionData>();
    /// <summary>
    /// Reverse index from a session to its subscription ids, used to dispose a session's shells in
    /// one pass when it leaves.
    /// </summary>
    private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();

    public SshShellObject() : base("0100DF8D756040919484856D413A365A", OBJECT_NAME, OBJECT_DESC) {
        Instance = this;
    }

    public override void Initialize(Logger logger) {
        base.Initialize(logger);
    }

    /// <summary>
    /// Disposes each shell listed for the departing session, then drops the session's list so no
    /// stale ids remain.
    /// </summary>
    public override void UnSubscribe(RemoteObjectAccessProtocolServer oap) {
        base.UnSubscribe(oap);
        lock (subscriptions) {
            if (sessionSubscriptionKeys.ContainsKey(oap.Session)) {
                foreach (uint key in sessionSubscriptionKeys[oap.Session]) {
                    subscriptions[key].shell.Dispose();
                    subscriptions.Remove(key);
                }
                sessionSubscriptionKeys.Remove(oap.Session);
            }
        }
    }


    [ObjectInterface]
    public void SubscribeToShell(object sender, uint subscriptionId, uint hostId, uint templateId) {
        SessionBase session = ((Roap.Sender)sender).Session;
        HostModel host = HostsObject.Instance.Get(hostId, true);
        TemplateModel template = TemplatesObject.Instance.Get(templateId, true);

        // A template that is not an SSH monitor is rejected before any subscription state is
        // touched.
        if (!(template.TypeModel is SshMonitorModel)) throw new KeyNotFoundException();

        lock (subscriptions) {
            SubsriptionData subData;
            if (subscriptions.TryGetValue(subscriptionId, out subData) && subData.session != session) {
                // The id of another connection's subscription: that one ends, and this connection
                // gets its own, with a shell that answers it.
                subData.shell?.Dispose();
                subscriptions.Remove(subscriptionId);
                if (sessionSubscriptionKeys.TryGetValue((SessionBase)subData.session, out List<uint> oldKeys)) oldKeys.Remove(subscriptionId);
            }
            // Example: session A subscribing with new id 7 gets an entry for 7, and 7 is appended
            // to A's id list, which is created on A's first subscription.
            if (!subscriptions.ContainsKey(subscriptionId)) {
                subData = new SubsriptionData {
                    subscriptionId = subscriptionId,
                    session = session,
                };
                subscriptions.Add(subscriptionId, subData);
                List<uint> subscriptionKeys;
                if (sessionSubscriptionKeys.ContainsKey(session)) {
                    subscriptionKeys = sessionSubscriptionKeys[session];
                } else {
                    subscriptionKeys = new List<uint>();
                    sessionSubscriptionKeys.Add(session, subscriptionKeys);
                }
                if (!subscriptionKeys.Contains(subscriptionId)) {
                    subscriptionKeys.Add(subscriptionId);
                }
            } else {
                // Found existing subscription of this connection...
                subData = subscriptions[subscriptionId];
            }
            // The host is overwritten on every call, but an existing shell is only reconnected, so
            // it keeps the host and template it was built with.
            subData.host = host;
            Log(sender, Level.Information, $"{Resources.SSH_SHELL_SUBSCRIBING}  {Resources.HOST}: {host}  {Resources.TEMPLATE}: {template}");
            if (subData.shell != null) {
                if (!subData.shell.IsConnected) subData.shell.Connect();
            } else {
                subData.shell = new SshShell(session, subscriptionId, host, template, this);
                // The handler is attached once per shell, only when that shell is created, so
                // reconnects do not add duplicate handlers.
                subData.shell.OnResponseReceived += SshResponse;
                subData.shell.Connect();
            }
        }
    }

    [ObjectInterface]
    public void UnSubscribeFromShell(object sender, uint subscriptionId) {
        SessionBase session = ((Roap.Sender)sender).Session;
        lock (subscriptions) {
            // An unknown id is ignored, but the id is still removed from the sender's list below.
            if (subscriptions.ContainsKey(subscriptionId)) {
                SubsriptionData data = subscriptions[subscriptionId];
                data.shell.Dispose();
                subscriptions.Remove(subscriptionId);
                Log(sender, Level.Information, $"{Resources.SSH_SHELL_UNSUBSCRIBED} {Resources.HOST}: {data.host}  {Resources.SUBSCRIPTION_ID}: {subscriptionId}");
            }
            // Remove key if it exists, doesn't need to..
            if (sessionSubscriptionKeys.ContainsKey(session)) {
                sessionSubscriptionKeys[session].Remove(subscriptionId);
            }
        }
    }

    [ObjectInterface]
    public void WriteLine(object sender, uint subscriptionId, string line) {
        lock (subscriptions) {
            // Input for an unknown id is dropped silently; known input is also written to the log.
            if (subscriptions.ContainsKey(subscriptionId)) {
                SubsriptionData data = subscriptions[subscriptionId];
                data.shell.WriteLine(line);
                Log(sender, Level.Information, $"{Resources.HOST}: {data.host}  {Resources.SUBSCRIPTION_ID}: {subscriptionId}  {Resources.COMMAND}: {line}");
            }
        }
    }

    [ObjectInterface]
    public event SshResponseEventDelegate SshResponseEvent;

    /// <summary>
    /// Shell callbacks carrying a non-session sender are ignored; a response is forwarded only when
    /// both session and id match a live subscription.
    /// </summary>
    private void SshResponse(object session, uint subscriptionId, string line) {
        if (!(session is SessionBase s)) return;
        lock (subscriptions) {
            foreach (SubsriptionData sub in subscriptions.Values) {
                if (sub.session == s && sub.subscriptionId == subscriptionId)
                    FireEventSubscriptions(nameof(SshResponseEvent), sub.subscriptionId, new object[] { sub.subscriptionId, line }, sub.session, false);
            }
        }
    }
}
