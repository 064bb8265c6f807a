/*
 * Takes syslog entries from a UDP and a TCP server, queues them by host id, and every 200 ms a
 * background loop passes each host's batch to internal listeners and to remote subscriptions for
 * that host. Each subscription has its own priority flags and optional filter. Initialize builds
 * the settings and both servers and wires their events. PostInitialize starts the loop, and Close
 * signals both servers to stop. Subscriptions are indexed by id and by session, and both indexes
 * are guarded by the lock on subscriptions, so dropping a session removes all of its ids. Update
 * saves changed settings and restarts both servers in the background.
 */
using EvriVio;
using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Protocols;

public class SyslogServerObject : ObjectImplementationBase, ISyslogServerObject
{
	private const string OBJECT_NAME = "Syslog Service";
	private const string OBJECT_DESC = "Monitors syslog messages.";
	/// <summary>
	/// Set in the constructor, so it points at the most recently constructed object.
	/// </summary>
	public static SyslogServerObject Instance;
	/// <summary>
	/// Milliseconds to wait between dispatch passes.
	/// </summary>
	private const int NAGLES_INTERVAL = 200;
	/// <summary>
	/// Largest batch sent to one subscription in one pass. It is also the batch size at which the
	/// one-second throttle starts.
	/// </summary>
	private const int MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE = 100;

	/// <summary>
	/// Per-subscription state. LastCount and LastTime record the size and time of the last batch
	/// sent and drive the throttle in NaglesAlgorithm.
	/// </summary>
	class SubsriptionData
	{
		public Object session;
		public uint subscriptionId;
		public HostModel host;
		public FilterModel filter;
		public bool info;
		public bool warn;
		public bool crit;
		public FilterExecuter<SyslogEntry> fe;

		public int LastCount;
		public DateTime? LastTime;
	}

	public ServerManagerService.SyslogServerDat dat;

	private UdpSyslogServer udpServer;
	private TcpSyslogServer tcpServer;

	private readonly Dictionary<uint, SubsriptionData> subscriptions = new Dictionary<uint, SubsriptionData>();
	private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();

	public SyslogServerObject()
		: base("3EDE9FBA047A48BC9F57DCF854E23F15", OBJECT_NAME, OBJECT_DESC)
	{
		Instance = this;
	}

	public override void Initialize(Logger logger)
	{
		base.Initialize(logger);

		// The settings must exist before either server is built, because both servers take
		// dat.Model.
		this.dat = new SyslogServerDat();
		this.udpServer = new UdpSyslogServer(this.dat.Model);
		this.udpServer.OnSyslogEntriesReceived += OnSyslogEntriesReceived;
		this.udpServer.OnNewRemoteSyslogClient += OnNewRemoteSyslogClient;
		// Only the UDP server has its expiry event wired.
		this.udpServer.OnRemoteSyslogClientExpired += UdpServer_OnRemoteSyslogClientExpired;
		this.tcpServer = new TcpSyslogServer(this.dat.Model);
		this.tcpServer.OnSyslogEntriesReceived += OnSyslogEntriesReceived;
		this.tcpServer.OnNewRemoteSyslogClient += OnNewRemoteSyslogClient;
	}

	public override void PostInitialize()
	{
		base.PostInitialize();

		// The loop runs on a pool thread until cts reports cancellation.
		Task.Run(() => NaglesAlgorithm());
	}

	public override void Close()
	{
		base.Close();

		this.tcpServer.SignalStop();
		this.udpServer.SignalStop();
	}

	public SyslogServerModel Model { get { return this.dat.Model; } }

	public override void UnSubscribe(RemoteObjectAccessProtocolServer oap)
	{
		base.UnSubscribe(oap);

		lock (this.subscriptions)
		{
			if (this.sessionSubscriptionKeys.ContainsKey(oap.Session))
			{
				foreach (var subscriptionKey in this.sessionSubscriptionKeys[oap.Session])
				{
					this.subscriptions.Remove(subscriptionKey);
				}
				this.sessionSubscriptionKeys.Remove(oap.Session);
			}
		}
	}

