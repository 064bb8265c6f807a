namespace ServerManagerLibrary
{
    /// <summary>Picks the filter of a log template; a new one is made of the template's kind of filter.</summary>
    public class SelectFilterViewModel : SelectObjectsViewModel<FilterViewModel>
    {
        public SelectFilterViewModel(FilterTypes filterType) : base(ExplorerObjectTypes.FilterGroup, false)
        {
            FilterType = filterType;
        }

        public FilterTypes FilterType { get; }
    }
}
