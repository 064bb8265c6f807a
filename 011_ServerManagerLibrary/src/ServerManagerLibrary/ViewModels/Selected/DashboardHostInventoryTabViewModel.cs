namespace ServerManagerLibrary
{
    /// <summary>The dashboard's host inventory tab (DashboardHostInventoryTabView): the service's hosts and their inventory.</summary>
    public class DashboardHostInventoryTabViewModel : HostInventoryReportContentViewModel
    {
    }
}
