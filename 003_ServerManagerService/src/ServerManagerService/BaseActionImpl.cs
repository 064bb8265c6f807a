/*
 * Buffers log entries that a filter has matched and decides, on each run, whether the configured
 * frequency rule is met and the configured actions should fire. AddEntry and AddProximityEntry
 * fill the per-run lists. ExecuteAsync then takes one of three paths: proximity (a start entry
 * followed by completion entries within a duration), column grouping (counts per column value), or
 * plain frequency counting over a rolling cache. Any entries it picks go to FireAsync.
 * ExecuteLessThanRulesAsync handles "fewer than N within a duration" rules, which are decided by
 * elapsed time rather than by arriving entries. The per-run lists are emptied at the end of every
 * ExecuteAsync, while the caches and the lastFiredActions suppression history persist across runs
 * until a rule resets them or FilterActionModel is replaced.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    /// <summary>
    /// Subclasses supply the entry type E, the log name, the action data built from fired entries
    /// and the history logging; this base class holds all counting, windowing and suppression
    /// state.
    /// </summary>
    public abstract class BaseActionImpl<E> : IActionImpl<E> where E : BaseEntry
    {
        /// <summary>
        /// Set in the constructor and replaced on every ExecuteAsync call; the logger field keeps
        /// the monitor given to the constructor.
        /// </summary>
        protected BaseMonitor monitor;
        /// <summary>
        /// Start of the current less-than window. ExecuteLessThanRule moves it to the oldest entry
        /// it is given, or to the check time after a window completes.
        /// </summary>
        protected DateTime oldestDT = DateTime.Now;
        /// <summary>
        /// Times at which actions fired; SuppressAction prunes it to the suppression duration and
        /// counts what is left.
        /// </summary>
        protected List<DateTime> lastFiredActions = new List<DateTime>();
        /// <summary>
        /// Entries matched during the current run only; cleared at the end of every ExecuteAsync.
        /// </summary>
        protected List<E> filteredEntries = new List<E>();
        protected List<E> filteredProximityEntries = new List<E>();
        /// <summary>
        /// Rolling window carried across runs: plain-path entries being counted, and proximity
        /// start entries not yet resolved.
        /// </summary>
        protected List<E> cachedEntries = new List<E>();
        /// <summary>
        /// Proximity completion entries carried across runs, kept only while they follow the latest
        /// start entry.
        /// </summary>
        protected List<E> cacheProximityEntries = new List<E>();
        protected List<TextLogEntry> proximityEntries = new List<TextLogEntry>();
        /// <summary>
        /// Set when a threshold was met in GetEntryToFire, so GetPending or GetLast later emit one
        /// summarised entry with a count.
        /// </summary>
        protected bool fireCachedItems;

        protected ISenderLogger logger;
        protected FilterActionModel faModel;
        /// <summary>
        /// Created on the first entry that carries the ColumnKey column. Lists are emptied after
        /// firing, but keys are never removed, so a group stays known with an empty list.
        /// </summary>
        private Dictionary<string, List<E>> groupedEntries;

        protected BaseActionImpl(BaseMonitor monitor, FilterActionModel faModel)
        {
            this.monitor = monitor;
            this.faModel = faModel;
            this.logger = monitor;
        }

        public FilterActionModel FilterActionModel
        {
            get
            {
                return faModel;
            }
            // Replacing the rule empties the caches and the suppression history and restarts the
            // less-than window, so nothing counted under the old rule carries over; the per-run
            // lists and the groups are left as they are.
            set
            {
                cachedEntries.Clear();
                cacheProximityEntries.Clear();
                lastFiredActions.Clear();
                oldestDT = DateTime.Now;
                faModel = value;
            }
        }

        /// <summary>
        /// Null unless a subclass overrides it; it is only passed into EntryNotFoundActionData.
        /// </summary>
        protected virtual String Mask => null;

        protected FilterModel FilterModel
        {
            get
            {
                // Looked up on each access; a FilterId of 0 or less gives null, and callers then
                // leave the filter name out.
                return faModel.FilterId > 0 ? FiltersObject.Instance.dat.GetItem(faModel.FilterId) : null;
            }
        }

        protected FilterModel ProximityFilterModel
        {
            get
            {
                // When ProximityFilterId has no value the lifted comparison is false, so this
                // yields null as well.
                return faModel.ProximityFilterId > 0 ? FiltersObject.Instance.dat.GetItem(faModel.ProximityFilterId) : null;
            }
        }

        protected abstract E CreateEntryNotFound(TimeSpan timeSpan);

        protected abstract String LogName { get; }

        public abstract MonitorActionData CreateActionData(ExecutableState state, List<E> entries);

        /// <summary>
        /// Records an entry for this run. When ColumnKey is set and the entry has that column, it
        /// is also filed under the string form of the column value, with a null value filed under
        /// the empty string. Example: ColumnKey "Host" and an entry with Host=web1 goes into the
        /// "web1" group.
        /// </summary>
        public virtual void AddEntry(E e)
        {
            if (faModel != null)
            {
                // The debug line is written only for proximity rules whose frequency threshold is
                // enabled.
                if (faModel.ProximityFilterId.HasValue && faModel.FrequencyThresholdModel != null && faModel.FrequencyThresholdModel.Enabled)
                {
                    logger?.Log(XPlatformShared.Level.DEBUG, Resources.TEMPLATE_LOG_MONITOR_PROXIMITY_START_ENTRY_DETECTED.AppendKvp(Resources.ENTRY, e.Message));
                }
            }
            filteredEntries.Add(e);

            if (e.ColumnValueModels != null && !String.IsNullOrEmpty(faModel.ColumnKey) &&
                e.ColumnValueModels.ContainsKey(faModel.ColumnKey))
            {
                String key = e.ColumnValueModels[faModel.ColumnKey]?.ToString() ?? String.Empty;
                if (groupedEntries == null)
                {
                    groupedEntries = new Dictionary<string, List<E>>();
                }

                if (!groupedEntries.ContainsKey(key))
                {
                    groupedEntries[key] = new List<E>() { e };
                }
                else
                {
                    groupedEntries[key].Add(e);
                }
            }
        }

        /// <summary>
        /// Records a proximity completion entry for this run; ExecuteAsync pairs it with the latest
        /// start entry.
        /// </summary>
        public void AddProximityEntry(E e)
        {
            if (Logger.Instance.LogDebug)
            {
                logger?.Log(XPlatformShared.Level.WARN, Resources.TEMPLATE_LOG_MONITOR_PROXIMITY_ENTRY_COMPLETE_DETECTED.AppendKvp(Resources.ENTRY, e.Message));
            }
            filteredProximityEntries.Add(e);
        }

        /// <summary>
        /// Empty hook that subclasses may override.
        /// </summary>
        public virtual void CacheProximityEntry(E baseEntry)
        {
        }

        /// <summary>
        /// Newest start entry, preferring this run's entries over cached ones. This relies on both
        /// lists being in arrival order; null means no start has been seen.
        /// </summary>
        private E GetLastStartProximityEntry()
        {
            if (filteredEntries.Count > 0)
            {
                return filteredEntries[filteredEntries.Count - 1];
            }
            else if (cachedEntries.Count > 0)
            {
                return cachedEntries[cachedEntries.Count - 1];
            }
            return null;
        }

        /// <summary>
        /// Collects completion entries that come strictly after the start entry, using DateTime
        /// first and Index as the tie-breaker. Cached entries are added before this run's. Example:
        /// start at 10:00:00 with Index 5; a completion at 10:00:00 with Index 7 counts, while one
        /// with Index 3 does not. Returns null rather than an empty list when none qualify, and
        /// callers treat null as zero.
        /// </summary>
        private List<E> GetProximityEntriesSince(E entry)
        {
            if (entry == null)
            {
                return null;
            }

            List<E> retVal = null;

            foreach (var cpEntry in cacheProximityEntries)
            {
                if (cpEntry.DateTime > entry.DateTime || cpEntry.DateTime == entry.DateTime && cpEntry.Index > entry.Index)
                {
                    if (retVal == null)
                    {
                        retVal = new List<E>();
                    }
                    retVal.Add(cpEntry);
                }
            }

            foreach (var fpEntry in filteredProximityEntries)
            {
                if (fpEntry.DateTime > entry.DateTime || fpEntry.DateTime == entry.DateTime && fpEntry.Index > entry.Index)
                {
                    if (retVal == null)
                    {
                        retVal = new List<E>();
                    }
                    retVal.Add(fpEntry);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Span from the start entry to the last relevant completion, e.g. start 10:00 and last
        /// completion 10:03 gives 3 minutes. Null when either side is missing; ExecuteAsync then
        /// measures to the current time instead.
        /// </summary>
        private TimeSpan? GetTimeSpan(E filteredEntry, List<E> relevantProximityEntries)
        {
            if (filteredEntry == null || relevantProximityEntries == null || relevantProximityEntries.Count == 0)
            {
                return null;
            }

            return relevantProximityEntries[relevantProximityEntries.Count - 1].DateTime - filteredEntry.DateTime;
        }

        /// <summary>
        /// Applies the proximity rule. Less-than rules fail when too few completions arrive within
        /// Duration; greater-than rules fire when enough arrive quickly. When firing, the start
        /// entry and its completions are put into entriesToFire and null is returned. A non-null
        /// status at TriggerLevelTypes.NONE means the rule was satisfied without firing. When no
        /// decision is made, the entries are cached for the next run.
        /// </summary>
        private LogMonitorStatus ProcessProximity(TimeSpan? timeSpan, OperandTypes operand, E lastFilteredEntry, List<E> relevantProximityEntries, List<E> entriesToFire)
        {
            if (faModel.ProximityFilterId.HasValue && faModel.FrequencyThresholdModel.ContainsLessThanRules)
            {
                switch (operand)
                {
                    case OperandTypes.LESS_THAN:
                        // Decided only once the window has elapsed; a null span compares false and
                        // skips this block. Example: Duration 5 minutes and FrequencyValue 3, with
                        // 2 completions after 6 minutes, fires with the start entry plus those 2.
                        // A null completion list counts as zero.
                        if (timeSpan >= faModel.FrequencyThresholdModel.Duration)
                        {
                            if (relevantProximityEntries == null || relevantProximityEntries.Count < faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                entriesToFire.Add(lastFilteredEntry);
                                if (relevantProximityEntries != null)
                                {
                                    entriesToFire.AddRange(relevantProximityEntries);
                                }
                                cachedEntries.Clear();
                                cacheProximityEntries.Clear();
                                proximityEntries.Clear();
                                return null;
                            }
                            else if (relevantProximityEntries?.Count >= faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                var filterModel = FiltersObject.Instance.Get(faModel.ProximityFilterId, false);
                                return new LogMonitorStatus(DateTime.Now, TriggerLevelTypes.NONE, Resources.LOG_MONITOR_ENTRY_RECEIVED.AppendKvps(
                                                                                                    new Dictionary<string, object>()
                                                                                                    {
                                                                                                        {Resources.FILTER, filterModel?.Name ?? faModel.ProximityFilterId.ToString()},
                                                                                                        {Resources.ENTRY_COUNT, relevantProximityEntries.Count}
                                                                                                    }));
                            }
                        }
                        // Reached only while the window is still open or no span is known. Once
                        // the count reaches FrequencyValue the rule can no longer fail, so the
                        // caches are reset and the count is reported.
                        if (relevantProximityEntries?.Count >= faModel.FrequencyThresholdModel.FrequencyValue)
                        {
                            cachedEntries.Clear();
                            cacheProximityEntries.Clear();
                            proximityEntries.Clear();
                            var filterModel = FiltersObject.Instance.Get(faModel.ProximityFilterId, false);
                            return new LogMonitorStatus(DateTime.Now, TriggerLevelTypes.NONE, Resources.LOG_MONITOR_ENTRY_RECEIVED.AppendKvps(
                                                                                                new Dictionary<string, object>()
                                                                                                {
                                                                                                    {Resources.FILTER, filterModel?.Name ?? faModel.ProximityFilterId.ToString()},
                                                                                                    {Resources.ENTRY_COUNT, relevantProximityEntries.Count}
                                                                                                }));
                        }
                        break;
                    // Same as LESS_THAN but inclusive: with FrequencyValue 3, exactly 3
                    // completions still fire, and only a fourth makes the rule satisfied.
                    case OperandTypes.LESS_THAN_OR_EQUAL_TO:
                        if (timeSpan >= faModel.FrequencyThresholdModel.Duration)
                        {
                            if (relevantProximityEntries == null || relevantProximityEntries.Count <= faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                entriesToFire.Add(lastFilteredEntry);
                                if (relevantProximityEntries != null)
                                {
                                    entriesToFire.AddRange(relevantProximityEntries);
                                }
                                cachedEntries.Clear();
                                cacheProximityEntries.Clear();
                                proximityEntries.Clear();
                                return null;
                            }
                            else if (relevantProximityEntries?.Count > faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                var filterModel = FiltersObject.Instance.Get(faModel.ProximityFilterId, false);
                                return new LogMonitorStatus(DateTime.Now, TriggerLevelTypes.NONE, Resources.LOG_MONITOR_ENTRIES_RECEIVED.AppendKvps(
                                                                                                    new Dictionary<string, object>()
                                                                                                    {
                                                                                                        {Resources.FILTER, filterModel?.Name ?? faModel.ProximityFilterId.ToString()},
                                                                                                        {Resources.ENTRY_COUNT, relevantProximityEntries.Count}
                                                                                                    }));
                            }
                        }
                        if (relevantProximityEntries?.Count > faModel.FrequencyThresholdModel.FrequencyValue)
                        {
                            cachedEntries.Clear();
                            cacheProximityEntries.Clear();
                            proximityEntries.Clear();
                            var filterModel = FiltersObject.Instance.Get(faModel.ProximityFilterId, false);
                            return new LogMonitorStatus(DateTime.Now, TriggerLevelTypes.NONE, Resources.LOG_MONITOR_ENTRIES_RECEIVED.AppendKvps(
                                                                                                new Dictionary<string, object>()
                                                                                                {
                                                                                                    {Resources.FILTER, filterModel?.Name ?? faModel.ProximityFilterId.ToString()},
                                                                                                    {Resources.ENTRY_COUNT, relevantProximityEntries.Count}
                                                                                                }));
                        }
                        break;
                }
            }
            else
            {
                switch (operand)
                {
                    case OperandTypes.GREATER_THAN:
                        // Fires as soon as more than FrequencyValue completions arrive within
                        // Duration of the start. Example: Duration 1 minute, FrequencyValue 2, and
                        // 3 completions by 40 seconds fires. The span is stored on the last
                        // completion for the action data.
                        if (timeSpan <= faModel.FrequencyThresholdModel.Duration)
                        {
                            if (relevantProximityEntries != null && relevantProximityEntries.Count > faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                relevantProximityEntries[relevantProximityEntries.Count - 1].ProximityTimeSpan = timeSpan;
                                entriesToFire.Add(lastFilteredEntry);
                                entriesToFire.AddRange(relevantProximityEntries);
                                cachedEntries.Clear();
                                cacheProximityEntries.Clear();
                                return null;
                            }
                        }
                        break;
                    case OperandTypes.GREATER_THAN_OR_EQUAL_TO:
                        // Inclusive form: with FrequencyValue 2, two completions within Duration
                        // already fire.
                        if (timeSpan <= faModel.FrequencyThresholdModel.Duration)
                        {
                            if (relevantProximityEntries != null && relevantProximityEntries.Count >= faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                relevantProximityEntries[relevantProximityEntries.Count - 1].ProximityTimeSpan = timeSpan;
                                entriesToFire.Add(lastFilteredEntry);
                                entriesToFire.AddRange(relevantProximityEntries);
                                cachedEntries.Clear();
                                cacheProximityEntries.Clear();
                                return null;
                            }
                        }
                        break;
                }

                // No fire yet, so start and completion entries older than Duration before now are
                // dropped, letting the window slide.
                RemoveExpiredEntries(DateTime.Now, faModel.FrequencyThresholdModel.Duration);
                RemoveExpiredProximityFilterEntries(DateTime.Now, faModel.FrequencyThresholdModel.Duration);
            }

            // Keeps this run's start entries for later runs. The completion cache is replaced by
            // only those entries that follow the latest start, and is left untouched when there
            // are none.
            cachedEntries.AddRange(filteredEntries);
            if (relevantProximityEntries != null)
            {
                cacheProximityEntries.Clear();
                cacheProximityEntries.AddRange(relevantProximityEntries);
            }
            return null;
        }

        /// <summary>
        /// Runs one evaluation and returns the status to report, or null when nothing triggered.
        /// </summary>
        public async Task<LogMonitorStatus> ExecuteAsync(ExecutableState state, BaseMonitor monitor)
        {
            this.monitor = monitor;

            LogMonitorStatus retVal = null;
            List<E> entriesToFire = new List<E>();
            E entry = null;
            Dictionary<string, object> kvps = null;

            // Proximity path. With no completions the span runs from the start entry to now, so a
            // less-than window can close without new entries. Example: start at 10:00, none since,
            // now 10:06 gives 6 minutes.
            if (faModel.ProximityFilterId.HasValue)
            {
                E lastFoundEntry = GetLastStartProximityEntry();
                List<E> proximityEntries = GetProximityEntriesSince(lastFoundEntry);
                TimeSpan? timeSpan = GetTimeSpan(lastFoundEntry, proximityEntries);
                if (!timeSpan.HasValue && lastFoundEntry != null)
                {
                    timeSpan = DateTime.Now - lastFoundEntry.DateTime;
                }
                retVal = ProcessProximity(timeSpan, faModel.FrequencyThresholdModel.OperandType, lastFoundEntry, proximityEntries, entriesToFire);

                // A status here means the rule was satisfied without firing; it is returned at
                // once, after the per-run lists are cleared.
                if (retVal != null)
                {
                    filteredEntries.Clear();
                    filteredProximityEntries.Clear();
                    return retVal;
                }

                // Entries are only added after the span was compared with Duration, so timeSpan
                // has a value here.
                if (entriesToFire.Count > 0)
                {
                    kvps = new Dictionary<string, object>();
                    var proximityFilter = ProximityFilterModel;
                    if (proximityFilter != null)
                    {
                        kvps.Add(Resources.PROXIMITY_FILTER, proximityFilter.Name);
                    }

                    kvps.Add(Resources.TIME_SPAN, timeSpan.Value);
                    kvps.Add(Resources.EXPECTED, faModel.FrequencyThresholdModel.FrequencyValue);
                    kvps.Add(Resources.ACTUAL, proximityEntries?.Count ?? 0);
                }
            }
            else if (!String.IsNullOrEmpty(faModel.ColumnKey))
            {
                // Column path. Each group whose count meets the operand is fired and then emptied,
                // while the other groups keep accumulating across runs. Example: GREATER_THAN 2
                // fires a "web1" group holding 3 entries and keeps a "web2" group holding 1.
                if (groupedEntries != null)
                {
                    foreach (var keypair in groupedEntries)
                    {
                        List<E> gEntriesToFire = GetGroupedEntriesToFire(keypair.Value);
                        if (gEntriesToFire != null && gEntriesToFire.Count > 0)
                        {
                            entriesToFire.AddRange(gEntriesToFire);
                            keypair.Value.Clear();
                        }
                    }
                }
            }
            else
            {
                // Plain path. With the threshold disabled every entry fires on its own; otherwise
                // each entry joins the cache and GetEntryToFire decides.
                foreach (E fEntry in filteredEntries)
                {
                    if (!faModel.FrequencyThresholdModel.Enabled)
                    {
                        entry = fEntry;
                    }
                    else
                    {
                        cachedEntries.Add(fEntry);
                        entry = GetEntryToFire(fEntry);
                    }

                    if (entry != null)
                    {
                        entriesToFire.Add(entry);
                    }
                }

                // May add one summarised entry for a pending burst, or for FrequencyValue 0. This
                // also overwrites entry, which the COUNT step below reads.
                entry = GetLast();
                if (entry != null)
                {
                    entriesToFire.Add(entry);
                }
            }

            // We should have entries to fire at this time
            if (entriesToFire != null && entriesToFire.Count > 0)
            {
                // On the proximity path kvps already holds the span, expected and actual counts.
                if (kvps == null)
                {
                    kvps = new Dictionary<string, object>();
                }
                if (FilterModel != null)
                {
                    kvps.Add(Resources.FILTER, FilterModel.Name);
                }

                // A summarised entry reports how many entries it stands for, e.g. Count 5.
                // Otherwise COUNT is the number of entries being fired.
                if (entry != null && entry.Count > 1)
                {
                    kvps.Add(Resources.COUNT, entry.Count);
                }
                else
                {
                    kvps.Add(Resources.COUNT, entriesToFire.Count);
                }

                // The first entry chosen supplies the status time and its summary message.
                E entryTemp = entriesToFire[0];
                kvps.Add(Resources.MESSAGE, entryTemp.SummaryMessage);
                retVal = new LogMonitorStatus(LogName, entryTemp.DateTime, faModel.TriggerLevel, Resources.MONITOR_TRIGGERED, kvps);

                logger.Log(XPlatformShared.Level.INFO, retVal.Message);
                // The summary message is kept out of the metadata handed to the actions and put
                // back afterwards.
                kvps.Remove(Resources.MESSAGE);
                // FireAsync empties cachedEntries when it finishes, even when actions are
                // suppressed or fail.
                await FireAsync(faModel.TriggerLevel.Map(), entriesToFire, cachedEntries, kvps);
                kvps.Add(Resources.MESSAGE, entryTemp.SummaryMessage);
            }

            // Per-run lists are always emptied, whether or not anything fired.
            filteredEntries.Clear();
            filteredProximityEntries.Clear();
            return retVal;
        }

        /// <summary>
        /// Time-driven check for less-than rules, which can trigger without any new entry.
        /// Proximity rules rerun ExecuteAsync with state Started. Grouped rules check each group
        /// and keep the status with the highest State, with a later group winning ties. With no
        /// groups yet, a check runs on no entries, so a count of zero can trigger. Otherwise the
        /// rolling cache is checked.
        /// </summary>
        public async Task<LogMonitorStatus> ExecuteLessThanRulesAsync(DateTime dt, ISenderLogger logger)
        {
            LogMonitorStatus retVal = null;
            if (faModel.ProximityFilterId.HasValue)
            {
                if (faModel.FrequencyThresholdModel.ContainsLessThanRules)
                {
                    retVal = await ExecuteAsync(ExecutableState.Started, monitor);
                }
            }
            else if (faModel.FrequencyThresholdModel.ContainsLessThanRules)
            {
                if (!string.IsNullOrEmpty(faModel.ColumnKey))
                {
                    if (groupedEntries != null)
                    {
                        foreach (var keypair in groupedEntries)
                        {
                            LogMonitorStatus logMonitorStatus = await ExecuteLessThanRule(dt, keypair.Value);

                            if (logMonitorStatus != null)
                            {
                                if (retVal == null)
                                {
                                    retVal = logMonitorStatus;
                                }
                                else if (retVal.State <= logMonitorStatus.State)
                                {
                                    retVal = logMonitorStatus;
                                }
                            }
                        }
                    }
                    else
                    {
                        LogMonitorStatus logMonitorStatus = await ExecuteLessThanRule(dt, null);
                        if (logMonitorStatus != null)
                        {
                            if (retVal == null)
                            {
                                retVal = logMonitorStatus;
                            }
                            else if (retVal.State <= logMonitorStatus.State)
                            {
                                retVal = logMonitorStatus;
                            }
                        }
                    }
                }
                else
                {
                    LogMonitorStatus logMonitorStatus = await ExecuteLessThanRule(dt, cachedEntries);
                    retVal = logMonitorStatus;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks one list against a less-than rule at time dt. The window starts at oldestDT,
        /// which moves to the list's first entry when there is one, and the rule is evaluated only
        /// once dt - oldestDT reaches Duration. Example: Duration 10 minutes, LESS_THAN 3, oldestDT
        /// 09:50, dt 10:00 and 2 entries still inside the window, so it triggers. oldestDT is one
        /// field, so grouped checks each start from where the previous group left it.
        /// </summary>
        private async Task<LogMonitorStatus> ExecuteLessThanRule(DateTime dt, List<E> entries)
        {
            LogMonitorStatus results = null;
            if (entries != null && entries.Count > 0)
            {
                oldestDT = entries[0].DateTime;
            }
            TimeSpan ts = faModel.FrequencyThresholdModel.Duration;
            // Start of the window; used as the time of the reported status.
            DateTime dtPast = new DateTime(dt.Ticks - ts.Ticks);

            if ((dt - oldestDT) >= ts)
            {
                RemoveExpiredEntries(dt, ts, entries);
                int entryCount = entries != null && entries.Count > 0 ? entries.Count : 0;

                switch (faModel.FrequencyThresholdModel.OperandType)
                {
                    case OperandTypes.LESS_THAN:
                        if (!(entryCount < faModel.FrequencyThresholdModel.FrequencyValue)) { return null; }
                        break;
                    case OperandTypes.LESS_THAN_OR_EQUAL_TO:
                        if (!(entryCount <= faModel.FrequencyThresholdModel.FrequencyValue)) { return null; }
                        break;
                    // Only less-than operands are evaluated here; any other operand reports
                    // nothing.
                    default: return null;
                }

                var actionData = new EntryNotFoundActionData(faModel.TriggerLevel,
                    monitor.Model, Mask, LogName, FilterModel, ts, (uint)faModel.FrequencyThresholdModel.FrequencyValue,
                    entryCount);

                // With FrequencyValue 1 a shorter message is used that leaves out the expected and
                // found counts.
                if (faModel.FrequencyThresholdModel.FrequencyValue == 1)
                {
                    results = new LogMonitorStatus(LogName, dtPast, faModel.TriggerLevel, Resources.MONITOR_TRIGGERED,
                        new Dictionary<String, Object>()
                        {
                            {Resources.REASON, Resources.LOG_MONITOR_LESS_THAN_TRIGGERED},
                            {Resources.LOG_MONITOR_LESS_THAN_TRIGGERED_WITHIN, String.Format("{0} {1}", faModel.FrequencyThresholdModel.Value, faModel.FrequencyThresholdModel.Units)},
                            {Resources.FILTER, FilterModel},
                        });
                }
                else
                {
                    results = new LogMonitorStatus(LogName, dtPast, faModel.TriggerLevel, Resources.MONITOR_TRIGGERED,
                        new Dictionary<String, Object>()
                        {
                            {Resources.REASON, Resources.LOG_MONITOR_LESS_THAN_TRIGGERED2 },
                            { Resources.EXPECTED, String.Format("{0} {1}", faModel.FrequencyThresholdModel.FrequencyValue, Resources.UNITS_ENTRIES) },
                            {Resources.LOG_MONITOR_LESS_THAN_TRIGGERED_WITHIN, String.Format("{0} {1}", faModel.FrequencyThresholdModel.Value, faModel.FrequencyThresholdModel.Units)},
                            {Resources.LOG_MONITOR_LESS_THAN_TRIGGERED_FOUND, entryCount},
                            {Resources.FILTER, FilterModel}
                    });
                }

                logger.Log(XPlatformShared.Level.INFO, results.Message);

                // Each configured action runs unless suppressed. A failing action is logged to
                // history and does not stop the rest. One firing time is recorded per check, not
                // per action.
                if (!SuppressAction())
                {
                    foreach (uint id in faModel.ActionIdsModel.Ids)
                    {
                        ActionModel actionModel = ActionsObject.Instance.dat.GetItem(id);
                        if (actionModel != null)
                        {
                            try
                            {
                                actionData.ActionId = actionModel.Id;
                                await ActionServiceFactory.Create(null, actionModel.Type, logger, monitor).ExecuteAsync(actionModel, actionData);
                            }
                            catch (Exception e)
                            {
                                LogToHistory(XPlatformShared.Level.ERROR, Resources.ACTION_ERROR, new Dictionary<string, object>()
                                {
                                    {Resources.NAME, actionModel.Name},
                                    {Resources.TYPE, actionModel.Type},
                                    {Resources.ERROR, e.Message}
                                });
                            }
                        }
                    }
                    lastFiredActions.Add(DateTime.Now);
                }

                // After a completed window the list is emptied and the window restarts at dt, so
                // the next trigger needs another full Duration. On the ungrouped path this list is
                // cachedEntries itself.
                if (entries != null && entries.Count > 0)
                {
                    entries.Clear();
                }
                oldestDT = dt;
            }
            return results;
        }

        /// <summary>
        /// Writes a recovered notice to history, then runs the template's recover actions with
        /// ExecutableState.Recovered, logging any action failure without stopping the others.
        /// </summary>
        private async Task FireRecoveryActions()
        {
            LogToHistory(
                XPlatformShared.Level.INFO, Resources.ACTIONS_FIRING,
                new Dictionary<string, object> { { Resources.STATE, Resources.RECOVERED } });

            var actionData = new MonitorActionData(ExecutableState.Recovered, monitor.Model);
            foreach (uint id in monitor.Template.OnTriggerRecoverActionIdsModel.Ids)
            {
                ActionModel actionModel = ActionsObject.Instance.dat.GetItem(id);
                if (actionModel != null)
                {
                    try
                    {
                        actionData.ActionId = actionModel.Id;
                        await ActionServiceFactory.Create(null, actionModel.Type, logger, monitor).ExecuteAsync(actionModel, actionData);
                    }
                    catch (Exception e)
                    {
                        LogToHistory(XPlatformShared.Level.ERROR, Resources.ACTION_ERROR, new Dictionary<string, object>()
                        {
                            {Resources.NAME, actionModel.Name},
                            {Resources.TYPE, actionModel.Type},
                            { Resources.ERROR, e.Message }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether entry e, already appended to cachedEntries, fires. First the cache size
        /// is compared with FrequencyValue using the operand. Then the span between the oldest and
        /// newest cached entries must be under Value in Units. Example: GREATER_THAN 2 and Value 30
        /// SECONDS, with entries at 0 s, 10 s and 20 s, gives a count of 3 above 2 and a span of 20
        /// s under 30, so the third entry fires.
        /// </summary>
        private E GetEntryToFire(E e)
        {
            long ticks1;
            long ticks2;
            TimeSpan ts;
            E retVal = null;

            // LESS_THAN is never fired from here; ExecuteLessThanRule judges it by time, so the
            // cache is only kept short.
            if (faModel.FrequencyThresholdModel.OperandType == OperandTypes.LESS_THAN)
            {
                if (cachedEntries.Count >= faModel.FrequencyThresholdModel.FrequencyValue)
                {
                    // Just clear out all but the last entry....
                    while (cachedEntries.Count > 1)
                    {
                        cachedEntries.RemoveAt(0);
                    }
                }
                return null;
            }

            // An operand the switch does not list, such as LESS_THAN_OR_EQUAL_TO, skips the count
            // check and goes straight to the span test.
            if (faModel.FrequencyThresholdModel.OperandType != null)
            {
                switch (faModel.FrequencyThresholdModel.OperandType)
                {
                    case OperandTypes.GREATER_THAN:
                        if (faModel.FrequencyThresholdModel.FrequencyValue >= cachedEntries.Count)
                        {
                            return null;
                        }
                        break;
                    case OperandTypes.GREATER_THAN_OR_EQUAL_TO:
                        if (faModel.FrequencyThresholdModel.FrequencyValue > cachedEntries.Count)
                        {
                            return null;
                        }
                        break;
                    case OperandTypes.EQUAL_TO:
                        if (!(faModel.FrequencyThresholdModel.FrequencyValue == cachedEntries.Count))
                        {
                            return null;
                        }
                        break;
                    case OperandTypes.NOT_EQUAL_TO:
                        if (faModel.FrequencyThresholdModel.FrequencyValue == cachedEntries.Count)
                        {
                            return null;
                        }
                        break;
                }
            }

            // The cache holds at least e here. Math.Abs makes the span independent of entry order.
            ticks1 = cachedEntries[0].DateTime.Ticks;
            ticks2 = cachedEntries[cachedEntries.Count - 1].DateTime.Ticks;

            ts = new TimeSpan(Math.Abs(ticks1 - ticks2));

            // A Units value not listed leaves retVal null, so the entry is treated as outside the
            // window.
            switch (faModel.FrequencyThresholdModel.Units)
            {
                case ClearFrequencyUnits.MS:
                    if (ts.TotalMilliseconds < faModel.FrequencyThresholdModel.Value)
                    {
                        retVal = e;
                    }

                    break;
                case ClearFrequencyUnits.SECONDS:
                    if (ts.TotalSeconds < faModel.FrequencyThresholdModel.Value)
                    {
                        retVal = e;
                    }

                    break;
                case ClearFrequencyUnits.MINUTES:
                    if (ts.TotalMinutes < faModel.FrequencyThresholdModel.Value)
                    {
                        retVal = e;
                    }

                    break;
                case ClearFrequencyUnits.HOURS:
                    if (ts.TotalHours < faModel.FrequencyThresholdModel.Value)
                    {
                        retVal = e;
                    }

                    break;
                case ClearFrequencyUnits.DAYS:
                    if (ts.TotalDays < faModel.FrequencyThresholdModel.Value)
                    {
                        retVal = e;
                    }

                    break;
            }

            // A fire marks a burst in progress. When the next entry falls outside the window, the
            // burst is summarised; if no burst is open, the oldest entry is dropped instead so the
            // window slides.
            if (retVal != null)
            {
                fireCachedItems = true;
            }
            else
            {
                if (fireCachedItems)
                {
                    return GetPending();
                }
                else
                {
                    cachedEntries.RemoveAt(0);
                }
            }
            return null;
        }

        /// <summary>
        /// Collapses a finished burst into its newest entry, with Count set to the number of other
        /// cached entries. Example: 4 cached gives the newest with Count 3. That entry stays as the
        /// only cached item and seeds the next window.
        /// </summary>
        private E GetPending()
        {
            if (!fireCachedItems)
            {
                return null;
            }

            fireCachedItems = false;
            if (cachedEntries.Count > 0)
            {
                E retVal = cachedEntries[cachedEntries.Count - 1];
                retVal.Count = cachedEntries.Count - 1;
                cachedEntries.Clear();
                cachedEntries.Add(retVal);
                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Emits the newest cached entry with Count set to the full cache size when a burst is
        /// pending, or on every run when FrequencyValue is 0. The cache is emptied only when an
        /// entry is returned, but the burst flag is always reset.
        /// </summary>
        private E GetLast()
        {
            E retVal = null;
            if ((faModel.FrequencyThresholdModel.FrequencyValue == 0 && cachedEntries != null && cachedEntries.Count > 0) || (fireCachedItems && cachedEntries != null && cachedEntries.Count > 0))
            {
                retVal = cachedEntries[cachedEntries.Count - 1];
                retVal.Count = cachedEntries.Count;
            }

            fireCachedItems = false;
            if (retVal != null && cachedEntries != null)
            {
                cachedEntries.Clear();
            }

            return retVal;
        }

        /// <summary>
        /// Returns the group's own list when its count meets the operand; the caller copies the
        /// items before clearing it. Less-than operands return null here because
        /// ExecuteLessThanRulesAsync handles them.
        /// </summary>
        private List<E> GetGroupedEntriesToFire(List<E> entries)
        {
            if (entries != null)
            {
                switch (faModel.FrequencyThresholdModel.OperandType)
                {
                    case OperandTypes.GREATER_THAN:
                        if (entries.Count > faModel.FrequencyThresholdModel.FrequencyValue)
                        {
                            return entries;
                        }
                        break;
                    case OperandTypes.GREATER_THAN_OR_EQUAL_TO:
                        if (entries.Count >= faModel.FrequencyThresholdModel.FrequencyValue)
                        {
                            return entries;
                        }
                        break;
                    case OperandTypes.EQUAL_TO:
                        if (entries.Count == faModel.FrequencyThresholdModel.FrequencyValue)
                        {
                            return entries;
                        }
                        break;
                    case OperandTypes.NOT_EQUAL_TO:
                        {
                            if (entries.Count != faModel.FrequencyThresholdModel.FrequencyValue)
                            {
                                return entries;
                            }
                            break;
                        }
                }
            }

            return null;
        }

        /// <summary>
        /// Drops cached entries older than dt minus ts. Example: dt 10:00 and ts 5 minutes removes
        /// entries before 09:55 and keeps one at exactly 09:55. Matches are gathered first because
        /// a List cannot be changed while it is enumerated.
        /// </summary>
        private void RemoveExpiredEntries(DateTime dt, TimeSpan ts)
        {
            dt = dt - ts;
            if (cachedEntries != null)
            {
                List<E> removeMe = null;
                foreach (E eee in cachedEntries)
                {
                    if (eee.DateTime < dt)
                    {
                        if (removeMe == null)
                        {
                            removeMe = new List<E>();
                        }
                        removeMe.Add(eee);
                    }
                }

                if (removeMe != null)
                {
                    foreach (E eee in removeMe)
                    {
                        cachedEntries.Remove(eee);
                    }
                }
            }
        }

        /// <summary>
        /// Same expiry rule applied to a caller's list; a null list is ignored.
        /// </summary>
        private void RemoveExpiredEntries(DateTime dt, TimeSpan ts, List<E> entries)
        {
            dt = dt - ts;
            if (entries != null)
            {
                List<E> removeMe = null;
                foreach (E eee in entries)
                {
                    if (eee.DateTime < dt)
                    {
                        if (removeMe == null)
                        {
                            removeMe = new List<E>();
                        }
                        removeMe.Add(eee);
                    }
                }

                if (removeMe != null)
                {
                    foreach (E eee in removeMe)
                    {
                        entries.Remove(eee);
                    }
                }
            }
        }

        /// <summary>
        /// Same expiry rule applied to the cached completion entries.
        /// </summary>
        private void RemoveExpiredProximityFilterEntries(DateTime dt, TimeSpan ts)
        {
            dt = dt - ts;
            if (cacheProximityEntries != null)
            {
                List<E> removeMe = null;
                foreach (E cpEntry in cacheProximityEntries)
                {
                    if (cpEntry.DateTime < dt)
                    {
                        if (removeMe == null)
                        {
                            removeMe = new List<E>();
                        }
                        removeMe.Add(cpEntry);
                    }
                }

                if (removeMe != null)
                {
                    foreach (E cpEntry in removeMe)
                    {
                        cacheProximityEntries.Remove(cpEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Sliding-window limit on firings. Firings at or before now minus Duration are forgotten,
        /// and the action is suppressed once the remaining count reaches FrequencyValue. Example: a
        /// limit of 3 per 10 minutes with firings at 09:52, 09:55 and 09:58, checked at 10:00,
        /// gives a window start of 09:50. All 3 are kept, so the action is suppressed with 2
        /// minutes remaining.
        /// </summary>
        private bool SuppressAction()
        {
            if (!faModel.SuppressionThresholdModel.Enabled)
            {
                return false;
            }
            List<DateTime> removeMe = null;
            TimeSpan ts = faModel.SuppressionThresholdModel.Duration;
            DateTime dt = DateTime.Now - ts;
            foreach (DateTime dtFired in lastFiredActions)
            {
                if (dtFired <= dt)
                {
                    if (removeMe == null)
                    {
                        removeMe = new List<DateTime>();
                    }
                    removeMe.Add(dtFired);
                }
            }

            if (removeMe != null)
            {
                foreach (DateTime dtRemove in removeMe)
                {
                    lastFiredActions.Remove(dtRemove);
                }
            }

            if (lastFiredActions.Count < faModel.SuppressionThresholdModel.FrequencyValue)
            {
                return false;
            }

            // Guards the index below when FrequencyValue is 0 or less and nothing has fired.
            if (lastFiredActions.Count < 1)
            {
                return false;
            }

            // Time until the oldest firing leaves the window and a new firing is allowed again.
            TimeSpan tsRemain = lastFiredActions[0] - dt;
            var filterModel = FiltersObject.Instance.dat.GetItem(faModel.FilterId);
            String filter = filterModel?.Name ?? Resources.NONE;
            LogToHistory(XPlatformShared.Level.INFO, Resources.ACTION_SUPPRESSED, new Dictionary<string, object>() { { Resources.ACTION_SUPPRESSED_LIMIT_TO, String.Format("{0} {1}", faModel.SuppressionThresholdModel.FrequencyValue, Resources.UNITS_TIMES) }, { Resources.ACTION_SUPPRESSED_EVERY, String.Format("{0} {1}", faModel.SuppressionThresholdModel.Value, faModel.SuppressionThresholdModel.Units) }, { Resources.FILTER, filter }, { Resources.ACTION_SUPRESSED_REMAINING_TIME, tsRemain } });
            return true;
        }

        /// <summary>
        /// Builds the action data through the subclass and runs each configured action unless
        /// suppressed. Each successful action records monitor.StartTime, so two actions add two
        /// entries to the suppression count. Failures are logged to history per action. The
        /// cachedEntries parameter hides the field of the same name, and the finally block empties
        /// whatever list the caller passed, even when an exception escapes.
        /// </summary>
        private async Task FireAsync(ExecutableState state, List<E> entries, List<E> cachedEntries, Dictionary<string, object> metaData)
        {
            try
            {
                var actionData = CreateActionData(state, entries);

                if (!SuppressAction())
                {
                    foreach (uint id in faModel.ActionIdsModel.Ids)
                    {
                        ActionModel actionModel = ActionsObject.Instance.dat.GetItem(id);
                        if (actionModel != null)
                        {
                            try
                            {
                                actionData.ActionId = actionModel.Id;
                                actionData.MetaDataEx = metaData;
                                await ActionServiceFactory.Create(null, actionModel.Type, monitor, monitor).ExecuteAsync(actionModel, actionData);
                                lastFiredActions.Add(monitor.StartTime);
                            }
                            catch (Exception e)
                            {
                                LogToHistory(XPlatformShared.Level.ERROR, Resources.ACTION_ERROR, new Dictionary<string, object>()
                                {
                                    {Resources.NAME, actionModel.Name},
                                    {Resources.TYPE, actionModel.Type },
                                    { Resources.ERROR, e.Message }
                                });
                            }
                        }
                    }
                }
            }
            finally
            {
                cachedEntries?.Clear();
            }
        }

        /// <summary>
        /// Subclass hook used for action errors, suppression notices and recovery notices.
        /// </summary>
        public abstract void LogToHistory(XPlatformShared.Level level, String message, Dictionary<String, Object> kvps);
    }
}
