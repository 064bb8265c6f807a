using System;
using System.Collections.ObjectModel;
using System.Linq;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The content of a table report (TableReportDocView): one tab per table of the report's TableReportContentModel; the
    /// grid shows the rows of the selected tab's table.
    /// </summary>
    public class TableReportContentViewModel : DocumentViewModel, IComplete, IDataTable, IReportContentViewModel
    {
        private TabItemViewModel selectedTabVM;

        public TableReportContentViewModel(ReportModel reportModel, TableReportContentModel contentModel) : base(null)
        {
            ReportModel = reportModel;
            ContentModel = contentModel;
            foreach (var table in contentModel.DataTables.Where(t => t != null))
                TabVMs.Add(new DataTableTabItemViewModel(table));
            selectedTabVM = TabVMs.FirstOrDefault();
        }

        public ReportModel ReportModel { get; }

        public TableReportContentModel ContentModel { get; }

        public ObservableCollection<TabItemViewModel> TabVMs { get; } = new ObservableCollection<TabItemViewModel>();

        /// <summary>The tab shown; choosing another shows its table.</summary>
        public TabItemViewModel SelectedTabVM
        {
            get => selectedTabVM;
            set
            {
                selectedTabVM = value;
                NotifyPropertyChanged();
                Show();
            }
        }

        public DataTableEx DataTable => (SelectedTabVM as DataTableTabItemViewModel)?.DataTable;

        public ObservableCollection<RowData> ItemVMs => (SelectedTabVM as DataTableTabItemViewModel)?.ItemVMs;

        public Action OnComplete { get; set; }

        /// <summary>A report's tables keep the grouping and sorting they were made with.</summary>
        public bool SyncFromState => false;

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            Show();
        }

        private void Show()
        {
            SelectedTabVM?.Load();
            NotifyPropertyChanged(nameof(DataTable));
            NotifyPropertyChanged(nameof(ItemVMs));
            OnComplete?.Invoke();
        }

        public override string ToString() => ReportModel?.Name;
    }
}
