using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The new entries of an event log of a host, as they are written (the real-time event-log document): the service's
    /// event log watcher object sends the entries whose level the levels let through and that pass the filter, in batches,
    /// to this subscription. Its columns are those of the service's event-log tables.
    /// </summary>
    public class RealTimeEventLogDocViewModel : DocumentViewModel, IComplete, IDataTable, IRealTimeDocViewModel, IDisposable
    {
        /// <summary>The service's event log watcher object.</summary>
        public const string OBJECT_ID = "86C375BA7A46469FB129383D275F3818";

        private uint subscriptionId;
        private bool isPaused;

        public RealTimeEventLogDocViewModel(string host, string log) : base(null)
        {
            Host = host ?? "";
            Log = log ?? "";
            DataTable = new DataTableEx(Log);
            DataTable.AddColumn(@"LEVEL_IMAGE", Resources.LEVEL_IMAGE, DataTableDataTypes.RawImage, true);
            DataTable.AddColumn(@"LEVEL", Resources.LEVEL, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"TIME", Resources.TIME, DataTableDataTypes.DateTime, true);
            DataTable.AddColumn(@"HOST", Resources.HOST, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"LOG", Resources.LOG, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"SOURCE", Resources.SOURCE, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"EVENT", Resources.EVENT_ID, DataTableDataTypes.UInt32, true);
            DataTable.AddColumn(@"CATEGORY", Resources.CATEGORY, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"USER", Resources.USER, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, true);
        }

        /// <summary>The host whose log is shown.</summary>
        public string Host { get; }

        /// <summary>The event log shown.</summary>
        public string Log { get; }

        /// <summary>The levels shown: information, warning, critical (error), success and failure audit.</summary>
        public bool ShowInfo { get; set; } = true;

        public bool ShowWarning { get; set; } = true;

        public bool ShowCritical { get; set; } = true;

        public bool ShowSuccessAudit { get; set; } = true;

        public bool ShowFailureAudit { get; set; } = true;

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

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            OnComplete?.Invoke();
            StartAsync().FireAndForget();
        }

        /// <summary>Subscribes to the entries the event log watcher object sends, for the host and log, with the levels and filter shown.</summary>
        public async Task StartAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(OBJECT_ID, "EntriesReceivedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnEntriesReceived((CBEventLogEntry[])args[1]), null));
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "SubscribeToEventLog", subscriptionId, Host, Log);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadSetFilter", subscriptionId, ShowInfo, ShowWarning, ShowCritical, ShowSuccessAudit, ShowFailureAudit, FilterModel);
        }

        /// <summary>Adds the entries the service sent, keeping the newest MaxEntries.</summary>
        public void OnEntriesReceived(CBEventLogEntry[] entries)
        {
            if (IsPaused)
                return;
            foreach (var entry in entries)
            {
                var row = new DataRowEx(DataTable, new object[] { entry.Level, entry.Level.ToString(), entry.DateTime, entry.Host, Log, entry.Source, entry.EventIdentifier, entry.Category, entry.User, entry.Message });
                DataTable.Rows.Add(row);
                ItemVMs.Add(new RowData(row));
            }
            while (ItemVMs.Count > MaxEntries)
            {
                DataTable.Rows.Remove(ItemVMs[0].Row);
                ItemVMs.RemoveAt(0);
            }
        }

        /// <summary>Ends the subscription in the event log watcher object and the event subscription.</summary>
        public async Task CloseAsync()
        {
            if (MainViewModel.Instance.IsConnected)
                await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "UnSubscribeFromEventLog", subscriptionId);
            await MainViewModel.Instance.UnSubscribeAsync(OBJECT_ID, subscriptionId);
        }

        /// <summary>The document closed: the subscription ends.</summary>
        public void Dispose() => CloseAsync().FireAndForget();

        public override string ToString() => Log + " - " + Host;
    }
}
