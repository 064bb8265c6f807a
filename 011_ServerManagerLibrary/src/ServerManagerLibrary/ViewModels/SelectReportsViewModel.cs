namespace ServerManagerLibrary
{
    /// <summary>Picks the reports of an object being edited.</summary>
    public class SelectReportsViewModel : SelectObjectsViewModel<ReportViewModel>
    {
        public SelectReportsViewModel() : base(ExplorerObjectTypes.Report, true) { }
    }
}
