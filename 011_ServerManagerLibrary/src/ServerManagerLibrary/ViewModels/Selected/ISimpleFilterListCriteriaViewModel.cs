namespace ServerManagerLibrary
{
    /// <summary>A kind of view model the console's template selectors test for (SimpleFilterCriteriaTemplateSelector); it adds no members of its own yet.</summary>
    public interface ISimpleFilterListCriteriaViewModel
    {
    }
}
