namespace ServerManagerLibrary
{
    /// <summary>A tab shown in the help container (TabItemSelector's HelpContainerControlTemplate), whose HelpContainerTemplateSelector picks its view.</summary>
    public interface IHelpTopic
    {
    }
}
