using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A text log watched through the service's file system object (File, Watch Text Log; RealTimeTextLogDocView): the
    /// object reads the log on the host, splits it into entries by the entry pattern and sends pages of entries, while
    /// tailing the newest page as the log grows.
    /// </summary>
    public class RealTimeTextLogDocViewModel : DocumentViewModel, IComplete, IDataTable, IRealTimeDocViewModel, IDisposable
    {
        private uint subscriptionId;
        private bool isPaused;

        public RealTimeTextLogDocViewModel(string host, string log, EntryPatternModel entryPatternModel, bool tail) : base(null)
        {
            Host = host;
            Log = log;
            EntryPatternModel = entryPatternModel;
            Tail = tail;
            DataTable = new DataTableEx(log);
            DataTable.AddColumn(Resources.TIME, DataTableDataTypes.DateTime);
            DataTable.AddColumn(Resources.MESSAGE, DataTableDataTypes.String);
        }

        public string Host { get; }

        public string Log { get; }

        public EntryPatternModel EntryPatternModel { get; }

        /// <summary>Follow the end of the log (otherwise its first page is shown).</summary>
        public bool Tail { get; }

        public int PageSize { get; set; } = LogViewerOptionsViewModel.DEFAULT_PAGE_SIZE;

        public int XPerPage => PageSize;

        /// <summary>While paused, pages that arrive are not shown.</summary>
        public bool IsPaused
        {
            get => isPaused;
            set
            {
                isPaused = value;
                NotifyPropertyChanged();
            }
        }

        public DataTableEx DataTable { get; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        /// <summary>The last page's position in the log: page CurrentPage of TotalPages, TotalEntryCount entries in all.</summary>
        public int CurrentPage { get; private set; }

        public int TotalPages { get; private set; }

        public int TotalEntryCount { get; private set; }

        /// <summary>Why the service could not read the log, or null.</summary>
        public string Error { get; private set; }

        public Action OnComplete { get; set; }

        public bool SyncFromState => false;

        /// <summary>The view calls this on each load (the document and its grid, and its pane again when it reloads); the log is read once.</summary>
        public override void InitializationComplete()
        {
            var subscribe = !IsInitialized;
            base.InitializationComplete();
            OnComplete?.Invoke();
            if (subscribe)
                StartAsync().FireAndForget();
        }

        /// <summary>Subscribes to the entries the file system object sends and asks it to read the log.</summary>
        public async Task StartAsync()
        {
            IsWaitingForResult = true;
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "EntryReceivedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnEntriesReceived((RealTimeTextLogReadResponse)args[0]), null));
            await MainViewModel.Instance.InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "ReadTail", subscriptionId, Host, Log, EntryPatternModel, (FilterModel)null, PageSize, Tail);
        }

        /// <summary>Shows the page the service sent (a page replaces the one shown), or the error it gives.</summary>
        public void OnEntriesReceived(RealTimeTextLogReadResponse response)
        {
            IsWaitingForResult = false;
            Error = response.Error;
            NotifyPropertyChanged(nameof(Error));
            if (Error != null)
            {
                Commands.DisplayWarning(Error);
                return;
            }
            if (IsPaused)
                return;
            CurrentPage = response.CurrentPage;
            TotalPages = response.TotalPages;
            TotalEntryCount = response.TotalEntryCount;
            DataTable.Rows.Clear();
            ItemVMs.Clear();
            foreach (var entry in response.Entries)
            {
                var row = new DataRowEx(DataTable, new object[] { entry.DateTime, entry.Message });
                DataTable.Rows.Add(row);
                ItemVMs.Add(new RowData(row));
            }
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>Stops the service's reading of the log (its tail) and the event subscription.</summary>
        public async Task CloseAsync()
        {
            if (MainViewModel.Instance.IsConnected)
                await MainViewModel.Instance.InvokeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, "ReadCancelTail", subscriptionId);
            await MainViewModel.Instance.UnSubscribeAsync(SelectFileViewModel.FILE_SYSTEM_OBJECT_ID, subscriptionId);
        }

        /// <summary>The document closed: the service stops reading the log.</summary>
        public void Dispose() => CloseAsync().FireAndForget();

        public override string ToString() => Log;
    }
}
