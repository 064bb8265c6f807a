using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The SNMP trap server's settings: where it listens, the communities it accepts (CommunityWindow) and the aliases
    /// given to trap OIDs (OidAliasWindow), read from and saved to the service's SNMP object (Read, Update).
    /// </summary>
    public class SnmpTrapServerPropertiesTabViewModel : BaseViewModel
    {
        /// <summary>The service's SNMP trap server object.</summary>
        public const string OBJECT_ID = "403F99B5E06F478788F245095B343549";

        private SnmpTrapServerModel model = new SnmpTrapServerModel();

        public SnmpTrapServerModel Model
        {
            get => model;
            private set
            {
                model = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The communities, edited one at a time in the community window.</summary>
        public ObservableCollection<ListItemViewModel> CommunityVMs { get; } = new ObservableCollection<ListItemViewModel>();

        /// <summary>The OID aliases (OID as the attribute, alias as the value), edited in the OID alias window.</summary>
        public ObservableCollection<MetaDataRow> OidAliasVMs { get; } = new ObservableCollection<MetaDataRow>();

        public async Task LoadAsync()
        {
            Model = (SnmpTrapServerModel)await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "Read");
            CommunityVMs.Clear();
            foreach (var community in Model.Communities)
                CommunityVMs.Add(new ListItemViewModel(community) { ErrorMessage = Resources.SNMP_ERROR_INVALID_COMMUNITY_NAME });
            OidAliasVMs.Clear();
            foreach (var mapping in Model.Mappings)
                OidAliasVMs.Add(new MetaDataRow(mapping.Key, mapping.Value) { AttributeLabel = Resources.SNMP_OID, ValueLabel = Resources.ALIAS });
        }

        /// <summary>Each community and OID alias as its window checks it; an OID is given one alias only.</summary>
        public bool Validate()
        {
            return CommunityVMs.All(c => c.Validate()) && OidAliasVMs.All(a => a.Validate())
                && OidAliasVMs.Select(a => a.Attribute.Trim()).Distinct().Count() == OidAliasVMs.Count;
        }

        public async Task SaveAsync()
        {
            if (!Validate())
                throw new Exception(Resources.VALIDATION_ERRORS);
            Model.Communities = CommunityVMs.Select(c => c.Name).Distinct().ToList();
            Model.Mappings = OidAliasVMs.ToDictionary(a => a.Attribute.Trim(), a => a.Value);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "Update", Model);
        }
    }
}
