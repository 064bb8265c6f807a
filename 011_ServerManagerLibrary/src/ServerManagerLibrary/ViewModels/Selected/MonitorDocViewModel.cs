using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A monitor's document (MonitorDocView): a host under one template, with its status and the tabs the template's kind
    /// has (the charts of its history and of its values as they arrive, the disks of a disk space monitor, the files a file
    /// integrity monitor checked, a shell on an SSH monitor's host), filled from the service's monitors object.
    /// </summary>
    public class MonitorDocViewModel : DocumentViewModel, IDisposable
    {
        /// <summary>The results of the history read.</summary>
        public const int MAX_HISTORY = 500;

        private uint subscriptionId, stateSubscriptionId;

        public MonitorDocViewModel(HostViewModel monitorVM) : base(monitorVM)
        {
            MonitorVM = monitorVM;
            TabVMs.Add(StatusVM = new MonitorStatusTabViewModel(monitorVM));
            switch (monitorVM.Template.Type)
            {
                case TemplateTypes.CpuMonitor:
                    TabVMs.Add(new BaseRealTimeChartCollectionViewModel(monitorVM));
                    TabVMs.Add(new CpuMonitorHistoryTabViewModel(monitorVM));
                    break;
                case TemplateTypes.MemoryMonitor:
                    TabVMs.Add(new BaseRealTimeChartCollectionViewModel(monitorVM));
                    TabVMs.Add(new MemoryMonitorHistoryTabViewModel(monitorVM));
                    break;
                case TemplateTypes.DiskSpace:
                    TabVMs.Add(new DiskSpaceMonitorHistoryTabViewModel(monitorVM));
                    break;
                case TemplateTypes.PingMonitor:
                    TabVMs.Add(new PingMonitorRealTimeTabViewModel(monitorVM));
                    TabVMs.Add(new PingMonitorChartTabViewModel(monitorVM));
                    break;
                case TemplateTypes.SNMPGetMonitor:
                    TabVMs.Add(new SnmpGetMonitorRealTimeTabViewModel(monitorVM));
                    TabVMs.Add(new SnmpGetMonitorChartTabViewModel(monitorVM));
                    break;
                case TemplateTypes.PerformanceCounterMonitor:
                    TabVMs.Add(new PerformanceCounterMonitorChartTabViewModel(monitorVM));
                    break;
                case TemplateTypes.DatabaseMonitor:
                case TemplateTypes.SqlServer:
                    TabVMs.Add(new DatabaseMonitorHistoryTabViewModel(monitorVM));
                    break;
                case TemplateTypes.TRMonitor:
                    TabVMs.Add(new TRMonitorChartTabViewModel(monitorVM));
                    break;
                case TemplateTypes.UnusedTempFiles:
                    TabVMs.Add(new DeleteTempFileChartTabViewModel(monitorVM));
                    break;
                case TemplateTypes.DirectorySize:
                    TabVMs.Add(new DirectorySizeMonitorHistoryTabViewModel(monitorVM));
                    break;
                case TemplateTypes.FileMonitor:
                    TabVMs.Add(new FileMonitorHistoryTabViewModel(monitorVM));
                    break;
                case TemplateTypes.ProcessMonitor:
                case TemplateTypes.ServiceMonitor:
                    TabVMs.Add(new Win32ProcessMonitorChartTabViewModel(monitorVM));
                    break;
                case TemplateTypes.SSH:
                    TabVMs.Add(new SshShellTabViewModel(monitorVM.Model, monitorVM.Template));
                    break;
            }
            TabVMs.Add(new MonitorDurationChartTabViewModel(monitorVM));
        }

        public HostViewModel MonitorVM { get; }

        public MonitorStatusTabViewModel StatusVM { get; }

        /// <summary>The monitor's keys: the host's id and the template's.</summary>
        public uint[] KeyIds => new[] { MonitorVM.Id, MonitorVM.Template.Id };

        public ObservableCollection<BaseViewModel> TabVMs { get; } = new ObservableCollection<BaseViewModel>();

        public override void InitializationComplete()
        {
            base.InitializationComplete();
            LoadAsync().FireAndForget();
            StartAsync().FireAndForget();
        }

        /// <summary>
        /// Subscribes to the monitor's new results (HistoryAppendedEvent), which the real-time charts show, and to the
        /// service's state changes (StateUpdatedEvent), which the status tab takes its monitor's from.
        /// </summary>
        public async Task StartAsync()
        {
            stateSubscriptionId = await MainViewModel.Instance.SubscribeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "StateUpdatedEvent",
                args => MainViewModel.Instance.Context.Post(x => StatusVM.OnStateUpdated((uint[])args[0], (MonitorStatusModel)args[1]), null));
            subscriptionId = await MainViewModel.Instance.SubscribeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "HistoryAppendedEvent",
                args => MainViewModel.Instance.Context.Post(x => OnHistoryAppended((SResultModel[])args[0]), null));
            await MainViewModel.Instance.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "Subscribe", subscriptionId, KeyIds);
        }

        public void OnHistoryAppended(SResultModel[] results)
        {
            foreach (var tab in TabVMs.OfType<BaseRealTimeChartCollectionViewModel>())
                foreach (var result in results)
                    tab.Add(result);
        }

        /// <summary>The document closed: the monitors object stops sending the monitor's results and state changes, and a shell opened closes.</summary>
        public void Dispose()
        {
            foreach (var shell in TabVMs.OfType<SshShellTabViewModel>().Where(s => s.IsInitialized))
                shell.CloseAsync().FireAndForget();
            if (MainViewModel.Instance.IsConnected)
                MainViewModel.Instance.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "UnSubscribe", subscriptionId).FireAndForget();
            MainViewModel.Instance.UnSubscribeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, stateSubscriptionId).FireAndForget();
        }

        /// <summary>
        /// Reads the monitor's history (every level but debug) into the tabs and its status; a file integrity monitor's files
        /// come from its last run, as the status gives it.
        /// </summary>
        public async Task LoadAsync()
        {
            IsWaitingForResult = true;
            try
            {
                var history = (SResultModel[])await MainViewModel.Instance.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "GetHistory", KeyIds, false, true, true, true, true, MAX_HISTORY) ?? new SResultModel[0];
                foreach (var tab in TabVMs.OfType<BaseChartsTabViewModel<ChartViewModel>>())
                    tab.Load(history);
                foreach (var tab in TabVMs.OfType<DiskSpaceMonitorHistoryTabViewModel>())
                    tab.Load(history);
                foreach (var tab in TabVMs.OfType<BaseRealTimeChartCollectionViewModel>())
                    tab.Load(history);
                var status = (MonitorStatusModel)await MainViewModel.Instance.InvokeAsync(GeneralTabViewModel.MONITORS_OBJECT_ID, "GetStatus", KeyIds);
                StatusVM.StatusModel = status;
                if (MonitorVM.Template.Type == TemplateTypes.FileIntegrity)
                {
                    foreach (var old in TabVMs.OfType<FileIntegrityMonitorDetailTabViewModel>().ToList())
                        TabVMs.Remove(old);
                    TabVMs.Insert(1, new FileIntegrityMonitorDetailTabViewModel(status.SResultModel.ResultModel as FileIntegrityMonitorResultModel));
                }
            }
            finally
            {
                IsWaitingForResult = false;
            }
        }

        public override string ToString() => $"{MonitorVM.Name} - {MonitorVM.Template.Name}";
    }
}
