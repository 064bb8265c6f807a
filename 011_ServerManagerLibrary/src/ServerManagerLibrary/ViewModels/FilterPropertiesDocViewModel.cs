namespace ServerManagerLibrary
{
    /// <summary>The properties of a filter being edited: its settings, those of its kind included; a new one offers the kinds.</summary>
    public class FilterPropertiesDocViewModel : PropertiesDocViewModel<FilterModel>
    {
        /// <summary>Edits the model itself (a copy the caller made), as the properties dialog does.</summary>
        public FilterPropertiesDocViewModel(FilterModel model) : base(new FilterViewModel(MainViewModel.Instance.FilterVMs, model, false), model) { }

        public FilterPropertiesDocViewModel(FilterViewModel node) : base(node) { }

        protected override object CreateTypeModel(object type) => FilterModel.CreateTypeModel((FilterTypes)type);
    }
}
