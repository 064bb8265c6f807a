/*
 * Listens for Syslog batches raised by the shared Syslog server and stores the ones for its own
 * host in a log repository. InitializeSubscriptionThread attaches the handler and SignalStop
 * detaches it, so batches only arrive between those two calls. Each batch may first be split into
 * columns by the configured regular expressions, then narrowed by the configured filter, appended
 * to the repository and added to running received, filtered and saved totals. A failure drops the
 * repository so the next batch builds a new one, and passes the exception to the base monitor.
 */
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using XPlatformShared;

namespace ServerManagerService
{
    public class SyslogConsolidationMonitor : BaseMonitor
    {
        SyslogConsolidationModel typeModel;
        SResultModel srm;

        /// <summary>
        /// Running totals kept across all batches since the monitor was created. They are copied
        /// onto the result model after each batch and are never reset here.
        /// </summary>
        uint received;
        uint filtered;
        uint saved;

        /// <summary>
        /// Cached filter executer, reused for as long as the configured filter model stays the same
        /// object.
        /// </summary>
        FilterExecuter<SyslogEntry> fe;

        /// <summary>
        /// Created on first use by ParseEntries and kept for the monitor's lifetime, filled through
        /// the Set extension.
        /// </summary>
        Dictionary<string, Regex> compiledRegExs;

        /// <summary>
        /// Created lazily on the first batch. It is disposed and cleared when handling a batch
        /// throws, so the next batch starts with a new one.
        /// </summary>
        IRepositorySyslog repository;

        public SyslogConsolidationMonitor(HostModel hostModel, TemplateModel templateModel, DateTime startDateTime, ISenderLogger observer) : base(hostModel, templateModel, startDateTime, observer)
        {
            Initialize(false);
        }

        protected override void Initialize(bool controlThread)
        {
            typeModel = (SyslogConsolidationModel)((LogConsolidationModel)Template.TypeModel).TypeModel;
            srm = State.SResultModel;
        }

        public override bool RequiresDedicatedThread => true;

        /// <summary>
        /// Pushes the current column definitions into an existing repository, so later appends
        /// follow edits to the template's columns.
        /// </summary>
        public override void Refresh(DateTime now)
        {
            base.Refresh(now);
            if (repository != null)
            {
                repository.ColumnModels = typeModel.ColumnsModel.Columns;
            }
        }

        protected override Task InitializeSubscriptionThread()
        {
            SyslogServerObject.Instance.InternalEntriesReceivedEvent += OnSyslogEntriesReceived;
            OnSubscriptionThreadStarted(new SyslogConsolidationResultModel());
            return Task.CompletedTask;
        }

        public override void SignalStop(object sender = null)
        {
            base.SignalStop(sender);
            SyslogServerObject.Instance.InternalEntriesReceivedEvent -= OnSyslogEntriesReceived;
            OnSubscriptionThreadStopped(new SyslogConsolidationResultModel()).FireAndForget();
        }

