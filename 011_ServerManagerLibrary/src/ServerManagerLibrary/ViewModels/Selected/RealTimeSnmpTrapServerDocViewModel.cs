using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The SNMP traps the service receives, as they arrive: the service's SNMP trap object sends the variables of each trap
    /// of the host (an empty host: of every host) that pass the filter, to this subscription. Its columns are those of the
    /// service's trap tables.
    /// </summary>
    public class RealTimeSnmpTrapServerDocViewModel : BaseRealTimeLogDocViewModel<SnmpTrapEntry>
    {
        /// <summary>The service's SNMP trap object.</summary>
        public const string OBJECT_ID = "403F99B5E06F478788F245095B343549";

        public RealTimeSnmpTrapServerDocViewModel(string host) : base(OBJECT_ID, "UnSubscribeFromSnmpTraps", host, Resources.SNMP_TRAP)
        {
            DataTable.AddColumn("TIME", DataTableDataTypes.DateTime);
            DataTable.AddColumn("HOST", DataTableDataTypes.String);
            DataTable.AddColumn("SNMP_TRAP_OID", DataTableDataTypes.String);
            DataTable.AddColumn("SNMP_VARIABLE_OID", DataTableDataTypes.String);
            DataTable.AddColumn("VALUE", DataTableDataTypes.String);
            DataTable.AddColumn("DATA_TYPE", DataTableDataTypes.String);
        }

        public override async Task StartAsync()
        {
            subscriptionId = await SubscribeAsync("TrapReceivedEvent", 2);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "SubscribeToSnmpTraps", subscriptionId, Host);
            await MainViewModel.Instance.InvokeAsync(OBJECT_ID, "ReadSetFilter", subscriptionId, FilterModel);
        }

        protected override object[] ToRow(SnmpTrapEntry entry) => new object[] { entry.DateTime, entry.Host, entry.TrapOid, entry.Oid, entry.Value, entry.DataType.ToString() };

        public override string ToString() => string.IsNullOrEmpty(Host) ? Resources.SNMP_TRAP : Resources.SNMP_TRAP + " - " + Host;
    }
}
