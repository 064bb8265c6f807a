namespace ServerManagerLibrary
{
    /// <summary>A view model the console's template selectors pick a view for (TemplateTestPropertiesSelector); it has no members of its own yet.</summary>
    public class DNSBLMonitorTabViewModel : BaseViewModel
    {
    }
}
