namespace ServerManagerLibrary
{
    /// <summary>Picks the report groups of an object being edited.</summary>
    public class SelectReportGroupsViewModel : SelectObjectsViewModel<ReportGroupViewModel>
    {
        public SelectReportGroupsViewModel() : base(ExplorerObjectTypes.ReportGroup, true) { }
    }
}
