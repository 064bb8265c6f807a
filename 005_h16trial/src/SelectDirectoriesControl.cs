using System;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SelectDirectoriesControl.xaml
    /// </summary>
    public partial class SelectDirectoriesControl : BaseUserControl
    {
        public SelectDirectoriesControl()
        {
            InitializeComponent();
            // Wiring happens on Loaded rather than here because the DataContext is usually not yet
            // set during construction.
            this.Loaded += Control_Loaded;
        }

        #region eventHanlders
        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ISelectedMaskViewModel dc = this.DataContext as ISelectedMaskViewModel;
                if (dc != null)
                {
                    // Hands the grid's focus method to the view model so it can move focus without
                    // referencing the view.
                    dc.SetFocus = this.dataGrid.SetFocus;
                }
            }
            catch (Exception ex)
            {
                // Every handler reports failures through Commands.DisplayException instead of
                // letting an exception escape the UI event.
                Commands.DisplayException(ex);
            }
        }

        /// <summary>
        /// the user clicked on the delete button - remove the mask
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Delete(object sender, RoutedEventArgs e)
        {
            try
            {
                ISelectedMaskViewModel dc = this.DataContext as ISelectedMaskViewModel;
                if (dc != null)
                {
                    // The clicked element is passed as is; the view model decides which mask it
                    // belongs to.
                    dc.RemoveMask(sender);
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Tvw_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                ISelectedMaskViewModel dc = this.DataContext as ISelectedMaskViewModel;
                if (dc != null)
                {
                    // Only tree nodes of type FileSystemItemViewModel become the selection; clicks
                    // elsewhere leave the previous selection unchanged.
                    FileSystemItemViewModel vm = this.tvw.SelectedItem as FileSystemItemViewModel;
                    if (vm != null)
                    {
                        dc.SelectedVM = vm;
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                ISelectedMaskViewModel dc = this.DataContext as ISelectedMaskViewModel;
                if (dc != null)
                {
                    // Only Return adds the mask, and marking it handled stops the key from
                    // reaching parent controls.
                    if(e.Key == System.Windows.Input.Key.Return)
                    {
                        dc.AddMask(this);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
        #endregion
    }

}
