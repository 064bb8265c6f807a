using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>A view model that holds the DataTable a grid container shows (GroupByDataGridContainerView, TableReportDataGridContainerView, ...).</summary>
    public interface IDataTable
    {
        DataTableEx DataTable { get; }
    }
}
