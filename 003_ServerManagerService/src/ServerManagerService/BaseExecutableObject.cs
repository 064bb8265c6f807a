using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
	/// <summary>
	/// A generic class that corresponds to any BaseExecutableModel's main service object.
	/// This object is a singleton instance of BaseIdDat.  It maintains the state of the BaseExecutableModels
	/// </summary>
	public abstract class BaseExecutableObject<M, D, S> : BaseNameDatObject<M, D>, IExecutableStateDat<S, M>
		where M : BaseExecutableModel
		where D : BaseExecutableDat<M>
		where S : BaseStateDat
	{
		///<summary>Carries data between the subscribe call and the events that it fires</summary>
		private class SubsriptionData
		{
			/// <summary>
			/// Owning session; OnHistoryAppended and OnServerLogAppended pass it so events reach
			/// only the client that subscribed.
			/// </summary>
			public object session = null;
			/// <summary>
			/// Set on every Subscribe call, so re-subscribing with the same subscription id
			/// retargets it to a new object.
			/// </summary>
			public uint objectId = 0;
			public uint subscriptionId = 0;
		}

		#region Properties

		///<summary>A mapping of monitor IDs to status events</summary>
		protected Dictionary<uint, MonitorStatusModel> statuses = new Dictionary<uint, MonitorStatusModel>();

		///<summary>A mapping of the subscription id to an automation config key</summary>
		private readonly Dictionary<uint, SubsriptionData> subscriptions = new Dictionary<uint, SubsriptionData>();

		/// <summary>
		/// A mapping that allows us to find all the subscriptions and derive there objects ids when a session logs off
		/// </summary>
		private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();

		///<summary>All the scheduled executables' state</summary>
		private readonly Dictionary<uint, S> stateDats = new Dictionary<uint, S>();

		#endregion Properties

		#region Constructors

		/// <summary>Initializes a new instance of the BaseExecutableObject class.</summary>
		/// <param name="id">The object's unique key id.</param>
		/// <param name="name">The object's display name.</param>
		/// <param name="desc">The object's description.</param>
		/// <param name="dat">Handles table level operations.</param>
		protected BaseExecutableObject(string id, string name, string desc, D dat)
			: base(id, name, desc, dat)
		{
		}

		#endregion Constructors

		/// <summary>
		/// Unsubscribes from all monitor state events on a logout
		/// </summary>
		/// <param name="oap">Threading and event firing manager class.</param>
		public override void UnSubscribe(RemoteObjectAccessProtocolServer oap)
		{
			// The base class clears its own event subscriptions first; this method then drops the
			// per-object subscription data kept here.
			base.UnSubscribe(oap);

			// Both dictionaries are guarded by the subscriptions lock, so they change together.
			lock (subscriptions)
			{
				// A session that never subscribed has no entry, and nothing is removed.
				if (sessionSubscriptionKeys.ContainsKey(oap.Session))
				{
					//for each objectId->subscriptionId->SubsriptionData: unsubscribe
					foreach (var subscriptionId in sessionSubscriptionKeys[oap.Session])
					{
						// Removing an id that is already gone is a no-op, so an earlier explicit
						// UnSubscribe does not break this loop. The session's key list itself
						// is removed from sessionSubscriptionKeys afterwards.
						subscriptions.Remove(subscriptionId);
					}
					sessionSubscriptionKeys.Remove(oap.Session);
				}
			}
		}

		#region Object Interface

		/// <summary>Retrieves a single instantiated BaseExecutableModel.</summary>
		/// <param name="id">The model's unique id.</param>
		/// <param name="throwException">Flag determines whether an exception is thrown if not found.</param>
		/// <returns>The default implentation returns the object instance if found.</returns>
		public M Get(uint id, bool throwException = true)
		{
			var result = dat.GetItem(id);
			if (result == null)
			{
				// The miss is logged even when the caller asks for no exception and gets null
				// back.
				Log(Level.NOTICE, Resources.ERROR_OBJECT_NOT_FOUND, Resources.ID, id);
				if (throwException)
				{
					throw new KeyNotFoundException();
				}
			}

			return result;
		}

		/// <summary>
		/// This object gets all its executable models grouped by cascont/system and how they report when the next execution month is.
		/// this is useful when rebooting the executor when we don't know such things as, what the last system/cascont was that executed.
		/// we need all the monitors to reserve their months for the round robin query so that they will not overlap with the ones executed prior to the
		/// reboot that would have been executing during that time.
		/// </summary>
		/// <returns></returns>
		public Dictionary<uint, List<M>> GetItemsGroupedBySchedule()
		{
			return dat.GetItemsGroupedBySchedule();
		}

		///<summary>Retrieves the running status of a single model.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="modelId">The unique key id of the object whose state should be retrieved.</param>
		///<returns>The model's running status.</returns>
		public MonitorStatusModel GetStatus(object sender, uint modelId)
		{
			return GetStatus(sender, new uint[] { modelId });
		}

		///<summary>Retrieves the running status of a single model.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="keyIds">The unique identifier of the model whose status should be retrieved.</param>
		///<returns>The model's running status.</returns>
		[ObjectInterface]
		public MonitorStatusModel GetStatus(object sender, uint[] keyIds)
		{
			if (Logger.Instance._LogDebug)
			{
				// Ids are joined with no separator, so ids 1 and 23 log as "123".
				Log(sender, Level.VERBOSE, "GetStatus: " + string.Join(string.Empty, keyIds));
			}

			// Only the first key id is used; an empty array throws IndexOutOfRangeException.
			var model = this.Get(keyIds[0]);

			S status = GetState(model);

			if (!model.Enabled)
			{
				// Writes to the shared cached state object, so a disabled model's stored result
				// shows UNKNOWN for every later reader, not only for this reply.
				status.SResultModel.State = ResultState.UNKNOWN;
			}

			lock (statuses)
			{
				// A model counts as running only while OnRunningStateUpdated holds an entry for it
				// in statuses.
				return new MonitorStatusModel(statuses.ContainsKey(model.Id), status.SResultModel, status.LastTimeExecuted, status.NextTimeToExecute);
			}
		}

		#region CRUD

		/// <summary>Saves a single AutomationConfigModel.</summary>
		/// <param name="sender">A reference to the client who initiated the command.</param>
		/// <param name="model">The model to be created.</param>
		/// <returns>The updated value of the model.</returns>
		/// <exception cref="MultipleItemsWithSameNameException">Thrown if any duplicates are found.</exception>
		[ObjectInterface]
		public override M Create(object sender, M model)
		{
			base.Create(sender, model);

			// Rescheduling runs synchronously here, after the base class has stored the new model.
			SchedulesObject.Instance.ReSchedule(this, DateTime.Now);

			return model;
		}

		/// <summary>Saves a single AutomationConfigModel.</summary>
		/// <param name="sender">A reference to the client who initiated the command.</param>
		/// <param name="model">The model to be created or updated.</param>
		/// <returns>The unique id of the model.</returns>
		/// <exception cref="MultipleItemsWithSameNameException">Thrown if any duplicates are found.</exception>
		[ObjectInterface]
		public override uint Update(object sender, M model)
		{
			var senderModel = sender as Sender;
			var userName = senderModel?.Session.UserName ?? Environment.UserName;
			var isNew = model.IsNew;

			//this call only load from db if its not found in the subscription model, so currently loaded instance of that object is needed.
			var oldModel = Get(model.Id, false);
			//if our executionEnable model equals the last saved model we knew about, we are the same.
			var enabledStateChanged = oldModel is BaseExecutableModel item && !item.ExecutionEnabledModel.Equals(model.ExecutionEnabledModel);

			// The server stamps who disabled the model and when, but only when the enabled
			// settings actually changed; otherwise the values sent by the client are kept.
			if (model.ExecutionEnabledModel.Enabled == false)
			{
				//we are disabling it, return this by clearing disable time.
				if (enabledStateChanged)
				{
					//if nother changed and we are disabling this, because its not the same object as whats on the subscription stuff and is different.
					//then intervene here on the server to make sure we catch this and have our logic not overwritten with bad data from the UI.
					//note: we dont currently at the time of writing have baseline objects, but we could for any object including monitors.
					//that info is not currently being cached at all but the db store is their.
					// options include a complete refresh of monitor display info on uiu if enabled changed, but that would make reach into the server for data
					// and in some cases after the refactor, leave us with information we don't have. we must decide if reaching into the server for all this is worth it.
					// currently we dont because it ballooned our refactoring efforts to do that.
					model.ExecutionEnabledModel.DisabledBy = userName;
					model.ExecutionEnabledModel.DisabledTime = DateTime.Now;
				}
			}
			else
			{
				//we are enabling this automation configuration item, so null these back out.
				model.ExecutionEnabledModel.DisabledBy = null;
				// Enabling always clears the disable stamp, whether or not anything changed.
				model.ExecutionEnabledModel.DisabledTime = null;
			}

			// Saved and announced before the background work, so the caller gets the id back
			// without waiting for rescheduling or history writes.
			dat.SetItem(model);
			ItemUpdated(model);

			if (isNew)
			{
				Log(sender, Level.INFO, Resources.OBJECT_CREATED.AppendKvp(Resources.NAME, model.Name));
			}
			else
			{
				Log(sender, Level.INFO, Resources.OBJECT_UPDATED.AppendKvp(Resources.NAME, model.Name));
			}

			if (enabledStateChanged)
			{
				// Fire-and-forget: failures inside this task do not reach the caller, and the
				// order relative to other updates is not guaranteed.
				Task.Run(() =>
				{
					SchedulesObject.Instance.ReSchedule(this, DateTime.Now);

					var state = GetState(model);

					//because this changed by our hand, potentially by the user and NOT from the last time data was retrieved from the db or to this instance, we need to "ensure"
					//that we are logged why this model is disabled. slightly redundant work with saving the status content just minutes later, but tbd, we may want to do something smarter with this.
					if (!model.ExecutionEnabledModel.Enabled)
					{
						// Always true here because the outer branch already requires
						// enabledStateChanged.
						if (enabledStateChanged)
						{
							// The disable is written into the state and history so the reason for
							// UNKNOWN stays on record.
							var sResult = new SResultModel(new ResultModel(ResultState.UNKNOWN, "".AppendKvp(Resources.DISABLED_BY, userName), DateTime.Now));
							state.Save(DateTime.Now, null, sResult, true);
							LogHistory(model, sResult);
						}
					}
					else
					{
						//if this is enabled but was previously disabled, log it like this
						if (state.SResultModel.State == ResultState.UNKNOWN)
						{
							var sResult = new SResultModel(new ResultModel(ResultState.AUTOMATION_ENABLED, "".AppendKvp(Resources.ENABLED_BY, userName), DateTime.Now));
							state.Save(DateTime.Now, null, sResult, false);
							LogHistory(model, sResult);
						}
					}

					// Status is read after the state save so subscribers receive the new result.
					var status = GetStatus(sender, model.Id);
					OnStateUpdated(model.GetKeyParameters(), status);
				}).FireAndForget();
			}
			else
			{
				Task.Run(() =>
				{
					SchedulesObject.Instance.ReSchedule(this, DateTime.Now);
				}).FireAndForget();
			}

			return model.Id;
		}

		#endregion CRUD

		#region Events

		///<summary>Fired when the state of a monitor has changed</summary>
		[ObjectInterface]
		public event StateUpdatedEventDelegate StateUpdatedEvent;

		///<summary>Fired when the state of a monitor has changed</summary>
		public void OnStateUpdated(uint[] keyIds, MonitorStatusModel status)
		{
			StateUpdatedEvent?.Invoke(keyIds, status);
			// Fires the local .NET event and the remote subscriptions, in that order.
			FireEventSubscriptions(nameof(StateUpdatedEvent), new object[] { keyIds, status });
		}

		#endregion Events

		#endregion Object Interface

		/// <summary>Gets or creates a new state dat on demand for the supplied model</summary>
		/// <param name="model">The model whos state we want to retrieve</param>
		/// <returns>The state dat instance that corresponds to the model supplied</returns>
		public S GetState(M model)
		{
			// Creating and adding happen under one lock so two callers never build two state
			// objects for the same model.
			lock (stateDats)
			{
				S stateDat;
				if (!stateDats.ContainsKey(model.Id))
				{
					stateDat = CreateStateDat(model);
					stateDats.Add(model.Id, stateDat);
				}
				else
				{
					stateDat = stateDats[model.Id];
				}

				return stateDat;
			}
		}

		/// <summary>Meethod to create the appropriate state object</summary>
		/// <param name="model">The model for that state object</param>
		/// <returns>The new state object</returns>
		protected abstract S CreateStateDat(M model);

		///<summary>Called by all state dats when an object's state is updated</summary>
		///<param name="modelId">The model's unique id.</param>
		///<param name="status">The object's new status.</param>
		public void OnRunningStateUpdated(uint modelId, MonitorStatusModel status)
		{
			try
			{
				Log(Level.DEBUG, $"Firing OnRunningStateUpdated...  ModelId: {modelId}");
				lock (statuses)
				{
					// Only running models are kept in statuses; a stopped status removes the
					// entry, and removing a missing id does nothing.
					if (status.IsRunning)
					{
						if (statuses.ContainsKey(modelId))
						{
							statuses[modelId] = status;
						}
						else
						{
							statuses.Add(modelId, status);
						}
					}
					else
					{
						statuses.Remove(modelId);
					}
				}

				// Fired outside the statuses lock. Exceptions from listeners are caught below and
				// logged, not rethrown to the state object.
				OnStateUpdated(new[] { modelId }, status);
			}
			catch (Exception e)
			{
				Log(Level.ERROR, e.Message);
			}
		}

		///<summary>Called by the scheduler to update the state dat object on a cycle</summary>
		///<param name="model">A reference to the model to be saved.</param>
		///<param name="state">The scheduled state of the model.</param>
		public void OnScheduleUpdated(M model, S state)
		{
			//State is a separate var because the model could be disabled between the time we wait for the state, and the time the task starts executing
			//this is to make sure that we can only act on a disabled model when it was disabled at the time we start (although it could run for a few seconds it shouldn't cause any harm)
			//we may want to keep this, or not, tough call tbd.  this prevents the race condition of a cycle execution, messing up a real status on a reload of the object.
			//alternatively we could forewarn the client about this, or call refresh at the satrt and when a re-enable sequence occurs automatically.

			HistoryFileSystem.SaveToHistory(model, state.NextTimeToExecute, this);

			// Taken again inside OnRunningStateUpdated; Monitor locks are re-entrant, so this
			// nests without deadlock.
			lock (statuses)
			{
				//Save some info about the last execution
				bool isRunning = statuses.ContainsKey(model.Id);
				// The status is rebuilt from the state snapshot passed in by the scheduler, not
				// from the model's current enabled flag.
				OnRunningStateUpdated(model.Id, new MonitorStatusModel(isRunning, state.SResultModel, state.LastTimeExecuted, state.NextTimeToExecute));
			}
		}

		///<summary>Clears the alert state of the specified processMonitor and saves its state</summary>
		///<param name="sender">The sender object which points to the session related data.</param>
		///<param name="objectId">The id of the model object (process monitor) who's alarm we want to clear.</param>
		public void ClearAlert(object sender, uint objectId)
		{
			ClearAlert(sender, new[] { objectId });
		}

		///<summary>Clears the alert state of the specified processMonitor and saves its state</summary>
		///<param name="sender">The sender object which points to the session related data.</param>
		///<param name="keyIds">The id of the model object (process monitor) who's alarm we want to clear.</param>
		[ObjectInterface]
		public void ClearAlert(object sender, uint[] keyIds)
		{
			// A direct cast: a sender that is not a Sender throws InvalidCastException, unlike
			// Update, which accepts a missing sender.
			var senderModel = (Sender) sender;
			var model = Get(keyIds[0]);
			var stateDat = this.GetState(model);

			if (stateDat == null)
				return;

			// Alerts are cleared only for monitors in a state above PAUSED; otherwise the call
			// returns quietly.
			if ( stateDat.MonitorState <= ResultState.Paused)//always ensure that the related monitor is running/monitoring.
				return;

			// Lock refuses entry while another operation holds the state, so a concurrent clear or
			// run fails with an error instead of waiting.
			if (!stateDat.Lock())
				throw new Exception($"{Resources.CLEAR_ALERT_ERROR}  {Resources.NAME}: { model.Name}  {Resources.ERROR}: {Resources.ALREADY_RUNNING}");

			try
			{
				var contents = new Dictionary<string, object>();
				contents.Add(Resources.STATE, stateDat.SResultModel.State);
				contents.Add(Resources.TIME, DateTime.Now);
				contents.Add(Resources.USER, senderModel.Session.UserName);
				// The user and time are written into the history line so the clear can be traced
				// later.
				var line = contents.ToLine();

				var sResult = stateDat.ClearAlertState(Resources.CLEAR_ALERT_USER_SUCCESS + "  " + line);
				LogHistoryAndNotifyUIAlertCleared(model, sResult);
			}
			finally
			{
				// Always released, even when clearing or notifying throws.
				stateDat.UnLock();
			}
		}

		///<summary>Clears the alert state of the specified monitor and saves its state</summary>
		///<param name="modelId">The id of the model object (monitor) who's alarm we want to clear.</param>
		public void AutoClearAlert(uint modelId)
		{
			// Unlike ClearAlert, a missing model returns quietly instead of throwing, since no
			// client is waiting for an answer.
			M model = dat.GetItem(modelId);
			if (model == null)
				return;
			S stateDat = this.GetState(model);
			if (stateDat == null)
				return;

			if (stateDat.MonitorState <= ResultState.Paused)//always ensure that the related monitor is running/monitoring.
				return;

			// A busy state throws to the automatic caller rather than skipping the clear.
			if (!stateDat.Lock())
				throw new Exception($"{Resources.CLEAR_ALERT_ERROR}  {Resources.NAME}: { model.Name}  {Resources.ERROR}: {Resources.ALREADY_RUNNING}");

			try
			{
				var contents = new Dictionary<string, object>();
				contents.Add(Resources.STATE, stateDat.SResultModel.State);
				contents.Add(Resources.TIME, DateTime.Now);
				var line = contents.ToLine();

				var sResult = stateDat.ClearAlertState(Resources.CLEAR_ALERT_AUTO_SUCCESS + "  " + line);
				LogHistoryAndNotifyUIAlertCleared(model, sResult);
			}
			finally
			{
				stateDat.UnLock();
			}

		}

		///<summary>Subscribes to a single model's state for updates.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="subscriptionId">A unique id to associate with the subscription.</param>
		///<param name="keyIds">The unique ids of the model (the monitor) that the user will watch.</param>
		[ObjectInterface]
		public void Subscribe(object sender, uint subscriptionId, uint[] keyIds)
		{
			var objectId = keyIds[0];

			var session = ((Sender)sender).Session;

			lock (subscriptions)
			{
				SubsriptionData data;
				// The first subscribe with a given id registers it under the session for logoff
				// cleanup; a repeat subscribe only changes the target object.
				if (!subscriptions.ContainsKey(subscriptionId))
				{
					data = new SubsriptionData { session = session };
					subscriptions.Add(subscriptionId, data);

					List<uint> subscriptionIdsSession;
					if (sessionSubscriptionKeys.ContainsKey(session))
					{
						subscriptionIdsSession = sessionSubscriptionKeys[session];
					}
					else
					{
						subscriptionIdsSession = new List<uint>();
						sessionSubscriptionKeys.Add(session, subscriptionIdsSession);
					}
					subscriptionIdsSession.Add(subscriptionId);
				}
				else
				{
					data = subscriptions[subscriptionId];
				}
				data.objectId = objectId;
				data.subscriptionId = subscriptionId;
			}

			// LogDebug here, while GetStatus checks _LogDebug.
			if (Logger.Instance.LogDebug)
				Log(sender, Level.DEBUG, Resources.HISTORY_SUBSCRIBED, new Dictionary<string, object> { { Resources.OBJECT_ID, objectId },
				                                                                                        { Resources.SUBSCRIPTION_ID, subscriptionId } });
		}

		///<summary>Unsubscribes to a single model for state updates.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="subscriptionId">The unique id of the subscription to be deleted.</param>
		[ObjectInterface]
		public void UnSubscribe(object sender, uint subscriptionId)
		{
			lock (subscriptions)
			{
				subscriptions.Remove(subscriptionId);
			}
			// Only that subscription is removed. The id stays in the session's key list, which is
			// harmless at logoff because removal there tolerates missing ids.
			base.UnSubscribeFromEvent(subscriptionId);

			if (Logger.Instance.LogDebug)
				Log(sender, Level.DEBUG, Resources.HISTORY_UNSUBSCRIBED, Resources.SUBSCRIPTION_ID, subscriptionId);
		}

		#region History

		///<summary>Writes the result to the executable's history and sends it to the history subscribers.</summary>
		protected void LogHistory(M model, SResultModel result)
		{
			HistoryFileSystem.CreateInstance(model, this).Append(result);
			OnHistoryAppended(model.Id, result);
		}

		///<summary>Writes the cleared alert to the history and tells the clients the executable's new state.</summary>
		protected void LogHistoryAndNotifyUIAlertCleared(M model, SResultModel result)
		{
			LogHistory(model, result);
			OnStateUpdated(model.GetKeyParameters(), GetStatus(null, model.Id));
		}

		///<summary>Gets the history of the file server object.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="keyIds">The unique id of the model whose history should be retrieved.</param>
		///<param name="showDebug">A flag to signal whether debug-level messages should be displayed.</param>
		///<param name="showInfo">A flag to signal whether info-level messages should be displayed.</param>
		///<param name="showNotice">A flag to signal whether notice-level messages should be displayed.</param>
		///<param name="showCritical">A flag to signal whether critical-level messages should be displayed.</param>
		///<param name="showError">A flag to signal whether error-level messages should be displayed.</param>
		///<param name="maxCount">The maximum number of history items to retrieve.</param>
		///<returns>A list of matching history items sorted by timestamp.</returns>
		[ObjectInterface]
		public SResultModel[] GetHistory(object sender, uint[] keyIds, bool showDebug, bool showInfo, bool showNotice, bool showCritical, bool showError,
		                                 int maxCount)
		{
			var s = (Sender) sender;
			var objectModel = Get(keyIds[0]);

			Log(sender, Level.INFO, $"{Resources.HISTORY_READING}  {Resources.USER}: {s.Session.UserName}  {Resources.NAME}: {objectModel}");

			var fs = HistoryFileSystem.CreateInstance(objectModel, this);
			return fs.GetHistory(showDebug, showInfo, showNotice, showCritical, showError, maxCount).ToArray();
		}

		///<summary>Gets the history of the file server object.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="keyIds">The unique id of the model whose history should be retrieved.</param>
		///<param name="readerParams">The paging and filter parameters of the read.</param>
		///<returns>A data table of matching SResultModels sorted by timestamp.</returns>
		[ObjectInterface]
		public TableReadResponse GetHistoryTable(object sender, uint[] keyIds, HistoryReaderParams readerParams)
		{
			var s = (Sender)sender;
			var m = Get(keyIds[0]);
			// The model's ToString text names the model in the log line.
			var logText = Resources.HISTORY_READING.AppendKvps(new Dictionary<string, object> { { Resources.NAME, m } });
			logText += $" {readerParams}";
			Log(sender, Level.INFO, logText);

			switch (readerParams.PageType)
			{
				case LogViewerPageTypes.ENTRIES_PER_PAGE:
					return ReadEntriesPerPage(s, m, readerParams);
				case LogViewerPageTypes.ALL_ROWS_LOADED:
					// Only ENTRIES_PER_PAGE returns a page; DATE, NAVIGATE and unknown types
					// return null.
					throw new NotImplementedException();
				case LogViewerPageTypes.DATE:
				case LogViewerPageTypes.NAVIGATE:
				default:
					break;
			}
			return null;
		}

		/// <summary>
		/// Method of executing the reading of the history of the executable model in terms of entries per page.
		/// </summary>
		/// <param name="s">The session that the client is connected with</param>
		/// <param name="m">The executable model we need to read the entries for</param>
		/// <param name="d">The log read params</param>
		/// <returns>The response (page) of data read</returns>
		private TableReadResponse ReadEntriesPerPage(Sender s, IExecutableModel m, HistoryReaderParams d)
		{
			TableReadResponse response = new TableReadResponse();

			/*Since we need to handle the filtering after the results are returned, in an attempt to make the page full,
			 * we need to treat this as a list once we get the results back. we convert them into a data table after that.
			 */
			List<SResultModel> entries = new List<SResultModel>();

			//This logic is used to determine how far in the passed up params we need to move to get us to the correct page.
			ReadEntriesPerPage(s, m, d, response, entries);

			// tbd we compromised on this, and currently just trust that as a user overtime they'll get to know their threshold
			// of how many entries they filter through before they just grow the rows per page or up the limit.

			/* Because we filter when we display, we could run where there are not enough entries to populate the page if the user set their filter on a full wipe server.
			  this checks to see if that is the case and then trolls back continually building your page till its full, or we've read all the data.
			  */
			if (entries != null && entries.Count < d.XPerPage	&& d.AutoAdvance)
			{
				while (entries.Count < d.XPerPage)
				{
					// MoveToPage is an entry offset, not a page number. Example: 20 per page moves
					// 0, 20, 40 and so on.
					d.MoveToPage += d.XPerPage;
					// Stops once the offset passes the total count reported by the last read.
					if (d.MoveToPage > response.TotalEntryCount)
					{
						// we are out of data, so break out, we have what we have.
						break;
					}

					// Later reads must start from the offset, not a date.
					d.StartDate = null;
					TableReadResponse tempResponse = new TableReadResponse();
					ReadEntriesPerPage(s, m, d, tempResponse, entries);

					// The latest position keeps the first read's value; the oldest moves back with
					// each extra read.
					response.OldestPosition = tempResponse.OldestPosition; //tempResponse.LatestPosition can only go down or be the same.
					response.FilteredCount += tempResponse.FilteredCount;
					response.TotalEntryCount = tempResponse.TotalEntryCount;
				}
			}
			
			DataTableEx dt = CreateDataTableFromEntries(m, entries);
			response.DataTable = dt;
			return response;
		}

		/// <summary>
		/// Reads one slice of history, appends the entries that pass the level filter to itemsToAdd
		/// and fills in the response positions and counts.
		/// </summary>
		private void ReadEntriesPerPage(Sender s, IExecutableModel m, HistoryReaderParams d, BaseReadResponse response, List<SResultModel> itemsToAdd)
		{
			int entriesRead = 0;
			int returnPosition = 1;
			bool clear = true;
			int entryCount = 0;
			List<SResultModel> entries;
			// When no level is selected, every entry is shown and the read starts at the
			// requested offset.
			bool filterEntries = d.ShowDebug || d.ShowInfo || d.ShowNotice || d.ShowCritical || d.ShowError;
			if (!filterEntries)
			{
				d.StartDate = new DateTime();
			}
			else if (d.StartDate != null)
			{
				throw new NotImplementedException();
			}

			var fs = HistoryFileSystem.CreateInstance(m, this);
			
			// Closed in the finally block, so an unsupported start date or a failed read does not
			// leave the file open.
			fs.Open();

			try
			{
				if (d.StartDate != null) //reading from a specific date is not supported
				{
					if (d.StartDate != new DateTime()){
						throw new NotImplementedException();
					}
				}

				returnPosition = d.MoveToPage;
				// entryCount reports the total entries held, which bounds the oldest position
				// below.
				entries = fs.GetRange(d.MoveToPage, d.XPerPage, out entryCount);
			}
			finally
			{
				fs.Close();
			}

			var filteredCount = 0;
			foreach (var row in entries)
			{
				// The shared list may already hold entries from earlier reads, so it is capped at
				// one page.
				if (itemsToAdd.Count >= d.XPerPage)
					break;
				var added = false;
				var look = row.State.ToLevel();
				// ALARM counts as critical, MONITORING as info and VERBOSE as debug.
				if (!filterEntries || (d.ShowError && look == Level.ERROR || d.ShowCritical&& look == Level.CRITICAL || d.ShowCritical&& look == Level.ALARM|| d.ShowNotice&& look == Level.NOTICE||
				                       d.ShowInfo && look == Level.INFO|| d.ShowInfo && look == Level.MONITORING || d.ShowDebug && look == Level.DEBUG|| d.ShowDebug && look == Level.VERBOSE))
				{
					if (d.FilterModel == null)
					{
						itemsToAdd.Add(row);
						added = true;
					}
					else
					{
						//otherwise. foreach d.FilterModels i.e. words to include, and exclude modify the list.
						throw new NotImplementedException();
					}
				}
				if (!added)
					filteredCount++;
				entriesRead++;
			}

			// offset anything read, anything up to the xPerPage value in index value of datarow, since we start reading it with 0.
			if (entriesRead > 0)
			{
				// Turns a count into a zero-based last index. Example: offset 40 with 20 read
				// gives oldest position 59.
				entriesRead = entriesRead - 1;
			}

			var oldestEntryPosition = returnPosition + entriesRead;
			response.State = LogReaderStates.DONE;
			response.LatestPosition = returnPosition;
			// Capped at the total so a short last slice never reports a position past the end.
			response.OldestPosition = Math.Min(oldestEntryPosition, entryCount);
			response.Clear = clear;
			response.AutoAdvance = d.AutoAdvance;
			response.TotalEntryCount = entryCount;
			response.FilteredCount = filteredCount;
		}

		/// <summary>
		/// Creates a DataTable out of the data read for the page
		/// </summary>
		/// <param name="m">model of executable were asking for </param>
		/// <param name="historyItems">the results we'll package up as the resulting datatable</param>
		/// <returns>returns the historyItems packaged as a DataTable that can be processed by the client leveraging CBDataTable code against a Roap packet</returns>
		private DataTableEx CreateDataTableFromEntries(IExecutableModel m, List<SResultModel> historyItems)
		{
			List<ColumnModel> columns = SResultModel.ColumnModels();
			return DataTableExtensions.CreateTableFromRows<SResultModel>($"{m}", columns, historyItems);
		}

		///<summary>Deletes all history of the executable object.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="objectId">The executable's unique key id.</param>
		public void ClearHistory(object sender, uint objectId)
		{
			ClearHistory(sender, new[] { objectId });
		}

		///<summary>Deletes all history of the executable object.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="keyIds">The file handler's unique key id.</param>
		[ObjectInterface]
		public void ClearHistory(object sender, uint[] keyIds)
		{
			var model = Get(keyIds[0]);

			// Deletes the whole history for the model; nothing is kept.
			HistoryFileSystem.CreateInstance(model, this).Clear();

			Log(sender, Level.NOTICE, $"{Resources.HISTORY_CLEARED}  {Resources.REPORT}: {model}");
		}
		
		///<summary>Unsubscribes from the AppendEntry events of the LogDat object.</summary>
		///<param name="sender">A reference to the client who initiated the command.</param>
		///<param name="subscriptionId">The unique id of the subscription to be deleted.</param>
		[ObjectInterface]
		public void UnSubscribeFromHistory(object sender, uint subscriptionId)
		{
			lock (subscriptions)
			{
				// Same removal as UnSubscribe; both names reach the same subscription table.
				subscriptions.Remove(subscriptionId);
			}
			base.UnSubscribeFromEvent(subscriptionId);

			if (Logger.Instance.LogDebug)
				Log(sender, Level.DEBUG, Resources.HISTORY_UNSUBSCRIBED, Resources.SUBSCRIPTION_ID, subscriptionId);
		}

		///<summary>Event raised when a new history item is created.</summary>
		[ObjectInterface]
		public event HistoryAppendedEventDelegate HistoryAppendedEvent;

		/// <summary>Fires the HistoryAppendedEvent to subscribed clients</summary>
		/// <param name="autoConfigId">The id of the device whose history has changed.</param>
		/// <param name="result">The contents of the state change.</param>
		public void OnHistoryAppended(uint autoConfigId, SResultModel result)
		{
			OnHistoryAppended(autoConfigId, new[] { result });
		}

		/// <summary>Fires the HistoryAppendedEvent to subscribed clients</summary>
		/// <param name="objectId">The id of the executable whose history changed</param>
		/// <param name="results">The contents of the state changed.</param>
		public void OnHistoryAppended(uint objectId, SResultModel[] results)
		{
			lock (subscriptions)
			{
				// Runs under the subscriptions lock, so subscribe and unsubscribe calls wait until
				// every event is fired.
				foreach (var subscription in subscriptions.Values)
				{
					if (subscription.objectId == objectId)
					{
						FireEventSubscriptions(nameof(HistoryAppendedEvent), subscription.subscriptionId, new object[] { results },
						                       subscription.session);
					}
				}
			}
		}
		
		///<summary>Event raised to log updates from the server.</summary>
		[ObjectInterface]
		public event ServerLogAppendedEventDelegate ServerLogAppendedEvent;

		/// <summary>Fires the ServerLogAppendedEvent to subscribed clients</summary>
		/// <param name="objectId">The id of the device whose history has changed.</param>
		/// <param name="level">The message's level.</param>
		/// <param name="message">The message to be logged.</param>
		public void OnServerLogAppended(uint objectId, byte level, string message)
		{
			OnServerLogAppended(new[] { objectId }, level, message);
		}

		/// <summary>Fires the ServerLogAppendedEvent to subscribed clients</summary>
		/// <param name="keyIds">The id of the device whose history has changed.</param>
		/// <param name="level">The message's level.</param>
		/// <param name="message">The message to be logged.</param>
		public void OnServerLogAppended(uint[] keyIds, byte level, string message)
		{
			// Only the first id is matched; an empty array throws.
			uint objectId = keyIds[0];

			lock (subscriptions)
			{
				foreach (var subscription in subscriptions.Values)
				{
					if (subscription.objectId == objectId)
					{
						FireEventSubscriptions(nameof(ServerLogAppendedEvent), subscription.subscriptionId, new object[] { level, message },
						                       subscription.session);
					}
				}
			}
		}

		#endregion History
	}
}