        /// <summary>
        /// Runs for every host's batch, so it returns at once when the host id is not this
        /// monitor's. Example trace: a batch of 5 entries with a filter matching 3 adds 5 to
        /// received, 2 to filtered and 3 to saved.
        /// </summary>
        void OnSyslogEntriesReceived(uint hostId, List<SyslogEntry> entries)
        {
            if (hostId != Host.Id)
            {
                return;
            }

            try
            {
                // When the stored result is not a Syslog consolidation result, a fresh one is made
                // locally so the counters have somewhere to go.
                var result = srm.ResultModel as SyslogConsolidationResultModel;
                if (result == null)
                {
                    srm = new SResultModel(ResultTypes.SyslogConsolidationMonitor);
                    result = (SyslogConsolidationResultModel)srm.ResultModel;
                }

                received += (uint)entries.Count;
                result.Received = received;
                result.LastMessageDT = DateTime.Now;

                // Read before the batch is handled, so the recovery branch below reacts to the
                // state the monitor was in when the batch arrived.
                var curMonState = State.MonitorState;

                FilterModel fModel = null;
                // A FilterId of zero means no filter: fModel stays null and every entry is saved.
                if (typeModel.FilterId > 0)
                {
                    fModel = FiltersObject.Instance.dat.GetItem(typeModel.FilterId);
                    // The filter executer is made again when the filter model is another one (an
                    // edited filter or another filter id).
                    if (fe == null || fe.FilterModel != fModel)
                    {
                        fe = new FilterExecuter<SyslogEntry>(fModel);
                    }
                }

                // Columns are extracted before filtering and before the append, so the stored
                // entries carry them.
                if (typeModel.RegExsModel.Count > 0)
                {
                    ParseEntries(entries);
                }

                List<SyslogEntry> saveEntries;
                if (fModel == null)
                {
                    saveEntries = entries;
                }
                else
                {
                    saveEntries = new List<SyslogEntry>();
                    foreach (var entry in entries)
                    {
                        if (fe.IsMatch(entry))
                        {
                            saveEntries.Add(entry);
                        }
                        else
                        {
                            ++filtered;
                        }
                    }
                }

                // Counts the entries that passed the filter before the append runs, so this total
                // grows even if the append then throws.
                saved += (uint)saveEntries.Count;
                if (repository == null)
                {
                    repository = SyslogRepositoryFactory.Create(Host.Name, this, cts.Token);
                    repository.ColumnModels = typeModel.ColumnsModel.Columns;
                }

                bool created;
                // Appends are serialised on the repository object and waited on synchronously,
                // because this event handler is not async. A true flag leads to the ItemCreated
                // notification below.
                lock (repository)
                {
                    created = repository.AppendAsync(saveEntries).GetAwaiter().GetResult();
                }

                result.Filtered = filtered;
                result.Saved = saved;

                // Only a monitor that was Recovered when the batch arrived goes back to Listening.
                // Under the state lock, the message is reset, the state is saved, recovered
                // actions fire and clients are told.
                if (curMonState == ResultState.Recovered)
                {
                    State.Lock();
                    try
                    {
                        srm.ResultModel.Message = Resources.LISTENING;
                        SaveState(srm, false, null);
                        FireRecoveredActions(srm).GetAwaiter().GetResult();
                        MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
                    }
                    finally
                    {
                        State.UnLock();
                    }
                }

                if (created)
                {
                    LogRepositoryObject.Instance.ItemCreated(new LogRepositoryLogModel(DataProvidersObject.Instance.dat.PrimaryModel.Id, LogTypes.Syslog, Host.Name, "Syslog"));
                }

            }
            catch (Exception e)
            {
                // Disposing here makes the next batch build a new repository. The exception result
                // then replaces srm and the new state is broadcast.
                if (repository != null)
                {
                    repository.Dispose();
                    repository = null;
                }

                srm = HandleExceptionAsync(e).GetAwaiter().GetResult();
                MonitorsObject.Instance.OnStateUpdated(new[] { Host.Id, Template.Id }, new MonitorStatusModel(false, State.SResultModel, null, null));
            }
        }

        /// <summary>
        /// Writes the result to history, stores it as the current state stamped with the present
        /// time, then notifies clients.
        /// </summary>
        protected override void SaveState(SResultModel result, bool updateNextTime)
        {
            SaveToHistory(result);
            State.Save(DateTime.Now, null, result, false);
            NotifyClients(result);
        }

        /// <summary>
        /// For each entry, runs each enabled rule's regular expression over the message. Every
        /// captured group whose name matches a configured column key is stored on the entry.
        /// </summary>
        void ParseEntries(List<SyslogEntry> entries)
        {
            foreach (var entry in entries)
            {
                foreach (var rModel in typeModel.RegExsModel.Items)
                {
                    if (!rModel.Enabled)
                    {
                        continue;
                    }

                    if (compiledRegExs == null)
                    {
                        compiledRegExs = new Dictionary<string, Regex>();
                    }

                    var reg = compiledRegExs.Set(rModel);
                    var matches = reg.Matches(entry.Message);
                    foreach (Match match in matches)
                    {
                        foreach (Group eachGroup in match.Groups)
                        {
                            // Group 0 is the Match itself and holds the whole matched text, so
                            // only capture groups go on to AddColumn.
                            if (eachGroup is Match)
                            {
                                continue;
                            }

                            AddColumn(entry, eachGroup);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups with no matching column key are dropped, including unnamed groups, whose names
        /// are their numbers.
        /// </summary>
        void AddColumn(BaseEntry entry, Group group)
        {
            var cModel = typeModel.ColumnsModel.GetFromKey(group.Name);
            if (cModel == null)
            {
                return;
            }

            entry.AddColumn(cModel, group.Value);
        }
    }
}
