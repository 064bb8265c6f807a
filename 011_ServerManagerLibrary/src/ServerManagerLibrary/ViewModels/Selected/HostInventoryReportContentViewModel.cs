using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The inventory of the service's hosts as a table (the dashboard's host inventory tab, HostInventoryDataGridContainerView):
    /// the hosts read from the hosts object, each with the inventory its GetInventory gives, or the hosts and inventories a
    /// host inventory report's run gave (its report document), in the columns the report's HostInventoryReportModel turns on.
    /// </summary>
    public class HostInventoryReportContentViewModel : DocumentViewModel, IComplete, IDataTable, IReportContentViewModel, IDisposable
    {
        public HostInventoryReportContentViewModel(ReportModel reportModel) : base(null)
        {
            ReportModel = reportModel;
            OptionsVM = new HostInventoryReportPropertiesViewModel(TypeModel);
        }

        /// <summary>The content a run of the report gave (the reports object's ExecuteAndWait).</summary>
        public HostInventoryReportContentViewModel(ReportModel reportModel, HostInventoryReportContentModel contentModel) : this(reportModel)
        {
            ContentModel = contentModel;
        }

        /// <summary>The dashboard's own report: not stored, with the default columns.</summary>
        public HostInventoryReportContentViewModel() : this(new ReportModel { Name = Resources.HOST_INVENTORY, TypeModel = new HostInventoryReportModel() }) { }

        public ReportModel ReportModel { get; }

        /// <summary>The hosts and inventories of a report's run; null reads them from the hosts object.</summary>
        public HostInventoryReportContentModel ContentModel { get; }

        public HostInventoryReportModel TypeModel => (HostInventoryReportModel)ReportModel.TypeModel;

        public HostInventoryReportPropertiesViewModel OptionsVM { get; }

        public DataTableEx DataTable { get; private set; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        public Action OnComplete { get; set; }

        public bool SyncFromState => true;

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            RefreshAsync().FireAndForget();
        }

        /// <summary>Tells the views that the columns or the rows changed.</summary>
        public void NotifyPropertiesChanged() => NotifyPropertyChanged(string.Empty);

        /// <summary>Reads the hosts and their inventories again (a report's content: shows its own again) and shows them.</summary>
        public async Task RefreshAsync()
        {
            IsWaitingForResult = true;
            try
            {
                var columns = Columns().Where(c => c.Enabled).ToList();
                var table = new DataTableEx(ReportModel.Name);
                foreach (var column in columns)
                    table.AddColumn(column.Name, column.Type);
                // The service has left out the hosts the report hides.
                foreach (var result in ContentModel?.ResultModels ?? new List<HostInventoryReportResultModel>())
                    table.Rows.Add(new DataRowEx(table, columns.Select(c => c.Value(result.Host, result.Inventory))));
                var hosts = ContentModel != null ? new HostModel[0] : (HostModel[])await MainViewModel.Instance.InvokeAsync(HostsViewModel.OBJECT_ID, "Read") ?? new HostModel[0];
                foreach (var host in hosts.OrderBy(h => h.Name))
                {
                    var inventory = (HostInventoryModel)await MainViewModel.Instance.InvokeAsync(HostsViewModel.OBJECT_ID, "GetInventory", host.Id);
                    if (TypeModel.HideErrorResults && !string.IsNullOrEmpty(inventory.LastError))
                        continue;
                    if (TypeModel.HideInfoResults && string.IsNullOrEmpty(inventory.LastError))
                        continue;
                    table.Rows.Add(new DataRowEx(table, columns.Select(c => c.Value(host, inventory))));
                }
                DataTable = table;
                ItemVMs.Clear();
                foreach (var row in table.Rows)
                    ItemVMs.Add(new RowData(row));
                NotifyPropertiesChanged();
                OnComplete?.Invoke();
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        private IEnumerable<(string Name, DataTableDataTypes Type, bool Enabled, Func<HostModel, HostInventoryModel, object> Value)> Columns()
        {
            var m = TypeModel;
            yield return (Resources.HOST, DataTableDataTypes.String, m.Host, (h, i) => h.Name);
            yield return (Resources.HOST_INVENTORY_OS_VERSION, DataTableDataTypes.String, m.OSVersion, (h, i) => i.OSVersion);
            yield return (Resources.HOST_INVENTORY_OS_BUILD, DataTableDataTypes.String, m.OSBuildNumber, (h, i) => i.OSBulidNumber);
            yield return (Resources.MAC_ADDRESS, DataTableDataTypes.String, m.MacAddress, (h, i) => i.MacAddress);
            yield return (Resources.IP_LOCAL, DataTableDataTypes.String, m.LocalIp, (h, i) => i.LocalIp);
            yield return (Resources.IP_REMOTE, DataTableDataTypes.String, m.RemoteIp, (h, i) => i.RemoteIp);
            yield return (Resources.LOCALE, DataTableDataTypes.String, m.Locale, (h, i) => i.Locale);
            yield return (Resources.HOST_INVENTORY_LAST_CONNECTED, DataTableDataTypes.DateTime, m.LastConnection, (h, i) => i.LastConnection);
            yield return (Resources.HOST_INVENTORY_LAST_INVENTORY, DataTableDataTypes.DateTime, m.LastInventory, (h, i) => i.LastInventory);
            yield return (Resources.TEMPLATE_COUNT, DataTableDataTypes.Int32, m.TemplateCount, (h, i) => i.TemplateCount);
            yield return (Resources.MESSAGE, DataTableDataTypes.String, m.Message, (h, i) => i.LastError);
        }

        /// <summary>Lets go of the rows when the tab closes.</summary>
        public void Dispose()
        {
            ItemVMs.Clear();
            DataTable = null;
        }

        public override string ToString() => ReportModel.Name;
    }
}
