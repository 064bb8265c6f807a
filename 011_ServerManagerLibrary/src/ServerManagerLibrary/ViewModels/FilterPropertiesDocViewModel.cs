namespace ServerManagerLibrary
{
    /// <summary>The properties document of a filter being edited.</summary>
    public class FilterPropertiesDocViewModel : BaseViewModel
    {
        public FilterPropertiesDocViewModel(FilterModel model)
        {
            Model = model;
        }

        public FilterModel Model { get; }

        public override string ToString() => Model.Name;
    }
}
