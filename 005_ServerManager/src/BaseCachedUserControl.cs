using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Input;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Base user control that calls the view model's InitializationComplete method each time the view is loaded.
    /// </summary>
    public class BaseCachedUserControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Unlike BaseUserControl, the handler stays attached, so InitializationComplete runs on
        /// every load and the view model must accept repeated calls.
        /// </summary>
        public BaseCachedUserControl()
        {
            // wait for the view to be initialized, then call the view model's initialized method
            Loaded += Control_Loaded;
        }
        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
          
            // call the view model
            try
            {
                // The DataContext is read again on each load, so if it changed between loads, only
                // the current view model is initialised.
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
        protected void OnPreviewNumericText(object sender, TextCompositionEventArgs e)
        {
            e.Handled = RegExUtil.HasNonDigit(e.Text);
        }
    }
}
