namespace ServerManagerLibrary
{
    /// <summary>Picks the retention templates of a consolidation.</summary>
    public class SelectLogRetentionsViewModel : SelectObjectsViewModel<TemplateViewModel>
    {
        public SelectLogRetentionsViewModel() : base(ExplorerObjectTypes.Template, true) { }
    }
}
