/*
 * Provides a search box whose Enter key and find handlers pass the request to the attached
 * GroupByDataGrid, which does the actual searching. The grid must be assigned to DataGrid before
 * any search. Each handler catches errors, including a missing grid, and reports them through
 * DisplayException. Two routed commands define the F3 and Shift+F3 gestures for views that bind
 * them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ServerManagerLibrary.Commands;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for LogEntryFindControl.xaml
    /// </summary>
    public partial class LogEntryFindControl : UserControl
    {
        /// <summary>F3 in a view that binds it (RealTimeTextLogDocView): finds the next entry.</summary>
        public static readonly RoutedCommand FindNextCommand = new RoutedCommand(nameof(FindNextCommand), typeof(LogEntryFindControl), new InputGestureCollection { new KeyGesture(Key.F3) });

        /// <summary>Shift+F3 in a view that binds it: finds the previous entry.</summary>
        public static readonly RoutedCommand FindPreviousCommand = new RoutedCommand(nameof(FindPreviousCommand), typeof(LogEntryFindControl), new InputGestureCollection { new KeyGesture(Key.F3, ModifierKeys.Shift) });

        /// <summary>
        /// Set by the hosting view; if it is left null, every search call throws and the error is
        /// shown instead of a result.
        /// </summary>
        public GroupByDataGrid DataGrid { get; set; }

        public LogEntryFindControl()
        {
            InitializeComponent();
            txtFind.KeyDown += TxtFind_KeyDown; ;
        }

        private void TxtFind_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Only Enter starts a search, and since the event is not marked handled, other
                // keys still reach the text box.
                if (e.Key == Key.Enter)
                {
                    FindNext(sender, e);
                }
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }

        private void FindNext(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGrid.FindNext(sender, e);
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }
        private void FindNext(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The cast makes overload resolution pick the RoutedEventArgs version; passing e
                // uncast would call this same method again without end.
                FindNext(sender, (RoutedEventArgs)e);
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }

        private void FindPrevious(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGrid.FindPrevious(sender, e);
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }
        private void FindPrevious(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Uses the same cast as FindNext, so the command path reaches the grid's
                // FindPrevious instead of recursing.
                FindPrevious(sender, (RoutedEventArgs)e);
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }
        
        private void FindAll(object sender, RoutedEventArgs e)
        {
            try
            {
                // The grid decides which entries match; this control only passes the sender and
                // event along.
                DataGrid.FindAll(sender, e);
            }
            catch (Exception ex)
            {
                DisplayException(ex);
            }
        }
    }
}
