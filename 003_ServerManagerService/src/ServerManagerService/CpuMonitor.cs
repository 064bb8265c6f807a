/*
 * Samples CPU load for a host and grades each sample against critical and warning thresholds. On a
 * non-Docker host it queries the management scope and averages the per-item loads into one result
 * with an empty key. On a Docker host it makes one result per named container. Each result can
 * carry its top processes, averaged with earlier failed results for the same key held in the
 * shared CpuMonitorStateDat. The action-data overrides wrap results in CpuMonitorActionData and
 * add the average load over the trigger period. Initialize must run before any method that reads
 * typeModel.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Data;

namespace ServerManagerService
{
    public class CpuMonitor : BaseFunctionMonitor
    {
        /// <summary>
        /// Cap on how many processes are kept on a result and how many the averaging returns.
        /// </summary>
        private const int MAX_PROCESSES = 10;
        /// <summary>
        /// Assigned in Initialize, not in the constructor, so threshold and detail settings are
        /// null until Initialize has run.
        /// </summary>
        private ServerManagerLibrary.CpuMonitorModel typeModel;
        /// <summary>
        /// The same object as base.State, cast once so the failed-result history, trigger-period
        /// averages and the lock can be reached.
        /// </summary>
        private readonly ServerManagerService.CpuMonitorStateDat typeState;
        public CpuMonitor(HostModel hostModel, ServerManagerLibrary.TemplateModel template, DateTime startDateTime, ISenderLogger observer) 
            : base(hostModel, template, startDateTime, observer)
        {
            // The cast throws InvalidCastException if the base state is any other type.
            this.typeState = (ServerManagerService.CpuMonitorStateDat)base.State;
        }

        /// <summary>
        /// The base runs first, then the template's type model is cast; a template with a different
        /// type model throws here.
        /// </summary>
        protected override void Initialize(Boolean controlThread)
        {
            base.Initialize(controlThread);
            this.typeModel = (ServerManagerLibrary.CpuMonitorModel)this.Template.TypeModel;
        }

        /// <summary>
        /// ExecuteWithResult connects to and queries this scope on non-Docker hosts.
        /// </summary>
        public override Boolean RequiresManagementScope
        {
            get { return true; }
        }

        public override ResultTypes ResultType
        {
            get { return ResultTypes.Cpu; }
        }

        /// <summary>
        /// Builds a collection result. Non-Docker hosts get a single CPU item with an empty key;
        /// Docker hosts get one item per container. The collection state is set only after every
        /// item is in.
        /// </summary>
        public async override Task<SResultModel> ExecuteWithResult(Object sender)
        {
            var srm = new SResultModel(this.ResultType);
            var collectionRM = srm.ResultModel as BaseCollectionResultModel;

            if (!Host.IsDocker)
            {
                var crm = new CpuMonitorResultModel(String.Empty);
                CpuMonitorResultModel attributeCrm = null;
                // The previous result in state is looked up under the same empty key the new item
                // uses. Its cached CPU detail and metadata are reused so they are not queried on
                // every run.
                if (base.State.SResultModel.ResultModel is BaseCollectionResultModel attributeCrr)
                {
                    var attributeSrm = attributeCrr.Get(String.Empty, null);
                    if (attributeSrm != null)
                    {
                        attributeCrm = attributeSrm.ResultModel as CpuMonitorResultModel;
                    }

                }
                if (attributeCrm == null)
                {
                    attributeCrm = new CpuMonitorResultModel(String.Empty);
                }
                // The connect result is kept for the catch below. A failed query is rethrown when
                // the connect failed, and retried once after a reconnect when it succeeded.
                var isConnected = this.ConnectToManagementScope();
                // Fresh detail is loaded only when the cached copy is not valid and ShowDetail is
                // on. Otherwise the cached detail is copied, even with ShowDetail off.
                if (!attributeCrm.IsDataValid && this.typeModel.ShowDetail)
                {
                    if (this.Sender != null)
                    {
                        this.Log(this.Sender, Level.Info, Resources.CPU_MONITOR_LOADING_DETAIL);
                    }
                    crm.CopyDetail(CpuHelper.GetDetail(this.ManagementScope));
                    crm.MetaData = CpuHelper.GetProperties(this.ManagementScope);

                    if (this.Sender != null)
                    {
                        this.Log(Level.Verbose, Resources.NAME + ": " + crm.Name);
                        this.Log(Level.Verbose, Resources.ARCHITECTURE + ": " + crm.Architecture);
                        this.Log(Level.Verbose, Resources.MAX_CLOCK_SPEED + ": " + crm.MaxClockSpeedString);
                        this.Log(Level.Verbose, Resources.NUMBER_OF_CORES + ": " + crm.NumberOfCoresString);
                    }
                }
                else
                {
                    // Gaps in valid cached data are filled: a null architecture brings a fresh
                    // detail copy, and empty metadata brings a property reload, both only with
                    // ShowDetail on.
                    crm.CopyDetail(attributeCrm);
                    crm.MetaData = attributeCrm.MetaData;
                    if (this.typeModel.ShowDetail)
                    {
                        if (attributeCrm.Architecture == null)
                        {
                            crm.Copy(CpuHelper.GetDetail(this.ManagementScope));
                        }
                        if (attributeCrm.MetaData == null || attributeCrm.MetaData.Count == 0)
                        {
                            crm.MetaData = CpuHelper.GetProperties(this.ManagementScope);
                        }
                    }
                }
                List<KeyValuePair<String, Byte>> values;
                try
                {
                    values = CpuHelper.Get(this.ManagementScope);
                }
                catch (Exception e)
                {
                    // A bare throw keeps the original stack trace.
                    if (!isConnected)
                    {
                        throw;
                    }
                    // Only one retry; a second failure goes to the caller.
                    this.ManagementScope = WmiHelper.Reconnect(this.Host, e);
                    values = CpuHelper.Get(this.ManagementScope);
                }
                // Integer average, truncated, summed in an Int32 so Byte values cannot overflow.
                // For example 30, 45 and 50 give 125 / 3 = 41. An empty list leaves 0.
                var v = 0;
                Byte avgValue = 0;
                if (values.Count > 0)
                {
                    foreach (var value in values)
                    {
                        v += value.Value;
                    }
                    avgValue = (Byte)(v / values.Count);
                }
                crm.Value = avgValue;

                // Thresholds and process loading run before the item enters the collection.
                await this.ProcessAsync(crm);

                collectionRM.Set(crm);
            }
            else
            {
                await ProcessDocker(collectionRM);
            }
            collectionRM.SetState();
            return srm;
        }

        /// <summary>
        /// One result per container, keyed by its first name; containers with no names are skipped.
        /// The computed percentage is cast to Byte, dropping any fraction.
        /// </summary>
        private async Task ProcessDocker(BaseCollectionResultModel collectionRM)
        {
            var service = new DockerService(this.Host,
                                            this.cts,
                                            (level, message) => { Log(level, message); });

            var containers = await service.GetContainers();
            foreach (var container in containers)
            {
                if (container.Names == null || container.Names.Count == 0)
                {
                    continue;
                }
                var stats = await service.GetStats(container);
                var cpuUsed = service.GetCpuPercentage(stats);
                var crm = new CpuMonitorResultModel(container.Names[0]);
                crm.Value = (Byte)cpuUsed;
                await ProcessAsync(crm);
                collectionRM.Set(crm);
            }
        }

        /// <summary>
        /// Critical is checked first. The warning check runs only while the state is still below
        /// Warning, so a critical grade is not replaced by a warning. Processes are loaded when a
        /// sender is present. Without an exception the result is marked Success with an end time.
        /// With an exception, processes are loaded again on non-Docker, non-agent templates.
        /// </summary>
        private async Task ProcessAsync(CpuMonitorResultModel rm)
        {
            this.Process(this.typeModel.CritcalThresholdModel, rm, ResultState.Critical);
            if (rm.State < ResultState.Warning)
            {
                this.Process(this.typeModel.WarningThresholdModel, rm, ResultState.Warning);
            }
            if (this.Sender != null)
            {
                await this.LoadProcesses(rm);
            }

            // Trims the list to MAX_PROCESSES.
            if (rm.Processes != null && rm.Processes.Count > MAX_PROCESSES)
            {
                rm.Processes = rm.Processes.Take(MAX_PROCESSES).ToList();
            }

            if (rm.Exception == null)
            {
                rm.EndTime = DateTime.Now;
                rm.State = ResultState.Success;
            }
            else
            {
                if (!this.Host.IsDocker && !this.Template.IsAgentTemplate)
                {
                    await this.LoadProcesses(rm);
                }
            }
        }

        /// <summary>
        /// A disabled threshold does nothing. A value below the threshold leaves the result
        /// unchanged. A triggered threshold sets the state and an exception that carries the load,
        /// the level and the threshold.
        /// </summary>
        private void Process(FloatThresholdModel model, CpuMonitorResultModel rm, ResultState state)
        {
            if (!model.Enabled)
            {
                return;
            }
            if (model.IsTriggered(rm.Value))
            {
                rm.State = state;
                rm.Exception = new MonitorException(Resources.MONITOR_TRIGGERED, new Dictionary<String, Object>() { { Resources.LOAD, rm.ValueString }, { Resources.LEVEL, state }, { Resources.THRESHOLD, model.Threshold } });
                rm.State = state;
            }
        }

        // Only write data to the data file, no action 
        protected override Task ProcessResults(ServerManagerLibrary.SResultModel resultModel)
        {
            return Task.CompletedTask;
        }

        // This function checks to see which processes are consuming the most CPU cycle on the computer.
        private async Task LoadProcesses(CpuMonitorResultModel rm)
        {
            // Loads the current sample, then replaces it with the average against failed history
            // for this key.
            await this.LoadProcessInformation(rm);
            rm.Processes = CalculateAverageProcessInformation(rm.Key, rm.Processes);
            // The heading and rows are logged only for a non-empty list with a sender present.
            if (this.Sender != null && rm.Processes != null && rm.Processes.Count > 0)
            {
                Log(Level.Verbose, "-------- " + Resources.TOP_PROCESSES + " --------");
                Log(Level.Verbose, "-------- " + Resources.PROCESS_ID + " | " + Resources.NAME + " | " + Resources.PERCENT + " --------");
                foreach (var processInfo in rm.Processes)
                {
                    Log(Level.Verbose, $@"-------- {processInfo} --------");
                }
            }
        }

        /// <summary>
        /// With ShowProcessDetail off, Processes is left as it was, and the averaging step then
        /// works on that existing list.
        /// </summary>
        private async Task LoadProcessInformation(CpuMonitorResultModel rm)
        {
            if (rm == null)
            {
                return;
            }
            if (typeModel.ShowProcessDetail)
            {
                if (this.Sender != null)
                {
                    this.Log(Sender, Level.Info, Resources.LOADING_PROCESS_DETAIL);
                }
                rm.Processes = await this.LoadProcessInformation();
            }
        }

        private async Task<List<CpuMonitorProcessModel>> LoadProcessInformation()
        {
            try
            {
                // Any failure is logged and turned into an empty list. Averaging then still runs,
                // now only on the history.
                return await CpuHelper.LoadProcessInformation(this.ManagementScope);
            }
            catch (Exception e)
            {
                Log(Level.Error, Resources.LOADING_PROCESS_DETAIL_ERROR, Resources.ERROR, e.Message);
                return new List<CpuMonitorProcessModel>();
            }
        }

        // The idea is to average our total load on the system by averaging 
        // the data from the last X seconds, so if you skew up because of 
        // IIS manager you will not generate a warning.
        private List<CpuMonitorProcessModel> CalculateAverageProcessInformation(String key, List<CpuMonitorProcessModel> allProcesses)
        {
            // A null list returns null and the history is not read.
            if (allProcesses == null)
            {
                return null;
            }

            var models = this.typeState.GetFailedResultModels(key);
            // The first task is to get all the results and their processes in a dictionary.
            var dict = new Dictionary<UInt32, List<CpuMonitorProcessModel>>();
            foreach (var processInfo in allProcesses)
            {
                // If a process id appears twice in the current sample, only its first entry is
                // kept.
                if (!dict.ContainsKey(processInfo.ProcessId))
                {
                    dict.Add(processInfo.ProcessId, new List<CpuMonitorProcessModel>() { processInfo });
                }
            }
            foreach (var resultModel in models)
            {
                if (resultModel.Processes == null)
                {
                    continue;
                }
                foreach (var processInfo in resultModel.Processes)
                {
                    if (!dict.ContainsKey(processInfo.ProcessId))
                    {
                        dict.Add(processInfo.ProcessId, new List<CpuMonitorProcessModel>() { processInfo });
                    }
                    else
                    {
                        dict[processInfo.ProcessId].Add(processInfo);
                    }
                }
            }


            // This next section calculates the average Cpu percent
            var items = models.Where(i => i.Processes?.Count > 0);
            // The divisor is the current sample plus each failed result that has processes, so a
            // process missing from a sample counts as zero. Example: the current sample plus two
            // such results gives 3. A process at 60 now and 30 in one earlier result averages (60
            // + 30) / 3 = 30.
            var count = 1 + items.Count();
            var dict2 = new Dictionary<UInt32, CpuMonitorProcessModel>();
            foreach (var items2 in dict.Values)
            {
                var total = 0;
                CpuMonitorProcessModel firstCpi = null;
                foreach (var cpi in items2)
                {
                    if (firstCpi == null)
                    {
                        firstCpi = cpi;
                    }
                    total += cpi.Value;
                }
                // Integer division truncates; 50 / 3 gives 16.
                var avg = total / count;
                if (firstCpi != null )
                {
                    // The averaged model copies the first occurrence, which is the current
                    // sample's entry when the process is in it.
                    dict2.Add(firstCpi.ProcessId, new CpuMonitorProcessModel(firstCpi, avg));
                }
            }
            // Returns a new list containing the calculated values with pid greater than 0 and order by descending CPU and take MAX_PROCESSES
            return dict2.Values.Where((i) => i.ProcessId != 0 && i.ProcessId != UInt32.MaxValue && i.Value > 0)
                               .OrderByDescending((i) => i.Value)
                               .Take(MAX_PROCESSES)
                               .ToList();
        }

        /// <summary>
        /// Both overrides go through one helper that differs only in the state it passes.
        /// </summary>
        protected override MonitorActionData CreateTriggerActionData(ServerManagerLibrary.SResultModel srm)
        {
            return this.CreateTriggerActionData(srm, ExecutableState.Triggered);
        }

        protected override MonitorActionData CreateCriticalActionData(ServerManagerLibrary.SResultModel srm)
        {
            return this.CreateTriggerActionData(srm, ExecutableState.CriticalTriggered);
        }

        /// <summary>
        /// For a collection result, the trigger-period averages of the CPU items are averaged with
        /// truncation: items at 81 and 50 give 131 / 2 = 65. With no CPU items the average stays at
        /// its default. A non-collection result goes to the base method matching the state, and any
        /// other state also gets critical data.
        /// </summary>
        private MonitorActionData CreateTriggerActionData(ServerManagerLibrary.SResultModel srm, ExecutableState state)
        {
            if (srm.ResultModel is ServerManagerLibrary.BaseCollectionResultModel brm)
            {
                Int32 total = 0;
                Int32 count = 0;
                foreach (var item in brm.ResultItems)
                {
                    if (item.ResultModel is ServerManagerLibrary.CpuMonitorResultModel irm)
                    {
                        count++;
                        total += this.typeState.AverageCpuLoadOverTriggerPeriod(irm);
                    }
                }
                var aLoadOverPeriod = new CpuMonitorActionData(state, this.Model, srm);
                if (count > 0)
                {
                    aLoadOverPeriod.AverageCpuLoadOverTriggerPeriod = total / count;
                }
                return aLoadOverPeriod;
            }
            switch (state)
            {
                case ExecutableState.Triggered:
                    return base.CreateTriggerActionData(srm);
                case ExecutableState.CriticalTriggered:
                    return base.CreateCriticalActionData(srm);
                default:
                    return base.CreateCriticalActionData(srm);
            }
        }

        /// <summary>
        /// Before the recovery data is built, process information is reloaded and averaged for each
        /// CPU item on non-Docker, non-agent templates. The average load is then computed as in the
        /// trigger path.
        /// </summary>
        protected override MonitorActionData CreateRecoveredActionData(SResultModel srm)
        {
            if (srm.ResultModel is BaseCollectionResultModel brm)
            {
                // Get the most resent process information
                if (!this.Host.IsDocker && !this.Template.IsAgentTemplate)
                {
                    foreach (SResultModel item in brm.ResultItems)
                    {
                        if (item.ResultModel is CpuMonitorResultModel irm)
                        {
                            // Blocks the calling thread until the asynchronous load finishes,
                            // since this override is synchronous.
                            this.LoadProcessInformation(irm).GetAwaiter().GetResult();
                            irm.Processes = this.CalculateAverageProcessInformation(irm.Key, irm.Processes);
                        }
                    }
                }


                Int32 total = 0;
                Int32 count = 0;
                foreach (var item in brm.ResultItems)
                {
                    if (item.ResultModel is CpuMonitorResultModel irm)
                    {
                        count++;
                        total += this.typeState.AverageCpuLoadOverTriggerPeriod(irm);
                    }
                }
                var aLoadOverPeriod = new CpuMonitorActionData(ExecutableState.Recovered, this.Model, srm);
                if (count > 0)
                {
                    aLoadOverPeriod.AverageCpuLoadOverTriggerPeriod = total / count;
                }
                return aLoadOverPeriod;
            }
            return base.CreateRecoveredActionData(srm);
        }

        /// <summary>
        /// Reprocesses a result received from an agent. A non-collection result returns before the
        /// monitor is registered. Otherwise thresholds and process loading are applied under the
        /// state lock, then the result is processed; failures go to ProcessExceptionAsync. The
        /// outer finally always publishes a not-running status and completes the monitor.
        /// </summary>
        public async override Task ExecuteAgentAsync(SResultModel srm)
        {
            var rm = srm.ResultModel;
            if (!(rm is BaseCollectionResultModel collectionRM))
            {
                return;
            }
            ManagerObject.Instance.AddMonitor(this);
            try
            {
                // This exception is raised outside the inner try. It is therefore not passed to
                // ProcessExceptionAsync and UnLock is not called, while the outer finally still
                // runs.
                if (!await this.typeState.LockAsync())
                {
                    throw new Exception(Resources.ALREADY_RUNNING);
                }
                try
                {
                    foreach (var item in collectionRM.ResultItems)
                    {
                        if ((item.ResultModel is CpuMonitorResultModel irm))
                        {
                            irm.StartTime = DateTime.Now;
                            await this.ProcessAsync(irm);
                        }
                    }
                    // The collection state is recomputed after every item has been regraded.
                    collectionRM.SetState();
                    await this.ProcessResultAsync(srm, true);
                }
                catch (Exception e)
                {
                    await this.ProcessExceptionAsync(srm, e, true);
                }
                finally
                {
                    this.typeState.UnLock();
                }
            }
            finally
            {
                // Reports the stored state's result and times, not the srm argument.
                MonitorsObject.Instance.OnRunningStateUpdated(this.Host.Id, this.Template.Id, new ServerManagerLibrary.MonitorStatusModel(false, this.State.SResultModel, this.State.LastTimeExecuted, this.State.NextTimeToExecute));
                ManagerObject.Instance.Complete(this);
            }
        }
    }
}
