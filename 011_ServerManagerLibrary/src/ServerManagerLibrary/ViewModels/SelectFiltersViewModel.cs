namespace ServerManagerLibrary
{
    /// <summary>Picks the filters of an object being edited.</summary>
    public class SelectFiltersViewModel : SelectObjectsViewModel<FilterViewModel>
    {
        public SelectFiltersViewModel() : base(ExplorerObjectTypes.FilterGroup, true) { }
    }
}
