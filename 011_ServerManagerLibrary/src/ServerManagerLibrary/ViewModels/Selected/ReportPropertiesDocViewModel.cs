using System.Collections.Generic;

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

        public override IEnumerable<object> AvailableTypes => TypesWith<ReportTypes>(BaseReportTypeModel.Create);

        public override object Type
        {
            get => Model.Type;
            set => ChangeType(() =>
            {
                Model.Type = (ReportTypes)value;
                Model.TypeModel = BaseReportTypeModel.Create(Model.Type);
            });
        }

        protected override void AddTabs()
        {
            TabVMs.Add(new GeneralTabViewModel(new[] { Model }));
            TabVMs.Add(new ModelFieldsTabViewModel(Resources.SETTINGS, new[] { Model.TypeModel }));
            TabVMs.Add(new ActionsTabViewModel(Model));
        }
    }
}
