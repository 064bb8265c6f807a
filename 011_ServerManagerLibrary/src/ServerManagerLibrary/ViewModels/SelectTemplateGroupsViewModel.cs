namespace ServerManagerLibrary
{
    /// <summary>Picks the template groups of an object being edited.</summary>
    public class SelectTemplateGroupsViewModel : SelectObjectsViewModel<TemplateGroupViewModel>
    {
        public SelectTemplateGroupsViewModel() : base(ExplorerObjectTypes.TemplateGroup, true) { }
    }
}
