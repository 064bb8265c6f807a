namespace ServerManagerLibrary
{
    /// <summary>Picks the templates of an object being edited.</summary>
    public class SelectTemplatesViewModel : SelectObjectsViewModel<TemplateViewModel>
    {
        public SelectTemplatesViewModel() : base(ExplorerObjectTypes.Template, true) { }
    }
}
