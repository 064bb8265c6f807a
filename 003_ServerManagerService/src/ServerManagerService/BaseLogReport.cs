/*
 * Provides the shared pipeline for log-based reports, generic over the report model M and the
 * entry type T. ExecuteWithResult prepares regexes and user filters, calls the subclass's Process,
 * then either drops an empty report or calls Complete. Entries reach ProcessEntry either from a
 * repository read in GetEntries, which opens it for the date range, stops when the date criteria
 * say so and closes it in a finally block, or from a ready list in ProcessPagedResults.
 * ProcessEntry applies the time exclusion, target check, regex parsing, the filter option with any
 * frequency-rule caches and the user filter; ProcessFrequencyRules then adds one collapsed entry
 * per cache.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using XPlatformShared;
using static XPlatformShared.Logger;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using ServerManagerWindowsLibrary.LogRepository;

namespace ServerManagerService
{
    using static StringExtensions;

    public abstract partial class BaseLogReport<M, T> : BaseReport where M : ILogReportModel where T : BaseEntry
    {
        //
        private List<string> IncludeUsers;
        /// <summary>
        /// IncludeUsers and ExcludeUsers hold lowercased names and stay null until
        /// InitializeUserFilters runs, which IncludeUser triggers if needed.
        /// </summary>
        private List<string> ExcludeUsers;
        //
        private List<Regex> regExs;
        /// <summary>
        /// Handed to IsADUserValid on every user check and kept for the life of the report
        /// instance.
        /// </summary>
        private readonly Dictionary<string, bool> userHash = new Dictionary<string, bool>();
        //
        public BaseLogReport(ReportModel reportModel, DateTime startDateTime, ISenderLogger logger) : base(reportModel, startDateTime, logger) { }
        //
        public M TypeModel => (M)(object)Model.TypeModel;
        //
        public override async Task<SResultModel> ExecuteWithResult(object sender)
        {
            //
            SResultModel srm = new SResultModel(ResultType);
            //
            Initialize();
            //
            Process();
            //
            if(Model.DropEmptyReports && IsEmpty())
            {
                //
                srm.Message = Resources.REPORT_DROPPED_EMPTY;
                // A report with DropEmptyReports whose subclass reports IsEmpty returns here,
                // before Complete(srm) is ever called.
                srm.IsNoContent = true;
                //
                Log(Level.Notice, srm.Message);
                //
                return srm;
            }
            //
            Complete(srm);
            //
            srm.Message = Resources.REPORT_COMPLETED;
            Log(Level.Info, srm.Message);
            // Awaits an already completed task, so all the work runs synchronously.
            await Task.CompletedTask;
            //
            return srm;
        }
        //
        public abstract void Process();
        //
        protected abstract bool IsEmpty();
        //
        protected virtual void Initialize()
        {
            // Both regexes and user filters are prepared before Process, which subclasses
            // implement to read and filter entries.
            InitializeRegExs();
            InitializeUserFilters();
        }
        //
        protected void ProcessPagedResults(IList<T> availableEntries, List<T> entries)
        {
            if(availableEntries == null)
            {
                // A null list adds nothing and also skips frequency-rule processing.
                return;
            }
            //
            List<FilterExecuter<T>> fes = CreateFilterExecuter();
            //
            foreach(T entry in availableEntries)
            {
                // Entries from a ready list carry no host, so the user check gets a null host. The
                // executers are created fresh for this call, so frequency caches do not carry over
                // between calls.
                ThrowIfCancellationRequested();
                //
                ProcessEntry(null, entry, fes, entries);
            }
            //
            ProcessFrequencyRules(fes, entries);
        }
        //
        protected virtual void GetEntries(IRepositoryLog<T> repLog, List<T> entries)
        {
            //
            HostModel hostModel = HostsObject.Instance.Get(repLog.Host, false);
            // Fresh executers per repository, so each repository's frequency rules are collapsed
            // separately at the end of this method.
            List<FilterExecuter<T>> fes = CreateFilterExecuter();
            DateCriteriaModel dcm = TypeModel.DateCriteriaModel;
            //
            // open log repository
            repLog.Open(dcm.After, dcm.Before);
            //
            try
            {
                // initialze implementer
                Initialize(repLog);
                //
                for(T availableEntry = repLog.GetNext(); availableEntry != null; availableEntry = repLog.GetNext())
                {
                    // ContinueReading returning false ends the read at this entry, while an entry
                    // that fails IsMatch is only skipped.
                    ThrowIfCancellationRequested();
                    //
                    if(dcm.ContinueReading(availableEntry.DateTime) == false)
                    {
                        //
                        break;
                    }
                    //
                    if(dcm.IsMatch(availableEntry.DateTime))
                    {
                        ProcessEntry(hostModel, availableEntry, fes, entries);
                    }
                }
            }
            finally
            {
                // If reading throws, Close still runs but ProcessFrequencyRules and Complete are
                // skipped.
                repLog.Close();
            }
            //
            ProcessFrequencyRules(fes, entries);
            //
            Complete(repLog, entries);
        }
        //
        protected void ProcessEntry(HostModel host, T entry, List<FilterExecuter<T>> fes, List<T> entries)
        {
            //
            if(TypeModel.DayTimeXModel.IsMatch(entry.DateTime))
            {
                // Entries whose time matches DayTimeXModel are dropped before any other check.
                return;
            }
            //
            if(!IsTargetEntry(entry))
            {
                // Entries the subclass does not target are dropped; those that pass are
                // regex-parsed before any filter or user check looks at them.
                return;
            }
            //
            ParseEntry(entry);
            //
            // if no filters defined, add all and return
            if(fes.Count == 0)
            {
                // Without filters, only the user check decides.
                if(ProcessEntry(host, entry))
                {
                    entries.Add(entry);
                }
                return;
            }
            //
            // Check each filter option to build the result.
            switch(TypeModel.FilterOption)
            {
                // Include keeps an entry only if every filter matches. The first non-matching
                // filter sets Filtered false and stops, and so does a matching filter whose
                // enabled rule returns null from HandleEntry. With filters A and B, an entry
                // matching A but not B is dropped.
                case FilterOptionTypes.Include:
                    {
                        // match with any filter, do ...
                        foreach(FilterExecuter<T> fe in fes)
                        {
                            if(fe.IsMatch(entry))
                            {
                                // if no frequency rule, do ...
                                if((fe.Cache == null) || !fe.Cache.Model.Enabled)
                                {
                                    entry.Filtered = true;
                                }
                                else
                                {
                                    // if the frequency rule filters entry, break the loop.
                                    if(fe.Cache.HandleEntry(entry) != null)
                                    {
                                        entry.Filtered = true;
                                    }
                                    else
                                    {
                                        entry.Filtered = false;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                entry.Filtered = false;
                                break;
                            }
                        }
                        //
                        if(entry.Filtered && ProcessEntry(host, entry))
                        {
                            entries.Add(entry);
                        }
                        return;
                    }
                // Exclude adds the entry for a matching filter without an enabled rule, with
                // Filtered preventing a second add from later matches. For a filter with a rule,
                // HandleEntry may return an earlier entry, which is added if it was not added yet.
                // An entry matching no filter is not added.
                case FilterOptionTypes.Exclude:
                    {
                        foreach(FilterExecuter<T> fe in fes)
                        {
                            if(fe.IsMatch(entry))
                            {
                                // if no frequency rule, do ...
                                if((fe.Cache == null) || !fe.Cache.Model.Enabled)
                                {
                                    if(!entry.Filtered && ProcessEntry(host, entry))
                                    {
                                        entries.Add(entry);
                                        entry.Filtered = true;
                                    }
                                }
                                else
                                {
                                    // if the frequency rule filters entry, break the loop.
                                    T last = fe.Cache.HandleEntry(entry);
                                    if((last != null) && !last.Filtered)
                                    {
                                        entries.Add(last);
                                        last.Filtered = true;
                                    }
                                }
                            }
                        }
                        return;
                    }
                // Ignore drops an entry that matches any filter; the rest go through the user
                // check.
                case FilterOptionTypes.Ignore:
                    {
                        // match with any filter, return
                        foreach(FilterExecuter<T> fe in fes)
                        {
                            if(fe.IsMatch(entry))
                            {
                                entry.Filtered = true;
                                break;
                            }
                        }
                        //
                        if(!entry.Filtered && ProcessEntry(host, entry))
                        {
                            entries.Add(entry);
                        }
                        return;
                    }
                // Any other option applies only the user check.
                default:
                    {
                        //
                        if(ProcessEntry(host, entry))
                        {
                            entries.Add(entry);
                        }
                        return;
                    }
            }
        }
        //
        protected virtual bool IsTargetEntry(T entry)
        {
            // The default accepts every entry; subclasses can narrow it.
            return true;
        }
        //
        protected virtual bool ProcessEntry(HostModel hostModel, T e)
        {
            //
            if((e.ColumnValueModels == null) || (e.ColumnValueModels.Count == 0))
            {
                // An entry with no columns is kept without any user check.
                return true;
            }
            //
            if(e.ColumnValueModels.ContainsKey("TARGET_ACCOUNT_NAME"))
            {
                // TARGET_ACCOUNT_NAME takes priority over ACCOUNT_NAME. If the chosen key is
                // present but its value is null or not a string, the entry is rejected; an entry
                // with TARGET_ACCOUNT_NAME "bob" is kept only if IncludeUser accepts "bob".
                string user = e.ColumnValueModels["TARGET_ACCOUNT_NAME"]?.Value as string;
                //
                if((user != null) && IncludeUser(userHash, user))
                {
                    return true;
                }
            }
            else if(e.ColumnValueModels.ContainsKey("ACCOUNT_NAME"))
            {
                //
                string user = e.ColumnValueModels["ACCOUNT_NAME"]?.Value as string;
                //
                if((user != null) && IncludeUser(userHash, user))
                {
                    return true;
                }
            }
            else
            {
                // Entries with columns but neither account key are kept.
                return true;
            }
            return false;
        }
        //
        private List<FilterExecuter<T>> CreateFilterExecuter()
        {
            List<FilterExecuter<T>> fes = new List<FilterExecuter<T>>();
            //
            foreach(uint fid in TypeModel.FilterIds.Ids)
            {
                // Filter ids that the filter store does not return are skipped.
                FilterModel fm = FiltersObject.Instance.dat.GetItem(fid);
                //
                if(fm != null)
                {
                    fes.Add(new FilterExecuter<T>(fm));
                }
            }
            //
            foreach(FilterExecuter<T> fe in fes)
            {
                // Frequency-rule caches are attached only when the type model is an
                // IStandardLogReportModel, and only for enabled rules.
                IStandardLogReportModel slrm = TypeModel as IStandardLogReportModel;
                //
                if(slrm != null)
                {
                    FrequencyRuleModel frm = slrm.GetFrequencyRuleModel(fe.Model.Id);
                    if((frm != null) && frm.Enabled)
                    {
                        fe.Cache = new FrequencyRuleCache<T>(frm);
                    }
                }
            }
            return fes;
        }
        //
        protected virtual void Initialize(IRepositoryLog<T> repLog)
        {
            // implement if needed   
        }
        //
        private void ProcessFrequencyRules(List<FilterExecuter<T>> fes, List<T> entries)
        {
            foreach(FilterExecuter<T> fe in fes)
            {
                if(fe.Cache != null)
                {
                    T entry = null;
                    // Each cache contributes at most one entry, the last or the first it holds
                    // depending on CollapseOrder; any other order adds nothing.
                    switch(fe.Cache.Model.CollapseOrder)
                    {
                        case CollapseOrderTypes.LastEvent:
                            {
                                entry = fe.Cache.GetLast();
                                break;
                            }
                        case CollapseOrderTypes.FirstEvent:
                            {
                                entry = fe.Cache.GetFirst();
                                break;
                            }
                    }
                    //
                    fe.Cache = null;
                    //
                    if(entry != null)
                    {
                        // The cache was cleared above, so a repeated call with the same executers
                        // adds no second entry.
                        entries.Add(entry);
                    }
                }
            }
        }
        //
        protected virtual void Complete(IRepositoryLog<T> repLog, List<T> entries)
        {
            // implement if needed   
        }
        //
        protected virtual void Complete(SResultModel srm)
        {
            // implement if needed   
        }
        //
        protected void ParseEntries(BaseStandardLogReportModel LogTypeReportModel, List<T> entries)
        {
            //
            if(regExs == null)
            {
                // With no enabled regexes nothing is parsed.
                return;
            }
            //
            foreach(T entry in entries)
            {
                foreach(Regex regEx in regExs)
                {
                    foreach(Match match in regEx.Matches(entry.Message))
                    {
                        foreach(Group group in match.Groups)
                        {
                            // Group 0 of every match is the Match itself and is skipped. Only
                            // groups whose name resolves to a column in the given model are
                            // stored, so a group named (?<USER>...) is stored only if the columns
                            // define the key USER.
                            if(group is Match)
                            {
                                continue;
                            }
                            //
                            ColumnModel cm = LogTypeReportModel.ColumnsModel.GetFromKey(group.Name);
                            //
                            if(cm != null)
                            {
                                entry.AddColumn(cm, group.Value);
                            }
                        }
                    }
                }
            }
        }
        //
        private void InitializeRegExs()
        {
            BaseStandardLogReportModel slrm = TypeModel as BaseStandardLogReportModel;
            if(slrm != null)
            {
                foreach(RegExModel rem in slrm.RegExsModel.Items)
                {
                    if(rem.Enabled)
                    {
                        // regExs stays null when no regex is enabled, which ParseEntry and
                        // ParseEntries test to skip parsing; an invalid pattern makes the Regex
                        // constructor throw ArgumentException.
                        if(regExs == null)
                        {
                            regExs = new List<Regex>();
                        }
                        regExs.Add(new Regex(rem.GetActualValue()));
                    }
                }
            }
        }
        //
        private ColumnsModel ColumnsModel
        {
            get
            {
                BaseStandardLogReportModel slrm = TypeModel as BaseStandardLogReportModel;
                // Null for type models that are not BaseStandardLogReportModel, in which case
                // ParseEntry adds no columns.
                return slrm == null ? null : slrm.ColumnsModel;
            }
        }
        //
        protected void ParseEntry(T entry)
        {
            //
            if(regExs == null)
            {
                // Works like ParseEntries for a single entry, but uses this report's own
                // ColumnsModel instead of a passed model.
                return;
            }
            //
            foreach(Regex regEx in regExs)
            {
                foreach(Match match in regEx.Matches(entry.Message))
                {
                    foreach(Group group in match.Groups)
                    {
                        if(group is Match)
                        {
                            continue;
                        }
                        //
                        ColumnModel cm = ColumnsModel?.GetFromKey(group.Name);
                        //
                        if(cm != null)
                        {
                            entry.AddColumn(cm, group.Value);
                        }
                    }
                }
            }
        }
        //
        protected void InitializeUserFilters()
        {
            ThrowIfCancellationRequested();
            //
            // validation filter
            List<string> includes = new List<string>();
            List<string> excludes = new List<string>();
            //
            if(TypeModel.UserFiltersModel.ValidateADUsers)
            {
                // With validation on, GetUserList is called with a null directory entry to expand
                // each configured name; null results add no names.
                foreach(string user in TypeModel.UserFiltersModel.IncludeUsers.Items)
                {
                    ThrowIfCancellationRequested();
                    //
                    List<string> l = DirectoryServicesHelper.GetUserList(null, user, (level, message) => { Log(level, message); });
                    //
                    if(l != null)
                    {
                        includes.AddRange(l);
                    }
                }
                //
                foreach(string user in TypeModel.UserFiltersModel.ExcludeUsers.Items)
                {
                    ThrowIfCancellationRequested();
                    //
                    List<string> l = DirectoryServicesHelper.GetUserList(null, user, (level, message) => { Log(level, message); });
                    //
                    if(l != null)
                    {
                        excludes.AddRange(l);
                    }
                }
            }
            else
            {
                includes.AddRange(TypeModel.UserFiltersModel.IncludeUsers.Items);
                excludes.AddRange(TypeModel.UserFiltersModel.ExcludeUsers.Items);
            }
            //
            IncludeUsers = includes.ConvertAll(i => i.ToLower());
            // Both lists are lowercased to match the lowercased user in IncludeUser.
            ExcludeUsers = excludes.ConvertAll(i => i.ToLower());
        }
        // 
        protected bool IncludeUser(Dictionary<string, bool> userHash, string user)
        {
            if((IncludeUsers == null) || (ExcludeUsers == null))
            {
                // Builds the lists on first use if Initialize has not run yet.
                InitializeUserFilters();
            }
            //
            if(string.IsNullOrEmpty(user))
            {
                // A null or empty name is always included and skips validation.
                return true;
            }
            //
            user = user.ToLower();
            //
            if(TypeModel.UserFiltersModel.ValidateADUsers && !DirectoryServicesHelper.IsADUserValid(userHash, user))
            {
                // With validation on, a user that IsADUserValid rejects is excluded before the
                // lists are consulted.
                if(Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, Resources.USER_FILTER_EXCLUDING, Resources.USER, user);
                }
                //
                return false;
            }
            //
            if((IncludeUsers != null) && (IncludeUsers.Count > 0))
            {
                // A non-empty include list decides: with include {alice, bob} and exclude {bob},
                // only alice passes.
                bool b = IncludeUsers.Contains(user);
                //
                if(b && ((ExcludeUsers != null) && (ExcludeUsers.Count > 0)))
                {
                    b = !ExcludeUsers.Contains(user);
                }
                if(b && Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, Resources.USER_FILTER_INCLUDING, Resources.USER, user);
                }
                return b;
            }
            //
            if((ExcludeUsers != null) && (ExcludeUsers.Count > 0))
            {
                // With only an exclude list, listed users are dropped and all others are kept.
                bool b = ExcludeUsers.Contains(user);
                if(b && Logger.Instance.LogDebug)
                {
                    Log(Level.Debug, Resources.USER_FILTER_EXCLUDING, Resources.USER, user);
                }
                return !b;
            }
            //
            return true;
        }
    }
}
