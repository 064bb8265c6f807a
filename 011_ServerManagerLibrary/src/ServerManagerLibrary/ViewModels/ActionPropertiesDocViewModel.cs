namespace ServerManagerLibrary
{
    /// <summary>The properties document of a action being edited.</summary>
    public class ActionPropertiesDocViewModel : BaseViewModel
    {
        public ActionPropertiesDocViewModel(ActionModel model)
        {
            Model = model;
        }

        public ActionModel Model { get; }

        public override string ToString() => Model.Name;
    }
}
