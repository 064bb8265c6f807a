using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>The viewer options of an event log: its paging.</summary>
    public class SelectEventLogFilterWindow : OkCancelWindow
    {
        private readonly LogPagingOptionsControl pagingOptionsCtrl;

        public SelectEventLogFilterWindow(EventLogViewerOptionsViewModel vm) : this(vm, new LogPagingOptionsControl { DataContext = vm }) { }

        private SelectEventLogFilterWindow(EventLogViewerOptionsViewModel vm, LogPagingOptionsControl ctrl) : base(ServerManagerLibrary.Resources.FILTER, ctrl)
        {
            VM = vm;
            pagingOptionsCtrl = ctrl;
        }

        public EventLogViewerOptionsViewModel VM { get; }

        protected override bool Accept()
        {
            pagingOptionsCtrl.Save();
            return true;
        }
    }
}
