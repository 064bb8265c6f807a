using System.Collections.ObjectModel;

namespace ServerManagerLibrary
{
    /// <summary>The dashboard (DashboardDocView): its tabs, each a view of the service's state (the host inventory, ...).</summary>
    public class DashboardDocViewModel : DocumentViewModel
    {
        public DashboardDocViewModel() : base(null)
        {
            TabVMs.Add(new DashboardHostInventoryTabViewModel());
        }

        public ObservableCollection<BaseViewModel> TabVMs { get; } = new ObservableCollection<BaseViewModel>();

        public override string ToString() => Resources.DASHBOARD;
    }
}
