using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The objects a template or report refers to (its schedules, actions, filters, data
    /// providers and directory services), as ids: what an export of it must carry along. The
    /// filters, data providers and directory services are those the explorer holds that the model
    /// references.
    /// </summary>
    public static class ExecutableModelExtensions
    {
        public static IEnumerable<uint> GetReferencedScheduleIds(this BaseExecutableModel model)
        {
            return new[] { model.SchedulesModel.ScheduleId, model.SchedulesModel.ErrorScheduleId }.Where(id => id != 0).Distinct();
        }

        public static IEnumerable<uint> GetReferencedActionIds(this BaseExecutableModel model)
        {
            return model.OnStartActionIdsModel.Ids
                .Concat(model.OnCompleteActionIdsModel.Ids)
                .Concat(model.OnErrorActionIdsModel.Ids)
                .Concat(model.OnRecoverActionIdsModel.Ids)
                .Distinct();
        }

        public static IEnumerable<uint> GetReferencedFilterIds(this BaseExecutableModel model)
        {
            return MainViewModel.Instance.FilterVMs.Models.Where(model.References).Select(m => m.Id);
        }

        public static IEnumerable<uint> GetReferencedDataProviderIds(this BaseExecutableModel model)
        {
            return MainViewModel.Instance.DataProviderVMs.Models.Where(model.References).Select(m => m.Id);
        }

        public static IEnumerable<uint> GetReferencedDirectoryServiceIds(this BaseExecutableModel model)
        {
            return MainViewModel.Instance.DirectoryServiceVMs.Models.Where(model.References).Select(m => m.Id);
        }
    }
}
