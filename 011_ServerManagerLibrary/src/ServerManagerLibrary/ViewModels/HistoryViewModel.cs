using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The run history of a report or a monitor (the History tool, HistoryGridContainerView): a page of its results read
    /// through its service object's GetHistoryTable (the reports object by report id, the monitors object by host and
    /// template id), once the view has loaded.
    /// </summary>
    public class HistoryViewModel : BaseViewModel, IComplete, IDataTable
    {
        public const int DEFAULT_X_PER_PAGE = 100;

        public HistoryViewModel(string objectId, TreeNodeViewModel node, uint[] keyIds)
        {
            ObjectId = objectId;
            Node = node;
            KeyIds = keyIds;
        }

        /// <summary>The service object that keeps the history (the reports or monitors object).</summary>
        public string ObjectId { get; }

        /// <summary>The history's key in that object: a report's id, or a monitor's host and template ids.</summary>
        public uint[] KeyIds { get; }

        public TreeNodeViewModel Node { get; }

        public DataTableEx DataTable { get; private set; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        public Action OnComplete { get; set; }

        public bool SyncFromState => true;

        public int XPerPage { get; set; } = DEFAULT_X_PER_PAGE;

        /// <summary>The number of results the service holds for the node.</summary>
        public int TotalEntryCount { get; private set; }

        public bool EnableCopy => ItemVMs.Count > 0;

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            LoadAsync().FireAndForget();
        }

        /// <summary>Reads the newest page of results of every level and shows them.</summary>
        public async Task LoadAsync()
        {
            IsWaitingForResult = true;
            try
            {
                var readerParams = new HistoryReaderParams { PageType = LogViewerPageTypes.ENTRIES_PER_PAGE, XPerPage = XPerPage, ShowDebug = true, ShowNotice = true, ShowError = true };
                var response = (TableReadResponse)await MainViewModel.Instance.InvokeAsync(ObjectId, "GetHistoryTable", KeyIds, readerParams);
                if (response?.Error != null)
                    throw new InvalidOperationException(response.Error);
                DataTable = response?.DataTable;
                TotalEntryCount = response?.TotalEntryCount ?? 0;
                ItemVMs.Clear();
                foreach (var row in DataTable?.Rows ?? Enumerable.Empty<DataRowEx>())
                    ItemVMs.Add(new RowData(row));
                NotifyPropertyChanged(nameof(EnableCopy));
                OnComplete?.Invoke();
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        public override string ToString() => Node?.Name;
    }
}
