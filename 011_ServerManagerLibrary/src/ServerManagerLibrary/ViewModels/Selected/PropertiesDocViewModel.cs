namespace ServerManagerLibrary
{
    /// <summary>
    /// A properties document: DocumentItemTemplateSelector shows it in PropertiesDocView, whose
    /// PropertiesDocSelector picks the view of its kind (host, template, report, schedule, ...).
    /// </summary>
    public class PropertiesDocViewModel : BaseViewModel
    {
    }
}
