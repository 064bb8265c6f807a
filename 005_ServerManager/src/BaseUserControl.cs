using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Base user control that calls the view model's InitializationComplete method when the view is loaded.
    /// </summary>
    public class BaseUserControl : System.Windows.Controls.UserControl
    {
        public BaseUserControl()
        {
            // wait for the view to be initialized, then call the view model's initialized method
            Loaded += Control_Loaded;
        }
        /// <summary>
        /// Runs on the first Loaded only, so later loads (for example after switching task bar
        /// tabs) never call InitializationComplete again.
        /// </summary>
        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // after initialized the first time, remove this event handler (since it is a user control
            // it could be loaded multiple times ie when the user uses the task bar tabs)
            Loaded -= Control_Loaded;

            // call the view model
            try
            {
                // A DataContext that is null or is not a BaseViewModel is skipped.
                var vm = DataContext as BaseViewModel;
                if (vm != null)
                {
                    vm.InitializationComplete();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Handled is set to the HasNonDigit result for the typed text, and a handled preview event
        /// keeps that text out of the box.
        /// </summary>
        protected void OnPreviewNumericText(object sender, TextCompositionEventArgs e)
        {
            e.Handled = RegExUtil.HasNonDigit(e.Text);
        }
    }
}
