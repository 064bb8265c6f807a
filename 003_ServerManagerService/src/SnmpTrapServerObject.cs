/*
 * Receives SNMP traps through an SS.SnmpTrapServer and passes them to remote clients that
 * subscribed for a host, with an optional filter for each subscription. Initialize creates the
 * settings store and the server and hooks the trap handler. PostInitialize starts MIB loading in
 * the background, installs the SNMP agent and then starts the server. Close signals a stop and
 * unhooks the handler. Two dictionaries, both guarded by the lock on subscriptions, hold the
 * shared state: subscriptions by id, and the ids each session owns, so that a departing session's
 * entries can be dropped together. Saving changed settings restarts the server in the background,
 * and Discover reads a v3 host's engine id and stores it.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using XPlatform.Client;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using SM = ServerManagerLibrary;
using SS = ServerManagerService;
using SW = ServerManagerWindowsLibrary;

public class SnmpTrapServerObject : ObjectImplementationBase, SM.ISnmpTrapServerObject, IErrorHandler
{
	private const string OBJECT_NAME = "SNMP Service";
	private const string OBJECT_DESC = "Monitors SNMP traps.";
	public static SnmpTrapServerObject Instance;

	public SS.SnmpServerDat dat;
	private readonly Dictionary<uint, SubsriptionData> subscriptions = new Dictionary<uint, SubsriptionData>();
	private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();
	private SS.SnmpTrapServer server;
	public SM.SnmpMibDefinitionModel SnmpOidNamesModel;

	/// <summary>
	/// Each construction overwrites the static Instance, so it refers to the most recently created
	/// object.
	/// </summary>
	public SnmpTrapServerObject() : base("403F99B5E06F478788F245095B343549", OBJECT_NAME, OBJECT_DESC) { Instance = this; }
	public override void Initialize(Logger logger)
	{
		base.Initialize(logger);

		dat = new SS.SnmpServerDat();

		// The server is created here but started only in PostInitialize.
		server = new SS.SnmpTrapServer();
		server.OnSnmpTrapReceived += OnSnmpTrapReceived;
	}
	public override void PostInitialize()
	{
		base.PostInitialize();
		// LoadMibs returns at once and parses on a thread-pool task, so the server started below
		// can receive traps before MIB definitions are loaded.
		LoadMibs();

		// A failure to install the agent is only logged and does not stop the server from
		// starting.
		try
		{
			SS.SnmpTrapActionService.InstallSnmpAgent(
				(level, message) =>
				{
					Log(level, message);
				});
		}
		catch (Exception ex) { Log(ex); }

		server.Start();
	}
	public override void Close()
	{
		base.Close();
		// Stop is only signalled, and Close does not wait for the server to finish.
		server.SignalStop();
		server.OnSnmpTrapReceived -= OnSnmpTrapReceived;
	}

	void LoadMibs()
	{
		Task.Run(() =>
		{
			try
			{
				var parser = new SS.SnmpMibParserService(this.cts, this);
				parser.LoadMibFiles();
			}
			catch (Exception ex) { Log(ex); }
		});
	}

	#region ObjectInterface

	[ObjectInterface]
	public SM.SnmpMibDefinitionModel ReadMibDefinitions(object sender)
	{
		// Wraps the current SM.SnmpMibDefinitions.Oids in a new model on every call.
		return new SM.SnmpMibDefinitionModel(SM.SnmpMibDefinitions.Oids);
	}

	#endregion


	#region CronTask
	public void HandleError(Exception ex)
	{
		Log(ex);
	}
	#endregion


	#region Unsubscribe
	public override void UnSubscribe(RemoteObjectAccessProtocolServer oap)
	{
		base.UnSubscribe(oap);

		// The lock on subscriptions also guards sessionSubscriptionKeys, so both dictionaries
		// change together.
		lock (subscriptions)
		{
			// The session's key list is removed from sessionSubscriptionKeys along with its
			// subscription entries.
			if (this.sessionSubscriptionKeys.ContainsKey(oap.Session))
			{
				foreach (uint subscriptionId in this.sessionSubscriptionKeys[oap.Session])
					this.subscriptions.Remove(subscriptionId);
				this.sessionSubscriptionKeys.Remove(oap.Session);
			}
		}
	}
	#endregion


	#region Update
	public SM.SnmpTrapServerModel Model
	{
		get { return this.dat.Model; }
	}

	[ObjectInterface]
	public SM.SnmpTrapServerModel Read(object sender)
	{
		return this.dat.Model;
	}

	[ObjectInterface]
	public void Update(object sender, SM.SnmpTrapServerModel model)
	{
		// Only a model that leaves dat dirty is saved, announced and followed by a restart;
		// resending unchanged settings does nothing.
		this.dat.Update(model);

		if (dat.IsDirty)
		{
			dat.Save();

			Log(sender, Level.Information, SM.Resources.SNMP_TRAP_SERVER_UPDATED);
			this.ItemUpdated(model);

			// The restart is not awaited, so Update returns to the caller before the server has
			// restarted.
			RestartAsync().FireAndForget(this);
		}
	}

	private async Task RestartAsync()
	{
		// Polls once a second until the server reports it has stopped, then starts it. If cts is
		// cancelled while waiting, the method returns and the server stays stopped.
		server.SignalStop();

		while (server.IsRunning())
		{
			if (cts.IsCancellationRequested)
				return;

			await Task.Delay(1000);
		}

		server.Start();
	}
	#endregion


	#region Stats
	[ObjectInterface]
	public SM.SnmpTrapServerStatsModel GetStats(object sender)
	{
		return this.server.stats;
	}

	[ObjectInterface]
	public void ClearCache(object sender)
	{
		this.server.ClearCache();
		Log(sender, Level.Information, SM.Resources.DNS_CACHE_CLEARED);
	}
	#endregion


	#region Subscription
	[ObjectInterface]
	public void SubscribeToSnmpTraps(object sender, uint subscriptionId, string host)
	{
		// sender must be a Sender; any other type throws InvalidCastException.
		SessionBase session = ((Sender)sender).Session;

		// An unknown host name gets a new HostModel built from the name, which is not added to the
		// hosts list. An Id of 0 on the host matches traps from every host in OnSnmpTrapReceived.
		SM.HostModel hostModel = SS.HostsObject.Instance.dat.GetItem(host);
		if (hostModel == null)
			hostModel = new SM.HostModel(host);

		lock (this.subscriptions)
		{
			// Subscriptions must be unique or ObjectImplementationBase::FireEvent will bomb out
			SubsriptionData subscriptionData;
			// Subscribing again with a known id reuses the entry: only its host is replaced, and
			// the session stored first is kept.
			if (!this.subscriptions.ContainsKey(subscriptionId))
			{
				subscriptionData = new SubsriptionData
				{
					subscriptionId = subscriptionId,
					session = session
				};

				this.subscriptions.Add(subscriptionId, subscriptionData);

				List<uint> sessionSubscriptionKeys;
				if (this.sessionSubscriptionKeys.ContainsKey(session))
					sessionSubscriptionKeys = this.sessionSubscriptionKeys[session];
				else
				{
					sessionSubscriptionKeys = new List<uint>();
					this.sessionSubscriptionKeys.Add(session, sessionSubscriptionKeys);
				}
				// Guards against listing the same id twice for one session.
				if (!sessionSubscriptionKeys.Contains(subscriptionId))
					sessionSubscriptionKeys.Add(subscriptionId);
			}
			else
				subscriptionData = this.subscriptions[subscriptionId];

			subscriptionData.host = hostModel;
			Log(sender, Level.Information, SM.Resources.SNMP_TRAP_SERVER_SUBSCRIBED + "  " + SM.Resources.HOST + ": " + host);
		}
	}

	[ObjectInterface]
	public void UnSubscribeFromSnmpTraps(object sender, uint subscriptionId)
	{
		SessionBase session = ((Sender)sender).Session;

		lock (this.subscriptions)
		{
			// An unknown id is ignored, but the id is still removed from this session's key list.
			if (this.subscriptions.ContainsKey(subscriptionId))
			{
				SubsriptionData data = this.subscriptions[subscriptionId];
				this.subscriptions.Remove(subscriptionId);
				Log(sender, Level.Information, $"{SM.Resources.SNMP_TRAP_SERVER_UNSUBSCRIBED}  {SM.Resources.HOST}: {data.host}");
			}

			if (this.sessionSubscriptionKeys.ContainsKey(session))
				this.sessionSubscriptionKeys[session].Remove(subscriptionId);
		}
	}
	#endregion


	#region ItemUpdateEvent
	[ObjectInterface]
	public event SM.SnmpTrapServerUpdatedEventDelegate ItemUpdatedEvent;
	private void ItemUpdated(SM.SnmpTrapServerModel model)
	{
		// Local handlers are invoked first, then remote subscribers through
		// FireEventSubscriptions.
		if(ItemUpdatedEvent != null) { ItemUpdatedEvent(model); }
		FireEventSubscriptions(nameof(ItemUpdatedEvent), new object[] { model });
	}
	#endregion


	#region TrapReceived
	[ObjectInterface]
	public event SM.SnmpTrapReceivedEventDelegate TrapReceivedEvent;
	private void OnSnmpTrapReceived(SM.HostModel hostModel, string trapOid, List<SM.SnmpTrapEntry> entries)
	{
		// Local handlers receive every entry, while remote subscriptions receive only the entries
		// that pass their own filter.
		if (TrapReceivedEvent != null) { TrapReceivedEvent(hostModel.Id, trapOid, entries.ToArray()); }

		lock (this.subscriptions)
		{
			// For example, with subscriptions for host 0 and host 7, a trap from host 7 reaches
			// both, and a trap from host 9 reaches only the first. The lock is held until all
			// sends finish.
			foreach (SubsriptionData data in this.subscriptions.Values)
			{
				uint hostId = data.host.Id;
				if (hostId == 0 || hostId == hostModel.Id)
				{
					// FilterEntries never returns null; an empty result means that subscriber gets
					// no event for this trap.
					var filteredEntries = FilterEntries(data, entries);
					if (filteredEntries != null && filteredEntries.Length > 0)
						FireEventSubscriptions(nameof(TrapReceivedEvent), data.subscriptionId, new object[] { data.subscriptionId, trapOid, filteredEntries.ToArray() }, data.session);
				}
			}
		}
	}

	/// <summary>Waits until the host's monitors of the settings' templates take the traps.</summary>
	internal void WaitForMonitors(SM.HostModel hostModel) => SS.ManagerObject.WaitForListeners(hostModel, Model.HostAssignmentsModel.TemplatesModel.Ids, () => TrapReceivedEvent);
	#endregion


	#region ReadSetFilter
	[ObjectInterface]
	public void ReadSetFilter(object sender, uint subscriptionId, SM.FilterModel filter)
	{
		SessionBase session = ((Sender)sender).Session;

		lock (this.subscriptions)
		{
			// A filter with an Id above 0 is passed through Copy with the stored filter of that
			// Id, if FiltersObject has one. This lookup runs even when the subscription id is
			// unknown.
			if (filter != null && filter.Id > 0)
			{
				SM.FilterModel item = SS.FiltersObject.Instance.dat.GetItem(filter.Id);
				if (item != null)
					filter.Copy(item);
			}

			if (this.subscriptions.ContainsKey(subscriptionId))
			{
				SubsriptionData data = this.subscriptions[subscriptionId];
				data.filter = filter;
				// A new executer is built on each call, so matching always uses the filter just
				// set.
				data.fe = new SM.FilterExecuter<SM.SnmpTrapEntry>(filter);
				Log(sender, Level.Information, $"{SM.Resources.RT_VIEWER_FILTER_UPDATED}  {SM.Resources.IP}: {session.Address}  {SM.Resources.HOST}: {data.host}  {SM.Resources.FILTER}: {filter}");
			}
		}
	}

	private SM.SnmpTrapEntry[] FilterEntries(SubsriptionData data, List<SM.SnmpTrapEntry> entries)
	{
		List<SM.SnmpTrapEntry> items = new List<SM.SnmpTrapEntry>();

		foreach (SM.SnmpTrapEntry entry in entries)
		{
			// A null filter or type None passes every entry. fe is consulted only otherwise, and
			// ReadSetFilter sets it together with filter.
			if (data.filter == null || data.filter.Type == SM.FilterTypes.None || data.fe.IsMatch(entry))
				items.Add(entry);
		}

		return items.ToArray();
	}
	#endregion


	#region Discover
	[ObjectInterface]
	public void Discover(object sender, SM.HostModel host)
	{
		try
		{
			this.LogEx(sender, Level.Information,
				SM.Resources.SNMP_DISCOVERING.AppendKvps(new Dictionary<string, object>{
					{SM.Resources.HOST, host.Name}}));

			// IPv4 addresses are tried in resolution order, and the first that succeeds ends the
			// method. For a host that is not enabled for v3, the first IPv4 address returns at
			// once without any SNMP request.
			foreach (System.Net.IPAddress ip in System.Net.Dns.GetHostAddresses(host.Name))
			{
				if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				{
					try
					{
						if (host.SnmpClientModel.Enabled && host.SnmpClientModel.Version == SM.SnmpVersionTypes.V3)
						{
							// Discovery request to the host's SNMP port (161 unless set), with the timeout
							// converted to milliseconds; for example, a Timeout of 5 gives 5000.
							string engineId = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).
								GetResponse((int)TimeSpan.FromSeconds(host.SnmpClientModel.Timeout).TotalMilliseconds, new IPEndPoint(ip, host.SnmpClientModel.Port)).
								Parameters.EngineId.ToHexString();

							this.LogEx(sender, Level.Information,
								SM.Resources.SNMP_DISCOVER_SUCCESS.AppendKvps(new Dictionary<string, object>{
									{SM.Resources.HOST, host.Name},
									{SM.Resources.IP, ip},
									{SM.Resources.DEVICE_ID, engineId}}));

							// The engine id is set on a copy, and the host is saved and reloaded
							// only when that leaves the copy dirty.
							SM.HostModel model = new SM.HostModel(host);
							model.SnmpClientModel.EngineId = engineId;
							
							if (model.IsDirty)
							{
								uint hostId = SS.HostsObject.Instance.Update(sender, model, false);
								host = SS.HostsObject.Instance.Get(hostId, true);
							}
						}

						this.server.InitializeUsersAsync().FireAndForget(this);
						return;
					}
					catch (Exception ex)
					{
						this.LogEx(sender, Level.Error,
							SM.Resources.SNMP_DISCOVER_V3_ERROR.AppendKvps(new Dictionary<string, object>
							{
								{SM.Resources.HOST, host.Name},
								{SM.Resources.IP, ip},
								{SM.Resources.ERROR, ex.Message }
							}));
					}
				}
			}
		}
		catch (Exception ex)
		{
			this.LogEx(sender, Level.Error,
				SM.Resources.SNMP_DISCOVER_V3_ERROR.AppendKvps(new Dictionary<string, object>
				{
					{SM.Resources.HOST, host.Name},
					{SM.Resources.ERROR, ex.Message }
				}));
		}
	}
	#endregion

	private void LogEx(object sender, Level level, string message)
	{
		this.Log(level, message);
		// Progress goes only to Sender callers; other callers are only logged.
		if (sender is Sender)
			FireCommandProgress((Sender)sender, level, message);
	}

	/// <summary>
	/// Holds the state of one subscription under its id. Traps are delivered to the stored session,
	/// and fe is built from filter in ReadSetFilter.
	/// </summary>
	private class SubsriptionData
	{
		public object session;
		public uint subscriptionId;
		public SM.HostModel host;
		public SM.FilterModel filter;
		public SM.FilterExecuter<SM.SnmpTrapEntry> fe;
	}
}
