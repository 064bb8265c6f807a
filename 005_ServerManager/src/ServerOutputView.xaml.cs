/*
 * Shows server output rows in a data grid and scrolls the newest row into view as rows arrive. The
 * grid's collection is watched two ways. Loaded and Unloaded attach and detach the handler through
 * the grid's ItemsSource. A data-context change moves the handler from the old view model's
 * ItemVMs to the new one's. Added or reset rows queue a throttled scroll that follows the Time
 * column's sort direction and waits while the user has recently selected a row. Selection changes
 * make the view model raise a change for EnableOutputCopy, and the find toolbar works on the same
 * grid.
 */
namespace ServerManager
{
    using ServerManagerLibrary;
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using static ServerManagerLibrary.Commands;

    /// <summary>
    /// Interaction logic for ServerOutputView.xaml
    /// </summary>
    public partial class ServerOutputView : UserControl
    {
        #region Members

        /// <summary>
        /// These dependency properties let the three settings be bound from XAML; the CLR wrappers
        /// below only forward to GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty LabelContentProperty =
            DependencyProperty.Register(
                "LabelContent", typeof(string),
                typeof(ServerOutputView));

        public static readonly DependencyProperty DisplayPauseCommandProperty =
            DependencyProperty.Register(
                "DisplayPauseCommand", typeof(bool),
                typeof(ServerOutputView));

        public static readonly DependencyProperty DisplayLabelContentProperty =
            DependencyProperty.Register(
                "DisplayLabelContent", typeof(bool),
                typeof(ServerOutputView));

        /// <summary>
        /// One instance serves every CollectionChanged call, so a burst of added rows goes through
        /// a single Throttle.
        /// </summary>
        private readonly DebounceDispatcher debounceTimer = new DebounceDispatcher();
        /// <summary>
        /// Compared against DateTime ticks of 100 ns each, so 100,000,000 ticks is 10 seconds after
        /// the user's last row selection during which auto-scroll is skipped.
        /// </summary>
        private static readonly long SCROLL_DELAY = 100000000;
        /// <summary>
        /// Interval passed to the debounce dispatcher's Throttle for each scroll request.
        /// </summary>
        private static readonly int SCROLL_INTERVAL = 1000;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public ServerOutputView()
        {
            this.InitializeComponent();

            Loaded += this.ServerOutputView_Loaded;
            Unloaded += this.ServerOutputView_Unloaded;
            this.dataGrid.DataContextChanged += this.DataGrid_DataContextChanged;
            this.dataGrid.SelectionChanged += this.DataGrid_SelectionChanged;

            // The find toolbar searches this same grid, so the grid is handed over after
            // InitializeComponent has created both controls.
            this.findToolbarCtrl.DataGrid = this.dataGrid;
        }

        /// <summary>
        /// Moves the subscription along with the data context, so rows added to a replaced view
        /// model no longer scroll this grid.
        /// </summary>
        private void DataGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldContext = e.OldValue as BaseVerboseViewModel;

            if (oldContext != null && oldContext.ItemVMs != null)
                oldContext.ItemVMs.CollectionChanged -= this.CollectionChanged;

            var newContext = e.NewValue as BaseVerboseViewModel;

            if (newContext != null && newContext.ItemVMs != null)
            {
                // Removing before adding keeps a single subscription even if Loaded already
                // attached the handler to this collection; removing a handler that is not attached
                // does nothing.
                newContext.ItemVMs.CollectionChanged -= this.CollectionChanged;
                newContext.ItemVMs.CollectionChanged += this.CollectionChanged;
            }
        }

        #endregion

        #region Properties

        public string LabelContent
        {
            get
            {
                return (string)GetValue(LabelContentProperty);
            }

            set
            {
                this.SetValue(LabelContentProperty, value);
            }
        }

        public bool DisplayLabelContent
        {
            get
            {
                return (bool)GetValue(DisplayLabelContentProperty);
            }

            set
            {
                this.SetValue(DisplayLabelContentProperty, value);
            }
        }

        public bool DisplayPauseCommand
        {
            get
            {
                return (bool)GetValue(DisplayPauseCommandProperty);
            }

            set
            {
                this.SetValue(DisplayPauseCommandProperty, value);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Subscribes through whatever collection the grid is bound to; the remove-then-add pair
        /// avoids a second subscription when the control is loaded again.
        /// </summary>
        private void ServerOutputView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var collection = this.dataGrid.ItemsSource as INotifyCollectionChanged;

                if (collection != null)
                {
                    collection.CollectionChanged -= this.CollectionChanged;
                    collection.CollectionChanged += this.CollectionChanged;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }

        /// <summary>
        /// Detaching on unload stops a collection that outlives the control from holding a
        /// reference to it and scrolling it.
        /// </summary>
        private void ServerOutputView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var collection = this.dataGrid.ItemsSource as INotifyCollectionChanged;

                if (collection != null)
                    collection.CollectionChanged -= this.CollectionChanged;
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }

        /// <summary>
        /// Whether output can be copied depends on the selection, so each selection change asks the
        /// view model to raise a change for EnableOutputCopy.
        /// </summary>
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var vm = this.DataContext as BaseVerboseViewModel;

                if (vm != null)
                    vm.NotifyPropertyChanged("EnableOutputCopy");
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }

        private void Copy(object sender, RoutedEventArgs e)
        {
            this.dataGrid.Copy();
        }

        private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BaseVerboseViewModel vm;

            try
            {
                // Only additions and resets can bring in a new newest row; removals, moves and
                // replacements never trigger a scroll.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                    case NotifyCollectionChangedAction.Reset:
                        var dataContext = this.DataContext;

                        // The view model is captured when the change arrives and read later inside
                        // the throttled callback.
                        vm = dataContext as BaseVerboseViewModel;

                        if (vm != null)
                        {
                            this.debounceTimer.Throttle(SCROLL_INTERVAL
                                , p => 
                                {
                                    try
                                    {
                                        // A tick count of zero means no row has been selected yet,
                                        // so the delay check is skipped. Example: a selection 3
                                        // seconds ago is 30,000,000 ticks back, less than
                                        // SCROLL_DELAY, so this pass returns without scrolling.
                                        if (vm.ItemLastSelectedAt.Ticks > 0)
                                        {
                                            if (DateTime.Now.Ticks - vm.ItemLastSelectedAt.Ticks < SCROLL_DELAY)
                                                return;
                                        }

                                        // A grid with no rows or no columns has nothing to scroll
                                        // to.
                                        if (this.dataGrid.Items.Count > 0 && this.dataGrid.Columns.Count > 0)
                                        {
                                            foreach (var column in this.dataGrid.Columns)
                                            {
                                                var header = column.Header as string;

                                                // Only the column whose header equals the TIME
                                                // resource decides the direction, and the loop ends
                                                // after the first such column.
                                                if (header != null && header == ServerManagerLibrary.Resources.TIME)
                                                {
                                                    object lastItem = null;

                                                    // Ascending time puts the newest row last and
                                                    // descending puts it first; with no sort direction
                                                    // lastItem stays null and nothing scrolls.
                                                    switch (column.SortDirection)
                                                    {
                                                        case ListSortDirection.Ascending:
                                                            lastItem = this.dataGrid.Items[(this.dataGrid.Items.Count - 1)];
                                                            break;
                                                        case ListSortDirection.Descending:
                                                            lastItem = this.dataGrid.Items[0];
                                                            break;
                                                    }

                                                    if (lastItem != null)
                                                        this.dataGrid.ScrollIntoView(lastItem);

                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                });
                        }

                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
