using System.Collections.Specialized;
using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>The grid of a log viewer; while IsRealTime is set, rows that arrive are scrolled into view.</summary>
    public partial class GroupByDataGridContainerView
    {
        private bool isRealTime;

        public GroupByDataGrid DataGrid => dataGrid;

        public bool IsRealTime
        {
            get => isRealTime;
            set
            {
                ((INotifyCollectionChanged)dataGrid.Items).CollectionChanged -= Items_CollectionChanged;
                isRealTime = value;
                if (value)
                    ((INotifyCollectionChanged)dataGrid.Items).CollectionChanged += Items_CollectionChanged;
            }
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && dataGrid.Items.Count > 0)
                dataGrid.ScrollIntoView(dataGrid.Items[dataGrid.Items.Count - 1]);
        }
    }

    /// <summary>The syslog viewer's grid (RealTimeSyslogDocView).</summary>
    public class SyslogDatadataGridContainer : GroupByDataGridContainerView
    {
    }

    /// <summary>The text-log viewer's grid (RealTimeTextLogDocView).</summary>
    public class TextLogDataGridContainerView : GroupByDataGridContainerView
    {
    }
}
