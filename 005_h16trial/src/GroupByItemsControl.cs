using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// The group-by bar above a GroupByDataGrid (named "groupItemsControl" beside it): the names of
    /// the columns the rows are grouped by, in grouping order.
    /// </summary>
    public class GroupByItemsControl : ItemsControl
    {
    }
}
