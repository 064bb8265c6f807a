using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// The scheduler. Once every object is initialized it makes the default schedules, filters and
    /// actions, plans every monitor, report and auto-configuration, and then passes every second:
    /// each enabled host/template pair gets a monitor, which refreshes itself (starting a dedicated or
    /// subscription thread when its schedule asks for one) and runs when its next time has come;
    /// reports and auto-configurations run when theirs has. A running executable is registered with
    /// AddMonitor and removed with Complete. At midnight every schedule is recalculated.
    /// </summary>
    public class ManagerObject : ObjectImplementationBase
    {
        private const string OBJECT_NAME = "Manager Object";
        private const string OBJECT_DESC = "Schedules and runs the monitors, reports and auto-configurations.";

        public static ManagerObject Instance;

        /// <summary>The monitor of each host/template pair, by MonitorModel.HashCode.</summary>
        private readonly Dictionary<ulong, BaseMonitor> monitors = new Dictionary<ulong, BaseMonitor>();

        /// <summary>The executables running now: monitors, reports and auto-configurations.</summary>
        private readonly List<BaseExecutable> running = new List<BaseExecutable>();

        /// <summary>Monitors run on behalf of another monitor (a backup's consolidation, ...).</summary>
        private readonly List<BaseMonitor> dependents = new List<BaseMonitor>();

        /// <summary>The hosts whose inventory is being collected.</summary>
        private readonly HashSet<uint> inventories = new HashSet<uint>();

        private int refreshRequested;
        private Task loop;
        private DateTime lastPass;

        public ManagerObject() : base("4C2D8E1A7B3F4E6D9A0B5C8D7E6F1A2B", OBJECT_NAME, OBJECT_DESC)
        {
            Instance = this;
        }

        #region Life cycle

        public override void PostInitialize()
        {
            base.PostInitialize();
            SchedulesObject.Instance.CreateDefaultObjects(this);
            FiltersObject.Instance.CreateDefaultObjects(this);
            ActionsObject.Instance.CreateDefaultObjects(this);
            UpgradeServerManager2018();
            lastPass = DateTime.Now;
            SchedulesObject.Instance.ReSchedule(lastPass);
            loop = Task.Run(() => Loop(cts.Token));
            Log(Level.Info, Resources.STARTED);
        }

        /// <summary>
        /// When the data folder of Server Manager 2018 is found, its licences and configuration
        /// are brought over (and the old product, when still installed, is uninstalled).
        /// </summary>
        private void UpgradeServerManager2018()
        {
            var legacyPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvriVio", "Server Manager");
            if (!System.IO.Directory.Exists(legacyPath))
            {
                return;
            }
            try
            {
                new ServerManager2018UpgradeService(this, true, true, ServerManager2018UpgradeService.IsInstalled(), Log).Execute();
            }
            catch (Exception e)
            {
                Log(Level.Error, e.Message);
            }
        }

        public override void Close()
        {
            base.Close();
            foreach (var executable in GetRunning())
            {
                executable.SignalStop();
            }
            try
            {
                loop?.Wait(TimeSpan.FromSeconds(10));
            }
            catch (AggregateException)
            {
            }
        }

        private async Task Loop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                try
                {
                    Pass(DateTime.Now);
                }
                catch (Exception e)
                {
                    Log(Level.Error, e.Message);
                }
            }
        }

        /// <summary>One pass of the scheduler at the given time.</summary>
        private void Pass(DateTime now)
        {
            if (now.Date != lastPass.Date)
            {
                SchedulesObject.Instance.ReSchedule(now, true);
            }
            var minuteChanged = now.Minute != lastPass.Minute || now.Hour != lastPass.Hour;
            lastPass = now;

            TemplatesObject.Instance.ReEnable(now);
            if (minuteChanged || Interlocked.Exchange(ref refreshRequested, 0) == 1)
            {
                MonitorsObject.Instance.ExecuteTimerCallbacks(now);
            }

            foreach (var hostModel in HostsObject.Instance.dat.Items)
            {
                Inventory(hostModel, now);
                foreach (var templateModel in HostsObject.Instance.GetAssignedTemplateTree(hostModel))
                {
                    if (templateModel.IsAgentTemplate || templateModel.TypeModel == null)
                        continue;
                    var monitor = GetMonitor(hostModel, templateModel, now);
                    if (monitor == null)
                        continue;
                    monitor.Refresh(now);
                    // A real-time monitor runs on its own subscription thread, which is started here.
                    if (!monitor.IsRunning && !IsRunning(monitor) && hostModel.ExecutionEnabledModel.Enabled && templateModel.ExecutionEnabledModel.Enabled && monitor.RequiresSubscriptionThread)
                    {
                        AddMonitor(monitor);
                        monitor.Start();
                    }
                    if (!monitor.IsRunning && !IsRunning(monitor) && hostModel.ExecutionEnabledModel.Enabled && templateModel.ExecutionEnabledModel.Enabled
                        && monitor.State.PendingExecution(now) && !monitor.RequiresDedicatedThread && !monitor.RequiresSubscriptionThread)
                    {
                        Run(CreateMonitor(hostModel, templateModel, now));
                    }
                }
            }

            foreach (var reportModel in ReportsObject.Instance.dat.Items)
            {
                if (!reportModel.ExecutionEnabledModel.Enabled || IsRunning(reportModel))
                    continue;
                if (ReportsObject.Instance.GetState(reportModel).PendingExecution(now))
                {
                    var report = ServiceReportFactory.Create(reportModel, now, ReportsObject.Instance);
                    AddMonitor(report);
                    Task.Run(report.ExecuteAsync);
                }
            }

            foreach (var autoConfigModel in AutoConfigsObject.Instance.dat.Items)
            {
                if (!autoConfigModel.ExecutionEnabledModel.Enabled || IsRunning(autoConfigModel))
                    continue;
                if (AutoConfigsObject.Instance.GetState(autoConfigModel).PendingExecution(now))
                {
                    var service = new AutoConfigService(autoConfigModel, now, AutoConfigsObject.Instance);
                    AddMonitor(service);
                    Task.Run(service.ExecuteAsync);
                }
            }
        }

        /// <summary>
        /// A host the service reaches itself gets an inventory (InventoryService) when it has none or
        /// it is older than a day, as an agent's host is asked for one at Hello.
        /// </summary>
        private void Inventory(HostModel hostModel, DateTime now)
        {
            var inventoryModel = HostsObject.Instance.GetInventory(hostModel);
            if (inventoryModel?.LastInventory != null && now - inventoryModel.LastInventory.Value <= TimeSpan.FromDays(1))
                return;
            if (HostsObject.Instance.GetAssignedTemplateTree(hostModel).Any(t => t.IsAgentTemplate))
                return;
            lock (inventories)
            {
                if (!inventories.Add(hostModel.Id))
                    return;
            }
            Task.Run(() =>
            {
                try
                {
                    new InventoryService(hostModel, inventoryModel, this).Execute();
                }
                finally
                {
                    lock (inventories)
                        inventories.Remove(hostModel.Id);
                }
            });
        }

        /// <summary>The pair's monitor, made on first use; null when the template's type has no monitor.</summary>
        private BaseMonitor GetMonitor(HostModel hostModel, TemplateModel templateModel, DateTime now)
        {
            var key = MonitorModel.GetHashCode(hostModel, templateModel);
            lock (monitors)
            {
                if (monitors.TryGetValue(key, out var monitor) && !monitor.SignaledToStop)
                    return monitor;
                monitor = CreateMonitor(hostModel, templateModel, now);
                if (monitor != null)
                    monitors[key] = monitor;
                return monitor;
            }
        }

        private BaseMonitor CreateMonitor(HostModel hostModel, TemplateModel templateModel, DateTime now)
        {
            try
            {
                return MonitorFactory.Create(hostModel, templateModel, now, MonitorsObject.Instance);
            }
            catch (Exception e)
            {
                Log(Level.Error, $"{hostModel} | {templateModel} - {e.Message}");
                return null;
            }
        }

        /// <summary>Starts the monitor unless one of its pair runs already (checked and added in one step); false then.</summary>
        private bool Run(BaseMonitor monitor)
        {
            if (monitor == null)
                return false;
            lock (running)
            {
                if (IsRunning(monitor))
                    return false;
                running.Add(monitor);
            }
            Task.Run(() => monitor.ExecuteAsync(null));
            return true;
        }

        /// <summary>Asks for a pass of every monitor's timer now (after a change of assignments or templates).</summary>
        public void Refresh()
        {
            Interlocked.Exchange(ref refreshRequested, 1);
        }

        #endregion

        #region Running executables

        /// <summary>Registers a running executable.</summary>
        public void AddMonitor(BaseExecutable executable)
        {
            lock (running)
            {
                if (!running.Contains(executable))
                    running.Add(executable);
            }
        }

        /// <summary>Registers a monitor another monitor runs for itself.</summary>
        public void AddDependentMonitor(BaseMonitor monitor)
        {
            lock (dependents)
            {
                dependents.Add(monitor);
            }
            AddMonitor(monitor);
        }

        /// <summary>The executable has finished.</summary>
        public void Complete(BaseExecutable executable)
        {
            lock (running)
            {
                running.Remove(executable);
            }
            if (executable is BaseMonitor monitor)
            {
                lock (dependents)
                {
                    dependents.Remove(monitor);
                }
            }
        }

        private BaseExecutable[] GetRunning()
        {
            lock (running)
            {
                return running.ToArray();
            }
        }

        private bool IsRunning(BaseMonitor monitor)
        {
            return GetRunning().OfType<BaseMonitor>().Any(m => m.Model.HashCode == monitor.Model.HashCode);
        }

        public bool IsRunning(ReportModel model)
        {
            return GetRunning().OfType<BaseReport>().Any(r => r.Model.Id == model.Id);
        }

        public bool IsRunning(AutoConfigModel model)
        {
            return GetRunning().OfType<AutoConfigService>().Any(a => a.Model.Id == model.Id);
        }

        /// <summary>
        /// Waits, ten seconds at most, until the host's monitors of these templates are among the
        /// handlers of an event (those not running in real time, or disabled, aside): the monitors of
        /// a host just made start on the next pass, and what comes for it before would go nowhere.
        /// </summary>
        public static void WaitForListeners(HostModel hostModel, IEnumerable<uint> templateIds, Func<Delegate> handlers)
        {
            var templateModels = templateIds.Select(id => TemplatesObject.Instance.Get(id, false))
                .Where(t => t != null && t.ExecutionEnabledModel.Enabled && TemplatesObject.Instance.RequiresSubscriptionThread(t, ResultState.Normal)).ToList();
            for (var i = 0; i < 100 && hostModel.ExecutionEnabledModel.Enabled; i++)
            {
                var listeners = handlers()?.GetInvocationList().Select(d => d.Target).OfType<BaseMonitor>().Where(m => m.Host.Id == hostModel.Id).ToList();
                if (templateModels.All(t => listeners?.Any(m => m.Template.Id == t.Id) == true))
                    return;
                Thread.Sleep(100);
            }
        }

        #endregion

        #region Run on request

        /// <summary>Runs the pair's monitor now, for the caller (a client's Execute).</summary>
        public void ExecuteMonitor(Sender sender, HostModel hostModel, TemplateModel templateModel)
        {
            if (templateModel.IsAgentTemplate)
                throw new Exception(Resources.TEMPLATE_AGENT_MANUAL_EXECUTION_ERROR);
            var monitor = MonitorFactory.Create(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance);
            monitor.Sender = sender;
            if (!Run(monitor))
                throw new Exception(Resources.ALREADY_RUNNING);
        }

        /// <summary>
        /// Runs the template on the host now and returns its result; a template not stored yet (id 0)
        /// runs as a test that keeps no state.
        /// </summary>
        public async Task<SResultModel> ExecuteMonitorAndWait(object sender, uint hostId, TemplateModel templateModel, bool verbose)
        {
            var hostModel = HostsObject.Instance.Get(hostId);
            var monitor = MonitorFactory.Create(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance);
            monitor.Sender = sender as Sender;
            AddMonitor(monitor);
            try
            {
                return await monitor.ExecuteAsync();
            }
            finally
            {
                Complete(monitor);
            }
        }

        /// <summary>Stops the pair's running monitor, if any.</summary>
        public void CancelMonitor(object sender, HostModel hostModel, TemplateModel templateModel)
        {
            var key = MonitorModel.GetHashCode(hostModel, templateModel);
            foreach (var monitor in GetRunning().OfType<BaseMonitor>().Where(m => m.Model.HashCode == key))
                monitor.SignalStop(sender);
            lock (monitors)
            {
                if (monitors.TryGetValue(key, out var monitor))
                {
                    monitor.SignalStop(sender);
                    monitors.Remove(key);
                }
            }
        }

        /// <summary>Downloads the host's event log into the repository now (the log repository's download).</summary>
        public async Task DownloadEventLog(HostModel hostModel, TemplateModel templateModel, EventLogConsolidationItemModel itemModel, object sender)
        {
            var monitor = new EventLogConsolidationMonitor(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance) { Sender = sender as Sender };
            AddDependentMonitor(monitor);
            try
            {
                await monitor.ExecuteAsync(itemModel);
            }
            finally
            {
                Complete(monitor);
            }
        }

        /// <summary>Downloads the Graph audit log into the repository now.</summary>
        public async Task DownloadGraphAuditLog(HostModel hostModel, TemplateModel templateModel, GraphAuditLogConsolidationItemModel itemModel, object sender)
        {
            var monitor = new GraphAuditLogConsolidationMonitor(hostModel, templateModel, DateTime.Now, MonitorsObject.Instance) { Sender = sender as Sender };
            AddDependentMonitor(monitor);
            try
            {
                await monitor.ExecuteAsync(itemModel);
            }
            finally
            {
                Complete(monitor);
            }
        }

        #endregion

        #region Schedule

        /// <summary>
        /// The next time the monitor runs after a result in the given state, from the schedule that
        /// applies in that state. A fixed every-few-seconds schedule also sets the dedicated loop's
        /// interval.
        /// </summary>
        public DateTime? CalculateNextTime(BaseStateDat state, TemplateModel templateModel, ResultState resultState, DateTime startTime, ref long intervalTicks)
        {
            var scheduleModel = SchedulesObject.Instance.GetCurrentScheduleModel(templateModel.SchedulesModel, resultState);
            if (scheduleModel != null && scheduleModel.Type == ScheduleTypes.Fixed && scheduleModel.FixedModel.FrequencyType == FrequencyTypes.EveryXSeconds)
                intervalTicks = scheduleModel.FixedModel.EveryXSeconds * TimeSpan.TicksPerSecond;
            return SchedulesObject.Instance.CalculateNextTime(templateModel.SchedulesModel, resultState, startTime);
        }

        #endregion

        #region Status

        /// <summary>
        /// The worst state of all monitors, with how many monitors are in each state (the tray icon's
        /// status).
        /// </summary>
        public GlobalStatus GetGlobalStatus(object sender)
        {
            var worst = ResultState.Ok;
            var counts = new SortedDictionary<ResultState, int>();
            foreach (var hostModel in HostsObject.Instance.dat.Items)
            {
                foreach (var templateModel in HostsObject.Instance.GetAssignedTemplateTree(hostModel))
                {
                    var state = MonitorsObject.Instance.GetState(hostModel.Id, templateModel.Id);
                    if (state == null)
                        continue;
                    var resultState = state.SResultModel.State;
                    if (resultState > worst)
                        worst = resultState;
                    counts.TryGetValue(resultState, out var count);
                    counts[resultState] = count + 1;
                }
            }
            var message = string.Join("  ", counts.Select(c => $"{c.Key}: {c.Value}"));
            return new GlobalStatus { State = worst, Title = AboutViewModel.ProductName, Message = message };
        }

        #endregion
    }
}
