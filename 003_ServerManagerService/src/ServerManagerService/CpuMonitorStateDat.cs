using System.Collections.Generic;
using System.Linq;

using ServerManagerLibrary;

namespace ServerManagerService
{
    public class CpuMonitorStateDat : BaseCollectionMonitorStateDat
    {
        protected override byte Version
        {
            get
            {
                return 1;
            }
        }

        public CpuMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel)
        {
            // Only new state with type None is marked as Cpu and seeded with an empty result.
            // State that already has a type keeps its items.
            if (SResultModel.Type == ResultTypes.None)
            {
                SResultModel.Type = ResultTypes.Cpu;

                if (SResultModel.ResultModel is BaseCollectionResultModel collectionRM)
                {
                    collectionRM.Set(new SResultModel(new CpuMonitorResultModel()));
                }
            }
        }

        /// <summary>
        /// Gathers the CPU result stored under key from each previous result. Results without that
        /// key are skipped, so the list can be empty.
        /// </summary>
        public List<CpuMonitorResultModel> GetFailedResultModels(string key)
        {
            var resultModels = new List<CpuMonitorResultModel>();

            foreach (var sResultModel in PreviousResultModels)
            {
                if (sResultModel.ResultModel is BaseCollectionResultModel collectionResultModel && collectionResultModel.Get(key, null)?.ResultModel is CpuMonitorResultModel resultModel)
                {
                    resultModels.Add(resultModel);
                }
            }

            return resultModels;
        }

        /// <summary>
        /// The average load of the processor over the results kept for the trigger period, the
        /// current one included (integer division).
        /// </summary>
        public int AverageCpuLoadOverTriggerPeriod(CpuMonitorResultModel resultModel)
        {
            var loads = GetFailedResultModels(resultModel.Key).Select(m => (int)m.Value).ToList();
            loads.Add(resultModel.Value);
            return loads.Sum() / loads.Count;
        }
    }
}
