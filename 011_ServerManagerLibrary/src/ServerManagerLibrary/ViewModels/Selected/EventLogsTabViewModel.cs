namespace ServerManagerLibrary
{
    /// <summary>A view model the console's template selectors pick a view for (HelpContainerTemplateSelector); it has no members of its own yet.</summary>
    public class EventLogsTabViewModel : BaseViewModel
    {
    }
}
