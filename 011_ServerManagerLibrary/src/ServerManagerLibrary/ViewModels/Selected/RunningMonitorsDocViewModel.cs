using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The monitors running now (View, Monitors): the monitors object's StateUpdatedEvent tells when a monitor starts (its
    /// status says running), which adds it, and when it ends, which takes it away.
    /// </summary>
    public class RunningMonitorsDocViewModel : DocumentViewModel, IDisposable
    {
        private uint subscriptionId;

        public RunningMonitorsDocViewModel() : base(null) { }

        /// <summary>The running monitors, each with its status.</summary>
        public ObservableCollection<MonitorStatusTabViewModel> ItemVMs { get; } = new ObservableCollection<MonitorStatusTabViewModel>();

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            StartAsync().FireAndForget();
        }

        public async Task StartAsync()
        {
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "StateUpdatedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnStateUpdated((uint[])args[0], (MonitorStatusModel)args[1]), null));
        }

        /// <summary>Adds a monitor that started (a host and a template the explorer knows), updates it while it runs, takes it away when it ends.</summary>
        public void OnStateUpdated(uint[] keyIds, MonitorStatusModel status)
        {
            var item = ItemVMs.FirstOrDefault(i => i.MonitorVM.Id == keyIds[0] && i.MonitorVM.Template.Id == keyIds[1]);
            if (!status.IsRunning)
            {
                if (item != null)
                    ItemVMs.Remove(item);
                return;
            }
            if (item == null)
            {
                var main = MainViewModel.Instance;
                var host = main.HostVMs.GetObjectModel(keyIds[0]);
                var template = main.TemplateVMs.GetObjectModel(keyIds[1]);
                if (host == null || template == null)
                    return;
                ItemVMs.Add(item = new MonitorStatusTabViewModel(new HostViewModel(main.HostVMs, host, false) { Template = template }));
            }
            item.StatusModel = status;
        }

        /// <summary>The document closed: the state changes are no longer sent.</summary>
        public void Dispose() => MainViewModel.Instance.UnSubscribeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, subscriptionId).FireAndForget();

        public override string ToString() => Resources.RUNNING;
    }
}
