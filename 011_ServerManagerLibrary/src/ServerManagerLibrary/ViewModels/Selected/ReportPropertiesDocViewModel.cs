namespace ServerManagerLibrary
{
    /// <summary>A report's properties (PropertiesDocSelector shows a new one with its type to pick): general, the settings of its type and its actions.</summary>
    public class ReportPropertiesDocViewModel : PropertiesDocViewModel<ReportModel>
    {
        public ReportPropertiesDocViewModel(ReportViewModel node) : base(node)
        {
            IsNew = Model.IsNew;
        }

        /// <summary>True while the object is being created (not yet saved): the selector then shows the new-object view.</summary>
        public bool IsNew { get; set; }

        protected override object CreateTypeModel(object type) => BaseReportTypeModel.Create((ReportTypes)type);

        protected override void AddTabs()
        {
            TabVMs.Add(new GeneralTabViewModel(new[] { Model }));
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.SETTINGS, new[] { Model.TypeModel }));
            TabVMs.Add(new ActionsTabViewModel(Model));
        }
    }
}