	[ObjectInterface]
	public SyslogServerModel Read(object sender)
	{
		return this.dat.Model;
	}

	[ObjectInterface]
	public void Update(object sender, SyslogServerModel model)
	{
		// The incoming model is merged first. Saving, logging, restart and notification happen
		// only if the merge changed something.
		this.dat.Update(model);

		if (this.dat.IsDirty)
		{
			this.dat.Save();
			Log(sender, Level.INFO, Resources.SYSLOG_SERVER_UPDATED);

			// The restart is not awaited, so ItemUpdated can fire before the servers have rebound.
			this.RestartAsync().FireAndForget(null);

			ItemUpdated(model);
		}
	}

	/// <summary>
	/// Both servers are signalled before either is awaited, so they stop concurrently. Neither
	/// rebinds until both have stopped.
	/// </summary>
	private async Task RestartAsync()
	{
		this.udpServer.SignalStop();
		this.tcpServer.SignalStop();

		await this.udpServer.WaitForStop();
		await this.tcpServer.WaitForStop();

		this.udpServer.Bind();
		this.tcpServer.Bind();
	}

	[ObjectInterface]
	public SyslogServerStatsModel[] GetStats(object sender)
	{
		// Stats are returned with UDP first, then TCP.
		return new[] { this.udpServer.stats, this.tcpServer.stats };
	}

	[ObjectInterface]
	public void ClearCache(object sender)
	{
		// Only the UDP server's cache is cleared.
		this.udpServer.ClearCache();
		Log(sender, Level.INFO, Resources.DNS_CACHE_CLEARED);
	}

	[ObjectInterface]
	public void ReadSetFilter(object sender, uint subscriptionId, bool info, bool warn, bool crit, FilterModel filter)
	{
		var session = ((global::XPlatformShared.Protocols.Roap.Sender)sender).Session;

		lock (this.subscriptions)
		{
			// A filter with a positive Id is refreshed by copying the stored filter's values into
			// the passed object. If the Id is 0 or not found, the client's values are kept.
			if (filter != null && filter.Id > 0)
			{
				var read = FiltersObject.Instance.dat.GetItem(filter.Id);

				if (read != null)
				{
					filter.Copy(read);
				}
			}

			// An unknown subscription id is ignored, so SubscribeToSyslog must create the
			// subscription before its filter can be set.
			if (this.subscriptions.ContainsKey(subscriptionId))
			{
				var data = this.subscriptions[subscriptionId];
				data.filter = filter;
				data.fe = new FilterExecuter<SyslogEntry>(filter);
				data.info = info;
				data.warn = warn;
				data.crit = crit;
				Log(sender, Level.INFO, $"{Resources.RT_VIEWER_FILTER_UPDATED}  {Resources.IP}: {session.Address}  {Resources.HOST}: {data.host}  {Resources.FILTER}: {filter}");
			}
		}
	}

	[ObjectInterface]
	public void SubscribeToSyslog(object sender, uint subscriptionId, string host)
	{
		var session = ((global::XPlatformShared.Protocols.Roap.Sender)sender).Session;
		// An unknown host name gets a new HostModel that is used only by this subscription.
		var hostModel = HostsObject.Instance.dat.GetItem(host);

		if (hostModel == null)
		{
			hostModel = new HostModel(host);
		}

		lock (this.subscriptions)
		{
			SubsriptionData data;

			// Subscribing again with an existing id keeps its filter and flags and only replaces
			// the host.
			if (!this.subscriptions.ContainsKey(subscriptionId))
			{
				data = new SubsriptionData { subscriptionId = subscriptionId, session = session };
				this.subscriptions.Add(subscriptionId, data);
				List<uint> ids;

				if (this.sessionSubscriptionKeys.ContainsKey(session))
				{
					ids = this.sessionSubscriptionKeys[session];
				}
				else
				{
					ids = new List<uint>();
					this.sessionSubscriptionKeys.Add(session, ids);
				}

				// Keeps the session's id list free of duplicates.
				if (!ids.Contains(subscriptionId))
				{
					ids.Add(subscriptionId);
				}
			}
			else
			{
				data = this.subscriptions[subscriptionId];
			}

			data.host = hostModel;
			Log(sender, Level.INFO, Resources.SYSLOG_SERVER_SUBSCRIBED + "  " + Resources.HOST + ": " + host);
		}
	}

