/*
 * Holds one filter implementation per filter pair for a single monitored log item, keyed by a
 * 64-bit value built from the filter and proximity-filter Ids. The constructor hands the monitor
 * and item model to Refresh, which fills the dictionary. Less-than rules run across every stored
 * filter, and the most severe status they report is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManagerService
{
    public abstract partial class BaseLogItemModelFilterImpls<M, E> where M : ILogMonitorItemModel where E : BaseEntry
    {
        protected BaseMonitor monitor;
        public M ItemModel { get; protected set; }
        /// <summary>
        /// Keys come from GetKey, so a filter without a proximity filter and the same filter with
        /// one are stored as separate entries.
        /// </summary>
        protected Dictionary<ulong, ILogMonitorFilterImpl<E>> filterImpls = new Dictionary<ulong, ILogMonitorFilterImpl<E>>();

        protected abstract ILogMonitorFilterImpl<E> CreateFilterImpl(BaseMonitor monitor, M itemModel, FilterModel filterModel, FilterModel proximityFilterModel);

        public BaseLogItemModelFilterImpls(BaseMonitor monitor, M itemModel)
        {
            Refresh(monitor, itemModel);
        }

        /// <summary>
        /// Filters are awaited one at a time. On equal State the earlier status is kept, and null
        /// comes back when the dictionary is empty or every filter returns null.
        /// </summary>
        public async Task<LogMonitorStatus> ExecuteLessThanRulesAsync(DateTime dt, ISenderLogger observer)
        {
            LogMonitorStatus status = null;
            foreach (var filterImpl in filterImpls.Values)
            {
                var faStatus = await filterImpl.ExecuteLessThanRulesAsync(dt, observer);
                if (faStatus != null)
                    if (status == null || faStatus.State > status.State)
                        status = faStatus;
            }
            return status;
        }

        public ILogMonitorFilterImpl<E>[] FilterImpls => filterImpls.Values.ToArray();

        /// <summary>
        /// A filter Id of 0 gives key 0. Otherwise the proximity Id goes in the high 32 bits and
        /// the filter Id in the low bits, so filter 5 with proximity 3 gives (3 &lt;&lt; 32) | 5 =
        /// 12884901893.
        /// </summary>
        private static ulong GetKey(FilterModel filterModel, FilterModel proximityFilterModel)
        {
            if (filterModel == null || filterModel.Id == 0)
                return 0;
            if (proximityFilterModel == null || proximityFilterModel.Id == 0)
                return filterModel.Id;
            return ((ulong) proximityFilterModel.Id << 32) | filterModel.Id;
        }

        private void Log(ISenderLogger logger, Level level, string message, Dictionary<string, object> kvps)
        {
            // The key-value pairs are flattened with ToLine and appended after two spaces, then
            // passed to the three-argument overload.
            Log(logger, level, message + "  " + kvps.ToLine());
        }
    }
}
