using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A data provider's properties: its settings, the connection of its kind included; a new one offers the kinds.</summary>
    public class DataProviderPropertiesDocViewModel : PropertiesDocViewModel<DataProviderModel>
    {
        /// <summary>The kinds DataProviderModel(type) gives settings to.</summary>
        private static readonly DataProviderTypes[] TYPES = { DataProviderTypes.FileSystem, DataProviderTypes.SqlServer, DataProviderTypes.MySql, DataProviderTypes.Sqlite, DataProviderTypes.ElasticSearch };

        public DataProviderPropertiesDocViewModel(DataProviderViewModel node) : base(node) { }

        protected override object CreateTypeModel(object type) => TYPES.Contains((DataProviderTypes)type) ? new DataProviderModel((DataProviderTypes)type).TypeModel : null;
    }
}
