using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The dashboard's summary of the Primary log repository (its figures as the log repository object gives them for the
    /// Primary data provider: its type, name and what the store reports of itself).
    /// </summary>
    public class DashboardLogRepositorySummaryTabViewModel : BaseViewModel
    {
        private MetaDataModel metaDataModel;

        public MetaDataModel MetaDataModel
        {
            get => metaDataModel;
            private set
            {
                metaDataModel = value;
                NotifyPropertyChanged();
            }
        }

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            RefreshAsync().FireAndForget();
        }

        /// <summary>Reads the data providers, then the figures of the Primary one's log repository.</summary>
        public async Task RefreshAsync()
        {
            IsWaitingForResult = true;
            try
            {
                var providers = (DataProviderModel[])await MainViewModel.Instance.InvokeAsync(DataProvidersViewModel.OBJECT_ID, "Read") ?? new DataProviderModel[0];
                var primary = providers.First(p => p.TypeModel?.Role == DataProviderRoleTypes.Primary);
                MetaDataModel = (MetaDataModel)await MainViewModel.Instance.InvokeAsync(MainViewModel.LOG_REPOSITORY_OBJECT_ID, "GetLogRepositoryMetaData", primary.Id);
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        public override string ToString() => Resources.LOG_REPOSITORY;
    }
}
