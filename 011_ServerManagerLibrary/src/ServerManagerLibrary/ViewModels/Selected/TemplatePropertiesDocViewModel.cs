namespace ServerManagerLibrary
{
    /// <summary>
    /// A template's properties (PropertiesDocSelector shows a new one with its type to pick): general,
    /// the settings of its type (a CPU monitor's tab, an SSH monitor's script test too) and its actions.
    /// </summary>
    public class TemplatePropertiesDocViewModel : PropertiesDocViewModel<TemplateModel>
    {
        public TemplatePropertiesDocViewModel(TemplateViewModel node) : base(node)
        {
            IsNew = Model.IsNew;
        }

        /// <summary>True while the object is being created (not yet saved): the selector then shows the new-object view.</summary>
        public bool IsNew { get; set; }

        protected override object CreateTypeModel(object type) => TemplateModel.CreateTypeModel((TemplateTypes)type);

        protected override void AddTabs()
        {
            if (Model.TypeModel == null)
                Model.TypeModel = TemplateModel.CreateTypeModel(Model.Type);
            TabVMs.Add(new GeneralTabViewModel(new[] { Model }));
            if (Model.TypeModel is CpuMonitorModel cpu)
                TabVMs.Add(new CpuPropertiesTabViewModel(new[] { cpu }));
            else
                TabVMs.Add(new ModelFieldsTabViewModel(Resources.SETTINGS, new[] { Model.TypeModel }));
            if (Model.TypeModel is SshMonitorModel)
                TabVMs.Add(new SshMonitorTabViewModel(Model));
            TabVMs.Add(new ActionsTabViewModel(Model));
        }
    }
}
