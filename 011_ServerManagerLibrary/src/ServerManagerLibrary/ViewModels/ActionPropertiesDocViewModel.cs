namespace ServerManagerLibrary
{
    /// <summary>The properties of an action being edited: its settings, those of its kind included; a new one offers the kinds.</summary>
    public class ActionPropertiesDocViewModel : PropertiesDocViewModel<ActionModel>
    {
        /// <summary>Edits the model itself (a copy the caller made), as the properties dialog does.</summary>
        public ActionPropertiesDocViewModel(ActionModel model) : base(new ActionViewModel(MainViewModel.Instance.ActionVMs, model, false), model) { }

        public ActionPropertiesDocViewModel(ActionViewModel node) : base(node) { }

        protected override object CreateTypeModel(object type) => ActionModel.CreateTypeModel((ActionTypes)type);
    }
}
