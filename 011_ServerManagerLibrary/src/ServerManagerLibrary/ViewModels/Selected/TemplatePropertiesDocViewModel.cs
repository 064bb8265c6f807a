namespace ServerManagerLibrary
{
    /// <summary>A properties document (PropertiesDocView) the console's template selectors pick a view for (PropertiesDocSelector).</summary>
    public class TemplatePropertiesDocViewModel : PropertiesDocViewModel
    {
        /// <summary>True while the object is being created (not yet saved): the selector then shows the new-object view.</summary>
        public bool IsNew { get; set; }
    }
}
