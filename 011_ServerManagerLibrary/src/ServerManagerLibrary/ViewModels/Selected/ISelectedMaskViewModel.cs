namespace ServerManagerLibrary
{
    /// <summary>A kind of view model the console's template selectors test for (HelpContainerTemplateSelector); it adds no members of its own yet.</summary>
    public interface ISelectedMaskViewModel
    {
    }
}
