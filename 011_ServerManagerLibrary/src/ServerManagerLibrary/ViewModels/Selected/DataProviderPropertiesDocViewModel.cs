using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A data provider's properties: its settings, the connection of its kind included; a new one offers the kinds.</summary>
    public class DataProviderPropertiesDocViewModel : PropertiesDocViewModel<DataProviderModel>
    {
        /// <summary>The kinds DataProviderModel(type) gives settings to.</summary>
        private static readonly DataProviderTypes[] TYPES = { DataProviderTypes.FileSystem, DataProviderTypes.SqlServer, DataProviderTypes.MySql, DataProviderTypes.Sqlite, DataProviderTypes.ElasticSearch };

        public DataProviderPropertiesDocViewModel(DataProviderViewModel node) : base(node) { }

        public override IEnumerable<object> AvailableTypes => Model.IsNew ? TYPES.Cast<object>().ToList() : new List<object>();

        public override object Type
        {
            get => Model.Type;
            set => ChangeType(() =>
            {
                Model.Type = (DataProviderTypes)value;
                Model.TypeModel = new DataProviderModel(Model.Type).TypeModel;
            });
        }
    }
}
