/*
 * A small search box for a data grid. Pressing Enter in the text box searches forward, and
 * handlers for find next, previous and all forward to whatever grid was put in DataGrid. The
 * overloads that take ExecutedRoutedEventArgs let the same names serve as command handlers. Every
 * handler catches exceptions and shows them with Commands.DisplayException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for LogEntryFindSmallControl.xaml
    /// </summary>
    public partial class LogEntryFindSmallControl : UserControl
    {
        public LogEntryFindSmallControl()
        {
            InitializeComponent();

            txtFind.KeyDown += new KeyEventHandler(TxtFind_KeyDown);
        }

        /// <summary>
        /// The host must set this before the user searches; while it is null, each find call
        /// throws, and the exception is caught and displayed.
        /// </summary>
        public BaseDataGrid DataGrid { get; set; }

        private void TxtFind_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    // Only Enter is acted on; other keys are left unhandled so they still type
                    // into the box.
                    case Key.Enter:
                        this.FindNext(sender, e);
                        break;
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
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
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// ExecutedRoutedEventArgs derives from RoutedEventArgs, so the cast is always valid and
        /// the command path runs the same search as the button path.
        /// </summary>
        private void FindNext(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                FindNext(sender, (RoutedEventArgs)e);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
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
                Commands.DisplayException(ex);
            }
        }

        private void FindPrevious(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                FindPrevious(sender, (RoutedEventArgs)e);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// FindAll has no command overload, so only a plain routed event reaches it.
        /// </summary>
        private void FindAll(object sender, RoutedEventArgs e)
        {
            try
            {
                DataGrid.FindAll(sender, e);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
