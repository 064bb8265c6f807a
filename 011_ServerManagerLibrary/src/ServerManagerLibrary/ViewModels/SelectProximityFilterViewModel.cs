namespace ServerManagerLibrary
{
    /// <summary>Picks the filter of the entries near a match (proximity) of a log template.</summary>
    public class SelectProximityFilterViewModel : SelectFilterViewModel
    {
        public SelectProximityFilterViewModel(FilterTypes filterType) : base(filterType) { }
    }
}
