using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// What the real-time log documents share: a service object sends the entries of the host (an empty host: of every
    /// host) to this document's subscription as they arrive, once its view has loaded (StartAsync); the newest MaxEntries
    /// rows are kept, none are added while paused, and closing the document ends the subscription. A kind names its
    /// object, how it subscribes and the row of an entry.
    /// </summary>
    public abstract class BaseRealTimeLogDocViewModel<TEntry> : DocumentViewModel, IComplete, IDataTable, IRealTimeDocViewModel, IDisposable
    {
        private readonly string objectId;
        private readonly string unSubscribeMethod;
        private bool isPaused;

        /// <summary>The subscription the service object sends the entries to.</summary>
        protected uint subscriptionId;

        protected BaseRealTimeLogDocViewModel(string objectId, string unSubscribeMethod, string host, string tableName) : base(null)
        {
            this.objectId = objectId;
            this.unSubscribeMethod = unSubscribeMethod;
            Host = host ?? "";
            DataTable = new DataTableEx(tableName);
        }

        /// <summary>The host whose entries are shown; empty for every host.</summary>
        public string Host { get; }

        /// <summary>The filter the service applies to the entries; null for none.</summary>
        public FilterModel FilterModel { get; set; }

        /// <summary>The rows kept; the oldest go first.</summary>
        public int MaxEntries { get; set; } = LogViewerOptionsViewModel.DEFAULT_PAGE_SIZE;

        /// <summary>While paused, entries that arrive are not shown.</summary>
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

        public Action OnComplete { get; set; }

        public bool SyncFromState => false;

        /// <summary>The view calls this on each load (the document and its grid, and its pane again when it reloads); it subscribes once.</summary>
        public override void InitializationComplete()
        {
            var subscribe = !IsInitialized;
            base.InitializationComplete();
            OnComplete?.Invoke();
            if (subscribe)
                StartAsync().FireAndForget();
        }

        /// <summary>Subscribes to the entries the service object sends, for the host, with the levels and filter shown.</summary>
        public abstract Task StartAsync();

        /// <summary>Subscribes to the object's event whose argument at entriesIndex holds the entries.</summary>
        protected Task<uint> SubscribeAsync(string eventName, int entriesIndex)
        {
            return MainViewModel.Instance.SubscribeAsync(objectId, eventName,
                args => MainViewModel.Instance.Context.Post(x => OnEntriesReceived((TEntry[])args[entriesIndex]), null));
        }

        /// <summary>The cells of an entry's row, in the table's columns.</summary>
        protected abstract object[] ToRow(TEntry entry);

        /// <summary>Adds the entries the service sent, keeping the newest MaxEntries.</summary>
        public void OnEntriesReceived(TEntry[] entries)
        {
            if (IsPaused)
                return;
            foreach (var entry in entries)
            {
                var row = new DataRowEx(DataTable, ToRow(entry));
                DataTable.Rows.Add(row);
                ItemVMs.Add(new RowData(row));
            }
            while (ItemVMs.Count > MaxEntries)
            {
                DataTable.Rows.Remove(ItemVMs[0].Row);
                ItemVMs.RemoveAt(0);
            }
        }

        /// <summary>Ends the subscription in the service object and the event subscription.</summary>
        public async Task CloseAsync()
        {
            if (MainViewModel.Instance.IsConnected)
                await MainViewModel.Instance.InvokeAsync(objectId, unSubscribeMethod, subscriptionId);
            await MainViewModel.Instance.UnSubscribeAsync(objectId, subscriptionId);
        }

        /// <summary>The document closed: the subscription ends.</summary>
        public void Dispose() => CloseAsync().FireAndForget();
    }
}
