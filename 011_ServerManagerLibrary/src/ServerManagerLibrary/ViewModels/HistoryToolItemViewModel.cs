using System.ComponentModel;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Tool pane: the history of the report or monitor selected in the explorer (HistoryGridContainerView shows its HistoryVM).
    /// </summary>
    public class HistoryToolItemViewModel : ToolItemViewModel
    {
        private HistoryViewModel historyVM;

        public HistoryToolItemViewModel(ExplorerViewModel explorerVM) : base(Resources.HISTORY)
        {
            explorerVM.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ExplorerViewModel.SelectedItem))
                    Show(explorerVM.SelectedItem);
            };
        }

        /// <summary>The history shown, or null when the selected node keeps none.</summary>
        public HistoryViewModel HistoryVM
        {
            get => historyVM;
            private set
            {
                historyVM = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>Shows the history of a report or of a monitor (a host under a template); other nodes have none.</summary>
        public void Show(TreeNodeViewModel node)
        {
            if (node is ReportViewModel report)
                HistoryVM = new HistoryViewModel(ReportsViewModel.OBJECT_ID, node, new[] { report.Id });
            else if (node is HostViewModel host && host.IsMonitor)
                HistoryVM = new HistoryViewModel(GeneralTabViewModel.MONITORS_OBJECT_ID, node, new[] { host.Id, host.Template.Id });
            else
                HistoryVM = null;
        }
    }
}
