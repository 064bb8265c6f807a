using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>The properties of a filter being edited: its settings, those of its kind included; a new one offers the kinds.</summary>
    public class FilterPropertiesDocViewModel : PropertiesDocViewModel<FilterModel>
    {
        /// <summary>Edits the model itself (a copy the caller made), as the properties dialog does.</summary>
        public FilterPropertiesDocViewModel(FilterModel model) : base(new FilterViewModel(MainViewModel.Instance.FilterVMs, model, false), model) { }

        public FilterPropertiesDocViewModel(FilterViewModel node) : base(node) { }

        public override IEnumerable<object> AvailableTypes => TypesWith<FilterTypes>(FilterModel.CreateTypeModel);

        public override object Type
        {
            get => Model.Type;
            set => ChangeType(() =>
            {
                Model.Type = (FilterTypes)value;
                Model.TypeModel = FilterModel.CreateTypeModel(Model.Type);
            });
        }
    }
}
