/*
 * Keeps the state of each host-and-template monitor and serves remote requests to run, cancel,
 * test, reset and inspect monitors, their alerts and their history. Monitor states are cached in a
 * two-level map keyed by host id and then template id. Running flags, schedule-exclusion states
 * and manual trigger suppression each live in their own map, guarded by a lock on that map, and
 * the two subscription maps share one lock. Status changes flow through OnRunningStateUpdated into
 * OnStateUpdated, which adds details to the status and pushes it to local handlers, remote
 * subscribers, the hosts object and the tray icon. History appends and server log lines go only to
 * subscriptions whose host and template ids match, while the remaining members query hosts over
 * WMI, performance counters, Docker, PowerShell and one-off monitor runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using ITALicensingShared;
using ServerManagerLibrary;
using ServerManagerService;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using System.Management;
using ServerManagerWindowsLibrary;
using XPlatformShared.Protocols.Roap;

	public class MonitorsObject : ObjectImplementationBase, IMonitorsObject, IExecutableObject
	{
		private const String OBJECT_NAME = "Monitors Object";
		private const String OBJECT_DESC = "Provides monitor control and history.";

		/// <summary>
		/// Set by the constructor, so it refers to the most recently constructed instance;
		/// DeleteState calls IsRunning through it when a deleted state is rescheduled.
		/// </summary>
		public static MonitorsObject Instance;
		/// <summary>
		/// Cached monitor states, keyed first by host id and then by template id.
		/// GetState(HostModel, TemplateModel) fills it on demand, GetState(uint, uint) only reads
		/// it, and DeleteState removes entries; every access locks this dictionary.
		/// </summary>
		private readonly Dictionary<uint, Dictionary<uint, BaseMonitorStateDat>> stateDats = new Dictionary<uint, Dictionary<uint, BaseMonitorStateDat>>();

		/// <summary>
		/// Holds an entry only while a monitor is running, so the presence of a key is the running
		/// flag read by IsRunning and by every status built here. The key packs the host id into
		/// the upper 32 bits and the template id into the lower 32: host 3 and template 7 give 3 ×
		/// 4294967296 + 7 = 12884901895.
		/// </summary>
		private readonly Dictionary<ulong, MonitorStatusModel> monitorStatuses = new Dictionary<ulong, MonitorStatusModel>();
		/// <summary>
		/// Schedule-exclusion state per monitor, keyed by the monitor model's HashCode;
		/// OnHostDeleted and OnTemplateDeleted treat the upper 32 bits of the key as the host id
		/// and the lower 32 bits as the template id when purging.
		/// </summary>
		private readonly Dictionary<ulong, DayTimeXState> monitorDayTimeXStates = new Dictionary<ulong, DayTimeXState>();

		/// <summary>
		/// Remote subscriptions by subscription id, each recording the session to notify and the
		/// host and template whose history and server log it follows.
		/// </summary>
		private readonly Dictionary<uint, SubsriptionData> subscriptions = new Dictionary<uint, SubsriptionData>();
		/// <summary>
		/// Reverse index from a session to the subscription ids it created, so the session-level
		/// UnSubscribe can drop all of them at once; it is guarded by the lock on subscriptions
		/// rather than by its own.
		/// </summary>
		private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();

		/// <summary>
		/// Manual duplicate-trigger suppression per monitor, keyed by the monitor model's HashCode;
		/// SetTriggerSuppression adds or replaces entries and QueryManualSuppression removes them
		/// once they lapse or are switched off.
		/// </summary>
		private readonly Dictionary<ulong, MonitorActionRulesModel> manualSuppression = new Dictionary<ulong, MonitorActionRulesModel>();

		public MonitorsObject() : base("CD56E278DCDF43A692AD9E20C383F192", OBJECT_NAME, OBJECT_DESC)
		{
			MonitorsObject.Instance = this;
		}

		/// <summary>
		/// Overrides the base cleanup for a protocol connection. After the base call it removes
		/// every subscription the connection's session registered through Subscribe, then the
		/// session's entry in the index. Ids already removed by UnSubscribe may still be listed
		/// there; Dictionary.Remove returns false for those and nothing else happens.
		/// </summary>
		public override void UnSubscribe(RemoteObjectAccessProtocolServer oap)
		{
			base.UnSubscribe(oap);
			lock (subscriptions)
			{
				if (sessionSubscriptionKeys.ContainsKey(oap.Session))
				{
					foreach (uint key in sessionSubscriptionKeys[oap.Session])
					{
						subscriptions.Remove(key);
					}
					sessionSubscriptionKeys.Remove(oap.Session);
				}
			}
		}

		/// <summary>
		/// Returns the monitor's schedule-exclusion state and creates an empty DayTimeXState on the
		/// first request, so callers always get an object. Later calls return the same instance
		/// until ResetState or a host or template deletion removes it.
		/// </summary>
		public DayTimeXState GetDayTimeXState(BaseMonitor monitor)
		{
			ulong hostTemplateId = monitor.Model.HashCode;
			lock (monitorDayTimeXStates)
			{
				if (!monitorDayTimeXStates.ContainsKey(hostTemplateId))
				{
					monitorDayTimeXStates.Add(hostTemplateId, new DayTimeXState());
				}
				return monitorDayTimeXStates[hostTemplateId];
			}
		}

		/// <summary>
		/// Purges the schedule-exclusion states of every monitor on the deleted host. Keys are
		/// collected first and removed afterwards, because a Dictionary cannot be changed while its
		/// Keys collection is being enumerated; the list is allocated only when a key matches.
		/// </summary>
		public void OnHostDeleted(HostModel model)
		{
			lock (monitorDayTimeXStates)
			{
				List<ulong> removeKeys = null;
				foreach (ulong key in monitorDayTimeXStates.Keys)
				{
					// The host id sits in the upper 32 bits: key 12884901895 shifted right by 32
					// gives 3, so it matches host 3.
					if (key >> 32 == model.Id)
					{
						if (removeKeys == null)
						{
							removeKeys = new List<ulong>();
						}
						removeKeys.Add(key);
					}
				}
				if (removeKeys != null)
				{
					foreach (ulong key in removeKeys)
					{
						monitorDayTimeXStates.Remove(key);
					}
				}
			}
		}

		/// <summary>
		/// Counterpart of OnHostDeleted for a deleted template, using the same pass that collects
		/// keys first and removes them afterwards.
		/// </summary>
		public void OnTemplateDeleted(TemplateModel model)
		{
			lock (monitorDayTimeXStates)
			{
				List<ulong> removeKeys = null;
				foreach (ulong key in monitorDayTimeXStates.Keys)
				{
					// Masking with uint.MaxValue keeps the lower 32 bits: 12884901895 & 4294967295
					// is 7, which matches template 7.
					if ((uint)(key & uint.MaxValue) == model.Id)
					{
						if (removeKeys == null)
						{
							removeKeys = new List<ulong>();
						}
						removeKeys.Add(key);
					}
				}
				if (removeKeys != null)
				{
					foreach (ulong key in removeKeys)
					{
						monitorDayTimeXStates.Remove(key);
					}
				}
			}
		}

		private HostModel GetHostModel(uint id)
		{
			return HostsObject.Instance.Get(id);
		}

		private TemplateModel GetTemplateModel(uint id)
		{
			return TemplatesObject.Instance.Get(id);
		}

		/// <summary>
		/// Runs one monitor on request. Like every keyIds member here, index 0 is the host id and
		/// index 1 the template id. The sender is passed on as a Sender, or as null when it is of
		/// another type, and exceptions from the run reach the caller.
		/// </summary>
		[ObjectInterface]
		public void Execute(object sender, uint[] keyIds)
		{
			HostModel hostModel = this.GetHostModel(keyIds[0]);
			TemplateModel templateModel = this.GetTemplateModel(keyIds[1]);
			ManagerObject.Instance.ExecuteMonitor(sender as Sender, hostModel, templateModel);
		}

		/// <summary>
		/// Runs every enabled template in the host's assigned template tree against that host. Each
		/// run has its own try, so a failing template is logged and the remaining ones still run.
		/// </summary>
		[ObjectInterface]
		public void ExecuteAllHostTemplates(object sender, uint hostId)
		{
			HostModel model = this.GetHostModel(hostId);
			foreach (TemplateModel templateModel in HostsObject.Instance.GetAssignedTemplateTree(model))
			{
				if (templateModel.Enabled)
				{
					try
					{
						ManagerObject.Instance.ExecuteMonitor(sender as Sender, model, templateModel);
					}
					catch (Exception e)
					{
						Log(e);
					}
				}
			}
		}

		/// <summary>
		/// Mirror of ExecuteAllHostTemplates: runs the template against each enabled host in its
		/// assigned host tree, logging and skipping failures.
		/// </summary>
		[ObjectInterface]
		public void ExecuteAllTemplateHosts(object sender, uint templateId)
		{
			TemplateModel templateModel = this.GetTemplateModel(templateId);
			foreach (HostModel hostModel in TemplatesObject.Instance.GetAssignedHostTree(templateModel))
			{
				if (hostModel.Enabled)
				{
					try
					{
						ManagerObject.Instance.ExecuteMonitor(sender as Sender, hostModel, templateModel);
					}
					catch (Exception e)
					{
						Log(e);
					}
				}
			}
		}

		/// <summary>
		/// Expands a group into monitor runs. A host group runs all enabled templates of each
		/// enabled member host, and a template group runs each enabled member template on all of
		/// its enabled hosts. A group of any other type does nothing, and failures of single runs
		/// are logged inside the called methods.
		/// </summary>
		[ObjectInterface]
		public void ExecuteAllMonitors(object sender, uint groupId)
		{
			GroupModel groupModel = GroupsObject.Instance.Get(groupId);
			switch (groupModel.Type)
			{
				case ExplorerObjectTypes.HostGroup:
					foreach (HostModel hostModel in HostsObject.Instance.GetAssignedHostGroupHosts(groupModel))
					{
						if (hostModel.Enabled)
						{
							this.ExecuteAllHostTemplates(sender, hostModel.Id);
						}
					}
					break;
				case ExplorerObjectTypes.TemplateGroup:
					foreach (TemplateModel templateModel in HostsObject.Instance.GetAssignedTemplateGroupTemplates(groupModel))
					{
						if (templateModel.Enabled)
						{
							this.ExecuteAllTemplateHosts(sender, templateModel.Id);
						}
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Logs the cancel request with the host and template, then asks the manager to cancel that
		/// monitor.
		/// </summary>
		[ObjectInterface]
		public void Cancel(object sender, uint[] keyIds)
		{
			HostModel hostModel = this.GetHostModel(keyIds[0]);
			TemplateModel templateModel = this.GetTemplateModel(keyIds[1]);
			Log(sender, Level.Information, String.Format("{0} | {1} - {2}", hostModel, templateModel, Resources.CANCELING));
			ManagerObject.Instance.CancelMonitor(sender, hostModel, templateModel);
		}

		/// <summary>
		/// Runs a template once against a host, waits for the result and reports it to the caller
		/// as command progress. Agent templates throw before the try, so that exception reaches the
		/// caller. Any later failure is reported to the sender, logged, and turned into a false
		/// return.
		/// </summary>
		[ObjectInterface]
		public async Task<bool> Test(object sender, uint hostId, TemplateModel templateModel, bool verbose)
		{
			if (templateModel.IsAgentTemplate)
			{
				throw new Exception(Resources.TEMPLATE_AGENT_MANUAL_EXECUTION_ERROR);
			}

			Sender s = sender as Sender;
			try
			{
				// Templates that support scanning are copied first, and the schedule id is cleared
				// on the copy.
				if (templateModel.SupportsScan)
				{
					templateModel = new TemplateModel(templateModel);
					templateModel.SchedulesModel.ScheduleId = 0;
				}
				// GetState(HostModel, TemplateModel) does not cache a state for template id 0. For
				// templates that were not copied above, the id is set on the passed model itself.
				templateModel.Id = 0;
				SResultModel srm = await ManagerObject.Instance.ExecuteMonitorAndWait(sender, hostId, templateModel, verbose);
				if (s != null)
				{
					// The result state is mapped to a log level, so the caller sees the test
					// outcome at the matching severity, followed by the result's display message.
					FireCommandProgress(s, MonitorStatesHelper.MapToLevel(srm.State), Resources.TEST_RESULTS + "\r\n" + srm.DisplayMessage, 0);
				}
				return true;
			}
			catch (Exception e)
			{
				if (s != null)
				{
					FireCommandProgress(s, Level.Error, e.Message, 0);
				}
				Log(sender, Level.Error, e.Message);
				return false;
			}
		}

		public void ClearAlert(object sender, uint hostId, uint templateId)
		{
			this.ClearAlert(sender, new uint[] { hostId, templateId });
		}

		/// <summary>
		/// Clears a raised alert at a user's request. Nothing happens when the monitor has no state
		/// or its state is Warning or lower in ResultState order. Otherwise the state stays locked
		/// while the clear is recorded with the previous state, the time and the user, logged to
		/// history and pushed to the UI, and the monitor is rescheduled when its template has an
		/// error schedule. The sender must be a Sender, because the cast throws for any other type.
		/// </summary>
		[ObjectInterface]
		public void ClearAlert(object sender, uint[] keyIds)
		{
			Sender s = (Sender)sender;
			var hostModel = HostsObject.Instance.Get(keyIds[0]);
			var templateModel = TemplatesObject.Instance.Get(keyIds[1]);
			BaseMonitorStateDat stateDat = this.GetState(hostModel, templateModel);

			if (stateDat == null)
			{
				return;
			}
			else if (stateDat.MonitorState <= ResultState.Warning)
			{
				return;
			}
			else
			{
				var isLocked = stateDat.Lock();
				// Lock returning false means another operation holds this state, so the clear is
				// refused with an already-running error instead of waiting.
				if (!isLocked)
				{
					throw new Exception($"{Resources.CLEAR_ALERT_ERROR}  {Resources.HOST}: {hostModel}  {Resources.TEMPLATE}: {templateModel}  {Resources.ERROR}: {Resources.ALREADY_RUNNING}");
				}
				else
				{
					try
					{
						var kvps = new Dictionary<string, object>();
						// The state is read before ClearAlertState runs, so the recorded line
						// names the state that was cleared.
						kvps.Add(Resources.STATE, stateDat.SResultModel.State);
						kvps.Add(Resources.TIME, DateTime.Now);
						kvps.Add(Resources.USER, s.Session.UserName);
						string line = kvps.ToLine();

						SResultModel resultModel = stateDat.ClearAlertState($"{Resources.CLEAR_ALERT_USER_SUCCESS}  {line}");
						// A new monitor object is built here only to log to its history and to
						// identify the monitor in the status update.
						var monitor = MonitorFactory.Create(hostModel, templateModel, DateTime.Now, this);
						this.LogHistoryAndNotifyUIAlertCleared(monitor, resultModel);

						// When the template has an error schedule, the next run time is
						// recalculated through SchedulesObject from the last execution time, or
						// from now if the monitor never ran.
						if (templateModel.SchedulesModel.ErrorScheduleId > 0)
						{
							SchedulesObject.Instance.ReSchedule(stateDat.LastTimeExecuted ?? DateTime.Now, templateModel);
						}
					}
					finally
					{
						// The finally releases the state lock even when clearing, logging or
						// rescheduling throws.
						stateDat.UnLock();
					}
				}
			}
		}

		/// <summary>
		/// Clears one item of a collection monitor, selected by key and subKey. Only collection
		/// states can clear single items. For any other state the finally releases the lock and the
		/// whole alert is cleared through ClearAlert, which repeats the checks and takes the lock
		/// again. When the item clear returns no result, nothing is logged or broadcast.
		/// </summary>
		[ObjectInterface]
		public void ClearItemAlert(object sender, uint hostId, uint templateId, string key, string subKey)
		{
			Sender s = (Sender)sender;
			var hostModel = this.GetHostModel(hostId);
			var templateModel = this.GetTemplateModel(templateId);
			BaseMonitorStateDat stateDat = this.GetState(hostModel, templateModel);

			if (stateDat == null)
			{
				return;
			}
			else if (stateDat.MonitorState <= ResultState.Warning)
			{
				return;
			}
			else
			{
				var isLocked = stateDat.Lock();
				if (!isLocked)
				{
					throw new Exception($"{Resources.CLEAR_ALERT_ERROR}  {Resources.HOST}: {hostModel}  {Resources.TEMPLATE}: {templateModel}  {Resources.ERROR}: {Resources.ALREADY_RUNNING}");
				}
				else
				{
					try
					{
						if (stateDat is BaseCollectionMonitorStateDat collectionsStateDat)
						{
							var kvps = new Dictionary<string, object>();
							kvps.Add(Resources.STATE, stateDat.SResultModel.State);
							kvps.Add(Resources.TIME, DateTime.Now);
							kvps.Add(Resources.USER, s.Session.UserName);
							string line = kvps.ToLine();
							SResultModel resultModel = collectionsStateDat.ClearAlertState(key, subKey, $"{Resources.CLEAR_ALERT_USER_SUCCESS}  {line}");
							if (resultModel != null)
							{
								var monitor = MonitorFactory.Create(hostModel, templateModel, DateTime.Now, this);
								// History gets the item's result, while the status pushed to the
								// UI carries the monitor's overall result.
								this.LogHistoryAndNotifyUIAlertCleared(monitor, stateDat.SResultModel, resultModel);
							}

							// Returning from inside the try still runs the finally, so the lock is
							// released before leaving and the ClearAlert call below is skipped.
							return;
						}
					}
					finally
					{
						stateDat.UnLock();
					}

					// Reached only for states that are not collection states, after the finally
					// has released the lock that ClearAlert takes again.
					ClearAlert(sender, hostId, templateId);
				}
			}
		}

		/// <summary>
		/// Clears a monitor's alert without a user, for automatic clearing. It does not take the
		/// state lock or check the current state level. It records when the alert was last
		/// triggered, along with the previous state and the current time. A null result from
		/// ClearAlertState is neither logged nor broadcast.
		/// </summary>
		public void AutoClearAlert(BaseMonitor monitor, DateTime triggerTime)
		{
			var stateDat = monitor.State as BaseMonitorStateDat;
			if (stateDat != null)
			{
				var kvps = new Dictionary<string, object>();
				kvps.Add(Resources.STATE, stateDat.SResultModel.State);
				kvps.Add(Resources.STATUS_LAST_TRIGGERED_AT, triggerTime);
				kvps.Add(Resources.TIME, DateTime.Now);
				string line = kvps.ToLine();
				SResultModel resultModel = stateDat.ClearAlertState($"{Resources.CLEAR_ALERT_AUTO_SUCCESS}  {line}");
				if (resultModel != null)
				{
					this.LogHistoryAndNotifyUIAlertCleared(monitor, resultModel);
				}
			}
		}

		/// <summary>
		/// Item-level counterpart of AutoClearAlert; states that are not collection states are
		/// ignored.
		/// </summary>
		public void AutoClearItemAlert(BaseMonitor monitor, string key, string subKey, DateTime triggerTime)
		{
			var stateDat = monitor.State as BaseCollectionMonitorStateDat;
			if (stateDat != null)
			{
				var kvps = new Dictionary<string, object>();
				kvps.Add(Resources.STATE, stateDat.SResultModel.State);
				kvps.Add(Resources.STATUS_LAST_TRIGGERED_AT, triggerTime);
				kvps.Add(Resources.TIME, DateTime.Now);
				string line = kvps.ToLine();
				SResultModel resultModel = stateDat.ClearAlertState(key, subKey, $"{Resources.CLEAR_ALERT_AUTO_SUCCESS}  {line}");
				if (resultModel != null)
				{
					this.LogHistoryAndNotifyUIAlertCleared(monitor, resultModel);
				}
			}
		}

		/// <summary>
		/// Registers a remote subscription to one monitor's history and server log, or points an
		/// existing one at another monitor. A new id is stored with the caller's session and added
		/// to that session's index. An existing id keeps its session and index entry, and only its
		/// host, template and id fields are overwritten. A sender that is not a Sender gives null
		/// here, and reading Session then throws.
		/// </summary>
		[ObjectInterface]
		public void Subscribe(object sender, uint subscriptionId, uint[] keyIds)
		{
			uint hostId = keyIds[0];
			uint templateId = keyIds[1];
			SessionBase session = (sender as Sender).Session;
			lock (subscriptions)
			{
				SubsriptionData subscriptionData;
				if (!subscriptions.ContainsKey(subscriptionId))
				{
					subscriptionData = new SubsriptionData() { session = session };
					subscriptions.Add(subscriptionId, subscriptionData);
					List<uint> subscriptionsKeys;
					if (sessionSubscriptionKeys.ContainsKey(session))
					{
						subscriptionsKeys = sessionSubscriptionKeys[session];
					}
					else
					{
						subscriptionsKeys = new List<uint>();
						sessionSubscriptionKeys.Add(session, subscriptionsKeys);
					}
					subscriptionsKeys.Add(subscriptionId);
				}
				else
				{
					subscriptionData = subscriptions[subscriptionId];
				}
				subscriptionData.hostId = hostId;
				subscriptionData.templateId = templateId;
				subscriptionData.subscriptionId = subscriptionId;
				if (Logger.Instance.LogDebug)
				{
					Log(sender, Level.None, String.Format("Added subscription.  HostId: {0}  TemplateId: {1}  SubscriptionId: {2}", hostId, templateId, subscriptionId));
				}
			}
		}

		/// <summary>
		/// Drops the subscription and its event registration. The id stays in the session's index
		/// until the session-level UnSubscribe runs, where removing an absent key has no effect.
		/// </summary>
		[ObjectInterface]
		public void UnSubscribe(object sender, uint subscriptionId)
		{
			lock (subscriptions)
			{
				subscriptions.Remove(subscriptionId);
			}
			this.UnSubscribeFromEvent(subscriptionId);
			if (Logger.Instance.LogDebug)
			{
				Log(sender, Level.None, String.Format("Unsubscribed.  SubscriptionId: {0}", subscriptionId));
			}
		}

		public SResultModel[] GetHistory(object sender, uint hostId, uint templateId, bool showDebug, bool showInfo, bool showNotice, bool showCritical, bool showError, int maxCount)
		{
			return this.GetHistory(sender, new uint[] { hostId, templateId }, showDebug, showInfo, showNotice, showCritical, showError, maxCount);
		}

		/// <summary>
		/// Reads up to maxCount history entries for the monitor, filtered by the five level flags,
		/// through a HistoryFileSystem built for the host and template.
		/// </summary>
		[ObjectInterface]
		public SResultModel[] GetHistory(object sender, uint[] keyIds, bool showDebug, bool showInfo, bool showNotice, bool showCritical, bool showError, int maxCount)
		{
			var hostModel = this.GetHostModel(keyIds[0]);
			var templateModel = this.GetTemplateModel(keyIds[1]);
			Log(sender, Level.Information, Resources.HISTORY_READING, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.TEMPLATE, templateModel }, { Resources.COUNT, maxCount } });
			var fs = HistoryFileSystem.CreateInstance(new MonitorModel(hostModel, templateModel), this);
			return fs.GetHistory(showDebug, showInfo, showNotice, showCritical, showError, maxCount).ToArray();
		}

		/// <summary>
		/// Serves one page of monitor history as a table. Only XEntriesPerPage paging is handled:
		/// LastXEntries throws NotImplementedException, and any other page type returns null. The
		/// sender must be a Sender because of the cast.
		/// </summary>
		[ObjectInterface]
		public TableReadResponse GetHistoryTable(object sender, uint[] keyIds, HistoryReaderParams readerParams)
		{
			var s = (Sender)sender;
			var hostModel = this.GetHostModel(keyIds[0]);
			var templateModel = this.GetTemplateModel(keyIds[1]);
			string message = Resources.HISTORY_READING;
			var kvps = new Dictionary<string, object>();
			kvps.Add(Resources.HOST, hostModel);
			kvps.Add(Resources.TEMPLATE, templateModel);
			message = message.AppendKvps(kvps);
			Log(sender, Level.Information, $"{message} {readerParams}");
			switch (readerParams.PageType)
			{
				case LogViewerPageTypes.LastXEntries:
					throw new NotImplementedException();
				case LogViewerPageTypes.XEntriesPerPage:
					return this.ReadEntriesPerPage(s, hostModel, templateModel, readerParams);
			}
			return null;
		}

		/// <summary>
		/// Reads the requested page. When level filtering leaves fewer than XPerPage rows and
		/// AutoAdvance is set, it keeps reading the following pages into the same list until the
		/// list is full or the next start passes the total entry count. With XPerPage 20, a start
		/// of 1 and 12 rows kept, it next reads from 21, then 41, and so on. MoveToPage is advanced
		/// on the caller's params object. LatestPosition comes from the first read, OldestPosition
		/// and TotalEntryCount from the last, and FilteredCount is summed over all reads.
		/// </summary>
		private TableReadResponse ReadEntriesPerPage(Sender s, HostModel h, TemplateModel t, HistoryReaderParams d)
		{
			TableReadResponse readResponse = new TableReadResponse();
			List<SResultModel> items = new List<SResultModel>();
			this.ReadEntriesPerPage(s, h, t, d, readResponse, items);
			if (items != null)
			{
				// perhaps there are not enough items because of filtering.
				if (items.Count < d.XPerPage && d.AutoAdvance)
				{
					while (items.Count < d.XPerPage)
					{
						d.MoveToPage = d.MoveToPage + d.XPerPage;
						if (d.MoveToPage > readResponse.TotalEntryCount)
						{
							break;
						}
						// StartDate is cleared before each extra read. With no level selected, the
						// inner read sets it back to a zero-tick date; with levels selected, a
						// non-null StartDate would throw.
						d.StartDate = null;
						TableReadResponse response2 = new TableReadResponse();
						this.ReadEntriesPerPage(s, h, t, d, response2, items);
						readResponse.OldestPosition = response2.OldestPosition;
						readResponse.FilteredCount += response2.FilteredCount;
						readResponse.TotalEntryCount = response2.TotalEntryCount;
					}
				}
			}
			readResponse.DataTable = this.CreateDataTableFromEntries(h, t, items);
			return readResponse;
		}

		/// <summary>
		/// Builds a table named "host/template" from the entries, with its columns taken from the
		/// template's CollectionKey.
		/// </summary>
		private DataTableEx CreateDataTableFromEntries(HostModel h, TemplateModel t, List<SResultModel> entries)
		{
			var templateColumns = SResultModel.ColumnModels(t.CollectionKey);
			return ServerManagerService.DataTableExtensions.CreateTableFromRows(string.Format("{0}/{1}", h, t), templateColumns, entries);
		}

		/// <summary>
		/// Reads one page of history into itemsToAdd and fills the response with positions and
		/// counts. The page starts at d.MoveToPage and spans d.XPerPage entries, and the file
		/// system is closed in a finally even when the range read throws. Entries whose level is
		/// not selected count as filtered. Adding stops once the shared list holds XPerPage items,
		/// so the later pages of an auto-advance only top it up.
		/// </summary>
		private void ReadEntriesPerPage(Sender s, HostModel h, TemplateModel t, HistoryReaderParams d, BaseReadResponse response, List<SResultModel> itemsToAdd)
		{
			HistoryFileSystem fs;
			List<SResultModel> entries;
			int totalEntryCount;
			int readFrom, nextPosition, entriesFiltered;
			bool cleared = true;

			readFrom = 1;

			// When no level is selected, everything is shown: the start date is set to a zero-tick
			// date, which passes the check below, and reading starts at the requested position.
			var hasLevels = d.ShowDebug || d.ShowInfo || d.ShowNotice || d.ShowCritical || d.ShowError;
			if (!hasLevels)
			{
				d.StartDate = (DateTime?)(new DateTime());
			}
			else
			{
				if (d.StartDate != null)
				{
					throw new NotImplementedException();
				}
			}

			fs = HistoryFileSystem.CreateInstance(new MonitorModel(h, t), this);
			fs.Open();
			try
			{
				// Only a null or zero-tick start date is handled; a real start date throws.
				if (d.StartDate != null && d.StartDate.Value.Ticks > 0)
				{
					throw new NotImplementedException();
				}
				readFrom = d.MoveToPage;
				entries = fs.GetRange(d.MoveToPage, d.XPerPage, out totalEntryCount);
			}
			finally
			{
				fs.Close();
			}
			var lastX = 0;
			entriesFiltered = 0;
			foreach (SResultModel srm in entries)
			{
				if (itemsToAdd.Count >= d.XPerPage)
				{
					break;
				}
				bool added = false;
				var level = srm.State.ToLevel();
				// Levels map onto the five flags in groups: Error alone, Critical with Emergent,
				// Notice alone, Information with Debug, and None with Alert under ShowDebug. With
				// no flag set, every entry passes.
				if (!hasLevels || (d.ShowError && level == Level.Error) || (d.ShowCritical && (level == Level.Critical || level == Level.Emergent)) || (d.ShowNotice && level == Level.Notice) || (d.ShowInfo && (level == Level.Information || level == Level.Debug)) || (d.ShowDebug && (level == Level.None || level == Level.Alert)))
				{
					if (d.FilterModel == null)
					{
						itemsToAdd.Add(srm);
						added = true;
					}
					else
					{
						throw new NotImplementedException();
					}
				}
				if (!added)
				{
					entriesFiltered++;
				}
				// lastX counts the entries examined, including filtered ones, but not the entries
				// left after the list filled up.
				lastX++;
			}
			// lastX becomes the offset of the last examined entry: examining 20 entries from
			// position 1 gives nextPosition 1 + 19 = 20, which OldestPosition then caps at the
			// total count.
			if (lastX > 0)
			{
				lastX--;
			}
			nextPosition = readFrom + lastX;

			response.State = LogReaderStates.ReadingForward;
			response.LatestPosition = readFrom;
			response.OldestPosition = Math.Min(nextPosition, totalEntryCount);
			response.Clear = cleared;
			response.AutoAdvance = d.AutoAdvance;
			response.TotalEntryCount = totalEntryCount;
			response.FilteredCount = entriesFiltered;
		}

		/// <summary>
		/// Returns the monitor's history within the given date range.
		/// </summary>
		[ObjectInterface]
		public SResultModel[] GetHistoryRange(object sender, uint[] keyIds, DateCriteriaModel dtModel)
		{
			var hostModel = this.GetHostModel(keyIds[0]);
			var templateModel = this.GetTemplateModel(keyIds[1]);
			Log(sender, Level.Information, Resources.HISTORY_READING, new Dictionary<string, object> { { Resources.HOST, hostModel }, { Resources.TEMPLATE, templateModel }, { Resources.RANGE, dtModel } });
			var fs = HistoryFileSystem.CreateInstance(new MonitorModel(hostModel, templateModel), this);
			return fs.GetHistory(dtModel).ToArray();
		}

		/// <summary>
		/// Returns the history of the item selected by key within the date range.
		/// </summary>
		[ObjectInterface]
		public SResultModel[] GetItemHistoryRange(object sender, uint[] keyIds, string key, DateCriteriaModel dtModel)
		{
			var hostModel = this.GetHostModel(keyIds[0]);
			var templateModel = this.GetTemplateModel(keyIds[1]);
			Log(sender, Level.Information, Resources.HISTORY_READING,
				new Dictionary<string, object> {
					{ Resources.HOST, hostModel },
					{ Resources.TEMPLATE, templateModel },
					{ Resources.KEY, key },
					{ Resources.RANGE, dtModel }
				});
			var fs = HistoryFileSystem.CreateInstance(new MonitorModel(hostModel, templateModel), this);
			return fs.GetHistory(key, dtModel).ToArray();
		}

		public void ClearHistory(object sender, uint hostId, uint templateId)
		{
			this.ClearHistory(sender, new uint[] { hostId, templateId });
		}

		/// <summary>
		/// Erases the monitor's history files and records a Notice in the server log naming the
		/// host and template; subscribers are not notified.
		/// </summary>
		[ObjectInterface]
		public void ClearHistory(object sender, uint[] keyIds)
		{
			var hostModel = HostsObject.Instance.Get(keyIds[0]);
			var templateModel = TemplatesObject.Instance.Get(keyIds[1]);
			var fs = HistoryFileSystem.CreateInstance(new MonitorModel(hostModel, templateModel), this);
			fs.Clear();
			Log(sender, Level.Notice, $"{Resources.HISTORY_CLEARED}  {Resources.HOST}: {hostModel}  {Resources.TEMPLATE}: {templateModel}");
		}

		/// <summary>
		/// Same cleanup as UnSubscribe(sender, subscriptionId), with a history-specific debug line.
		/// </summary>
		[ObjectInterface]
		public void UnSubscribeFromHistory(object sender, uint subscriptionId)
		{
			lock (subscriptions)
			{
				subscriptions.Remove(subscriptionId);
			}
			UnSubscribeFromEvent(subscriptionId);
			if (Logger.Instance.LogDebug)
			{
				Log(sender, Level.None, String.Format("Unsubscribed from history.  SubscriptionId: {0}", subscriptionId));
			}
		}

		/// <summary>
		/// Remote event carrying new history results; OnHistoryAppended fires it by name for each
		/// matching subscription rather than invoking it directly.
		/// </summary>
		[ObjectInterface]
		public event HistoryAppendedEventDelegate HistoryAppendedEvent;
		public void OnHistoryAppended(uint hostId, uint templateId, SResultModel result)
		{
			this.OnHistoryAppended(hostId, templateId, new SResultModel[] { result });
		}

		/// <summary>
		/// Sends the results to every subscription whose host and template ids both match, each
		/// through that subscription's own session and id. The subscriptions lock is held while
		/// sending, so Subscribe and UnSubscribe wait until all matching subscribers have been sent
		/// to.
		/// </summary>
		public void OnHistoryAppended(uint hostId, uint templateId, SResultModel[] results)
		{
			lock (subscriptions)
			{
				foreach (var subscription in subscriptions.Values)
				{
					if (subscription.hostId == hostId && subscription.templateId == templateId)
					{
						FireEventSubscriptions("HistoryAppendedEvent", subscription.subscriptionId, new object[] { results }, subscription.session);
					}
				}
			}
		}

		/// <summary>
		/// Logs the cleared result to the monitor's history and broadcasts a status built from it,
		/// keeping the current running flag and the state's last and next run times. A null result
		/// does nothing, matching the null results ClearAlertState can give.
		/// </summary>
		private void LogHistoryAndNotifyUIAlertCleared(BaseMonitor monitor, SResultModel srm)
		{
			if (srm != null)
			{
				monitor.LogToHistory(srm);
				var key = ((ulong)monitor.Host.Id << 32) | (ulong)monitor.Template.Id;
				lock (monitorStatuses)
				{
					// The running check and the update share the monitorStatuses lock, so a
					// concurrent OnRunningStateUpdated cannot change the flag in between;
					// OnRunningStateUpdated re-enters the same lock on this thread.
					var status = new MonitorStatusModel(monitorStatuses.ContainsKey(key), srm,
						monitor.State.LastTimeExecuted, monitor.State.NextTimeToExecute);
					this.OnRunningStateUpdated(monitor.Host.Id, monitor.Template.Id, status);
				}
			}
		}

		/// <summary>
		/// Variant for item clears: history gets the item result, while the broadcast status
		/// carries the monitor's overall result srm. There is no null check here; ClearItemAlert
		/// calls it only with a non-null item result.
		/// </summary>
		private void LogHistoryAndNotifyUIAlertCleared(BaseMonitor monitor, SResultModel srm, SResultModel itemResultModel)
		{
			monitor.LogToHistory(itemResultModel);

			var key = ((ulong)monitor.Host.Id << 32) | (ulong)monitor.Template.Id;
			lock (monitorStatuses)
			{
				var status = new MonitorStatusModel(monitorStatuses.ContainsKey(key), srm,
					monitor.State.LastTimeExecuted, monitor.State.NextTimeToExecute);
				this.OnRunningStateUpdated(monitor.Host.Id, monitor.Template.Id, status);
			}
		}

		/// <summary>
		/// Wraps a plain result in an SResultModel before appending.
		/// </summary>
		public void AppendHistory(HostModel h, TemplateModel t, BaseResultModel rm) => AppendHistory(h, t, new SResultModel(rm));

		/// <summary>
		/// Appends the result to the monitor's history files, then notifies subscribers. For a
		/// collection result with items, subscribers get the item results instead of the parent; an
		/// empty collection is sent as the parent itself.
		/// </summary>
		public void AppendHistory(HostModel h, TemplateModel t, SResultModel srm)
		{
			var fs = HistoryFileSystem.CreateInstance(new MonitorModel(h, t), this);
			fs.Append(srm);

			if (srm.ResultModel is IResultModelCollection resultModelCollection)
			{
				if (resultModelCollection.ResultItems.Length > 0)
				{
					// if this is a collection and it has children send these children out not the parent.
					OnHistoryAppended(h.Id, t.Id, resultModelCollection.ResultItems);
					return;
				}
			}

			OnHistoryAppended(h.Id, t.Id, srm);
		}

		[ObjectInterface]
		public event ServerLogAppendedEventDelegate ServerLogAppendedEvent;
		/// <summary>
		/// Forwards to the keyIds overload.
		/// </summary>
		public void OnServerLogAppended(uint hostId, uint templateId, byte level, String message)
		{
			this.OnServerLogAppended(new uint[] { hostId, templateId }, level, message);
		}

		/// <summary>
		/// Pushes a server log line and its level to each subscription that follows this host and
		/// template, under the subscriptions lock, as OnHistoryAppended does.
		/// </summary>
		public void OnServerLogAppended(uint[] keyIds, byte level, String message)
		{
			uint hostId = keyIds[0];
			uint templateId = keyIds[1];

			lock (subscriptions)
			{
				foreach (var subscription in subscriptions.Values)
				{
					if (subscription.hostId == hostId && subscription.templateId == templateId)
					{
						FireEventSubscriptions("ServerLogAppendedEvent", subscription.subscriptionId, new object[] { level, message }, subscription.session);
					}
				}
			}
		}

		[ObjectInterface]
		public event HostChildItemUpdatedDelegate ChildItemCreatedEvent;
		/// <summary>
		/// Raises the event for in-process handlers first, then for remote subscribers by event
		/// name.
		/// </summary>
		public void ChildItemCreated(uint hostId, NodeModel nodeModel)
		{
			this.ChildItemCreatedEvent?.Invoke(hostId, nodeModel);
			this.FireEventSubscriptions("ChildItemCreatedEvent", new object[] { hostId, nodeModel });
		}

		[ObjectInterface]
		public event HostChildItemUpdatedDelegate ChildItemDeletedEvent;
		/// <summary>
		/// Same order as ChildItemCreated, for deleted child items.
		/// </summary>
		public void ChildItemDeleted(uint hostId, NodeModel nodeModel)
		{
			this.ChildItemDeletedEvent?.Invoke(hostId, nodeModel);
			this.FireEventSubscriptions("ChildItemDeletedEvent", new object[] { hostId, nodeModel });
		}

		public MonitorStatusModel GetStatus(object sender, uint hostId, uint templateId)
		{
			return this.GetStatus(sender, new uint[] { hostId, templateId });
		}

		/// <summary>
		/// Builds the monitor's current status for the UI. A monitor without state reports not
		/// running and NotTriggeredYet. For a disabled host or template, the state on the state
		/// object's result model is set to NoState before the status is built. The first and last
		/// triggered results are read before that change and attached to the status, and the
		/// running flag comes from monitorStatuses.
		/// </summary>
		[ObjectInterface]
		public MonitorStatusModel GetStatus(object sender, uint[] keyIds)
		{
			var hostModel = this.GetHostModel(keyIds[0]);
			var templateModel = this.GetTemplateModel(keyIds[1]);
			BaseMonitorStateDat stateDat = this.GetState(hostModel, templateModel);
			if (stateDat == null)
			{
				return new MonitorStatusModel(false, ResultState.NotTriggeredYet);
			}
			SResultModel firstTriggered = stateDat.FirstTriggeredResultModel;
			SResultModel lastTriggered = stateDat.LastTriggeredResultModel;

			if (!hostModel.Enabled || !templateModel.Enabled)
			{
				// hide the state of a disabled template.
				stateDat.SResultModel.State = ResultState.NoState;		// hide any state
			}

			var key = ((ulong)hostModel.Id << 32) | (ulong)templateModel.Id;
			lock (monitorStatuses)
			{
				var status = new MonitorStatusModel(monitorStatuses.ContainsKey(key),
					stateDat.SResultModel, stateDat.LastTimeExecuted, stateDat.NextTimeToExecute)
				{
					FirstTriggeredResultModel = firstTriggered,
					LastTriggeredResultModel = lastTriggered
				};
				return status;
			}
		}

		/// <summary>
		/// Returns the monitor's current results. A collection state holding a collection result
		/// gives its item results; anything else gives a one-element array with the whole result.
		/// KeyNotFoundException is thrown when GetState returns no state.
		/// </summary>
		[ObjectInterface]
		public SResultModel[] GetResultModels(object sender, uint hostId, uint templateId)
		{
			HostModel h = this.GetHostModel(hostId);
			TemplateModel t = this.GetTemplateModel(templateId);

			if (Logger.Instance.LogDebug)
			{
				Log(Level.None, $"{nameof(GetResultModels)} - {Resources.HOST}: {h}  {Resources.TEMPLATE}: {t}");
			}

			BaseMonitorStateDat stateDat = this.GetState(h, t);
			if (stateDat == null)
			{
				throw new KeyNotFoundException();
			}
			if (stateDat is BaseCollectionMonitorStateDat)
			{
				var collectionResults = stateDat.SResultModel.ResultModel as IResultModelCollection;
				if (collectionResults != null)
				{
					return collectionResults.ResultItems;
				}
			}

			return new SResultModel[] { stateDat.SResultModel };
		}

		[ObjectInterface]
		public event StateUpdatedEventDelegate StateUpdatedEvent;
		/// <summary>
		/// Adds the cached first and last trigger results to the status before it goes out. It then
		/// notifies local handlers, remote subscribers, the host object and the tray-icon object, in that order.
		/// </summary>
		public void OnStateUpdated(uint[] keyIds, MonitorStatusModel status)
		{
			uint hostId = keyIds[0];
			uint templateId = keyIds[1];
			// This lookup never creates a state, so the trigger results are added only when the
			// monitor's state is already cached; otherwise the status is sent without them.
			BaseMonitorStateDat stateDat = this.GetState(hostId, templateId);
			if (stateDat != null)
			{
				status.FirstTriggeredResultModel = stateDat.FirstTriggeredResultModel;
				status.LastTriggeredResultModel = stateDat.LastTriggeredResultModel;
			}

			this.StateUpdatedEvent?.Invoke(keyIds, status);
			this.FireEventSubscriptions("StateUpdatedEvent", new object[] { keyIds, status });
			HostsObject.Instance.OnStateUpdated(hostId);
			TrayIconObject.Instance?.OnMonitorStateUpdated();
		}

		/// <summary>
		/// Returns the cached state for the host and template and creates it through MonitorFactory
		/// on the first request. A template id of 0 is never cached: each such call returns a new
		/// state from the factory. The one-off queries below set the id to 0 on their template
		/// copies. The host's inner map is created even in that case.
		/// </summary>
		public BaseMonitorStateDat GetState(HostModel hostModel, TemplateModel templateModel)
		{
			lock (stateDats)
			{
				if (!stateDats.ContainsKey(hostModel.Id))
				{
					stateDats.Add(hostModel.Id, new Dictionary<uint, BaseMonitorStateDat>());
				}
				if (templateModel.Id == 0)
				{
					return MonitorFactory.GetState(hostModel, templateModel, this.cts);
				}
				var hostStateDats = stateDats[hostModel.Id];
				if (!hostStateDats.ContainsKey(templateModel.Id))
				{
					var stateDat = MonitorFactory.GetState(hostModel, templateModel, this.cts);
					hostStateDats.Add(templateModel.Id, stateDat);
				}
				return hostStateDats[templateModel.Id];
			}
		}

		/// <summary>
		/// Lookup only: returns null when either level of the map has no entry, and never creates a
		/// state.
		/// </summary>
		public BaseMonitorStateDat GetState(uint hostId, uint templateId)
		{
			lock (stateDats)
			{
				if (stateDats.ContainsKey(hostId))
				{
					var hostStateDats = stateDats[hostId];
					if (hostStateDats.ContainsKey(templateId))
					{
						return hostStateDats[templateId];
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Deletes the monitor's stored state while holding the state's own lock. With schedule
		/// true, the state object stays cached with an empty result and a next run time calculated
		/// from the template's schedule as for a Normal state, and is saved. With schedule null or
		/// false, it is removed from the cache. Only the rescheduled case broadcasts a status.
		/// </summary>
		public void DeleteState(HostModel hostModel, TemplateModel templateModel, bool? schedule = null)
		{
			BaseMonitorStateDat rescheduled = null;
			lock (stateDats)
			{
				if (stateDats.ContainsKey(hostModel.Id))
				{
					var hostStateDats = stateDats[hostModel.Id];
					if (hostStateDats.ContainsKey(templateModel.Id))
					{
						var stateDat = hostStateDats[templateModel.Id];
						stateDat.Lock();
						try
						{
							stateDat.Delete();
							if (schedule != null && schedule == true)
							{
								stateDat.SResultModel = new SResultModel();
								stateDat.NextTimeToExecute = SchedulesObject.Instance.CalculateNextTime(templateModel.SchedulesModel, ResultState.Normal, DateTime.Now);
								stateDat.Save();
								if (Logger.Instance.LogDebug)
								{
									Log(Level.None, $"Deleted state and rescheduled. {Resources.HOST}: {hostModel}  {Resources.TEMPLATE}: {templateModel}  {Resources.NEXT_TIME_TITLE}: {stateDat.NextTimeToExecute}");
								}

								rescheduled = stateDat;
							}
							else
							{
								// removed from the list
								hostStateDats.Remove(templateModel.Id);
								if (Logger.Instance.LogDebug)
								{
									Log(Level.None, $"Deleted state. {Resources.HOST}: {hostModel}  {Resources.TEMPLATE}: {templateModel}");
								}
							}
						}
						finally
						{
							stateDat.UnLock();
						}
					}
				}
			}
			// The broadcast runs after the stateDats lock is released. OnRunningStateUpdated takes
			// monitorStatuses and then, through OnStateUpdated, stateDats, so calling it here
			// avoids taking monitorStatuses while stateDats is held.
			if (rescheduled != null)
			{
				var isRunning = MonitorsObject.Instance.IsRunning(hostModel, templateModel);
				this.OnRunningStateUpdated(hostModel.Id, templateModel.Id, new MonitorStatusModel(isRunning, rescheduled.SResultModel,
					rescheduled.LastTimeExecuted, rescheduled.NextTimeToExecute));
			}
		}

		/// <summary>
		/// Removes one text-log item, by the item model's name, from a text-log consolidation
		/// state's result and saves the state. Other state types and result types are left alone,
		/// and no status is broadcast.
		/// </summary>
		public void DeleteState(HostModel hostModel, TemplateModel templateModel, TextLogMonitorBaseItemModel itemModel)
		{
			lock (stateDats)
			{
				if (stateDats.ContainsKey(hostModel.Id))
				{
					var hostStateDats = stateDats[hostModel.Id];
					if (hostStateDats.ContainsKey(templateModel.Id))
					{
						var stateDat = hostStateDats[templateModel.Id];
						if (stateDat is TextLogConsolidationStateDat cs)
						{
							cs.Lock();
							try
							{
								if (cs.SResultModel.ResultModel is TextLogMonitorResultModel t)
								{
									t.Remove(itemModel.Name);
									cs.Save();
									Log(Level.None, $"Deleted state. {Resources.HOST}: {hostModel}  {Resources.TEMPLATE}: {templateModel}  {Resources.KEY}: {itemModel}");
								}
							}
							finally
							{
								stateDat.UnLock();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Running check for a host and template pair, using the packed key described on
		/// monitorStatuses.
		/// </summary>
		public bool IsRunning(HostModel hostModel, TemplateModel templateModel)
		{
			var key = ((ulong)hostModel.Id << 32) | (ulong)templateModel.Id;
			lock (monitorStatuses)
			{
				return monitorStatuses.ContainsKey(key);
			}
		}

		/// <summary>
		/// Looks up the running flag with the model's HashCode as the key, so it agrees with the
		/// packed-key overload only when HashCode uses the same layout.
		/// </summary>
		public bool IsRunning(MonitorModel monitorModel)
		{
			lock (monitorStatuses)
            {
				return monitorStatuses.ContainsKey(monitorModel.HashCode);
			}
        }

		/// <summary>
		/// Single entry point for running-state changes. A running status is stored or replaces the
		/// previous one. A stopped status removes the entry, and removing an absent key does
		/// nothing. The status is then broadcast through OnStateUpdated while monitorStatuses is
		/// still locked, and any exception is logged instead of reaching the caller.
		/// </summary>
		public void OnRunningStateUpdated(uint hostId, uint templateId, MonitorStatusModel status)
		{
			try
			{
				var key = ((ulong)hostId << 32) | (ulong)templateId;
				lock (monitorStatuses)
				{
					if (status.IsRunning)
					{
						if (monitorStatuses.ContainsKey(key))
						{
							monitorStatuses[key] = status;
						}
						else
						{
							monitorStatuses.Add(key, status);
						}
					}
					else
					{
						monitorStatuses.Remove(key);
					}
					OnStateUpdated(new uint[] { hostId, templateId }, status);
				}
			}
			catch (Exception e)
			{
				Log(Level.Error, e.Message);
			}
		}

		/// <summary>
		/// Resets one monitor's state through a newly built monitor and drops its
		/// schedule-exclusion state, so the next GetDayTimeXState creates a new one.
		/// </summary>
		[ObjectInterface]
		public void ResetState(object sender, uint[] ids)
		{
			var host = HostsObject.Instance.Get(ids[0]);
			var template = TemplatesObject.Instance.Get(ids[1]);
			var monitor = MonitorFactory.Create(host, template, DateTime.Now, this);
			monitor.ResetState(sender as Sender);

			var key = monitor.Model.HashCode;
			lock (monitorDayTimeXStates)
			{
				if (monitorDayTimeXStates.ContainsKey(key))
				{
					monitorDayTimeXStates.Remove(key);
				} 
			}
			
			Log(sender, Level.Information, Resources.EXECUTABLE_STATE_RESET, 
				new Dictionary<string, object>{ 
					{ Resources.HOST, host }, 
					{ Resources.TABLE, template } 
				}
			);
		}

		/// <summary>
		/// Resets every template in the host's assigned template tree, enabled or not, and logs
		/// each reset; schedule-exclusion states are not removed here, unlike in ResetState.
		/// </summary>
		[ObjectInterface]
		public void ResetHostState(object sender, uint id)
		{
			var host = HostsObject.Instance.Get(id);
			foreach (var template in HostsObject.Instance.GetAssignedTemplateTree(host))
			{
				var monitor = MonitorFactory.Create(host, template, DateTime.Now, this);
				monitor.ResetState(sender as Sender);
				Log(sender, Level.Information, Resources.EXECUTABLE_STATE_RESET, 
					new Dictionary<string, object>{ 
						{ Resources.HOST, host }, 
						{ Resources.TABLE, template } 
					}
				);
			}
		}

		/// <summary>
		/// Resets the template on every host in its assigned host tree, logging each reset as
		/// ResetHostState does.
		/// </summary>
		[ObjectInterface]
		public void ResetTemplateState(object sender, uint id)
		{
			var template = TemplatesObject.Instance.Get(id);
			foreach (var host in TemplatesObject.Instance.GetAssignedHostTree(template))
			{
				var monitor = MonitorFactory.Create(host, template, DateTime.Now, this);
				monitor.ResetState(sender as Sender);
				Log(sender, Level.Information, Resources.EXECUTABLE_STATE_RESET,
					new Dictionary<string, object> { 
						{ Resources.HOST, host }, 
						{ Resources.TABLE, template } 
					}
				);
			}
		}

		/// <summary>
		/// Lists the logs held for the repository across the given hosts, skipping disabled hosts
		/// and templates. A null logType includes every type; otherwise only that type is produced.
		/// For each template the order is event logs, syslog, text logs, graph audit logs, then
		/// SNMP traps. As an iterator it runs only during enumeration, reading the template trees
		/// as it advances.
		/// </summary>
		public IEnumerable<LogRepositoryLogModel> GetRepositoryLogs(DataProviderModel dpModel, List<HostModel> hostModels, LogTypes? logType = null)
		{
			foreach (var hostModel in hostModels)
			{
				if (hostModel.Enabled)
				{
					var templateModels = HostsObject.Instance.GetAssignedTemplateTree(hostModel);
					foreach (var templateModel in templateModels)
                    {
						if (templateModel.Enabled)
                        {
							if (logType == null || logType == LogTypes.Event)
							{
								var eventLogs = GetLogRepositoryEventLogs(dpModel, hostModel, templateModel);
								foreach (var eventLog in eventLogs)
								{
									yield return eventLog;
								}
							}

							if (logType == null || logType == LogTypes.Syslog)
							{
								var syslogs = GetLogRepositorySyslogs(dpModel, hostModel, templateModel);
								foreach (var syslog in syslogs)
								{
									yield return syslog;
								}
							}

							if (logType == null || logType == LogTypes.Text)
							{
								var textLogModels = GetLogRepositoryTextLogs(dpModel, hostModel, templateModel);
								foreach (var textLogModel in textLogModels)
								{
									yield return textLogModel;
								}
							}

							if (logType == null || logType == LogTypes.GraphAudit)
							{
								var graphAuditLogModels = GetLogRepositoryGraphAuditLogs(dpModel, hostModel, templateModel);
								foreach (var graphAuditLog in graphAuditLogModels)
								{
									yield return graphAuditLog;
								}
							}

							if (logType == null || logType == LogTypes.SnmpTrap)
							{
								var snmpTraps = GetLogRepositorySnmpTraps(dpModel, hostModel, templateModel);
								foreach (var snmpTrap in snmpTraps)
								{
									yield return snmpTrap;
								}
							}
						}
					} 
				}
			}
		}

		/// <summary>
		/// Yields one entry per configured event log item, named after the item, when the template
		/// is a log consolidation template of the Event type.
		/// </summary>
		public IEnumerable<LogRepositoryLogModel> GetLogRepositoryEventLogs(DataProviderModel dpModel, HostModel hostModel, TemplateModel templateModel)
        {
			if (templateModel.Type == TemplateTypes.LogConsolidation)
			{
				var o = templateModel.TypeModel as LogConsolidationModel;
				if (o != null && o.LogType == LogTypes.Event)
				{
					var eventLogModel = o.TypeModel as EventLogConsolidationModel;
					if (eventLogModel != null)
					{
						foreach (var itemModel in eventLogModel.ItemModels)
						{
							yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.Event, hostModel.Name, itemModel.Name);
						}
					}
				}
			}
        }

		public IEnumerable<LogRepositoryLogModel> GetLogRepositorySyslogs(DataProviderModel dpModel, HostModel hostModel, TemplateModel templateModel)
        {
			if (templateModel.Type == TemplateTypes.LogConsolidation)
			{
				var o = templateModel.TypeModel as LogConsolidationModel;
				if (o != null && o.LogType == LogTypes.Syslog)
				{
					var syslogModel = o.TypeModel as SyslogConsolidationModel;
					// One syslog source exists per template, so a single entry with a fixed name
					// is yielded.
					if (syslogModel != null)
					{
						// right now there is only one syslog option
						yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.Syslog, hostModel.Name, "Syslog");
					}
				}
			}
		}

		/// <summary>
		/// Yields the configured text logs that have a non-empty logical file name, then each file
		/// name found in the monitor's current text-log result items. The two lists are yielded one
		/// after the other without merging. Reading the current result goes through GetState, which
		/// creates and caches a state if there is none yet.
		/// </summary>
		public IEnumerable<LogRepositoryLogModel> GetLogRepositoryTextLogs(DataProviderModel dpModel, HostModel hostModel, TemplateModel templateModel)
        {
			if (templateModel.Type == TemplateTypes.LogConsolidation)
			{
				var o = templateModel.TypeModel as LogConsolidationModel;
				if (o != null && o.LogType == LogTypes.Text)
				{
					var textLogModel = o.TypeModel as TextLogConsolidationModel;
					if (textLogModel != null)
					{
						foreach (var itemModel in textLogModel.ItemModels)
						{
							if (!string.IsNullOrEmpty(itemModel.LogicalFileName))
							{
								yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.Text, hostModel.Name, itemModel.LogicalFileName);
							}
						}
						if (GetState(hostModel, templateModel).SResultModel.ResultModel is TextLogMonitorResultModel t)
						{
							foreach (var itemModel in t.ResultItems)
							{
								if (itemModel.ResultModel is TextLogConsolidationItemResultModel t2)
								{
									yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.Text, hostModel.Name, t2.FileName);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Yields one entry for each enabled source among sign-ins, identity risk and audit logs,
		/// so between zero and three per template.
		/// </summary>
		public IEnumerable<LogRepositoryLogModel> GetLogRepositoryGraphAuditLogs(DataProviderModel dpModel, HostModel hostModel, TemplateModel templateModel)
		{
			if (templateModel.Type == TemplateTypes.LogConsolidation)
			{
				var o = templateModel.TypeModel as LogConsolidationModel;
				if (o != null && o.LogType == LogTypes.GraphAudit)
				{
					var graphLogModel = o.TypeModel as GraphAuditLogConsolidationModel;
					if (graphLogModel != null)
					{
						if (graphLogModel.SignInsModel.Enabled)
						{
							yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.GraphAudit, hostModel.Name, graphLogModel.SignInsModel.Name);
						}
						if (graphLogModel.IdentityRiskModel.Enabled)
						{
							yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.GraphAudit, hostModel.Name, graphLogModel.IdentityRiskModel.Name);
						}
						if (graphLogModel.AuditLogsModel.Enabled)
						{
							yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.GraphAudit, hostModel.Name, graphLogModel.AuditLogsModel.Name);
						}
					}
				}
			}
		}

		/// <summary>
		/// SNMP trap templates have their own template type rather than the log consolidation type,
		/// and each one yields a single entry with a fixed name.
		/// </summary>
		public IEnumerable<LogRepositoryLogModel> GetLogRepositorySnmpTraps(DataProviderModel dpModel, HostModel hostModel, TemplateModel templateModel)
		{
			if (templateModel.Type == TemplateTypes.SnmpTrap)
			{
				var snmpTrapModel = templateModel.TypeModel as SnmpTrapConsolidationModel;
				if (snmpTrapModel != null)
                {
					yield return new LogRepositoryLogModel(dpModel.Id, LogTypes.SnmpTrap, hostModel.Name, "SNMP Traps");
				}
			}
		}

		/// <summary>
		/// Sets the monitor's next run time. When a time is given, it is also saved to history and
		/// pushed to history subscribers. The status is then broadcast with the running flag
		/// unchanged. The state comes from GetState, so one is created if the monitor had none.
		/// </summary>
		public void SetNextTime(HostModel hostModel, TemplateModel templateModel, DateTime? dt = null)
		{
			var stateDat = this.GetState(hostModel, templateModel);
			stateDat.SetNextTime(dt);
			if (dt != null)
			{
				var srm = HistoryFileSystem.SaveToHistory(new MonitorModel(hostModel, templateModel), (DateTime)dt, this);
				this.OnHistoryAppended(hostModel.Id, templateModel.Id, srm);
			}
			var key = ((ulong)hostModel.Id << 32) | (ulong)templateModel.Id;
			lock (monitorStatuses)
			{
				var isRunning = monitorStatuses.ContainsKey(key);
				this.OnRunningStateUpdated(hostModel.Id, templateModel.Id, new MonitorStatusModel
					(isRunning, stateDat.SResultModel, stateDat.LastTimeExecuted, stateDat.NextTimeToExecute));
			}
		}

		/// <summary>
		/// Drives timer-based states. It takes a snapshot of all cached states that implement
		/// ITimerCallback, optionally limited to one template id, and skips disabled hosts and
		/// templates. When the current schedule's exclusion window contains dt, the exclusion
		/// handler runs synchronously; otherwise the timer callback runs on the thread pool without
		/// being awaited. Failures are logged per callback, so one failure does not stop the rest.
		/// </summary>
		public void ExecuteTimerCallbacks(DateTime dt, TemplateModel templateModel = null)
		{
			try
			{
				var callbacks = this.GetTimerCallbacks();
				if (callbacks != null)
				{
					foreach (var callback in callbacks)
					{
						if (templateModel == null || callback.TemplateModel.Id == templateModel.Id)
						{
							try
							{
								if (callback.HostModel.Enabled && callback.TemplateModel.Enabled)
								{
									var objectStateDat = this.GetState(callback.HostModel, callback.TemplateModel);
									// SchedulesObject picks the schedule from the template's
									// schedules and the monitor's current result state; a null
									// schedule counts as no exclusion.
									var scheduleModel = SchedulesObject.Instance.GetCurrentScheduleModel(callback.TemplateModel.SchedulesModel, objectStateDat.SResultModel.State);
									var allow = scheduleModel != null && scheduleModel.DayTimeXModel.Contains(dt);
									if (allow)
									{
										var monitor = MonitorFactory.Create(callback.HostModel, callback.TemplateModel, dt, this);
										callback.OnScheduleExclusionTriggered(dt, monitor);
									}
									else
									{
										// The task is not awaited, so this method returns before
										// the callbacks finish; exceptions inside are caught and
										// logged here because nothing else observes the task.
										Task.Run(async () =>
										{
											try
											{
												await callback.OnTimerCallbackAsync(dt, this);
											}
											catch (Exception e)
											{
												Log(Level.Error, $"{callback} - {Resources.LOG_MONITOR_LESS_THAN_ERROR}  {e.Message}");
											}
										});
									}
								}
							}
							catch (Exception e)
							{
								Log(Level.Error, $"{callback} - {Resources.LOG_MONITOR_LESS_THAN_ERROR}  {e.Message}");
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log(Level.Error, $"{Resources.LOG_MONITOR_LESS_THAN_ERROR}  {e.Message}");
			}
		}

		/// <summary>
		/// Collects the callbacks under the stateDats lock so they can run after it is released.
		/// Returns null, not an empty list, when no cached state implements ITimerCallback.
		/// </summary>
		private List<ITimerCallback> GetTimerCallbacks()
		{
			List<ITimerCallback> callbacks = null;
			lock (stateDats)
			{
				foreach (var hostStateDats in stateDats.Values)
				{
					foreach (var stateDat in hostStateDats.Values)
					{
						if (stateDat is ITimerCallback c)
						{
							if (callbacks == null)
							{
								callbacks = new List<ITimerCallback>();
							}
							callbacks.Add(c);
						}
					}
				}
			}
			return callbacks;
		}

		/// <summary>
		/// Connects to the host over WMI and returns its current CPU readings; connection errors
		/// reach the caller unwrapped.
		/// </summary>
		[ObjectInterface]
		public CpuRealTimeModel[] GetCpuLoad(object sender, uint hostId)
        {
			var host = HostsObject.Instance.Get(hostId);
			ManagementScope scope = WmiHelper.GetManagementScope(host);
			scope.Connect();
			return CpuHelper.GetEx(scope).ToArray();
		}

		/// <summary>
		/// Returns the host's memory load. Hosts that are not Docker hosts are read over WMI. For
		/// Docker hosts, each container's stats are fetched one after another and their totals and
		/// consumed amounts are summed: containers of 512 and 1024 units that each use 256 give
		/// MemoryLoad(1536, 512).
		/// </summary>
		[ObjectInterface]
		public async Task<byte> GetMemoryLoad(object sender, uint hostId)
		{
			var host = HostsObject.Instance.Get(hostId);
			MemoryLoad memory;
			if (!host.IsDocker)
			{
				ManagementScope scope = WmiHelper.GetManagementScope(host);
				scope.Connect();
				memory = OperatingSystemHelper.GetMemory(scope);
            }
            else
            {
				var _dockerServiceHandler = new DockerService(host, this.cts, (level, message) => { Log(sender, level, message); });
				var containers = await _dockerServiceHandler.GetContainers();
				ulong total = 0;
				ulong used = 0;
				foreach (var container in containers)
				{
					var rootStats = await _dockerServiceHandler.GetStats(container);
					var contMemory = _dockerServiceHandler.GetMemory(rootStats);
					total += contMemory.Total;
					used += contMemory.Consumed;
				}
				memory = new MemoryLoad(total, used);
			}
            return memory.LoadPercentage;
		}

		/// <summary>
		/// Pings the host with a copy of the template whose id is 0 and returns the round-trip
		/// time. The result model is cast directly, so a result of another type throws
		/// InvalidCastException.
		/// </summary>
		[ObjectInterface]
		public async Task<uint> Ping(object sender, uint hostId, uint templateId)
		{
			var host = this.GetHostModel(hostId);

			var template = new TemplateModel(this.GetTemplateModel(templateId));
			template.Id = 0;

			var monitor = new PingMonitor(host, template, DateTime.Now, this);
			var result = await monitor.ExecuteWithResult(sender);
			var pingResult = (PingMonitorResultModel)result.ResultModel;
			return pingResult.RoundTripTime;
		}

		/// <summary>
		/// Follows the same pattern as Ping for an SNMP get and wraps the result in an
		/// SnmpValueModel.
		/// </summary>
		[ObjectInterface]
		public async Task<SnmpValueModel> GetSnmpValue(object sender, uint hostId, uint templateId)
		{
			var host = this.GetHostModel(hostId);

			var template = new TemplateModel(this.GetTemplateModel(templateId));
			template.Id = 0;

			var monitor = new SnmpGetMonitor(host, template, DateTime.Now, this);
			var result = await monitor.ExecuteWithResult(sender);
			return new SnmpValueModel((SnmpGetMonitorResultModel)result.ResultModel);
		}

		/// <summary>
		/// Runs a Service or Process monitor once with a copy of the template whose id is 0, and
		/// returns the variables it collected; any other template type throws
		/// NotSupportedException.
		/// </summary>
		[ObjectInterface]
		public async Task<VariableModel[]> GetProcessResources(object sender, uint hostId, uint templateId)
        {
			var host = HostsObject.Instance.Get(hostId);
			var t = TemplatesObject.Instance.Get(templateId);
			var template = new TemplateModel(t);
			template.Id = 0;	// important not to cache stateful on object.
			BaseFunctionMonitor timer;

			switch (t.Type)
			{
				case TemplateTypes.Service:
					timer = new ServiceMonitor(host, template, DateTime.Now, this);
					break;
				case TemplateTypes.Process:
					timer = new ProcessMonitor(host, template, DateTime.Now, this);
					break;
				default:
					throw new NotSupportedException();
			}

			var result = await timer.ExecuteWithResult(sender);
			var resultModel = (Win32ProcessMonitorResultModel)result.ResultModel;
			return resultModel.Values.Values.ToArray();
		}

		/// <summary>
		/// Runs the SSL certificate monitor with the stored template and returns the certificate it
		/// captured, named host:port, such as "web01:443" for port 443. Without a certificate, the
		/// run's exception is rethrown if there is one; otherwise a file-not-found error is thrown.
		/// A captured certificate whose template has another type model also ends in those errors.
		/// </summary>
		[ObjectInterface]
		public async Task<X509Certificate2Model> GetSSLCertificate(object sender, uint hostId, uint templateId)
        {
			var host = HostsObject.Instance.Get(hostId);
			var template = TemplatesObject.Instance.Get(templateId);
			var timer = new SSLCertificateMonitor(host, template, DateTime.Now, this);
			var result = await timer.ExecuteWithResult(sender);
			if (timer.certificate != null)
            {
				if (template.TypeModel is SSLCertificateMonitorModel m)
				{
					var name = $"{host.Name}:{m.Port}";
					return new X509Certificate2Model(timer.certificate, name);
				}
			}

			if (result.Exception != null)
			{
				throw result.Exception;
			}

			throw new Exception(Resources.ERROR_FILE_NOT_FOUND);
		}

		/// <summary>
		/// Runs the digital signature monitor and returns the certificate of each result item that
		/// has one, named after the item's file name; a result of another type gives an empty
		/// array.
		/// </summary>
		[ObjectInterface]
		public async Task<X509Certificate2Model[]> GetDigitalSignatures(object sender, uint hostId, uint templateId)
		{
			var certificates = new List<X509Certificate2Model>();
			var host = HostsObject.Instance.Get(hostId);
			var t = TemplatesObject.Instance.Get(templateId);
			var m = new DigitalSignatureMonitor(host, t, DateTime.Now, this);
			var result = await m.ExecuteWithResult(sender);
			var resultModel = result.ResultModel as DigitalSignatureMonitorResultModel;
			if (resultModel != null)
			{
				foreach (var item in resultModel.ResultItems)
				{
					if (item.ResultModel is DigitalSignatureMonitorItemResultModel t2 && t2.Model != null)
					{
						certificates.Add(new X509Certificate2Model(t2.Model.Certificate, t2.FileName));
					}
				}
			}
			return certificates.ToArray();
		}

		/// <summary>
		/// store is cast to StoreLocation, where 1 is CurrentUser and 2 is LocalMachine. The
		/// certificates are returned without names.
		/// </summary>
		[ObjectInterface]
		public X509Certificate2Model[] GetWindowsSSLCertificates(object sender, uint hostId, byte store)
        {
			var host = HostsObject.Instance.Get(hostId);
			var storeLocation = (System.Security.Cryptography.X509Certificates.StoreLocation)store;
			var certs = WindowsSslCertificateHelper.GetCertificates(host, storeLocation);
			var certificates = new List<X509Certificate2Model>();
			foreach (var cert in certs)
            {
				certificates.Add(new X509Certificate2Model(cert, null));
			}
			
			return certificates.ToArray();
		}

		/// <summary>
		/// Runs a DNSBL check synchronously and returns its result.
		/// </summary>
		[ObjectInterface]
		public SResultModel GetDnsBlResults(object sender, uint hostId, uint templateId)
		{
			var host = HostsObject.Instance.Get(hostId);
			var template = TemplatesObject.Instance.Get(templateId);
			var m = new DNSBLMonitor(host, template, DateTime.Now, this);
			return m.ExecuteWithResults();
		}

		/// <summary>
		/// Lists the distinct executable paths of the host's running processes over WMI, compared
		/// without regard to case and sorted. Only the ExecutablePath property is requested, and
		/// each process object is disposed as it is read. Any failure is rethrown with the host
		/// appended to the message and the original as the inner exception.
		/// </summary>
		[ObjectInterface]
		public string[] GetProcesses(object sender, uint hostId)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				var scope = WmiHelper.GetManagementScope(host);
				scope.Connect();
				using (var processes = Win32Process.GetInstances(scope, new string[] { "ExecutablePath" }))
				{
					var hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (var process in processes)
					{
						if (!string.IsNullOrEmpty(process.ExecutablePath) && !hs.Contains(process.ExecutablePath))
						{
							hs.Add(process.ExecutablePath);
						}
						process.Dispose();
					}
					return hs.OrderBy(i => i).ToArray();
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message.AppendKvp(Resources.HOST, host), e);
			}
		}

		/// <summary>
		/// Lists the host's services as name and display-name pairs, sorted by name. A WMI
		/// connection failure is first converted with the host attached; then, like every other
		/// failure, the outer catch wraps it again.
		/// </summary>
		[ObjectInterface]
		public ServiceModel[] GetServices(object sender, uint hostId)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				var scope = WmiHelper.GetManagementScope(host);
				try
				{
					scope.Connect();
				}
				catch (Exception e)
				{
					throw e.Message.Create(Resources.HOST, host);
				}

				var list = new ServiceInfoService(scope, true, (level, message) => { Log(level, message); }).GetInstances();
				var s = new List<ServiceModel>();
				foreach (var si in list)
				{
					s.Add(new ServiceModel(si.Name, si.DisplayName));
				}
				return s.OrderBy(i => i.Name).ToArray();

			}
			catch (Exception e)
			{
				throw new Exception(e.Message.AppendKvp(Resources.HOST, host), e);
			}
		}

		/// <summary>
		/// Reads S.M.A.R.T. attributes of the drive named by netName over WMI, leaving out
		/// attributes of Unknown type; failures are rethrown with the host and path appended.
		/// </summary>
		[ObjectInterface]
		public SmartAttributeModel[] GetSmartAttributeModels(object sender, uint hostId, string netName)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				var scope = WmiHelper.GetManagementScope(host);
				try
				{
					scope.Connect();
				}
				catch (Exception e)
				{
					throw e.Message.Create(Resources.HOST, host);
				}
				return SmartUtil.GetSmartData(scope, host, netName).Data.Where(i => i.Type != SMART_Type.Unknown).ToArray();
			}
			catch (Exception e)
			{
				var m = e.Message;
				var props = new Dictionary<string, object>
				{
					{ Resources.HOST, host },
					{ Resources.PATH, netName }
				};
				throw new Exception(m.AppendKvps(props), e);
			}
		}

		/// <summary>
		/// Lists the host's performance counter category names in sorted order, inside an
		/// Impersonation scope for the host that is disposed when the block exits, also on
		/// exceptions.
		/// </summary>
		[ObjectInterface]
		public string[] GetPerformanceMonitorCategories(object sender, uint hostId)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				using (new ServerManagerWindowsLibrary.Impersonation(host, null))
				{
					return System.Diagnostics.PerformanceCounterCategory.GetCategories(host.Name).OrderBy(i => i.CategoryName).Select(i => i.CategoryName).ToArray();
				}
			}
			catch (Exception e)
			{
				var m = e.Message;
				var props = new Dictionary<string, object>
				{
					{ Resources.HOST, host }
				};
				throw new Exception(m.AppendKvps(props), e);
			}
		}

		/// <summary>
		/// Lists the sorted instance names of a counter category on the host, under the same
		/// impersonation.
		/// </summary>
		[ObjectInterface]
		public string[] GetPerformanceMonitorInstances(object sender, uint hostId, string category)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				using (new ServerManagerWindowsLibrary.Impersonation(host, null))
				{
					var c = new System.Diagnostics.PerformanceCounterCategory(category, host.Name);
					return c.GetInstanceNames().OrderBy(i => i).ToArray();
				}
			}
			catch (Exception e)
			{
				var m = e.Message;
				var props = new Dictionary<string, object>
				{
					{ Resources.HOST, host },
					{ Resources.CATEGORY, category },
				};
				throw new Exception(m.AppendKvps(props), e);
			}
		}

		/// <summary>
		/// Lists the sorted counter names of one category instance on the host.
		/// </summary>
		[ObjectInterface]
		public string[] GetPerformanceMonitorCounters(object sender, uint hostId, string category, string instance)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				using (new ServerManagerWindowsLibrary.Impersonation(host, null))
				{
					var c = new System.Diagnostics.PerformanceCounterCategory(category, host.Name);
					var counters = c.GetCounters(instance).OrderBy(i => i.CounterName).Select(i => i.CounterName);
					return counters.ToArray();
				}
			}
			catch (Exception e)
			{
				var m = e.Message;
				var props = new Dictionary<string, object>
				{
					{ Resources.HOST, host },
					{ Resources.CATEGORY, category },
					{ Resources.INSTANCE, instance },
				};
				throw new Exception(m.AppendKvps(props), e);
			}
		}

		/// <summary>
		/// Reads one counter value through PerformanceCounterService and returns it as a decimal;
		/// failures are rethrown with the host, category, instance and counter appended.
		/// </summary>
		[ObjectInterface]
		public async Task<decimal> GetPerformanceMonitorCounterValue(object sender, uint hostId, String category, String instance, String counter)
		{
			var host = HostsObject.Instance.Get(hostId);
			try
			{
				var value = await PerformanceCounterService.Get(host, category, instance, counter, true);
				return (decimal)value;
			}
			catch (Exception e)
			{
				var m = e.Message;
				var props = new Dictionary<string, object>
				{
					{ Resources.HOST, host },
					{ Resources.CATEGORY, category },
					{ Resources.INSTANCE, instance },
					{ Resources.COUNTER, counter },
				};
				throw new Exception(m.AppendKvps(props), e);
			}
		}

		/// <summary>
		/// Lists user account names. Without a domain name, local accounts are read from WMI's
		/// Win32_UserAccount. Otherwise directory users are fetched and passed through BubbleSort.
		/// An empty directory result returns null rather than an empty array.
		/// </summary>
		[ObjectInterface]
		public String[] GetActiveDirectoryUsers(object sender)
		{
			if (string.IsNullOrEmpty(XPlatformShared.NetworkUtil.GetDomainName()))
			{
				List<string> list = new List<string>();
				var scope = new SelectQuery("Win32_UserAccount");
				using (var searcher = new ManagementObjectSearcher(scope))
				{
					using (var userAccounts = searcher.Get())
					{
						foreach (ManagementObject userAccount in userAccounts)
						{
							list.Add((string)userAccount["Name"]);
						}
					}
				}
				return list.ToArray();
			}

			var users = DirectoryServicesHelper.GetAllUsers((level, message) => { Log(level, message); });
			var s = users.ToArray();
			if (s != null && s.Length > 0)
			{
				s.BubbleSort();
				return s;
			}

			return null;
		}

		/// <summary>
		/// Logs the execution and returns the script's raw output from PowerShellCsvParser.
		/// </summary>
		[ObjectInterface]
		public String ExecutePowerShellScriptRaw(object sender, uint hostId, PowerShellMonitorModel m)
		{
			var host = HostsObject.Instance.Get(hostId);
			Log(sender, Level.Information, Resources.EXECUTING.AppendKvps(new Dictionary<string, object> { { Resources.HOST, host }, { Resources.FILENAME, m.FileName } }));
			return PowerShellCsvParser.ExecutePowerShellScriptRaw(sender, hostId, m);
		}

		/// <summary>
		/// Logs the execution and returns the script's output parsed into a table.
		/// </summary>
		[ObjectInterface]
		public DataTableEx ExecutePowerShellScript(object sender, uint hostId, PowerShellMonitorModel m)
		{
			var host = HostsObject.Instance.Get(hostId);
			Log(sender, Level.Information, Resources.EXECUTING.AppendKvps(new Dictionary<string, object> { { Resources.HOST, host }, { Resources.FILE, m.FileName } }));
			return PowerShellCsvParser.ExecutePowerShellScript(sender, hostId, m);
		}

		/// <summary>
		/// Turns on manual trigger suppression for the monitor, replacing any earlier setting.
		/// SinceDT is stamped now, which starts the window that QueryManualSuppression checks.
		/// Interval is in ticks and is logged as a TimeSpan: 3,000,000,000 ticks shows as five
		/// minutes. The change is written to the monitor's history and to the server log at Notice,
		/// and the user is NA when the sender is not a Sender.
		/// </summary>
		[ObjectInterface]
		public MonitorActionRulesModel SetTriggerSuppression(object sender, uint hostId, uint templateId, MonitorActionRulesModel model)
		{
			var s = sender as Sender;
			var host = HostsObject.Instance.Get(hostId);
			var template = TemplatesObject.Instance.Get(templateId);
			var monitor = MonitorFactory.Create(host, template, DateTime.Now, this);
			model.SinceDT = DateTime.Now;
			lock (manualSuppression)
			{
				if (manualSuppression.ContainsKey(monitor.Model.HashCode))
				{
					manualSuppression[monitor.Model.HashCode] = model;
				}
				else
				{
					manualSuppression.Add(monitor.Model.HashCode, model);
				}
			}
			var props = new Dictionary<string, object>
			{
				{ Resources.HOST, host },
				{ Resources.TEMPLATE, template },
				{ Resources.DURATION, new TimeSpan(model.Interval) },
				{ Resources.USER, s?.Session.UserName ?? Resources.NA }
			};
			string m = Resources.ACTION_SUPRESSING_DUPLICATE.AppendKvps(props);
			monitor.LogToHistory(Level.Notice, m);
			Log(Level.Notice, m);
			return model;
		}

		/// <summary>
		/// Returns the stored suppression setting, or a new default that does not suppress and has
		/// a frequency of 5 minutes; the default is not stored.
		/// </summary>
		[ObjectInterface]
		public MonitorActionRulesModel GetTriggerSuppression(object sender, uint hostId, uint templateId)
		{
			var host = HostsObject.Instance.Get(hostId);
			var template = TemplatesObject.Instance.Get(templateId);
			var m = new MonitorModel(host, template);
			lock (manualSuppression)
			{
				if (manualSuppression.ContainsKey(m.HashCode))
				{
					return manualSuppression[m.HashCode];
				}
				var model = new MonitorActionRulesModel();
				model.SuppressDuplicateTriggers = false;
				model.Units = ClearFrequencyUnits.Minute;
				model.FrequencyValue = 5;
				return model;
			}
		}

		/// <summary>
		/// Decides whether a trigger is suppressed, counting each suppressed one. An entry without
		/// SuppressDuplicateTriggers is removed, and the trigger passes. With no SinceDT, the
		/// window starts now and this trigger passes. Without AutoClear, every trigger is
		/// suppressed until the setting changes. With AutoClear, triggers within Interval ticks of
		/// SinceDT are suppressed: with 3,000,000,000 ticks, a trigger after two minutes is
		/// suppressed, and one after six minutes removes the entry and passes.
		/// </summary>
		public bool QueryManualSuppression(MonitorModel model)
		{
			lock (manualSuppression)
			{
				if (manualSuppression.ContainsKey(model.HashCode))
				{
					var suppressModel = manualSuppression[model.HashCode];
					if (suppressModel.SuppressDuplicateTriggers)
					{
						if (suppressModel.SinceDT == null)
						{
							suppressModel.SinceDT = DateTime.Now;
							return false;
						}
						if (!suppressModel.AutoClear)
						{
							suppressModel.Count++;
							return true;
						}
						if ((DateTime.Now.Ticks - suppressModel.SinceDT.Value.Ticks) < suppressModel.Interval)
						{
							suppressModel.Count++;
							return true;
						}
						else
						{
							manualSuppression.Remove(model.HashCode);
						}
					}
					else
					{
						manualSuppression.Remove(model.HashCode);
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Routing data for one subscription: the session receives the events, and the host and
		/// template ids select which history and log updates are sent to it.
		/// </summary>
		private class SubsriptionData
		{
			public object session;
			public uint hostId;
			public uint templateId;
			public uint subscriptionId;
		}
	}
