using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The SNMP traps the service receives, as they arrive: the service's SNMP trap object sends the variables of each trap
    /// of the host (an empty host: of every host) that pass the filter, to this subscription. Its columns are those of the
    /// service's trap tables.
    /// </summary>
    public class RealTimeSnmpTrapServerDocViewModel : DocumentViewModel, IComplete, IDataTable, IRealTimeDocViewModel, IDisposable
    {
        /// <summary>The service's SNMP trap object.</summary>
        public const string OBJECT_ID = "403F99B5E06F478788F245095B343549";

        private uint subscriptionId;

        public RealTimeSnmpTrapServerDocViewModel(string host) : base(null)
        {
            Host = host ?? "";
            DataTable = new DataTableEx(Resources.SNMP_TRAP);
            DataTable.AddColumn("TIME", DataTableDataTypes.DateTime);
            DataTable.AddColumn("HOST", DataTableDataTypes.String);
            DataTable.AddColumn("SNMP_TRAP_OID", DataTableDataTypes.String);
            DataTable.AddColumn("SNMP_VARIABLE_OID", DataTableDataTypes.String);
            DataTable.AddColumn("VALUE", DataTableDataTypes.String);
            DataTable.AddColumn("DATA_TYPE", DataTableDataTypes.String);
        }

        /// <summary>The host whose traps are shown; empty for every host.</summary>
        public string Host { get; }

        /// <summary>The filter the service applies to the traps' variables; null for none.</summary>
        public FilterModel FilterModel { get; set; }

        /// <summary>The rows kept; the oldest go first.</summary>
        public int MaxEntries { get; set; } = LogViewerOptionsViewModel.DEFAULT_PAGE_SIZE;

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

        /// <summary>Subscribes to the traps the SNMP trap object sends, for the host, with the filter shown.</summary>
        public async Task StartAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(OBJECT_ID, "TrapReceivedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnTrapReceived((SnmpTrapEntry[])args[2]), null));
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "SubscribeToSnmpTraps", subscriptionId, Host);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadSetFilter", subscriptionId, FilterModel);
        }

        /// <summary>Adds a trap's variables, keeping the newest MaxEntries rows.</summary>
        public void OnTrapReceived(SnmpTrapEntry[] entries)
        {
            foreach (var entry in entries)
            {
                var row = new DataRowEx(DataTable, new object[] { entry.DateTime, entry.Host, entry.TrapOid, entry.Oid, entry.Value, entry.DataType.ToString() });
                DataTable.Rows.Add(row);
                ItemVMs.Add(new RowData(row));
            }
            while (ItemVMs.Count > MaxEntries)
            {
                DataTable.Rows.Remove(ItemVMs[0].Row);
                ItemVMs.RemoveAt(0);
            }
        }

        /// <summary>The document closed: the subscription ends.</summary>
        public void Dispose()
        {
            if (MainViewModel.Instance.IsConnected)
                MainViewModel.Instance.InvokeAsync(OBJECT_ID, "UnSubscribeFromSnmpTraps", subscriptionId).FireAndForget();
        }

        public override string ToString() => string.IsNullOrEmpty(Host) ? Resources.SNMP_TRAP : Resources.SNMP_TRAP + " - " + Host;
    }
}
