/*
 * Checks the memory use of a host, or of each Docker container on it, against critical and warning
 * thresholds and reports the results. ExecuteWithResult gathers one result per host or container
 * into a collection, and Process grades each one and, when asked, attaches the processes using the
 * most memory. Process lists are averaged with the same key's earlier results from the state
 * before they are kept. ExecuteAgentAsync grades results that arrive already measured, under the
 * state's lock, and CreateRecoveredActionData refreshes process lists before a recovery is
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ServerManagerLibrary;
using ServerManagerWindowsLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public class MemoryMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Cap on how many process entries a result keeps, both after averaging and after Process
        /// trims the list.
        /// </summary>
        private const int MAX_PROCESSES = 10;

        /// <summary>
        /// Same object as the base State, cast once here so the memory-specific history lookup is
        /// at hand.
        /// </summary>
        private readonly MemoryMonitorStateDat typeState;
        /// <summary>
        /// Set only in Initialize; the grading and process-loading methods read its thresholds and
        /// ShowProcessDetail flag, so Initialize must run before them.
        /// </summary>
        private MemoryMonitorModel typeModel;

        public MemoryMonitor(HostModel hostModel, TemplateModel template, DateTime startDateTime, ISenderLogger observer)
            : base(hostModel, template, startDateTime, observer)
        {
            typeState = (MemoryMonitorStateDat) State;
        }

        protected override void Initialize(bool controlThread)
        {
            base.Initialize(controlThread);

            typeModel = (MemoryMonitorModel) Template.TypeModel;
        }

        public override bool RequiresManagementScope => true;

        public override ResultTypes ResultType => ResultTypes.Memory;

        /// <summary>
        /// A plain host yields one result with an empty key; a Docker host yields one per named
        /// container. SetState then derives the collection's state from its items.
        /// </summary>
        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            var srm = new SResultModel(ResultType);
            var collectionRM = srm.ResultModel as BaseCollectionResultModel;

            if (!Host.IsDocker)
            {
                var rm = new MemoryMonitorResultModel(string.Empty);

                // The returned flag says whether one reconnect is allowed: if the first read fails
                // and it is false, the error goes to the caller; otherwise the scope is rebuilt
                // from the error and the read is tried once more, and a second failure is not
                // caught.
                var shouldRetry = ConnectToManagementScope();

                MemoryLoad load;

                try
                {
                    load = OperatingSystemHelper.GetMemory(ManagementScope);
                }
                catch (Exception e)
                {
                    if (!shouldRetry)
                        throw;

                    ManagementScope = WmiHelper.Reconnect(Host, e);

                    load = OperatingSystemHelper.GetMemory(ManagementScope);
                }

                rm.Load = load.LoadPercentage;
                rm.Total = load.Total;
                rm.Free = load.Free;

                // Sender is set on an interactive run; only then are the figures written to its
                // log.
                if (Sender != null)
                {
                    Log(Level.Info, Resources.TOTAL + ": " + rm.TotalString);
                    Log(Level.Info, Resources.USED + ": " + rm.ConsumedString);
                    Log(Level.Info, Resources.FREE + ": " + rm.FreeString);
                }

                Process(rm);

                collectionRM.Set(rm);
            }
            else
            {
                await ProcessDocker(collectionRM);
            }

            collectionRM.SetState();

            await Task.CompletedTask;

            return srm;
        }

        private async Task ProcessDocker(BaseCollectionResultModel collectionRM)
        {
            var service = new DockerService(Host, cts, (Level level, string message) => Log(level, message));

            var containers = await service.GetContainers();

            foreach (var container in containers)
            {
                // A container with no name has no key for its result, so it is skipped.
                if (container.Names == null || container.Names.Count == 0)
                {
                    continue;
                }

                var containerStats = await service.GetStats(container);

                var load = service.GetMemory(containerStats);

                // The first name becomes the key that ties this container's result to its earlier
                // ones in the state.
                var rm = new MemoryMonitorResultModel(container.Names[0]) { Load = load.LoadPercentage, Total = load.Total, Free = load.Free };

                if (Sender != null)
                {
                    Log(Level.Info, rm.Key + ": " + Resources.TOTAL + ": " + rm.TotalString);
                    Log(Level.Info, rm.Key + ": " + Resources.USED + ": " + rm.ConsumedString);
                    Log(Level.Info, rm.Key + ": " + Resources.FREE + ": " + rm.FreeString);
                }

                Process(rm);

                collectionRM.Set(rm);
            }

            // If every container was skipped or none exist, the run fails instead of reporting an
            // empty collection.
            if (collectionRM.ResultItems.Length == 0)
            {
                throw new Exception(Resources.ERROR_OBJECT_NOT_FOUND);
            }
        }

        private void Process(MemoryMonitorResultModel rm)
        {
            // Critical is checked first; the warning check only runs while the state is still
            // below Warning, so a load above both thresholds ends as Critical with the critical
            // message.
            Process(typeModel.CritcalThresholdModel, rm, ResultState.Critical);

            if (rm.State < ResultState.Warning)
                Process(typeModel.WarningThresholdModel, rm, ResultState.Warning);

            // An interactive run always gets the process list, whatever the outcome.
            if (Sender != null)
                LoadProcesses(rm);

            if (rm.Processes != null && rm.Processes.Count > MAX_PROCESSES)
                rm.Processes = rm.Processes.Take(MAX_PROCESSES).ToList();

            // No threshold fired, so the result is closed as Ok here. When one fired and this is
            // neither a Docker host nor an agent template, the process list is loaded; on an
            // interactive run that is a second load replacing the first.
            if (rm.Exception == null)
            {
                rm.EndTime = DateTime.Now;
                rm.State = ResultState.Ok;
            }
            else if (!Host.IsDocker && !Template.IsAgentTemplate)
            {
                LoadProcesses(rm);
            }
        }

        /// <summary>
        /// Leaves rm untouched when the threshold is disabled or not crossed; otherwise records an
        /// exception with the load, level and threshold, and sets rm.State to the given level.
        /// </summary>
        private void Process(FloatThresholdModel model, MemoryMonitorResultModel rm, ResultState state)
        {
            if (!model.Enabled)
                return;

            if (model.IsTriggered(rm.Load))
            {
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<string, object> {
                    { Resources.LOAD, rm.ValueString },
                    { Resources.LEVEL, state },
                    { Resources.THRESHOLD, model.Threshold }
                });

                rm.State = state;
            }
        }

        /// <summary>
        /// Results need no extra handling after a run of this monitor.
        /// </summary>
        protected override Task ProcessResults(SResultModel resultModel)
        {
            return Task.CompletedTask;
        }

        private void LoadProcesses(MemoryMonitorResultModel rm)
        {
            LoadProcessInformation(rm);

            // Replaces the raw list with values averaged against earlier results for the same key,
            // keeping at most ten.
            rm.Processes = CalculateAverageProcessInformation(rm.Key, rm.Processes);

            if (Sender != null && rm.Processes != null && rm.Processes.Count > 0)
            {
                Log(Level.Debug, "-------- " + Resources.TOP_PROCESSES + " --------");
                Log(Level.Debug, "-------- " + Resources.PROCESS_ID + " | " + Resources.NAME + " | " + Resources.MEMORY + " --------");

                foreach (var processModel in rm.Processes)
                {
                    Log(Level.Debug, string.Format("{0} {1} {0}", "--------", processModel));
                }
            }
        }

        private void LoadProcessInformation(MemoryMonitorResultModel rm)
        {
            if (rm == null)
                return;

            // With ShowProcessDetail off, rm.Processes is left as it was, which may be null; the
            // averaging step then returns null as well.
            if (typeModel.ShowProcessDetail)
            {
                if (Sender != null)
                    Log(Sender, Level.Info, Resources.LOADING_PROCESS_DETAIL);

                rm.Processes = LoadProcessInformation();
            }
        }

        private List<MemoryMonitorProcessModel> LoadProcessInformation()
        {
            // A failed query is logged and yields an empty list, so a process lookup never fails
            // the memory check itself.
            try
            {
                return MemoryHelper.LoadProcessInformation(ManagementScope);
            }
            catch (Exception e)
            {
                Log(Level.Error, Resources.LOADING_PROCESS_DETAIL_ERROR, Resources.ERROR, e.Message);

                return new List<MemoryMonitorProcessModel>();
            }
        }

        private List<MemoryMonitorProcessModel> CalculateAverageProcessInformation(string key, List<MemoryMonitorProcessModel> allProcesses)
        {
            if(allProcesses == null)
                return null;

            // Earlier results for this key that the state still holds; each one contributes its
            // process samples.
            var failedResultModels = typeState.GetFailedResultModels(key);

            var processTracker = new Dictionary<uint, List<MemoryMonitorProcessModel>>();

            foreach(var process in allProcesses)
            {
                // Only the first entry per process id in the current list is kept; later
                // duplicates are dropped.
                if (!processTracker.ContainsKey(process.ProcessId))
                {
                    List<MemoryMonitorProcessModel> processValues = new List<MemoryMonitorProcessModel>();

                    processValues.Add(process);

                    processTracker.Add(process.ProcessId, processValues);
                }
            }

            foreach (var rm in failedResultModels)
            {
                if(rm.Processes != null)
                {
                    foreach(var prm in rm.Processes)
                    {
                        if(!processTracker.ContainsKey(prm.ProcessId))
                        {
                            List<MemoryMonitorProcessModel> processValues = new List<MemoryMonitorProcessModel>();

                            processValues.Add(prm);

                            processTracker.Add(prm.ProcessId, processValues);
                        }
                        else
                        {
                            processTracker[prm.ProcessId].Add(prm);
                        }
                    }
                }
            }

            // The divisor counts the current sample plus each earlier result that had any
            // processes, so a process missing from some samples is averaged as if it used zero
            // there. Example: current value 300, two earlier results with processes, one of which
            // lists the same id at 150, gives (300 + 150) / 3 = 150.
            var countWithProcesses = failedResultModels.Where(i => i.Processes?.Count > 0).Count();

            var averageCount = 1 + countWithProcesses;

            var averagedProcesses = new Dictionary<uint, MemoryMonitorProcessModel>();

            foreach (var processValues in processTracker.Values)
            {
                ulong valueCount = 0;

                MemoryMonitorProcessModel process = null;

                ulong averageValue = 0;

                foreach (var processValue in processValues)
                {
                    if (process == null)
                    {
                        process = processValue;
                    }

                    valueCount += processValue.Value;
                }

                // Integer division, so the average is rounded down.
                averageValue = valueCount / ((ulong)averageCount);

                if (process != null)
                    averagedProcesses.Add(process.ProcessId, new MemoryMonitorProcessModel(process, averageValue));
            }

            // Ids 0 and uint.MaxValue and zero averages are dropped, then the ten largest averages
            // remain in descending order.
            return averagedProcesses.Values.Where(i => i.ProcessId != 0 && i.ProcessId != uint.MaxValue && i.Value != 0).OrderByDescending(i => i.Value).Take(MAX_PROCESSES).ToList();
        }

        protected override MonitorActionData CreateTriggerActionData(SResultModel srm)
        {
            // Collection results get memory-specific action data; anything else falls back to the
            // base version.
            if (!(srm.ResultModel is BaseCollectionResultModel))
                return base.CreateTriggerActionData(srm);

            return new MemoryMonitorActionData(ExecutableState.Triggered, Model, srm);
        }

        protected override MonitorActionData CreateCriticalActionData(SResultModel srm)
        {
            if (!(srm.ResultModel is BaseCollectionResultModel))
                return base.CreateCriticalActionData(srm);

            return new MemoryMonitorActionData(ExecutableState.CriticalTriggered, Model, srm);
        }

        protected override MonitorActionData CreateRecoveredActionData(SResultModel srm)
        {
            // Before the base builds the recovery data, each memory item gets a fresh, averaged
            // process list, so the recovery report shows current usage.
            if (srm.ResultModel is BaseCollectionResultModel collectionResultModel)
            {
                foreach (var item in collectionResultModel.ResultItems)
                {
                    if (item.ResultModel is MemoryMonitorResultModel brm)
                    {
                        LoadProcessInformation(brm);

                        brm.Processes = CalculateAverageProcessInformation(brm.Key, brm.Processes);
                    }
                }
            }
            
            return base.CreateRecoveredActionData(srm);
        }

        public override async Task ExecuteAgentAsync(SResultModel srm)
        {
            Exception exception = null;
            var resultModel = srm.ResultModel;

            // Agent results that are not collections are ignored without registering or locking.
            if (!(resultModel is BaseCollectionResultModel collectionRM))
                return;

            ManagerObject.Instance.AddMonitor(this);

            try
            {
                // If another run holds the state's lock this throws, and the outer finally still
                // publishes status and completes the monitor.
                if (!await typeState.LockAsync())
                {
                    throw new Exception(Resources.ALREADY_RUNNING);
                }

                try
                {
                    // Errors while grading or storing results are caught and handed to
                    // ProcessExceptionAsync, still under the lock.
                    try
                    {
                        foreach (var item in collectionRM.ResultItems)
                        {
                            if (item.ResultModel is MemoryMonitorResultModel rm)
                            {
                                // Agent items are already measured; only their start time is set
                                // here before grading.
                                rm.StartTime = DateTime.Now;

                                Process(rm);
                            }
                        }

                        collectionRM.SetState();

                        await ProcessResultAsync(srm, true);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }

                    if (exception != null)
                        await ProcessExceptionAsync(srm, exception, true);
                }
                finally
                {
                    typeState.UnLock();
                }
            }
            finally
            {
                // Runs on every exit path, so listeners always see the monitor as no longer
                // running and the manager is told it finished.
                MonitorsObject.Instance.OnRunningStateUpdated(Host.Id, Template.Id, new MonitorStatusModel(false, State.SResultModel, State.LastTimeExecuted, State.NextTimeToExecute));

                ManagerObject.Instance.Complete(this);
            }
        }
    }
}
