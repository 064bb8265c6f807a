/*
 * Holds the per-host, per-template state of a syslog monitor, mainly a table of filter
 * implementations keyed by filter id. Refresh reconciles that table with the current host,
 * template and filter configuration. It first drops filters and filter actions that are no longer
 * configured, then adds the missing ones, logging each change to the given monitor. The table is
 * guarded by a lock on the dictionary itself, which FilterImpls and ResetState also take. Each
 * timer tick builds a fresh SyslogMonitor from the current host and template.
 */
using ServerManagerLibrary;
using System.Threading.Tasks;
using XPlatformShared;
using System.Linq;
using System;
using System.Collections.Generic;

namespace ServerManagerService
{
    public class SyslogMonitorStateDat : BaseMonitorStateDat, ITimerCallback
    {
        /// <summary>
        /// The key is the filter model id, so several filter-action models that share a filter also
        /// share one implementation.
        /// </summary>
        private readonly Dictionary<uint, SyslogMonitorFilterImpl> filterImpls = new Dictionary<uint, SyslogMonitorFilterImpl>();

        public SyslogMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel)
        {
        }

        public SyslogMonitorFilterImpl[] FilterImpls
        {
            get
            {
                lock (filterImpls)
                {
                    // Returns a copy taken under the lock, so callers can iterate over it while
                    // Refresh changes the table.
                    return filterImpls.Values.ToArray();
                }
            }
        }

        public override void ResetState()
        {
            base.ResetState();
            lock (filterImpls)
            {
                filterImpls.Clear();
            }
        }

