/*
 * Pairs a main filter with an optional proximity filter and routes each log entry to a set of
 * action implementations. An entry that matches the main filter goes to every action as a normal
 * entry. If it does not match the main filter but matches the proximity filter, it goes to the
 * actions as a proximity entry. Any other entry is cached by the actions as possible proximity
 * context. Action lists are copied under a lock before use, so entries can be handled and actions
 * run while actions are added or removed on other threads.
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
    public abstract class BaseLogMonitorFilterImpl<M, E, A> : ILogMonitorFilterImpl<E> 
        where M : BaseModel
        where E : BaseEntry
        where A : IActionImpl<E>
    {
        /// <summary>
        /// Entries are added and removed only under synchObject. Readers take a copy of the list
        /// under the lock and iterate the copy outside it.
        /// </summary>
        private readonly List<A> actionImpls = new List<A>();
        private readonly FilterExecuter<E> fe;
        /// <summary>
        /// This stays null when no proximity filter was supplied, and HandleEntry then skips the
        /// proximity branch.
        /// </summary>
        private readonly FilterExecuter<E> proximityFE;
        private readonly object synchObject = new object();

        protected BaseLogMonitorFilterImpl(BaseMonitor monitor, M itemModel,
            FilterModel filterModel, FilterModel proximityFilterModel)
        {
            Monitor = monitor;
            ItemModel = itemModel;
            FilterModel = filterModel;
            // The property is replaced by an empty model so callers never get null from it, while
            // proximityFE is still built only from a real argument.
            ProximityFilterModel = proximityFilterModel ?? new FilterModel(default(FilterTypes));
            fe = new FilterExecuter<E>(FilterModel);
            if (proximityFilterModel != null)
                proximityFE = new FilterExecuter<E>(proximityFilterModel);
        }

        protected abstract A CreateActionImpl(FilterActionModel faaCfg);
        public BaseMonitor Monitor { get; private set; }
        public FilterModel FilterModel { get; private set; }
        public FilterModel ProximityFilterModel { get; private set; }
        public M ItemModel { get; private set; }
        public bool SortEntries { get; set; }

        public virtual void AddChild(string Key)
        {
            throw new System.NotImplementedException();
        }

        public virtual void RemoveChild(string Key)
        {
            throw new System.NotImplementedException();
        }

        public ColumnsModel GetColumnsModel()
        {
            var icmModel = ItemModel as IColumnsModel;
            return icmModel?.ColumnsModel;
        }

        public virtual string ItemModelName => ItemModel?.ToString();

        /// <summary>
        /// Built with the same packing as BaseLogItemModelFilterImpls.GetKey, so this Id matches
        /// the key the owning collection stores it under.
        /// </summary>
        public ulong Id
        {
            get
            {
                if (FilterModel == null || FilterModel.Id == 0)
                    return 0;
                if (ProximityFilterModel == null || ProximityFilterModel.Id == 0)
                    return FilterModel.Id;
                return ((ulong) ProximityFilterModel.Id << 32) | FilterModel.Id;
            }
        }

        public void AddFilterActionModel(FilterActionModel faModel)
        {
            // The action implementation is created inside the lock, so CreateActionImpl runs while
            // other threads are blocked on this list.
            lock (synchObject)
                actionImpls.Add(CreateActionImpl(faModel));
        }

        public bool ContainsFilterActionModel(FilterActionModel faModel)
        {
            lock (synchObject)
                foreach (var faImpl in actionImpls)
                    if (faImpl.FilterActionModel.Equals(faModel))
                        return true;
            return false;
        }

        public void RemoveFilterActionModel(FilterActionModel faModel)
        {
            // Iterating a copy lets matching items be removed from the live list without breaking
            // enumeration. Every action whose model is equal to faModel is removed, not just the
            // first one.
            lock (synchObject)
                foreach (var faImpl in new List<A>(actionImpls))
                    if (faImpl.FilterActionModel.Equals(faModel))
                        actionImpls.Remove(faImpl);
        }

        public List<FilterActionModel> FilterActionModels
        {
            get
            {
                lock (synchObject)
                    return new List<FilterActionModel>(actionImpls.Select(i => i.FilterActionModel));
            }
        }

        /// <summary>
        /// Matching runs outside the lock against the snapshot. The main filter is checked first,
        /// so an entry matching both filters is delivered only as a normal entry. The return value
        /// is true if either filter matched.
        /// </summary>
        public bool HandleEntry(E e)
        {
            List<A> impls;
            lock (synchObject)
                impls = new List<A>(actionImpls);
            if (fe.IsMatch(e))
            {
                foreach (var faImpl in impls) 
                    faImpl.AddEntry(e);
                return true;
            }

            // Comparing with true treats a missing proximity executer the same as a non-match.
            if (proximityFE?.IsMatch(e) == true)
            {
                foreach (var faImpl in impls)
                    faImpl.AddProximityEntry(e);
                return true;
            }

            // Entries that neither filter matched are still given to every action to cache.
            foreach (var faImpl in impls)
                faImpl.CacheProximityEntry(e);
            return false;
        }

        /// <summary>
        /// Actions run one after another on the snapshot. Only the status with the highest State is
        /// returned, and null means no action reported one.
        /// </summary>
        public async Task<LogMonitorStatus> ExecuteAsync(ExecutableState state, BaseMonitor monitor)
        {
            LogMonitorStatus status = null;
            List<A> impls;
            lock (synchObject)
                impls = new List<A>(actionImpls);
            foreach (var faImpl in impls)
            {
                var faStatus = await faImpl.ExecuteAsync(state, monitor);
                if (faStatus != null)
                    if (status == null || faStatus.State > status.State)
                        status = faStatus;
            }
            return status;
        }

        public async Task<LogMonitorStatus> ExecuteLessThanRulesAsync(DateTime dt, ISenderLogger observer)
        {
            LogMonitorStatus status = null;
            List<A> impls;
            lock (synchObject)
                impls = new List<A>(actionImpls);
            foreach (var faImpl in impls)
            {
                var faStatus = await faImpl.ExecuteLessThanRulesAsync(dt, observer);
                if (faStatus != null)
                    if (status == null || faStatus.State > status.State)
                        status = faStatus;
            }
            return status;
        }

        public override string ToString()
        {
            return FilterModel.Name;
        }
    }
}
