using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The table document of a log in a data provider of the log repository (opened from the log's explorer node,
    /// LogRepositoryLogViewModel): reads a page of the log's entries, newest first, from the service's log repository
    /// object with the viewer options' levels, filter and page size, and pages forward (older entries) and back, as the
    /// log grids ask (BaseLogDataGrid, GroupByDataGrid). P is the reader parameters of the log's kind; each kind names
    /// the log repository method that reads its table.
    /// </summary>
    public abstract class BaseLogTableDocViewModel<P> : DocumentViewModel, IComplete, IDataTable, IBaseLogEntryPageCollectionDetailViewModel,
        IBaseLogEntryCollectionDetailViewModel, ISelectedItemMessageViewModel, ICollectionViewModel where P : ReaderParams, new()
    {
        /// <summary>The page sizes the paging control offers.</summary>
        private static readonly int[] PAGE_SIZES = { 100, 500, LogViewerOptionsViewModel.DEFAULT_PAGE_SIZE, 5000 };

        /// <summary>The first entry position of each page before the one shown (positions count entries, newest first, from 1).</summary>
        private readonly Stack<int> previousPositions = new Stack<int>();
        private int position = 1;
        private int xPerPage;
        private bool isHideDuplicatesEnabled;
        private bool isMessagePreviewEnabled;

        protected BaseLogTableDocViewModel(LogRepositoryLogViewModel node, LogViewerOptionsViewModel optionsVM) : base(node)
        {
            OptionsVM = optionsVM;
            xPerPage = optionsVM.PageSize;
        }

        /// <summary>The data provider, host and log the document reads.</summary>
        public LogRepositoryLogModel LogModel => ((LogRepositoryLogViewModel)Node).Model;

        public LogViewerOptionsViewModel OptionsVM { get; }

        /// <summary>Reads a page of the log through the log repository object's table method of the log's kind.</summary>
        protected abstract Task<object> ReadTableAsync(P readerParams);

        protected Task<object> InvokeAsync(string method, params object[] args) => MainViewModel.Instance.InvokeAsync(MainViewModel.LOG_REPOSITORY_OBJECT_ID, method, args);

        public DataTableEx DataTable { get; private set; }

        public ObservableCollection<RowData> ItemVMs { get; } = new ObservableCollection<RowData>();

        /// <summary>The positions of the newest and oldest entry of the page shown, and the log's entries in all.</summary>
        public int LatestPosition { get; private set; }

        public int OldestPosition { get; private set; }

        public int TotalEntryCount { get; private set; }

        /// <summary>Why the service could not read the log, or null.</summary>
        public string Error { get; private set; }

        /// <summary>The filter applied (the viewer options' filter); null shows every entry.</summary>
        public FilterModel FilterModel => OptionsVM.SelectFilterVM.FilterModel;

        /// <summary>Applies a filter (null for none) and reads the log again from its newest entries.</summary>
        public Task ApplyFilterAsync(FilterModel filterModel)
        {
            OptionsVM.SelectFilterVM.FilterModel = filterModel;
            NotifyPropertyChanged(nameof(FilterModel));
            return RefreshAsync();
        }

        #region IComplete

        public Action OnComplete { get; set; }

        public bool SyncFromState => false;

        /// <summary>The view has loaded the document: its first page is read once.</summary>
        public override void InitializationComplete()
        {
            var first = !IsInitialized;
            base.InitializationComplete();
            if (first)
                RefreshAsync().FireAndForget();
        }

        #endregion

        #region Paging

        public bool? AutoAdvance { get; set; }

        public bool? AutoAdvanceKeyboard { get; set; }

        /// <summary>The entries a page holds; a new size reads the log again from its newest entries.</summary>
        public int XPerPage
        {
            get => xPerPage;
            set
            {
                xPerPage = value;
                NotifyPropertyChanged();
                RefreshAsync().FireAndForget();
            }
        }

        public IEnumerable<int> AvailableXPerPage => PAGE_SIZES;

        public bool IsDaysPerPage => false;

        /// <summary>Whether there are older entries than the page shown.</summary>
        public bool HasNextPage => OldestPosition < TotalEntryCount;

        public bool HasPreviousPage => previousPositions.Count > 0;

        /// <summary>Reads the newest page.</summary>
        public Task RefreshAsync()
        {
            previousPositions.Clear();
            position = 1;
            return ReadAsync(SelectPosition.First);
        }

        /// <summary>Reads the page of older entries that follows the one shown; nothing on the last page.</summary>
        public async Task NextPage(SelectPosition selectPosition)
        {
            if (IsWaitingForResult || !HasNextPage)
                return;
            previousPositions.Push(position);
            position = OldestPosition + 1;
            await ReadAsync(selectPosition);
        }

        /// <summary>Reads the page shown before the one shown now; nothing on the first page.</summary>
        public async Task PreviousPage(SelectPosition selectPosition)
        {
            if (IsWaitingForResult || !HasPreviousPage)
                return;
            position = previousPositions.Pop();
            await ReadAsync(selectPosition);
        }

        /// <summary>The reader parameters of the page at the position: entries per page, the options' levels and the filter.</summary>
        protected virtual P CreateReaderParams() => new P
        {
            PageType = LogViewerPageTypes.Entries,
            XPerPage = XPerPage,
            MoveToPage = position,
            AutoAdvance = AutoAdvance != false,
            ShowInfo = OptionsVM.Info,
            ShowWarning = OptionsVM.Warning,
            ShowCritical = OptionsVM.Critical,
            FilterModel = FilterModel,
        };

        private async Task ReadAsync(SelectPosition selectPosition)
        {
            IsWaitingForResult = true;
            try
            {
                Show((TableReadResponse)await ReadTableAsync(CreateReaderParams()), selectPosition);
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        /// <summary>Shows the page the service read, or the error it gives instead of rows.</summary>
        private void Show(TableReadResponse response, SelectPosition selectPosition)
        {
            Error = response.Error;
            ItemVMs.Clear();
            SelectedItems.Clear();
            if (Error != null)
            {
                NotifyPropertyChanged(string.Empty);
                Commands.DisplayWarning(Error);
                return;
            }
            LatestPosition = response.LatestPosition;
            OldestPosition = response.OldestPosition;
            TotalEntryCount = response.TotalEntryCount;
            DataTable = response.DataTable;
            foreach (var row in DataTable.Rows)
                ItemVMs.Add(new RowData(row));
            NotifyPropertyChanged(string.Empty);
            OnComplete?.Invoke();
            SetFocus?.Invoke(selectPosition, false);
        }

        #endregion

        #region Selection and message preview

        public IList SelectedItems { get; } = new ObservableCollection<object>();

        public void ClearSelectedItems() => SelectedItems.Clear();

        public void SelectItem(object item)
        {
            if (!SelectedItems.Contains(item))
                SelectedItems.Add(item);
        }

        public Action<SelectPosition, bool> SetFocus { get; set; }

        /// <summary>The entries are rows of the table; the message is one of its columns, with no preview under the row.</summary>
        public bool IsMessagePreviewSupported => false;

        public bool IsMessagePreviewOverridden => false;

        public bool IsMessagePreviewEnabled
        {
            get => isMessagePreviewEnabled;
            set
            {
                isMessagePreviewEnabled = value;
                NotifyPropertyChanged();
            }
        }

        #endregion

        #region Duplicates and filters of entries

        /// <summary>The service pages the log's entries as they are stored; it does not leave out repeated ones.</summary>
        public bool IsHideDuplicatesSupported => false;

        public bool IsHideDuplicatesEnabled
        {
            get => isHideDuplicatesEnabled;
            set
            {
                isHideDuplicatesEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public void SetInitialHideDuplicatesValue(bool value) => IsHideDuplicatesEnabled = value;

        /// <summary>Makes a filter of the selected entries (the console asks for its name and stores it) and shows it in the explorer.</summary>
        public void FilterSelectedEntries()
        {
            var entries = SelectedItems.OfType<RowData>().Select(r => string.Join(" | ", r.DisplayValues)).ToList();
            if (Commands.FilterSelectedEntries?.Invoke(entries) != null)
                MainViewModel.Instance.LoadExplorerAsync().FireAndForget();
        }

        #endregion
    }
}
