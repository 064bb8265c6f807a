using System.Collections.ObjectModel;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>The dashboard (DashboardDocView): its tabs, each a view of the service's state (the host inventory, the Primary log repository, ...).</summary>
    public class DashboardDocViewModel : DocumentViewModel
    {
        public DashboardDocViewModel() : base(null)
        {
            TabVMs.Add(new DashboardHostInventoryTabViewModel());
            TabVMs.Add(new DashboardLogRepositorySummaryTabViewModel());
        }

        public ObservableCollection<BaseViewModel> TabVMs { get; } = new ObservableCollection<BaseViewModel>();

        /// <summary>The dashboard is shown: the log repository summary, whose grid has no view of its own to start it, reads its figures.</summary>
        public override void InitializationComplete()
        {
            base.InitializationComplete();
            foreach (var tab in TabVMs.OfType<DashboardLogRepositorySummaryTabViewModel>())
                tab.InitializationComplete();
        }

        public override string ToString() => Resources.DASHBOARD;
    }
}
