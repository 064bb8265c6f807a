using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>The properties of an action being edited: its settings, those of its kind included; a new one offers the kinds.</summary>
    public class ActionPropertiesDocViewModel : PropertiesDocViewModel<ActionModel>
    {
        /// <summary>Edits the model itself (a copy the caller made), as the properties dialog does.</summary>
        public ActionPropertiesDocViewModel(ActionModel model) : base(new ActionViewModel(MainViewModel.Instance.ActionVMs, model, false), model) { }

        public ActionPropertiesDocViewModel(ActionViewModel node) : base(node) { }

        public override IEnumerable<object> AvailableTypes => TypesWith<ActionTypes>(ActionModel.CreateTypeModel);

        public override object Type
        {
            get => Model.Type;
            set => ChangeType(() =>
            {
                Model.Type = (ActionTypes)value;
                Model.TypeModel = ActionModel.CreateTypeModel(Model.Type);
            });
        }
    }
}
