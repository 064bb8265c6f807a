using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The syslog messages the service receives, as they arrive (RealTimeSyslogDocView): the service's syslog object
    /// sends the entries of the host (an empty host: of every host) whose priority the levels let through, in batches,
    /// to this subscription.
    /// </summary>
    public class RealTimeSyslogDocViewModel : DocumentViewModel, IComplete, IDataTable, IRealTimeDocViewModel, IDisposable
    {
        /// <summary>The service's syslog object.</summary>
        public const string OBJECT_ID = "3EDE9FBA047A48BC9F57DCF854E23F15";

        private uint subscriptionId;
        private bool isPaused;

        public RealTimeSyslogDocViewModel(string host) : base(null)
        {
            Host = host ?? "";
            DataTable = new DataTableEx(Resources.SYSLOG);
            DataTable.AddColumn(@"LEVEL_IMAGE", Resources.LEVEL_IMAGE, DataTableDataTypes.RawImage, true);
            DataTable.AddColumn(@"PRIORITY", Resources.PRIORITY, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"TIME", Resources.TIME, DataTableDataTypes.DateTime, true);
            DataTable.AddColumn(@"HOST", Resources.HOST, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"FACILITY", Resources.FACILITY, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"APPLICATION", Resources.APPLICATION, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"PROCESS_ID", Resources.PROCESS_ID, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"MESSAGE_ID", Resources.MESSAGE_ID, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"DATA", Resources.DATA, DataTableDataTypes.String, true);
            DataTable.AddColumn(@"MESSAGE", Resources.MESSAGE, DataTableDataTypes.String, true);
        }

        /// <summary>The host whose messages are shown; empty for every host.</summary>
        public string Host { get; }

        /// <summary>The levels shown: information (info, debug), warning (warning, notice), critical (error and worse).</summary>
        public bool ShowInfo { get; set; } = true;

        public bool ShowWarning { get; set; } = true;

        public bool ShowCritical { get; set; } = true;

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

        /// <summary>Subscribes to the entries the syslog object sends, for the host, with the levels and filter shown.</summary>
        public async Task StartAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(OBJECT_ID, "EntriesReceivedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnEntriesReceived((SyslogEntry[])args[1]), null));
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "SubscribeToSyslog", subscriptionId, Host);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadSetFilter", subscriptionId, ShowInfo, ShowWarning, ShowCritical, FilterModel);
        }

        /// <summary>Adds the entries the service sent, keeping the newest MaxEntries.</summary>
        public void OnEntriesReceived(SyslogEntry[] entries)
        {
            if (IsPaused)
                return;
            foreach (var entry in entries)
            {
                var row = new DataRowEx(DataTable, entry.ToRealTimeMonitorRow());
                DataTable.Rows.Add(row);
                ItemVMs.Add(new RowData(row));
            }
            while (ItemVMs.Count > MaxEntries)
            {
                DataTable.Rows.Remove(ItemVMs[0].Row);
                ItemVMs.RemoveAt(0);
            }
        }

        /// <summary>Ends the subscription in the syslog object and the event subscription.</summary>
        public async Task CloseAsync()
        {
            if (MainViewModel.Instance.IsConnected)
                await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "UnSubscribeFromSyslog", subscriptionId);
            await MainViewModel.Instance.UnSubscribeAsync(OBJECT_ID, subscriptionId);
        }

        /// <summary>The document closed: the subscription ends.</summary>
        public void Dispose() => CloseAsync().FireAndForget();

        public override string ToString() => string.IsNullOrEmpty(Host) ? Resources.SYSLOG : Resources.SYSLOG + " - " + Host;
    }
}
