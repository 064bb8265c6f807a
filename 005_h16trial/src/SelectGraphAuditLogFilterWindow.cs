using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>The viewer options of the Graph audit log: its paging.</summary>
    public class SelectGraphAuditLogFilterWindow : OkCancelWindow
    {
        private readonly LogPagingOptionsControl pagingOptionsCtrl;

        public SelectGraphAuditLogFilterWindow(LogViewerOptionsViewModel vm) : this(vm, new LogPagingOptionsControl { DataContext = vm }) { }

        private SelectGraphAuditLogFilterWindow(LogViewerOptionsViewModel vm, LogPagingOptionsControl ctrl) : base(ServerManagerLibrary.Resources.FILTER, ctrl)
        {
            VM = vm;
            pagingOptionsCtrl = ctrl;
        }

        public LogViewerOptionsViewModel VM { get; }

        protected override bool Accept()
        {
            pagingOptionsCtrl.Save();
            return true;
        }
    }
}