	[ObjectInterface]
	public void UnSubscribeFromSyslog(object sender, uint subscriptionId)
	{
		var session = ((global::XPlatformShared.Protocols.Roap.Sender)sender).Session;

		lock (this.subscriptions)
		{
			if (this.subscriptions.ContainsKey(subscriptionId))
			{
				var data = this.subscriptions[subscriptionId];
				this.subscriptions.Remove(subscriptionId);
				Log(sender, Level.INFO, $"{Resources.SYSLOG_SERVER_UNSUBSCRIBED}  {Resources.HOST}: {data.host}");
			}

			// The id is removed from the session list even when no subscription existed for it.
			if (this.sessionSubscriptionKeys.ContainsKey(session))
			{
				this.sessionSubscriptionKeys[session].Remove(subscriptionId);
			}
		}
	}

	[ObjectInterface]
	public event SyslogServerUpdatedEventDelegate ItemUpdatedEvent;

	private void ItemUpdated(SyslogServerModel model)
	{
		ItemUpdatedEvent?.Invoke(model);
		// Notifies in-process handlers first, then remote event subscribers.
		FireEventSubscriptions("ItemUpdatedEvent", new object[] { model }, null, false);
	}

	[ObjectInterface]
	public event SyslogEntriesReceivedEventDelegate EntriesReceivedEvent;

	/// <summary>
	/// Maps host id to pending entries. The first list received for a host becomes the queue entry
	/// itself, and later batches are appended to it until the loop clears the queue.
	/// </summary>
	private readonly Dictionary<uint, List<SyslogEntry>> queue = new Dictionary<uint, List<SyslogEntry>>();

	internal delegate void InternalSyslogEntriesReceivedEventDelegate(uint id, List<SyslogEntry> entries);
	internal event InternalSyslogEntriesReceivedEventDelegate InternalEntriesReceivedEvent;

	private void EntriesReceived(uint hostId, List<SyslogEntry> entries)
	{
		lock (this.queue)
		{
			if (this.queue.TryGetValue(hostId, out var list))
			{
				list.AddRange(entries);
			}
			else
			{
				this.queue.Add(hostId, entries);
			}
		}
	}

	private void OnSyslogEntriesReceived(uint hostId, List<SyslogEntry> entries)
	{
		EntriesReceived(hostId, entries);
	}

	/// <summary>Waits until the host's monitors of the settings' templates take the entries.</summary>
	internal void WaitForMonitors(HostModel hostModel) => ManagerObject.WaitForListeners(hostModel, Model.HostAssignmentsModel.TemplatesModel.Ids, () => InternalEntriesReceivedEvent);

	private void OnNewRemoteSyslogClient(HostModel hostModel)
	{
		HostsObject.Instance.ChildItemCreated(hostModel);
	}

	private void UdpServer_OnRemoteSyslogClientExpired(uint hostId)
	{
	}

	public bool Contains(HostModel hostModel)
	{
		return this.udpServer.Contains(hostModel) || this.tcpServer.Contains(hostModel);
	}

