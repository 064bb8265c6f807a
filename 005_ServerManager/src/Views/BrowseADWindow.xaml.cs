/*
 * Dialog that lists each configured directory service as a checkable tree root and adds the
 * checked server entries to a group. Roots are built when the window loads. On OK the checked
 * entries are gathered from every root, given the chosen domain suffix if one is set, filtered to
 * servers and passed with the group id to the main view model. An empty selection or any failure
 * is shown as an error and leaves the dialog open.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ServerManagerLibrary;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ServerManager.Views
{
	public partial class BrowseADWindow: WindowBase, INotifyPropertyChanged
	{
        /// <summary>
        /// Group the hosts are added to; null when the window was opened without a GroupViewModel
        /// sender, in which case id 0 is passed on OK.
        /// </summary>
        GroupViewModel parentVM;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		/// <summary>
		/// Cleared on every OK press, so it holds only the servers from the latest attempt.
		/// </summary>
		public List<DirectoryEntryViewModel> SelectedHosts = new List<DirectoryEntryViewModel>();
		public ObservableCollection<TreeNodeViewModel> RootViewModels { get; private set; } = new ObservableCollection<TreeNodeViewModel>();
		public BrowseADWindow(object sender = null)
		{
			this.InitializeComponent();

			this.LoadWindowState();

			this.DataContext = this;

			parentVM = sender as GroupViewModel;

			Loaded += Window_Loaded;
		}

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only children that are DirectoryServiceViewModel become roots; each gets a fresh
                // DirectoryEntryModel and no parent view model.
                foreach (TreeNodeViewModel tnvm in MainViewModel.Instance.DirectoryServiceVMs.Children)
                {
                    var dsvm = tnvm as DirectoryServiceViewModel;

                    if (dsvm != null)
                    {
                        DirectoryEntryModel dem = new DirectoryEntryModel(dsvm.Id, dsvm.ConnectionString, dsvm.Name, ObjectTypes.Other);
                        DirectoryEntryViewModel viewModel = new DirectoryEntryViewModel(null, dem);
                        this.RootViewModels.Add(viewModel);
                    }
                }
                if (this.RootViewModels.Count > 0)
                {
                    // Expands only the first directory root, since the loop breaks after the first
                    // match.
                    foreach (var model in this.RootViewModels)
                    {
                        var dirModel = model as DirectoryEntryViewModel;
                        if (dirModel != null)
                        {
                            dirModel.IsExpanded = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }

        private void Tvw_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        string domain;
        public string Domain
        {
            get
            {
                return domain;
            }
            set
            {
                if (domain != value)
                {
                    domain = value;
                    OnPropertyChanged("Domain");
                }
            }
        }
        public List<string> AvailableDomains
        {
            get
            {
                return DomainUtil.Items;
            }
        }
        private void OK(object sender, RoutedEventArgs e)
        {
            OK().FireAndForget();
        }

        private async Task OK()
        {
            try
            {

                List<DirectoryEntryViewModel> checkedModels = new List<DirectoryEntryViewModel>();

                SelectedHosts.Clear();

                string d = Domain;

                // Gives the domain a leading dot, so corp.local becomes .corp.local and a checked
                // entry named srv01 becomes srv01.corp.local.
                if (d != null && !d.StartsWith("."))
                {
                    d = "." + d;
                }

                foreach (TreeNodeViewModel tnvm in RootViewModels)
                {
                    var dirModel = tnvm as DirectoryEntryViewModel;

                    if (dirModel != null)
                    {
                        List<DirectoryEntryViewModel> checkedVMs = dirModel.GetCheckedVMs<DirectoryEntryViewModel>();

                        if (checkedVMs != null && checkedVMs.Count > 0)
                        {

                            if (!string.IsNullOrEmpty(d))
                            {
                                foreach (var host in checkedVMs)
                                {
                                    // Names are changed on the models in place, so the
                                    // case-insensitive EndsWith check stops the suffix being added
                                    // twice when OK is pressed again after an error; a null name
                                    // becomes just the suffix.
                                    if (host.Model.Name == null || !host.Model.Name.EndsWith(d, StringComparison.OrdinalIgnoreCase))
                                        host.Model.Name += d;
                                }
                            }

                            checkedModels.AddRange(checkedVMs);
                        }
                    }
                }

                // The suffix was applied to every checked entry, but only those marked IsServer
                // are kept, each recording its parent node's text as Parent.
                foreach (DirectoryEntryViewModel model in checkedModels)
                {
                    if (model.IsServer)
                    {
                        model.Model.Parent = model.Parent.Text;
                        SelectedHosts.Add(model);
                    }
                }

                // Thrown so the shared catch shows the message and DialogResult stays unset.
                if (SelectedHosts.Count == 0)
                {
                    throw new Exception(Properties.Resources.SELECT_NO_ITEMS_SELECTED);
                }

                MainViewModel mvm = MainViewModel.Instance;

                await mvm.AddDirectoryEntryModels(Convert.ToUInt32(parentVM?.Id ?? 0), SelectedHosts);

                DialogResult = true;
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);
            }
        }



		private void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
    }
}
