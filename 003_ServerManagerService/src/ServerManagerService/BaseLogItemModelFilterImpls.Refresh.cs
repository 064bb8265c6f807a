/*
 * Reconciles this object's filter implementations with an item model's filter actions each time
 * Refresh is called. It keys each implementation by its filter and proximity filter pair, so
 * actions that share a pair share one implementation. It drops stale keys, creates missing ones
 * and then syncs each implementation's action list.
 */
using System.Collections.Generic;
using System.Linq;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public abstract partial class BaseLogItemModelFilterImpls<M, E>
    {
        /// <summary>
        /// Takes the monitor and the item model, and keeps one filter implementation per filter and
        /// proximity filter pair of the item's filter actions: pairs no longer used are dropped,
        /// the filter actions of the others are brought in line with the item's, and new pairs get
        /// a new implementation. Filter actions whose filter no longer exists are skipped.
        /// </summary>
        public void Refresh(BaseMonitor monitor, M itemModel)
        {
            this.monitor = monitor;
            ItemModel = itemModel;

            // The whole rebuild runs under the lock on filterImpls, so a reader taking the same
            // lock never sees a half-updated set.
            lock (filterImpls)
            {
                var wanted = new Dictionary<ulong, List<FilterActionModel>>();
                // Holds the model pair behind each key, so a new implementation can be built in
                // the later pass without looking the filters up again.
                var filters = new Dictionary<ulong, (FilterModel, FilterModel)>();
                foreach (var faModel in itemModel.FilterActionModels)
                {
                    var filterModel = FiltersObject.Instance.Get(faModel.FilterId, false);
                    if (filterModel == null)
                    {
                        Log(monitor, Level.Warning, Resources.ERROR_OBJECT_NOT_FOUND, new Dictionary<string, object> { { Resources.FILTER, faModel.FilterId } });
                        continue;
                    }
                    var proximityFilterModel = faModel.ProximityFilterId.HasValue ? FiltersObject.Instance.Get(faModel.ProximityFilterId.Value, false) : null;
                    var key = GetKey(filterModel, proximityFilterModel);
                    // Actions that share a pair collect in one list; for example, two actions on
                    // the same filter with no proximity filter give one key holding both.
                    if (!wanted.TryGetValue(key, out var list))
                    {
                        list = new List<FilterActionModel>();
                        wanted.Add(key, list);
                        filters.Add(key, (filterModel, proximityFilterModel));
                    }
                    list.Add(faModel);
                }

                // The keys are copied with ToList before removal, because removing from a
                // Dictionary while enumerating its Keys throws.
                foreach (var key in filterImpls.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
                {
                    filterImpls.Remove(key);
                }

                foreach (var pair in wanted)
                {
                    if (!filterImpls.TryGetValue(pair.Key, out var filterImpl))
                    {
                        var (filterModel, proximityFilterModel) = filters[pair.Key];
                        filterImpl = CreateFilterImpl(monitor, itemModel, filterModel, proximityFilterModel);
                        filterImpls.Add(pair.Key, filterImpl);
                    }
                    // Stale actions are removed before the missing ones are added, and actions
                    // found in both lists are left in place.
                    foreach (var faModel in filterImpl.FilterActionModels.Where(f => !pair.Value.Any(w => FilterActionModel.Equals(w, f))).ToList())
                    {
                        filterImpl.RemoveFilterActionModel(faModel);
                    }
                    foreach (var faModel in pair.Value)
                    {
                        if (!filterImpl.ContainsFilterActionModel(faModel))
                            filterImpl.AddFilterActionModel(faModel);
                    }
                }
            }
        }

        private void Log(ISenderLogger logger, Level level, string message)
        {
            // A null logger skips the message.
            logger?.Log(level, message);
        }
    }
}