	/// <summary>
	/// Each pass holds the queue lock while it dispatches every host's batch and then clears the
	/// queue. Receivers therefore block during a pass, and the next pass starts only after the pass
	/// finishes plus NAGLES_INTERVAL.
	/// </summary>
	public async void NaglesAlgorithm()
	{
		try
		{
			if (Logger.Instance.LogDebug)
			{
				Log(Level.DEBUG, $"NaglesAlgorithm {Resources.STARTED}");
			}

			while (!this.cts.IsCancellationRequested)
			{
				try
				{
				lock (this.queue)
				{
					foreach (var kvpEntry in this.queue)
					{
						// Internal listeners get every host's unfiltered batch, whether or not any
						// subscription matches.
						this.InternalEntriesReceivedEvent?.Invoke(kvpEntry.Key, kvpEntry.Value);

						lock (this.subscriptions)
						{
							foreach (var data in this.subscriptions.Values)
							{
								// A subscription whose host Id is 0 receives entries from every
								// host.
								var subId = data.host.Id;

								if (subId != 0 && subId != kvpEntry.Key)
								{
									continue;
								}

								if (kvpEntry.Value.Count > 0)
								{
									// A subscription whose last batch held 100 or more entries
									// gets another only after more than a second has passed. For
									// example, if 100 were sent at 10:00:00.5, a pass at
									// 10:00:01.2 drops the batch with a warning and a pass at
									// 10:00:01.6 sends it.
									if (!data.LastTime.HasValue || data.LastCount < MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE ||
										data.LastTime.Value + TimeSpan.FromSeconds(1) < DateTime.Now)
									{
										var entries = FilterEntries(data, kvpEntry.Value);

										if (entries?.Length > 0)
										{
											if (entries.Length > MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE)
											{
												// Keeps the last 100 entries. With 250 entries, drop
												// is 150 and indices 150 to 249 are copied.
												var drop = entries.Length - MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE;
												var temp = new SyslogEntry[MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE];
												System.Array.Copy(entries, drop, temp, 0, MAX_SUBSCRIPTION_ENTRY_BATCH_SIZE);
												entries = temp;
												Log(Level.WARN, Resources.RT_ENTRIES_DROPPED.AppendKvps(new Dictionary<string, object> { { Resources.HOST, data.host }, { Resources.COUNT, drop } }));
											}

											// Sent only to the subscription's own session, tagged
											// with its id.
											FireEventSubscriptions("EntriesReceivedEvent", data.subscriptionId, new object[] { data.subscriptionId, entries }, data.session, false);
											data.LastCount = entries.Length;
											data.LastTime = DateTime.Now;
										}
									}
									else
									{
										Log(Level.WARN, Resources.RT_SUBSCRIPTION_DROPPED.AppendKvps(new Dictionary<string, object> { { Resources.HOST, data.host }, { Resources.COUNT, kvpEntry.Value.Count } }));
									}
								}
							}
						}
					}

					// Entries for hosts with no matching subscription are discarded here, after
					// the internal listeners have seen them.
					this.queue.Clear();
				}
				}
				catch (Exception ex)
				{
					Log(Level.ERROR, Resources.UNHANDLED_EXCEPTION, new Dictionary<string, object> { { Resources.MESSAGE, ex.Message }, { Resources.STACKTRACE, ex.StackTrace } });
					// A failed pass drops its entries as a finished pass does.
					lock (this.queue)
					{
						this.queue.Clear();
					}
				}

				await Task.Delay(NAGLES_INTERVAL);
			}

			if (Logger.Instance.LogDebug)
			{
				Log(Level.DEBUG, $"NaglesAlgorithm {Resources.STOPPED}");
			}
		}
		catch (Exception ex)
		{
			Log(Level.ERROR, Resources.UNHANDLED_EXCEPTION, new Dictionary<string, object> { { Resources.MESSAGE, ex.Message }, { Resources.STACKTRACE, ex.StackTrace } });
		}
	}

	/// <summary>
	/// Info and Debug entries need the info flag, Warn and Notice need warn, and Emergency, Alert,
	/// Critical and Error need crit. Any other priority skips this check. An entry then passes if
	/// there is no filter, the filter type is NONE, or fe matches it. If nothing passes, an empty
	/// array is returned.
	/// </summary>
	private SyslogEntry[] FilterEntries(SubsriptionData data, List<SyslogEntry> entries)
	{
		var list = new List<SyslogEntry>();

		foreach (var entry in entries)
		{
			switch (entry.Priority)
			{
				case Priority.Info:
				case Priority.Debug:
					if (!data.info) continue;
					break;
				case Priority.Warn:
				case Priority.Notice:
					if (!data.warn) continue;
					break;
				case Priority.Emergency:
				case Priority.Alert:
				case Priority.Critical:
				case Priority.Error:
					if (!data.crit) continue;
					break;
			}

			if (data.filter == null || data.filter.Type == FilterTypes.NONE || data.fe.IsMatch(entry))
			{
				list.Add(entry);
			}
		}

		return list.ToArray();
	}
}
