namespace ServerManagerLibrary
{
    /// <summary>A view model the console's template selectors pick a view for (TabItemSelector); it has no members of its own yet.</summary>
    public class DnsBlDetailTabViewModel : BaseViewModel
    {
    }
}
