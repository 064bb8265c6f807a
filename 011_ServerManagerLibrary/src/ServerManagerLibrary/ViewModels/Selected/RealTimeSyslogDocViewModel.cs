using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The syslog messages the service receives, as they arrive (RealTimeSyslogDocView): the service's syslog object
    /// sends the entries of the host (an empty host: of every host) whose priority the levels let through, in batches,
    /// to this subscription.
    /// </summary>
    public class RealTimeSyslogDocViewModel : BaseRealTimeLogDocViewModel<SyslogEntry>
    {
        /// <summary>The service's syslog object.</summary>
        public const string OBJECT_ID = "3EDE9FBA047A48BC9F57DCF854E23F15";

        public RealTimeSyslogDocViewModel(string host) : base(OBJECT_ID, "UnSubscribeFromSyslog", host, Resources.SYSLOG)
        {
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

        /// <summary>The levels shown: information (info, debug), warning (warning, notice), critical (error and worse).</summary>
        public bool ShowInfo { get; set; } = true;

        public bool ShowWarning { get; set; } = true;

        public bool ShowCritical { get; set; } = true;

        public override async Task StartAsync()
        {
            subscriptionId = await SubscribeAsync("EntriesReceivedEvent", 1);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "SubscribeToSyslog", subscriptionId, Host);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadSetFilter", subscriptionId, ShowInfo, ShowWarning, ShowCritical, FilterModel);
        }

        protected override object[] ToRow(SyslogEntry entry) => entry.ToRealTimeMonitorRow();

        public override string ToString() => string.IsNullOrEmpty(Host) ? Resources.SYSLOG : Resources.SYSLOG + " - " + Host;
    }
}
