using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Import of a template or report from an export package: the ids it refers to are the ids of
    /// the package's items; each is replaced with the id of the item it was imported as (the map
    /// is keyed by the package id). Ids the map does not hold stay as they are.
    /// </summary>
    public static class ExecutableModelImportExtensions
    {
        public static void ReplaceReferencedScheduleIds(this BaseExecutableModel model, Dictionary<uint, ScheduleModel> map)
        {
            model.SchedulesModel.ScheduleId = Map(map, model.SchedulesModel.ScheduleId);
            model.SchedulesModel.ErrorScheduleId = Map(map, model.SchedulesModel.ErrorScheduleId);
        }

        public static void ReplaceReferencedActionIds(this BaseExecutableModel model, Dictionary<uint, ActionModel> map)
        {
            foreach (PropertyInfo property in model.GetType().GetProperties().Where(p => p.PropertyType == typeof(FkIdsModel) && p.Name.EndsWith("ActionIdsModel")))
                Map(map, (FkIdsModel)property.GetValue(model));
        }

        /// <summary>The filter ids anywhere in the model's settings (FilterId, ProximityFilterId, FilterIds ...).</summary>
        public static void ReplaceReferencedFilterIds(this BaseExecutableModel model, Dictionary<uint, FilterModel> map)
        {
            ReplaceIds(model, "Filter", map);
        }

        public static void ReplaceReferencedDataProviderIds(this BaseExecutableModel model, Dictionary<uint, DataProviderModel> map)
        {
            ReplaceIds(model, "DataProvider", map);
        }

        public static void ReplaceReferencedDirectoryServiceIds(this BaseExecutableModel model, Dictionary<uint, DirectoryServiceModel> map)
        {
            ReplaceIds(model, "DirectoryService", map);
        }

        private static uint Map<T>(Dictionary<uint, T> map, uint id) where T : BasePkNameModel
        {
            return id != 0 && map.TryGetValue(id, out T m) ? m.Id : id;
        }

        private static void Map<T>(Dictionary<uint, T> map, FkIdsModel ids) where T : BasePkNameModel
        {
            if (ids == null)
                return;
            List<uint> mapped = ids.Ids.Select(id => Map(map, id)).ToList();
            ids.Clear();
            foreach (uint id in mapped)
                ids.AddId(id);
        }

        /// <summary>
        /// Replaces the ids in the uint, uint? and FkIdsModel properties whose name holds the kind
        /// (e.g. "Filter") and "Id", in the model and in the models it holds.
        /// </summary>
        private static void ReplaceIds<T>(object model, string kind, Dictionary<uint, T> map) where T : BasePkNameModel
        {
            foreach (PropertyInfo property in model.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only the id properties and the models and lists are read (other getters may compute).
                Type type = property.PropertyType;
                if (property.GetIndexParameters().Length != 0 || !(type == typeof(uint) || type == typeof(uint?)
                    || typeof(BaseModel).IsAssignableFrom(type) || (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))))
                    continue;
                bool isReference = property.Name.Contains(kind) && property.Name.Contains("Id");
                object value = property.GetValue(model);
                if (isReference && property.CanWrite && property.PropertyType == typeof(uint))
                    property.SetValue(model, Map(map, (uint)value));
                else if (isReference && property.CanWrite && property.PropertyType == typeof(uint?) && value != null)
                    property.SetValue(model, (uint?)Map(map, (uint)value));
                else if (isReference && value is FkIdsModel ids)
                    Map(map, ids);
                else if (value is BaseModel && !(value is FkIdsModel))
                    ReplaceIds(value, kind, map);
                else if (value is IEnumerable items && !(value is string))
                {
                    foreach (object item in items.OfType<BaseModel>().ToList())
                        ReplaceIds(item, kind, map);
                }
            }
        }
    }
}
