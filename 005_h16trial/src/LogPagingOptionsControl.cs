using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// The paging choice of a log viewer's options: how many entries a page holds. Save writes it
    /// to the options view model the control is bound to.
    /// </summary>
    public class LogPagingOptionsControl : UserControl
    {
        private readonly TextBox txtPageSize = new TextBox { MinWidth = 80 };

        public LogPagingOptionsControl()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new Label { Content = "Entries per page:" });
            panel.Children.Add(txtPageSize);
            Content = panel;
            DataContextChanged += (s, e) =>
            {
                if (DataContext is LogViewerOptionsViewModel vm)
                {
                    txtPageSize.Text = vm.PageSize.ToString();
                    IsEnabled = vm.IsPagingOptionEnabled;
                }
            };
        }

        /// <summary>Stores the page size; a value that is not a positive number throws.</summary>
        public void Save()
        {
            if (DataContext is LogViewerOptionsViewModel vm && vm.IsPagingOptionEnabled)
            {
                if (!int.TryParse(txtPageSize.Text, out var pageSize) || pageSize <= 0)
                    throw new System.ArgumentException(ServerManagerLibrary.Resources.VALIDATION_ERRORS);
                vm.PageSize = pageSize;
            }
        }
    }
}
