using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The new entries of an event log of a host, as they are written (the real-time event-log document): the service's
    /// event log watcher object sends the entries whose level the levels let through and that pass the filter, in batches,
    /// to this subscription. Its columns are those of the service's event-log tables.
    /// </summary>
    public class RealTimeEventLogDocViewModel : BaseRealTimeLogDocViewModel<CBEventLogEntry>
    {
        /// <summary>The service's event log watcher object.</summary>
        public const string OBJECT_ID = "86C375BA7A46469FB129383D275F3818";

        public RealTimeEventLogDocViewModel(string host, string log) : base(OBJECT_ID, "UnSubscribeFromEventLog", host, log ?? "")
        {
            Log = log ?? "";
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

        /// <summary>The event log shown.</summary>
        public string Log { get; }

        /// <summary>The levels shown: information, warning, critical (error), success and failure audit.</summary>
        public bool ShowInfo { get; set; } = true;

        public bool ShowWarning { get; set; } = true;

        public bool ShowCritical { get; set; } = true;

        public bool ShowSuccessAudit { get; set; } = true;

        public bool ShowFailureAudit { get; set; } = true;

        public override async Task StartAsync()
        {
            subscriptionId = await SubscribeAsync("EntriesReceivedEvent", 1);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "SubscribeToEventLog", subscriptionId, Host, Log);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadSetFilter", subscriptionId, ShowInfo, ShowWarning, ShowCritical, ShowSuccessAudit, ShowFailureAudit, FilterModel);
        }

        protected override object[] ToRow(CBEventLogEntry entry) =>
            new object[] { entry.Level, entry.Level.ToString(), entry.DateTime, entry.Host, Log, entry.Source, entry.EventIdentifier, entry.Category, entry.User, entry.Message };

        public override string ToString() => Log + " - " + Host;
    }
}
