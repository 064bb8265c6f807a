using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ServerManager
{
    public static class DataGridExtensions
    {
        /// <summary>
        /// The mouse args are not used. Focus goes to the row and then moves to the next element,
        /// which lands in the row details.
        /// </summary>
        public static void SelectRowDetail(this DataGridRow row, MouseButtonEventArgs e)
        {
            try
            {
                // A row that cannot take focus would ignore Focus, and MoveFocus would then start
                // from the element focused before.
                row.Focusable = true;
                row.Focus();
                TraversalRequest focusMove = new TraversalRequest(FocusNavigationDirection.Next);
                var oldFocus = Keyboard.FocusedElement as UIElement;
                oldFocus?.MoveFocus(focusMove);
            }
            catch (Exception) { }
        }
    }
}
