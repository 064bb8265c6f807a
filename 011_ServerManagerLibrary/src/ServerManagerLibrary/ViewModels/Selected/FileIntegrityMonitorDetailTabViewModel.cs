using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The files a file integrity monitor's run checked (FileIntegrityMonitorDetailControl): the unchanged ones (OK) only
    /// while ShowInfo is set, the changed ones (warning) only while ShowNotice is set, and those in error always.
    /// </summary>
    public class FileIntegrityMonitorDetailTabViewModel : BaseViewModel
    {
        private bool showInfo = true, showNotice = true;

        public FileIntegrityMonitorDetailTabViewModel(FileIntegrityMonitorResultModel resultModel)
        {
            ResultModel = resultModel;
            Refresh();
        }

        public FileIntegrityMonitorResultModel ResultModel { get; }

        public ObservableCollection<SResultModel> ItemVMs { get; } = new ObservableCollection<SResultModel>();

        public bool ShowInfo
        {
            get => showInfo;
            set
            {
                showInfo = value;
                NotifyPropertyChanged();
                Refresh();
            }
        }

        public bool ShowNotice
        {
            get => showNotice;
            set
            {
                showNotice = value;
                NotifyPropertyChanged();
                Refresh();
            }
        }

        private void Refresh()
        {
            ItemVMs.Clear();
            foreach (var item in ResultModel?.Items ?? Enumerable.Empty<SResultModel>())
            {
                if (item.State == ResultState.OK && !ShowInfo)
                    continue;
                if (item.State == ResultState.Warning && !ShowNotice)
                    continue;
                ItemVMs.Add(item);
            }
        }
    }
}
