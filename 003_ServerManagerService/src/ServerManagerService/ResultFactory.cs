using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// New, empty result models of a result type (the model its ResultModel attribute names);
    /// an item result gets the key of its item.
    /// </summary>
    public static class ResultFactory
    {
        public static BaseResultModel Create(ResultTypes type)
        {
            return SResultModel.Create(type);
        }

        public static BaseResultModel Create(ResultTypes type, string key)
        {
            var rm = Create(type);
            if (rm is BaseItemResultModel itemResultModel)
            {
                itemResultModel.Key = key;
            }
            return rm;
        }
    }
}