        public Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger)
        {
            // A new monitor is built on each tick, so it sees whatever host and template Refresh
            // last stored.
            var syslogMonitor = new SyslogMonitor(HostModel, TemplateModel, DateTime.Now, logger);
            return syslogMonitor.OnTimerCallbackAsync(dt);
        }

        public void Refresh(BaseMonitor monitor)
        {
            lock (filterImpls)
            {
                // Host and template are reloaded by id, and if either has been deleted the whole
                // filter table is cleared.
                var hostModel = HostsObject.Instance.dat.GetItem(HostModel.Id);
                if (hostModel == null)
                {
                    filterImpls.Clear();
                    return;
                }
                HostModel = hostModel;
                // A disabled host or template returns early and leaves the existing filters
                // untouched instead of clearing them.
                if (!HostModel.ExecutionEnabledModel.Enabled)
                {
                    return;
                }
                var templateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id);
                if (templateModel == null)
                {
                    filterImpls.Clear();
                    return;
                }
                TemplateModel = templateModel;
                if (!TemplateModel.ExecutionEnabledModel.Enabled)
                {
                    return;
                }
                // These casts assume the template is a log monitor whose type model is a syslog
                // monitor; any other type throws InvalidCastException.
                var logMonitorModel = (LogMonitorModel)TemplateModel.TypeModel;
                var logModel = (SyslogMonitorModel)logMonitorModel.TypeModel;

                // get keys to remove (not exist or don't match)
                List<SyslogMonitorFilterImpl> keysToRemove = null;
                // Removals are collected first and applied after the loops, because a Dictionary
                // cannot be changed while it is being enumerated.
                foreach (var fi in filterImpls.Values)
                {
                    var agModels = logModel.GetFilterActionModels(fi.FilterModel, fi.ProximityFilterModel);
                    // A filter with no filter-action models left in the syslog configuration is
                    // removed entirely.
                    if (agModels == null || agModels.Count == 0)
                    {
                        if (keysToRemove == null)
                        {
                            keysToRemove = new List<SyslogMonitorFilterImpl>();
                        }
                        keysToRemove.Add(fi);
                    }
                    else
                    {
                        // remove the actions that are empty or no longer configured
                        List<FilterActionModel> agfToRemove = null;
                        foreach (var fiagm in fi.FilterActionModels)
                        {
                            // An action model is dropped when it has no action ids or when the
                            // configuration no longer contains it. The exception is an action
                            // model whose trigger level is ALL_MESSAGES or CHANGE_ALL_MESSAGES,
                            // which is kept even without actions.
                            if ((fiagm.ActionIdsModel.Ids.Count == 0 && fiagm.TriggerLevel != TriggerLevelTypes.ALL_MESSAGES && fiagm.TriggerLevel != TriggerLevelTypes.CHANGE_ALL_MESSAGES) ||
                                logModel.GetFilterActionModel(fiagm) == null)
                            {
                                if (agfToRemove == null)
                                {
                                    agfToRemove = new List<FilterActionModel>();
                                }
                                agfToRemove.Add(fiagm);
                            }
                        }
                        // need to remove?
                        if (agfToRemove != null)
                        {
                            foreach (var agfr in agfToRemove)
                            {
                                fi.RemoveFilterActionModel(agfr);
                                var agNames = ActionsObject.Instance.GetNames(agfr.ActionIdsModel);
                                Log(monitor, Level.INFO, ServerManagerLibrary.Resources.TEMPLATE_LOG_MONITOR_FILTER_ACTION_REMOVED,
                                    new Dictionary<string, object>() {
                                        { ServerManagerLibrary.Resources.LOG, "Syslog" },
                                        { ServerManagerLibrary.Resources.FILTER, fi.FilterModel },
                                        { ServerManagerLibrary.Resources.ACTIONS, agNames },
                                    });
                            }
                        }
                    }
                }
                // remove ids
                if (keysToRemove != null)
                {
                    foreach (var fi in keysToRemove)
                    {
                        // The FILTER_COUNT logged here is the count after this removal.
                        filterImpls.Remove(fi.FilterModel.Id);
                        Log(monitor, Level.INFO, ServerManagerLibrary.Resources.TEMPLATE_LOG_MONITOR_FILTER_REMOVED,
                            new Dictionary<string, object>() {
                                        { ServerManagerLibrary.Resources.LOG, "Syslog" },
                                        { ServerManagerLibrary.Resources.FILTER, fi },
                                        { ServerManagerLibrary.Resources.FILTER_COUNT, filterImpls.Count },
                            });
                    }
                }
                // add any missing filters and agModels
                foreach (var agm in logModel.FilterActionModels.Items)
                {
                    // Filters that cannot be found are skipped, and a proximity id of 0 means no
                    // proximity filter.
                    var filterModel = FiltersObject.Instance.Get(agm.FilterId, true);
                    if (filterModel != null)
                    {
                        var proximityModel = agm.ProximityFilterId > 0 ? FiltersObject.Instance.Get(agm.ProximityFilterId, true) : null;
                        // An implementation is created only for the first filter-action model with
                        // this filter id, so its monitor, syslog model and proximity filter come
                        // from that one; later models only add action models.
                        if (!filterImpls.ContainsKey(filterModel.Id)) { filterImpls.Add(filterModel.Id, new SyslogMonitorFilterImpl(monitor, logModel, filterModel, proximityModel)); }
                        var filterImpl = filterImpls[filterModel.Id];
                        // Checking first keeps an action model from being added twice when Refresh
                        // runs repeatedly.
                        if (!filterImpl.ContainsFilterActionModel(agm))
                        {
                            try
                            {
                                filterImpl.AddFilterActionModel(agm);
                                // create list of action names
                                var agNames = ActionsObject.Instance.GetNames(agm.ActionIdsModel);
                                Log(monitor, Level.INFO, ServerManagerLibrary.Resources.TEMPLATE_LOG_MONITOR_ADDED_FILTER_ACTION,
                                    new Dictionary<string, object>() {
                                        { ServerManagerLibrary.Resources.FILTER, filterModel },
                                        { ServerManagerLibrary.Resources.ACTIONS, agNames },
                                        { ServerManagerLibrary.Resources.FILTER_COUNT, filterImpls.Count }
                                    });
                            }
                            catch (Exception e)
                            {
                                // A failed add is logged at INFO level, and the remaining
                                // filter-action models are still processed.
                                Log(monitor, Level.INFO, ServerManagerLibrary.Resources.TEMPLATE_LOG_MONITOR_ERROR_ADD_FILTER_ACTION,
                                    new Dictionary<string, object>() {
                                        { ServerManagerLibrary.Resources.FILTER, filterModel },
                                        { ServerManagerLibrary.Resources.FILTER_COUNT, filterImpls.Count },
                                        { ServerManagerLibrary.Resources.ERROR, e.Message }
                                    });
                            }
                        }
                    }
                }
            }
        }

        private void Log(ISenderLogger logger, Level level, string message)
        {
            logger.Log(level, message);
        }

        private void Log(ISenderLogger logger, Level level, string message, Dictionary<string, object> kvps)
        {
            // The key-value pairs are appended as one line after two spaces.
            Log(logger, level, message + "  " + kvps.ToLine());
        }
    }
}
