using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ServerManagerLibrary;
using System.Threading.Tasks;

namespace ServerManager.Views
{
	public partial class AddHostWindow: Window
	{ 
		private readonly TreeNodeViewModel parentVM;

		public string NodeName { get; set; }

		public HostModel HostModel { get; private set; }

		public HostViewModel VM { get; private set;  }
		public AddHostWindow(TreeNodeViewModel parentVM)
		{
			this.InitializeComponent();

			this.parentVM = parentVM;

			// Starts non-null so the Trim in Save has a value when the field was never edited.
			NodeName = string.Empty;

			this.DataContext = this;

			txtName.Focus();
		}

        private void OK(object sender, RoutedEventArgs e)
        {
            this.Save().FireAndForget();
        }

        private async Task Save()
        {
            try
            {
                // A name of only spaces trims to empty and is rejected below.
                NodeName = NodeName.Trim();

                if (string.IsNullOrEmpty(NodeName))
                {
                    throw new Exception(Properties.Resources.VALIDATION_ERROR_HOST);
                }

                this.HostModel = new HostModel() { Name = NodeName };

                // The host is created already assigned to the parent group.
                this.HostModel.GroupAssignmentsModel.AddId(this.parentVM.Id);

                // The model returned by CreateModel replaces the local one, and the view model is
                // built from it.
                this.HostModel = await MainViewModel.Instance.CreateModel<HostModel>(this.HostModel);

                this.VM = new HostViewModel(this.parentVM, this.HostModel, false);

                // Setting DialogResult closes the dialog; the new host's document opens after
                // that.
                DialogResult = true;

                MainViewModel.Instance.ViewDoc(this.VM);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }


        private void Cancel_Click(object sender, RoutedEventArgs e)
		{
            DialogResult = false;
		}
		private void BrowseAD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog closes as cancelled before the directory browser opens, so the caller
                // sees false.
                DialogResult = false;

                MainViewModel.Instance.BrowseActiveDirectory(this.parentVM);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
             }
        }

        private void BrowseNetwork_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same as for directory browsing, but opens the network browser.
                DialogResult = false;

                MainViewModel.Instance.BrowseNetwork(this.parentVM);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }
    }
}
