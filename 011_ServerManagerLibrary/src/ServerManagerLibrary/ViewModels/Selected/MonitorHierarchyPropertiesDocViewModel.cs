namespace ServerManagerLibrary
{
    /// <summary>A properties document (PropertiesDocView) the console's template selectors pick a view for (HelpContainerTemplateSelector, PropertiesDocSelector); it has no members of its own yet.</summary>
    public class MonitorHierarchyPropertiesDocViewModel : PropertiesDocViewModel
    {
    }
}
