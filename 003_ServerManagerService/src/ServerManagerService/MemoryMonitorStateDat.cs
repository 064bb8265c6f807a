/*
 * Holds the stored state of a memory monitor and looks up earlier memory results by key from its
 * history. A fresh state is typed as Memory and seeded with one empty result.
 */
using System;
using System.Collections.Generic;

using ServerManagerLibrary;

namespace ServerManagerService
{
    public class MemoryMonitorStateDat : BaseCollectionMonitorStateDat
    {
        protected override byte Version
        {
            get
            {
                return 1;
            }
        }

        public MemoryMonitorStateDat(HostModel hostModel, TemplateModel templateModel)
            : base(hostModel, templateModel)
        {
            if (SResultModel.Type == ResultTypes.None)
            {
                SResultModel.Type = ResultTypes.Memory;

                if (SResultModel.ResultModel is BaseCollectionResultModel collectionRM)
                {
                    collectionRM.Set(new SResultModel(new MemoryMonitorResultModel()));
                }
            }
        }
        /// <summary>
        /// Walks PreviousResultModels and returns, in that order, the item stored under key in each
        /// collection; results that are not collections, lack the key or hold another model type
        /// are skipped, so the list may be empty.
        /// </summary>
        public List<MemoryMonitorResultModel> GetFailedResultModels(string key)
        {
            var resultModels = new List<MemoryMonitorResultModel>();

            foreach (var sResultModel in PreviousResultModels)
            {
                if (sResultModel.ResultModel is BaseCollectionResultModel collectionResultModel && collectionResultModel.Get(key, null)?.ResultModel is MemoryMonitorResultModel resultModel)
                {
                    resultModels.Add(resultModel);
                }
            }

            return resultModels;
        }
    }
}
