using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using XPlatformShared;
using XPlatformShared.Data;
using Newtonsoft.Json;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for GroupByDataGrid.xaml
    /// </summary>
    public partial class GroupByDataGrid : BaseDataGrid, INotifyPropertyChanged
    {
        /// <summary>
        /// Serialized as-is to the per-view JSON file. Keys are displayed column names, and
        /// SortDescriptions also holds each group column's sort under the group name.
        /// </summary>
        public class GroupByDataGridState
        {
            public bool PreviewMessages { get; set; }
            public Dictionary<string, PropertyGroupDescription> GroupDescriptions { get; set; } = new Dictionary<string, PropertyGroupDescription>();
            public Dictionary<string, SortDescription> SortDescriptions { get; set; } = new Dictionary<string, SortDescription>();
        }

        /// <summary>
        /// Registered under the name SaveStateEnabled with a default of true. When false, SaveState
        /// and LoadState both do nothing.
        /// </summary>
        public static readonly DependencyProperty SaveStateProperty = DependencyProperty.Register("SaveStateEnabled", typeof(bool), typeof(GroupByDataGrid), new PropertyMetadata(true));
        /// <summary>
        /// Null when DataContext does not implement IGroupByViewModel.
        /// </summary>
        private IGroupByViewModel VM => DataContext as IGroupByViewModel;
        private string stateKey = null;
        private bool saveState;
        protected GroupByDataGridState State { get; private set; } = new GroupByDataGridState();
        private Point columnDragDropStartPoint;
	    private bool Expanded { get; set; }

        /// <summary>
        /// Keyed by FormViewGroupIdentifier, where true means expanded. Not part of the saved JSON.
        /// </summary>
        public Dictionary<string, bool> ExpandersStates { get; private set; } = new Dictionary<string, bool>();
        public GroupByDataGrid()
        {
            InitializeComponent();
            Loaded += GroupByDataGrid_Loaded;
            Unloaded += GroupByDataGrid_Unloaded;
            Sorting += GroupByDataGrid_Sorting;
            PreviewKeyDown += MyUserControl_PreviewKeyDown;
        }

        /// <summary>
        /// State is loaded and saving enabled only for non-report view models. Otherwise saveState
        /// stays false and Unloaded writes nothing.
        /// </summary>
        private void GroupByDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (VM != null && !(VM is IReportContentViewModel))
                {
                    LoadState();
                    saveState = true;
                }

                // wire up drag handlers for columns
                foreach (var header in XPlatformWindowsShared.UIUtil.GetChildrenOfType<DataGridColumnHeader>(this))
                {
                    var uiElem = header as UIElement;
                    uiElem.PreviewMouseLeftButtonDown += DataGridHeader_PreviewMouseLeftButtonDown;
                    uiElem.PreviewMouseMove += DataGridHeader_PreviewMouseMove;
                }

                if (VM != null)
                {
                    VM.GroupByTitle = GroupByTitle;
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        /// <summary>
        /// Allows an external class to remove event handlers and prepare this class for disposal
        /// Clear() resets columns and possibly group by grouping, usefull when loading a different dataTable
        /// </summary>
        public void Clear(bool resetGroupBy)
        {
            // Handlers are detached before Columns.Clear, while the headers can still be found in
            // the visual tree.
            foreach (var header in XPlatformWindowsShared.UIUtil.GetChildrenOfType<DataGridColumnHeader>(this))
            {
                var uiElem = header as UIElement;
                uiElem.PreviewMouseLeftButtonDown -= DataGridHeader_PreviewMouseLeftButtonDown;
                uiElem.PreviewMouseMove -= DataGridHeader_PreviewMouseMove;
            }

            Columns.Clear();

            if (resetGroupBy)
            {
                ResetGroupBy();
                if (VM != null)
                {
                    VM.GroupByTitle = GroupByTitle;
                }
            }

        }

        /// <summary>
        /// Allows an external class to signal this class that the columns were loaded and it can re-wire events
        /// </summary>
        public void OnColumnsLoaded()
        {
            // Handlers are removed before being added, so a header that already has them does not
            // get them twice. Removing a handler that was never attached does nothing.
            var headers = XPlatformWindowsShared.UIUtil.GetChildrenOfType<DataGridColumnHeader>(this);
            foreach (var header in headers)
            {
                var uiElem = header as UIElement;
                uiElem.PreviewMouseLeftButtonDown -= DataGridHeader_PreviewMouseLeftButtonDown;
                uiElem.PreviewMouseMove -= DataGridHeader_PreviewMouseMove;
            }

            foreach (var header in headers)
            {
                var uiElem = header as UIElement;
                uiElem.PreviewMouseLeftButtonDown += DataGridHeader_PreviewMouseLeftButtonDown;
                uiElem.PreviewMouseMove += DataGridHeader_PreviewMouseMove;
            }
        }

        private void GroupByDataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (saveState)
                {
                    SaveState();
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        public bool SaveStateEnabled
        {
            get { return (bool)GetValue(SaveStateProperty); }
            set { SetValue(SaveStateProperty, value); }
        }

        /// <summary>
        /// For example, the key "Alerts" gives UserApplicationDataPath followed by "\Alerts.json".
        /// </summary>
        private string GetStateFileName(string key)
        {
            return CBPath.UserApplicationDataPath + "\\" + key + ".json"; 
        }

        public void SaveState()
        {
            if (VM is IReportContentViewModel)
            {
                return;
            }
            if (!SaveStateEnabled)
            {
                return;
            }

            // stateKey is set only by LoadState, so nothing is written until LoadState has got
            // past its early returns.
            if (!string.IsNullOrEmpty(stateKey))
            {
                string jsonString = JsonConvert.SerializeObject(State);
                File.WriteAllText(GetStateFileName(stateKey), jsonString);
            }
        }

        public bool StateIsLoadedFromFile { get; private set; } = false;
        public bool StateIsInitialized => stateKey != null;

        public void LoadState()
        {
            if (VM is IReportContentViewModel)
            {
                return;
            }

            if (!SaveStateEnabled)
            {
                return;
            }

            if (ItemsSource == null)
            {
                return;
            }

            // The key is set before the file check, so a view that has no file yet still saves on
            // Unloaded.
            stateKey = VM.StateKey;
            try
            {
                string JsonFilePath = GetStateFileName(stateKey);
                if (!File.Exists(JsonFilePath))
                {
                    return;
                }
                // A file holding JSON null deserializes to null and is replaced by an empty state.
                // Unreadable or malformed files reach the catch, which also falls back to an empty
                // state.
                State = JsonConvert.DeserializeObject<GroupByDataGridState>(File.ReadAllText(JsonFilePath));
                if (State == null)
                {
                    State = new GroupByDataGridState();
                }

                var view = CollectionViewSource.GetDefaultView(ItemsSource);
                // Clearing and re-adding happen under one deferred refresh, followed by a single
                // Refresh after the deferral ends.
                using (var deferrer = view.DeferRefresh())
                {
                    view.GroupDescriptions.Clear();
                    view.SortDescriptions.Clear();

                    GroupItemsControl.Items.Clear();

                    // Groupings are added in dictionary enumeration order, which sets how the
                    // groups nest.
                    foreach (var pgd in State.GroupDescriptions)
                    {
                        GroupItemsControl.Items.Add(pgd.Key);
                        view.GroupDescriptions.Add(pgd.Value);
                    }

                    foreach (var sd in State.SortDescriptions)
                    {
                        view.SortDescriptions.Add(sd.Value);
                    }

                    SyncColumnsWithSortByState();
                }
                view.Refresh();

                VM.GroupByTitle = GroupByTitle;
                VM.IsGroupByToolbarEnabled = IsGroupByToolbarEnabled;

                StateIsLoadedFromFile = true;
            }
            catch (Exception)
            {
                State = new GroupByDataGridState();
                StateIsLoadedFromFile = false;
            }
        }

        /// <summary>
        /// The group bar is a named sibling, looked up again on every access.
        /// </summary>
        private GroupByItemsControl GroupItemsControl => XPlatformWindowsShared.UIUtil.FindSibling<GroupByItemsControl>(this, "groupItemsControl");

        private string GroupByTitle
        {
            get
            {
                return State.GroupDescriptions.Count == 0 ? ServerManagerLibrary.Resources.DATA_GRID_GROUP_BY_TITLE : ServerManagerLibrary.Resources.DATA_GRID_GROUP_BY_TITLE_COLUMNS;
            }
        }
        private bool IsGroupByToolbarEnabled
        {
            get
            {
                // The toolbar is enabled only while at least one grouping is stored.
                return State.GroupDescriptions.Count > 0;
            }
        }

        private void DataGridHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The point is taken relative to the window (null target), the same space that
                // PreviewMouseMove measures in.
                columnDragDropStartPoint = e.GetPosition(null);
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        public void DataGridHeader_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Get the current mouse position
                Point mousePos = e.GetPosition(null);
                Vector diff = columnDragDropStartPoint - mousePos;

                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Get the dragged column header
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        DataGridColumnHeader listViewItem = e.Source as DataGridColumnHeader;
                        if (listViewItem != null)
                        {
                            // A drag starts only once the pointer has moved past the system drag
                            // threshold and is above the header's top edge. Plain clicks and
                            // movement within the header row are left to the DataGrid.
                            if (e.GetPosition(listViewItem).Y < 0)
                            {
                                // Initialize the drag & drop operation
                                string displayValue = listViewItem.Content is ColumnFilterViewModel ? (listViewItem.Content as ColumnFilterViewModel).Text : (listViewItem.Content?.ToString() ?? string.Empty);
                                // The payload is {SortMemberPath, header text}.
                                // GroupDescriptionsItemsControl_Drop reads the two values back by
                                // position, so the order must match in both places.
                                DragDrop.DoDragDrop(listViewItem, new DataObject(typeof(string[]), new string[] { listViewItem.Column.SortMemberPath.ToString(), displayValue }), DragDropEffects.Move);
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        public void GroupDescriptionsItemsControl_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(typeof(string[])))
                {
                    var dropData = ((string[])e.Data.GetData(typeof(string[])));
                    string propertyName = dropData[0];
                    string columnName = dropData[1];
                    // Handled is true only when a grouping was applied. On the legacy path,
                    // dropping an already grouped column leaves it false.
                    e.Handled = GroupBy(columnName, propertyName);
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        private void ResetGroupBy()
        {
            GroupItemsControl.Items.Clear();
            State.GroupDescriptions.Clear();
            State.SortDescriptions.Clear();
            var view = CollectionViewSource.GetDefaultView(ItemsSource);
            view.GroupDescriptions.Clear();
            view.SortDescriptions.Clear();
        }

        public bool GroupBy(string columnName, string propertyName)
        {
            // With an IComplete view model the DataTable holds grouping and sorting, and the view
            // and State are rebuilt from it. Other view models fall back to editing State and the
            // view directly.
            if (!(DataContext is IComplete vmc))
            {
                return GroupByLegacy(columnName, propertyName, null);
            }
            vmc.DataTable.AddGroupByColumn(columnName);
            SyncViewAndStateFromDataTable();
            if (vmc is ICompleteEx vmcEx) vmcEx.OnDataTableSorted();

            return true;
        }

        private bool GroupByLegacy(string groupByName, string groupBySortByColumnValue, string sortByName, string sortByColumnValue = null, ListSortDirection? sortDirection = ListSortDirection.Ascending)
        {
            if (!sortDirection.HasValue)
            {
                sortDirection = ListSortDirection.Ascending;
            }
            // A column that is already grouped returns false and changes nothing.
            if (!State.GroupDescriptions.ContainsKey(groupByName))
            {
                GroupItemsControl.Items.Add(groupByName);
                PropertyGroupDescription pgd = new PropertyGroupDescription(groupBySortByColumnValue);
                State.GroupDescriptions.Add(groupByName, pgd);
                SortDescription newSortDescription = new SortDescription(groupBySortByColumnValue, sortDirection.Value);
                // The group's sort is keyed by the group name. When no sort is stored under that
                // name, the entry enumerated last is passed for removal before the new one is
                // added.
                if (State.SortDescriptions.ContainsKey(groupByName))
                {
                    State.SortDescriptions[groupByName] = newSortDescription;
                }
                else
                {
                    RemoveSortDescriptionLegacy(GetLastSortDescriptionLegacy());
                    State.SortDescriptions.Add(groupByName, newSortDescription);
                }

                SortDescription? sortDescription = null;
                if (sortByColumnValue != null)
                {
                    sortDescription = new SortDescription(sortByColumnValue, sortDirection.Value);
                    if (State.SortDescriptions.ContainsKey(sortByName))
                    {
                        State.SortDescriptions[sortByName] = sortDescription.Value;
                    }
                    else
                    {
                        State.SortDescriptions.Add(sortByName, sortDescription.Value);
                    }
                }
                var view = CollectionViewSource.GetDefaultView(ItemsSource);

                if (view != null)
                {
                    view.GroupDescriptions.Add(pgd);
                    // Any view sort on the same property is removed first so the property is not
                    // sorted twice. The group sort is then appended after the remaining sorts.
                    foreach (SortDescription sd in view.SortDescriptions.ToArray())
                    {
                        if (sd.PropertyName == newSortDescription.PropertyName)
                        {
                            view.SortDescriptions.Remove(sd);
                            break;
                        }
                    }
                    view.SortDescriptions.Add(newSortDescription);
                    if (sortDescription.HasValue)
                    {
                        view.SortDescriptions.Add(sortDescription.Value);
                    }
                    view.Refresh();
                }
                SaveState();

                VM.GroupByTitle = GroupByTitle;
                VM.IsGroupByToolbarEnabled = IsGroupByToolbarEnabled;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the value enumerated last, or null when no sort descriptions are stored.
        /// </summary>
        private SortDescription? GetLastSortDescriptionLegacy()
        {
            int i = 0;
            foreach (var item in State.SortDescriptions)
            {
                if (i == State.SortDescriptions.Count - 1)
                {
                    return item.Value;
                }
                ++i;
            }

            return null;
        }

        private void RemoveSortDescriptionLegacy(SortDescription? sd)
        {
            if (!sd.HasValue)
            {
                return;
            }

            if (!(DataContext is IComplete vmc))
            {
                return;
            }
            // Only the first entry with an equal value is removed. The method returns right after
            // Remove because continuing the foreach over a changed dictionary throws.
            foreach (var item in State.SortDescriptions)
            {
                if (item.Value == sd.Value)
                {
                    State.SortDescriptions.Remove(item.Key);

                    int columnIndex = vmc.DataTable.GetColumnIndex(item.Key);
                    if (columnIndex <= -1)
                    {
                        return;
                    }

                    // The sort arrow is cleared only when the DataTable index is a valid position
                    // in Columns. Otherwise only State changes.
                    if (Columns.Count <= columnIndex)
                    {
                        return;
                    }
                    Columns[columnIndex].SortDirection = null;
                    return;
                }
            }
        }

        /// <summary>
        /// The sender's DataContext is the column name shown in the group bar.
        /// </summary>
        public void RemoveGroupBy(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DataContext is IComplete vmc))
                {
                    RemoveGroupByLegacy(sender, e);
                    return;
                }

                if (!(sender is FrameworkElement fe))
                {
                    return;
                }

                if (!(fe.DataContext is string columnName))
                {
                    return;
                }

                // The name leaves the group bar even when there is no DataTable to update.
                GroupItemsControl.Items.Remove(columnName);


                if (vmc.DataTable == null)
                {
                    return;
                }

                vmc.DataTable.RemoveGroupAndSortDescriptions(columnName);
                SyncViewAndStateFromDataTable();
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }


        private void RemoveGroupByLegacy(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe != null)
            {
                string columnName = fe.DataContext as string;
                if (columnName != null && State.GroupDescriptions.ContainsKey(columnName))
                {
                    GroupItemsControl.Items.Remove(columnName);
                    PropertyGroupDescription pgd = State.GroupDescriptions[columnName];
                    State.GroupDescriptions.Remove(columnName);
                    var view = CollectionViewSource.GetDefaultView(ItemsSource);
                    if (view == null)
                    {
                        return;
                    }
                    // The group and its sort are removed in one deferred refresh, followed by a
                    // single Refresh.
                    using (view.DeferRefresh())
                    {
                        view.GroupDescriptions.Remove(pgd);
                        if (State.SortDescriptions.ContainsKey(columnName))
                        {
                            SortDescription sd = State.SortDescriptions[columnName];
                            State.SortDescriptions.Remove(columnName);
                            view.SortDescriptions.Remove(sd);
                        }
                        SyncColumnsWithSortByState();
                    }
                    view.Refresh();
                    SaveState();

                    VM.GroupByTitle = GroupByTitle;
                    VM.IsGroupByToolbarEnabled = IsGroupByToolbarEnabled;
                    // Handled is set only when a grouping was actually removed.
                    e.Handled = true;
                }
            }
        }

        private string PropertyNameFromIndex(int i)
        {
            // This is a binding path into the row's Values indexer; index 3 gives "Values[3]".
            return string.Format("Values[{0}]", i);
        }

        private void SyncColumnsWithSortByState()
        {
            foreach (var item in State.SortDescriptions)
            {
                foreach (DataGridColumn col in Columns)
                {
                    // String headers match by text. Columns with other header content take the
                    // direction of an entry with an empty key. Arrows are only set here, never
                    // cleared.
                    if (col.Header is string headerString)
                    {
                        if (headerString == item.Key)
                        {
                            col.SortDirection = item.Value.Direction;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(item.Key))
                        {
                            col.SortDirection = item.Value.Direction;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the group bar, State and the view from the DataTable's GroupByColumns and
        /// SortByColumns inside one deferred refresh, then refreshes once and saves. Anything held
        /// only in State is discarded by ResetGroupBy.
        /// </summary>
        public void SyncViewAndStateFromDataTable()
        {
            if (!(DataContext is IComplete vm))
            {
                return;
            }
            var view = CollectionViewSource.GetDefaultView(ItemsSource);
            if (view == null)
            {
                return;
            }
            using (view.DeferRefresh())
            {

                ResetGroupBy();

                foreach (DataGridColumn col in Columns)
                {
                    col.SortDirection = null;
                }

                DataTableEx dt = vm.DataTable;
                foreach (ColumnDescriptionEx cd in vm.DataTable.GroupByColumns)
                {
                    // A column is looked up by key first, then by name. Entries matching neither
                    // are skipped.
                    DataColumnEx column = dt.GetColumnFromKey(cd.Key);
                    if (column == null)
                    {
                        column = dt.GetColumn(cd.Key);
                    }
                    if (column != null)
                    {
                        GroupItemsControl.Items.Add(column.ColumnName);
                        string propertyName = PropertyNameFromIndex(column.Index);
                        var pgd = new PropertyGroupDescription(propertyName);
                        var sd = new SortDescription(propertyName, cd.SortDirection);
                        State.GroupDescriptions.Add(column.ColumnName, pgd);
                        State.SortDescriptions.Add(column.ColumnName, sd);
                        view.GroupDescriptions.Add(pgd);
                        // Only summary view models get these sorts added to the view. For the
                        // others, State records them for the column arrows and the view is not
                        // sorted here.
                        if (vm is BaseSummaryDocViewModel)
                        {
                            view.SortDescriptions.Add(sd);
                        }
                    }
                }

                foreach (ColumnDescriptionEx sc in vm.DataTable.SortByColumns)
                {
                    DataColumnEx column = dt.GetColumnFromKey(sc.Key);
                    if (column == null)
                    {
                        column = dt.GetColumn(sc.Key);
                    }
                    if (column != null)
                    {
                        ColumnDescriptionEx cdGroup = vm.DataTable.GetGroupByColumnFromKey(sc.Key);
                        // A column that is also grouped keeps the group's direction, so the group
                        // order and its arrow agree.
                        var direction = cdGroup != null ?
                            cdGroup.SortDirection :
                            sc.SortDirection;
                        var sd = new SortDescription(PropertyNameFromIndex(column.Index), direction);
                        SortDescription? oldSortDescription = null;
                        // Entries without a ColumnName use the resource text for their key, which
                        // matches the localized column header. When that lookup returns null, the
                        // sort is skipped.
                        string key = sc.ColumnName == null ? ServerManagerLibrary.Resources.ResourceManager.GetString(sc.Key) : sc.ColumnName;
                        if (key != null)
                        {
                            if (State.SortDescriptions.ContainsKey(key))
                            {
                                oldSortDescription = State.SortDescriptions[key];
                                State.SortDescriptions[key] = sd;
                            }
                            else
                            {
                                State.SortDescriptions.Add(key, sd);
                            }
                            // Replacing an existing entry also takes its old description out of
                            // the view, so a group column is not sorted twice.
                            if (oldSortDescription != null && view.SortDescriptions.Contains(oldSortDescription.Value))
                            {
                                view.SortDescriptions.Remove(oldSortDescription.Value);
                            }
                            if (vm is BaseSummaryDocViewModel)
                            {
                                view.SortDescriptions.Add(sd);
                            }
                        }
                    }
                }

                SyncColumnsWithSortByState();
            }
            view.Refresh();
            SaveState();

            if (VM != null)
            {
                VM.GroupByTitle = GroupByTitle;
                VM.IsGroupByToolbarEnabled = IsGroupByToolbarEnabled;
            }
        }

        /// <summary>
        /// When adding a doc this was executed before the DataTable was filled by the data.
        /// Then it was cleared out which caused the issue where the document was
        /// not sortable.  Adding a call to SyncDataTableFromState() at the end of LoadDocuments()
        /// fixes the issue
        /// </summary>
        public void SyncDataTableFromState()
        {
            if (!(DataContext is IComplete vm))
            {
                return;
            }
            DataTableEx dt = vm.DataTable;
            if (dt == null)
            {
                return;
            }

            // An empty State leaves the DataTable's group and sort lists untouched. State
            // overwrites them only when it has entries.
            if (State.GroupDescriptions.Count > 0)
            {
                // preserve existing MoveToFolder entries, so they are not lost
                var existingGroupByColumns = dt.GroupByColumns.ToArray();
                dt.GroupByColumns.Clear();

                foreach (var pgd in State.GroupDescriptions)
                {
                    ListSortDirection direction = ListSortDirection.Ascending;
                    if (State.SortDescriptions.TryGetValue(pgd.Key, out SortDescription sd))
                    {
                        direction = sd.Direction;
                    }

                    // move to folder functionality requires that the group by columns are not removed
                    if (!UpdateExistingGroupByColumn(dt, pgd, direction, existingGroupByColumns))
                    {
                        dt.AddGroupByColumn(pgd.Key, direction);
                    }
                }
            }

            if (State.SortDescriptions.Count > 0)
            {
                dt.SortByColumns.Clear();

                foreach (var sd in State.SortDescriptions)
                {
                    string key = sd.Key;
                    // Headers of the level image and running columns are localized text, not
                    // DataTable column names, so they are mapped back to their resource keys. Any
                    // other unknown name is passed on unchanged as a key.
                    if (dt.GetColumnIndex(key) == -1)
                    {
                        if (sd.Key == ServerManagerLibrary.Resources.LEVEL_IMAGE)
                        {
                            key = "LEVEL_IMAGE";
                        }
                        else if (sd.Key == ServerManagerLibrary.Resources.RUNNING)
                        {
                            key = "RUNNING";
                        }

                        dt.AddSortByColumnFromKey(key, sd.Value.Direction);
                    }
                    else
                    {
                        dt.AddSortByColumn(key, sd.Value.Direction);
                    }
                }
            }
        }

        /// <summary>
        /// Re-adds a group column that existed before, keeping its SortByCount. It matches by
        /// column name and returns false when nothing matches.
        /// </summary>
        private bool UpdateExistingGroupByColumn(DataTableEx dt, KeyValuePair<string, PropertyGroupDescription> group, ListSortDirection direction, ColumnDescriptionEx[] existingGroupByColumns)
        {
            foreach (var existingGroupByColumn in existingGroupByColumns)
            {
                if (existingGroupByColumn.ColumnName == group.Key)
                {
                    dt.AddGroupByColumn(group.Key, direction, existingGroupByColumn.SortByCount);
                    return true;
                }
            }
            return false;
        }

        private void GroupByDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Real-time views only update State and return without setting Handled, so the
            // DataGrid then applies its own sort.
            if (DataContext is IRealTimeDocViewModel vm)
            {
                SetStateFromDataGrid(e);
                return;
            }
            if (!(DataContext is IComplete vmc))
            {
                return;
            }

            DataTableEx dt = vmc.DataTable;
            string header = null;
            if (e.Column.Header is string headerString)
            {
                header = headerString;
            }
            else
            {
                if (e.Column.Header is ColumnFilterViewModel filterViewModel)
                {
                    header = filterViewModel.Text;
                }
            }

            // The index is found by header text, then by resource key for the two localized
            // headers. A value of -1 means the DataTable does not know the column.
            int i = dt.GetColumnIndex(header);
            if (i == -1)
            {
                if (header == ServerManagerLibrary.Resources.LEVEL_IMAGE)
                {
                    i = dt.GetColumnIndexFromKey("LEVEL_IMAGE");
                }
                else if (header == ServerManagerLibrary.Resources.RUNNING)
                {
                    i = dt.GetColumnIndexFromKey("RUNNING");
                }
            }
            // Columns whose header is neither a string nor a ColumnFilterViewModel are ignored.
            if (header == null)
            {
                return;
            }

            foreach (ColumnDescriptionEx cd in dt.GroupByColumns)
            {
                if (cd.ColumnName == header)
                {
                    cd.SortDirection = cd.SortDirection == ListSortDirection.Ascending ?
                        ListSortDirection.Descending : ListSortDirection.Ascending;
                    break;
                }
            }
            // A column already in State toggles direction in State and in the DataTable lists. A
            // group column sits in GroupByColumns and in State under the same name, so both are
            // flipped.
            if (State.SortDescriptions.ContainsKey(header))
            {
                var sd = State.SortDescriptions[header];
                sd.Direction = sd.Direction == ListSortDirection.Ascending ?
                    ListSortDirection.Descending : ListSortDirection.Ascending;
                State.SortDescriptions[header] = sd;

                foreach (ColumnDescriptionEx cd in dt.SortByColumns)
                {
                    if (cd.ColumnName == header)
                    {
                        cd.SortDirection = sd.Direction;
                        break;
                    }
                }
            }
            else if (i > -1)
            {
                // A new column replaces the first sort that is not a group sort and starts
                // ascending, so clicking another column swaps the plain sort instead of adding to
                // it. The break is required because the dictionary was just changed. An unknown
                // column not in State changes nothing, but the click is still marked handled.
                foreach (var sd in State.SortDescriptions)
                {
                    if (!State.GroupDescriptions.ContainsKey(sd.Key))
                    {
                        State.SortDescriptions.Remove(sd.Key);
                        dt.RemoveSortByColumn(sd.Key);
                        break;
                    }
                }
                SortDescription sda = new SortDescription(PropertyNameFromIndex(i), ListSortDirection.Ascending);
                State.SortDescriptions.Add(header, sda);

                dt.AddSortByColumn(header, sda.Direction);
            }

            // ICompleteEx view models sort asynchronously, and the arrows are set once that
            // finishes. Other view models are sorted here by rebuilding the view's sorts from
            // State.
            if (vmc is ICompleteEx vmcEx)
            {
                ServerManagerLibrary.TaskExtensions.FireAndForget(OnDataTableSortedAsync(vmcEx));
            }
            else
            {
                var view = CollectionViewSource.GetDefaultView(ItemsSource);
                using (view.DeferRefresh())
                {
                    view.SortDescriptions.Clear();

                    foreach (DataGridColumn col in Columns)
                    {
                        col.SortDirection = null;
                    }

                    foreach (var sd in State.SortDescriptions)
                    {
                        view.SortDescriptions.Add(sd.Value);

                        foreach (var column in Columns)
                        {
                            if (column.Header is string columnHeader)
                            {
                                if (columnHeader == sd.Key)
                                {
                                    column.SortDirection = sd.Value.Direction;
                                }
                            }
                            else
                            {
                                if (column.Header is ColumnFilterViewModel filterViewModel && filterViewModel.Text == sd.Key)
                                {
                                    column.SortDirection = sd.Value.Direction;
                                }
                            }
                        }
                    }
                }
                view.Refresh();
            }
            // Handled stops the DataGrid's built-in sort, which would otherwise replace the sorts
            // and arrows set above.
            e.Handled = true;
            SaveState();
        }

        /// <summary>
        /// Runs after the view model's sort. The continuation resumes on the captured UI context,
        /// where the arrows are cleared and reapplied from State.
        /// </summary>
        private async Task OnDataTableSortedAsync(ICompleteEx vmEx)
        {
            await vmEx.OnDataTableSorted();

            foreach (DataGridColumn col in Columns)
            {
                col.SortDirection = null;
            }

            foreach (var sd in State.SortDescriptions)
            {

                foreach (var column in Columns)
                {
                    if (column.Header is string headerString)
                    {
                        if (headerString == sd.Key)
                        {
                            column.SortDirection = sd.Value.Direction;
                        }
                    }
                    else
                    {
                        if (column.Header is ColumnFilterViewModel fvm && fvm.Text == sd.Key)
                        {
                            column.SortDirection = sd.Value.Direction;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The header text serves as both the State key and the view property path. A null header
        /// is ignored.
        /// </summary>
        private void SetStateFromDataGrid(DataGridSortingEventArgs e)
        {
            string header = e.Column.Header?.ToString();
            if (header == null)
            {
                return;
            }
            if (State.SortDescriptions.ContainsKey(header))
            {
                var sd = State.SortDescriptions[header];
                sd.Direction = sd.Direction == ListSortDirection.Ascending ?
                    ListSortDirection.Descending : ListSortDirection.Ascending;
                State.SortDescriptions[header] = sd;
            }
            else
            {
                foreach (var sd in State.SortDescriptions)
                {
                    if (!State.GroupDescriptions.ContainsKey(sd.Key))
                    {
                        State.SortDescriptions.Remove(sd.Key);
                        break;
                    }
                }
                SortDescription sda = new SortDescription(header, ListSortDirection.Ascending);
                State.SortDescriptions.Add(header, sda);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Exceptions thrown by handlers are swallowed.
        /// </summary>
        public void NotifyPropertyChanged(string name)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
            catch (Exception)
            {
            }
        }

        public bool IsGroupedByEnabled
        {
            get
            {
                return GroupItemsControl.Items.Count > 0;
            }
        }

        public void ExpandAll(bool expand)
        {
            this.Expanded = expand;

            // The keys are copied first because assigning through the indexer while enumerating
            // the dictionary throws on .NET Framework.
            foreach (string key in ExpandersStates.Keys.ToArray())
            {
                ExpandersStates[key] = expand;
            }

            // Only expanders currently in the visual tree are set here. Groups loaded later get
            // their stored state, or this.Expanded, in Expander_Loaded.
            foreach (GroupItem gi in this.GetChildrenOfTypeEx<GroupItem>())
            {
                Expander exp = gi.FindFirstChild<Expander>();
                if (exp != null)
                    exp.IsExpanded = expand;
            }
        }

        private bool ignoreNextEvent = false;
        public void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            if (ignoreNextEvent)
            {
                return;
            }
            ExpandCollapseExpander(sender as Expander, e, true);
        }

        public void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            if (ignoreNextEvent)
            {
                return;
            }
            ExpandCollapseExpander(sender as Expander, e, false);
        }

        private void ExpandCollapseExpander(Expander exp, RoutedEventArgs e, bool doExpand)
        {
            try
            {
                // Expanders whose DataContext is not a group are ignored.
                var cvg = exp.DataContext as CollectionViewGroup;
                if (cvg == null)
                {
                    return;
                }

                var groupIdentifier = FormViewGroupIdentifier(cvg, null);

                if (ExpandersStates.ContainsKey(groupIdentifier))
                {
                    ExpandersStates[groupIdentifier] = doExpand;
                }
                else
                {
                    ExpandersStates.Add(groupIdentifier, doExpand);
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        private void Expander_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var exp = sender as Expander;
                if (exp != null)
                {
                    var cvg = exp.DataContext as CollectionViewGroup;
                    if (cvg == null)
                    {
                        return;
                    }
                    var groupIdentifier = FormViewGroupIdentifier(cvg, null);
                    if (groupIdentifier == null)
                    {
                        return;
                    }

                    // Loaded runs each time a group container is created, so this is where
                    // remembered states are reapplied. A group seen for the first time takes the
                    // value of the last ExpandAll call, false until ExpandAll runs.
                    if (!ExpandersStates.ContainsKey(groupIdentifier))
                    {
                        ExpandersStates.Add(groupIdentifier, this.Expanded);
                    }

                    if (exp.IsExpanded != ExpandersStates[groupIdentifier])
                    {
                        // Setting IsExpanded raises Expanded or Collapsed synchronously. The flag
                        // makes those handlers skip, so applying a stored state is not recorded
                        // again as a user change.
                        this.ignoreNextEvent = true;
                        exp.IsExpanded = ExpandersStates[groupIdentifier];
                        this.ignoreNextEvent = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a key for a group from its own name and the names of all enclosing groups,
        /// outermost first, joined by underscores. A null name adds nothing. A group "Error" inside
        /// a group "ServerA" gives a key ending in "ServerA_Error", so groups with equal names
        /// under different parents stay apart in ExpandersStates.
        /// </summary>
        public static string FormViewGroupIdentifier(CollectionViewGroup collectionViewGroup, string sufix)
        {
            string ret = collectionViewGroup.Name?.ToString() + sufix;
            var parent = GetParent(collectionViewGroup);
            if (parent != null)
            {
                return FormViewGroupIdentifier(parent, "_" + ret);
            }
            else
            {
                return ret;
            }
        }

        private static CollectionViewGroup GetParent(CollectionViewGroup collectionViewGroup)
        {
            var type = collectionViewGroup.GetType();

            // Recursion stops at the group whose type is named CollectionViewGroupRoot, matched by
            // type name.
            string typeName = type.Name;
            if (typeName == "CollectionViewGroupRoot")
            {
                return null;
            }

            // The parent link is a non-public property read through reflection. If the runtime
            // type has no such property, GetProperty returns null and this line throws. Both
            // expander handlers catch that, so the expand state is then simply not tracked.
            return type.GetProperty("Parent", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(collectionViewGroup, null) as CollectionViewGroup;
        }

        private void MyUserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Left:
                        {
                            // Left on a group header collapses that group and keeps focus on the
                            // header.
                            ToggleButton toggleButton = Keyboard.FocusedElement as ToggleButton;
                            if (toggleButton != null)
                            {
                                Expander exp = toggleButton.FindParent<Expander>();
                                if (exp != null)
                                {
                                    exp.IsExpanded = false;
                                    e.Handled = true;
                                    toggleButton.Focus();
                                }
                            }
                            else
                            {
                                // if it is focused on a data grid cell, try to collapse its expander
                                var dgc = Keyboard.FocusedElement as DataGridCell;
                                if (dgc != null)
                                {
                                    Expander exp = dgc.FindParent<Expander>();
                                    if (exp != null)
                                    {
                                        exp.IsExpanded = false;
                                        e.Handled = true;
                                        // Focus moves to the collapsed group's toggle button,
                                        // since the focused cell is now hidden.
                                        toggleButton = exp.FindFirstChild<ToggleButton>();
                                        if (toggleButton != null)
                                        {
                                            toggleButton.Focus();
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case Key.Right:
                        {
                            // Right only expands from a focused group header; on a cell the key is
                            // left to the DataGrid.
                            ToggleButton toggleButton = Keyboard.FocusedElement as ToggleButton;
                            if (toggleButton != null)
                            {
                                Expander exp = toggleButton.FindParent<Expander>();
                                if (exp != null)
                                {
                                    exp.IsExpanded = true;
                                    e.Handled = true;
                                }
                            }
                        }
                        break;

                    // for pagination support
                    case Key.Down:
                    case Key.PageDown:
                        {
                            if (this.Items.Count <= 0)
                            {
                                return;
                            }
                            // The key is taken over only at the last row, where the next page is
                            // requested with its first row selected. Handled is set even when auto
                            // advance is off, so the key then does nothing at the boundary. A null
                            // AutoAdvanceKeyboard counts as on. An empty grid leaves the key
                            // unhandled.
                            object lastItem = this.Items[this.Items.Count - 1];
                            if (this.SelectedItem == lastItem)
                            {
                                if (this.DataContext is IBaseLogEntryPageCollectionDetailViewModel vm)
                                {
                                    e.Handled = true;
                                    if (vm.AutoAdvanceKeyboard.HasValue && !vm.AutoAdvanceKeyboard.Value)
                                        break;
                                    ServerManagerLibrary.TaskExtensions.FireAndForget(vm.NextPage(SelectPosition.First));
                                }
                            }
                        }
                        break;

                    case Key.Up:
                    case Key.PageUp:
                        {
                            if (this.Items.Count <= 0)
                            {
                                return;
                            }
                            // This mirrors the Down case: at the first row, the previous page is
                            // requested with its last row selected.
                            object firstItem = this.Items[0];
                            if (this.SelectedItem == firstItem)
                            {
                                if (this.DataContext is IBaseLogEntryPageCollectionDetailViewModel vm)
                                {
                                    e.Handled = true;
                                    if (vm.AutoAdvanceKeyboard.HasValue && !vm.AutoAdvanceKeyboard.Value)
                                        break;
                                    ServerManagerLibrary.TaskExtensions.FireAndForget(vm.PreviousPage(SelectPosition.Last));
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Instance.Log(ex);
            }
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        [SuppressMessage("Design", "RR0000:Method has superfluous arguments", Justification = "<Pending>")]
        private void SelectRowDetails(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
