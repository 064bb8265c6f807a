namespace ServerManagerLibrary
{
    /// <summary>A properties document (PropertiesDocView) the console's template selectors pick a view for (PropertiesDocSelector); it has no members of its own yet.</summary>
    public class SchedulePropertiesDocViewModel : PropertiesDocViewModel
    {
    }
}
