/*
 * Keeps the per-host state of an event log monitor template and the filter implementations built
 * for each monitored log. The constructor seeds an empty collection result with one child per log.
 * Refresh reloads host and template from the shared stores and brings the filter list into line
 * with the template's logs, matching by name and IsApplicationLog flag. Each timer tick builds a
 * new EventLogMonitor from the current host and template. The filter list is locked on every
 * access.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ServerManagerLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogMonitorStateDat : BaseCollectionMonitorStateDat, ITimerCallback
    {

        protected override byte Version
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// At most one set per log name after Refresh; lock on this list for every read or change.
        /// </summary>
        private readonly List<EventLogItemModelFilterImpls> filterImplss = new List<EventLogItemModelFilterImpls>();

        public EventLogMonitorStateDat(HostModel hostModel, TemplateModel templateModel) :
            base(hostModel, templateModel)
        {
            // Seeding runs only while the result type is still None; one child result is added per
            // monitored log, named after it.
            if (SResultModel.Type == ResultTypes.None)
            {
                SResultModel.Type = ResultTypes.Log_EventLogMonitor;

                BaseCollectionResultModel brcm = SResultModel.ResultModel as BaseCollectionResultModel;
                // The casts require a LogMonitorModel wrapping an EventLogMonitorModel and throw
                // InvalidCastException for any other template.
                foreach (EventLogMonitorItemModel eventLogMonitorItemModel in ((EventLogMonitorModel)((LogMonitorModel)templateModel.TypeModel).TypeModel).ItemModels)
                {
                    brcm.Set(new SResultModel(new EventLogMonitorItemResultModel(eventLogMonitorItemModel.Name)));
                }
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, safe to loop over while Refresh runs.
        /// </summary>
        public EventLogItemModelFilterImpls[] FilterImpls
        {
            get
            {
                lock (filterImplss)
                {
                    return filterImplss.ToArray();
                }
            }
        }

        public override void ResetState()
        {
            base.ResetState();

            // Cleared after the base reset; the next Refresh rebuilds the sets from the template.
            lock (filterImplss)
            {
                filterImplss.Clear();
            }
        }

        public Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger)
        {
            // The monitor's task is returned without awaiting, so any exception surfaces to
            // whoever awaits it.
            EventLogMonitor monitor = new EventLogMonitor(HostModel, TemplateModel, dt, logger);
            return monitor.OnTimerCallbackAsync(dt);
        }

        /// <summary>
        /// Matches by name only and returns the first hit, or null when no set exists for that log.
        /// </summary>
        public EventLogItemModelFilterImpls GetItemModelFilterImpls(EventLogMonitorBaseItemModel itemModel)
        {
            lock (filterImplss)
            {
                foreach (EventLogItemModelFilterImpls eimf in filterImplss)
                {
                    if (eimf.ItemModel.Name == itemModel.Name)
                    {
                        return eimf;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Holds the list lock throughout. A missing host or template empties the list; a host or
        /// template whose execution is disabled returns early with the list unchanged.
        /// </summary>
        public void Refresh(BaseMonitor monitor)
        {
            lock (filterImplss)
            {
                HostModel hostModel = HostsObject.Instance.dat.GetItem(HostModel.Id);
                if (hostModel == null)
                {
                    filterImplss.Clear();
                    return;
                }
                // The stored host is replaced before its enabled check.
                HostModel = hostModel;

                if (!HostModel.ExecutionEnabledModel.Enabled)
                {
                    return;
                }

                TemplateModel templateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id);
                if (templateModel == null)
                {
                    filterImplss.Clear();
                    return;
                }
                TemplateModel = templateModel;

                if (!TemplateModel.ExecutionEnabledModel.Enabled)
                {
                    return;
                }

                // Direct casts here: a template of another kind throws InvalidCastException
                // instead of returning.
                EventLogMonitorModel elmm = (EventLogMonitorModel) ((LogMonitorModel)TemplateModel.TypeModel).TypeModel;

                // Removal is deferred to a second loop because changing a List inside its own
                // foreach throws InvalidOperationException.
                List < EventLogItemModelFilterImpls> goners = null;
                foreach (EventLogItemModelFilterImpls eimf in filterImplss)
                {
                    // Entries are kept or dropped by name alone; a log whose IsApplicationLog flag
                    // changed but whose name stayed the same is replaced below.
                    if (!elmm.ContainsLog(eimf.ItemModel.Name))
                    {
                        if (goners == null)
                        {
                            goners = new List<EventLogItemModelFilterImpls>();
                        }
                        goners.Add(eimf);
                    }
                }
                if (goners != null)
                {
                    foreach (EventLogItemModelFilterImpls goner in goners)
                    {
                        filterImplss.Remove(goner);
                    }
                }

                // Example: sets for logs A and B, template lists B with a changed flag and C. A
                // was dropped above; B's old set is removed and a new one added; C gets a new set.
                foreach (EventLogMonitorItemModel elmim in elmm.ItemModels)
                {
                    bool found = false;
                    foreach (EventLogItemModelFilterImpls eimfi in filterImplss)
                    {
                        // An existing set is refreshed in place only when both the flag and the
                        // name match; a set with the same name but another flag is removed and a
                        // new set is added.
                        if (eimfi.ItemModel.Name == elmim.Name)
                        {
                            if (eimfi.ItemModel.IsApplicationLog == elmim.IsApplicationLog)
                            {
                                eimfi.Refresh(monitor, elmim);
                                found = true;
                            }
                            else
                            {
                                filterImplss.Remove(eimfi);
                            }
                            // The break right after a Remove stops the enumeration before the
                            // changed list is read again.
                            break;
                        }
                    }
                    if (!found)
                    {
                        // Built with the monitor passed to Refresh, like every refreshed set.
                        filterImplss.Add(new EventLogItemModelFilterImpls(monitor, elmim));
                    }
                }
            }
        }

    }
}
