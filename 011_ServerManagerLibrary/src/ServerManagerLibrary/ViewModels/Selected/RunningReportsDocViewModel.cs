using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The reports running now (opened at start when the console's settings say so): the reports object's StateUpdatedEvent
    /// tells when a report starts (its status says running), which adds it, and when it ends, which takes it away.
    /// </summary>
    public class RunningReportsDocViewModel : DocumentViewModel, IDisposable
    {
        private uint subscriptionId;

        public RunningReportsDocViewModel() : base(null) { }

        /// <summary>The running reports, each with its status.</summary>
        public ObservableCollection<BaseExecutableStatusTabViewModel> ItemVMs { get; } = new ObservableCollection<BaseExecutableStatusTabViewModel>();

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            StartAsync().FireAndForget();
        }

        public async Task StartAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(ReportsViewModel.OBJECT_ID, "StateUpdatedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnStateUpdated((uint[])args[0], (MonitorStatusModel)args[1]), null));
        }

        /// <summary>Adds a report that started (one the explorer knows), updates it while it runs, takes it away when it ends (keyIds: the report's id).</summary>
        public void OnStateUpdated(uint[] keyIds, MonitorStatusModel status)
        {
            var item = ItemVMs.FirstOrDefault(i => i.ExecutableVM.Id == keyIds[0]);
            if (!status.IsRunning)
            {
                if (item != null)
                    ItemVMs.Remove(item);
                return;
            }
            if (item == null)
            {
                var main = MainViewModel.Instance;
                var report = main.ReportVMs.GetObjectModel(keyIds[0]);
                if (report == null)
                    return;
                ItemVMs.Add(item = new BaseExecutableStatusTabViewModel(new ReportViewModel(main.ReportVMs, report, false)));
            }
            item.StatusModel = status;
        }

        /// <summary>The document closed: the state changes are no longer sent.</summary>
        public void Dispose() => MainViewModel.Instance.UnSubscribeAsync(ReportsViewModel.OBJECT_ID, subscriptionId).FireAndForget();

        public override string ToString() => Resources.REPORTS;
    }
}
