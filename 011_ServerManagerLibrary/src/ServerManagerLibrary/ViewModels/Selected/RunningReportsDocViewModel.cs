namespace ServerManagerLibrary
{
    /// <summary>
    /// The reports running now (opened at start when the console's settings say so), as the reports object's
    /// StateUpdatedEvent tells (keyIds: the report's id).
    /// </summary>
    public class RunningReportsDocViewModel : BaseRunningDocViewModel<BaseExecutableStatusTabViewModel>
    {
        public RunningReportsDocViewModel() : base(ReportsViewModel.OBJECT_ID) { }

        protected override bool IsItemOf(BaseExecutableStatusTabViewModel item, uint[] keyIds) => item.ExecutableVM.Id == keyIds[0];

        /// <summary>A report the explorer knows.</summary>
        protected override BaseExecutableStatusTabViewModel CreateItem(uint[] keyIds)
        {
            var main = MainViewModel.Instance;
            var report = main.ReportVMs.GetObjectModel(keyIds[0]);
            return report == null ? null : new BaseExecutableStatusTabViewModel(new ReportViewModel(main.ReportVMs, report, false));
        }

        protected override void SetStatus(BaseExecutableStatusTabViewModel item, MonitorStatusModel status) => item.StatusModel = status;

        public override string ToString() => Resources.REPORTS;
    }
}
