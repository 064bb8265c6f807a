/*
 * Keeps the per-host state of an event log consolidation template and the set of filter
 * implementations built for each consolidated log. The constructor seeds an empty collection
 * result with one child result per log. Refresh reloads the host and template from the shared
 * stores and brings the filter list into line with the template's logs. Each timer tick builds a
 * new EventLogConsolidationMonitor from the current host and template. The filter list is locked
 * on every access, so FilterImpls and GetItemModelFilterImpls never see a Refresh half done.
 */
using System;
using System.Collections.Generic;

using ServerManagerLibrary;

using XPlatformShared;

namespace ServerManagerService
{
    public class EventLogConsolidationStateDat : BaseCollectionMonitorStateDat, ITimerCallback
    {

        protected override byte Version
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// One entry per consolidated log after Refresh, matched to the template by log name; lock
        /// on this list before reading or changing it.
        /// </summary>
        private readonly List<EventLogItemModelFilterImpls> filterImplss = new List<EventLogItemModelFilterImpls>();

        public EventLogConsolidationStateDat(HostModel hostModel, TemplateModel templateModel) :
            base(hostModel, templateModel)
        {
            // Seeding runs only while the result type is still None, so a state whose type is
            // already set keeps its existing children.
            if (SResultModel.Type == ResultTypes.None)
            {
                SResultModel.Type = ResultTypes.Log_EventLogConsolidation;

                BaseCollectionResultModel brcm = SResultModel.ResultModel as BaseCollectionResultModel;
                // The direct casts require a LogConsolidationModel wrapping an
                // EventLogConsolidationModel and throw InvalidCastException otherwise.
                foreach (EventLogConsolidationItemModel eventLogConsolidationItemModel in ((EventLogConsolidationModel)((LogConsolidationModel)templateModel.TypeModel).TypeModel).ItemModels)
                {
                    // Each child result carries only the log's name, giving one slot per
                    // configured log.
                    brcm.Set(new SResultModel(new EventLogConsolidationItemResultModel(eventLogConsolidationItemModel.Name)));
                }
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can loop over it while Refresh changes
        /// the list.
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

            // The list is emptied after the base reset; the next Refresh rebuilds every set from
            // the template.
            lock (filterImplss)
            {
                filterImplss.Clear();
            }
        }

        /// <summary>
        /// A fresh monitor is built on every tick from whatever HostModel and TemplateModel the
        /// last Refresh stored.
        /// </summary>
        public async System.Threading.Tasks.Task OnTimerCallbackAsync(DateTime dt, ISenderLogger logger)
        {
            EventLogConsolidationMonitor monitor = new EventLogConsolidationMonitor(HostModel, TemplateModel, dt, logger);
            await monitor.OnTimerCallbackAsync(dt);
        }

        /// <summary>
        /// Linear search by log name only; returns the first match, or null when no set exists for
        /// that name. The IsApplicationLog flag is not compared.
        /// </summary>
        public EventLogItemModelFilterImpls GetItemModelFilterImpls(EventLogConsolidationItemModel itemModel)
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
        /// Runs under the list lock from start to end. A host or template that no longer exists
        /// empties the list, while a disabled one returns early and leaves the list as it was.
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
                // The stored host is replaced before the enabled check, so a disabled host still
                // updates HostModel.
                HostModel = hostModel;

                if (!HostModel.Enabled)
                {
                    return;
                }

                TemplateModel templateModel = TemplatesObject.Instance.dat.GetItem(TemplateModel.Id);
                if (templateModel == null)
                {
                    filterImplss.Clear();
                    return;
                }
                // As with the host, TemplateModel is replaced even when the template turns out to
                // be disabled.
                TemplateModel = templateModel;

                if (!TemplateModel.ExecutionEnabledModel.Enabled)
                {
                    return;
                }

                // Soft casts: a template that is not an event log consolidation returns without
                // touching the list.
                LogConsolidationModel tmpTypeModel = TemplateModel.TypeModel as LogConsolidationModel;
                if (tmpTypeModel == null)
                {
                    return;
                }
                EventLogConsolidationModel elmm = tmpTypeModel.TypeModel as EventLogConsolidationModel;
                if (elmm == null)
                {
                    return;
                }

                // Sets to drop are gathered first and removed afterwards, because removing from a
                // List inside its own foreach throws InvalidOperationException.
                List<EventLogItemModelFilterImpls> goners = null;
                foreach (EventLogItemModelFilterImpls eimf in filterImplss)
                {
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

                // Example: with sets for logs A and B and a template listing B and C, the loop
                // above drops A, this loop refreshes B in place and adds a new set for C.
                foreach (EventLogConsolidationItemModel elmim in elmm.ItemModels)
                {
                    bool found = false;
                    foreach (EventLogItemModelFilterImpls eimfi in filterImplss)
                    {
                        // Reuses a set only when both the flag and the name match; a set with the
                        // same name but another flag is removed and a new set is added.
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
                            // Breaking right after a Remove ends the enumeration before the
                            // changed list is read again; found stays false, so a new set replaces
                            // the removed one.
                            break;
                        }
                    }
                    if (!found)
                    {
                        // A new set is built with the same monitor that was passed in for the
                        // refresh.
                        filterImplss.Add(new EventLogItemModelFilterImpls(monitor, elmim));
                    }
                }
            }
        }
    }
}
