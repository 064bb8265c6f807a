/*
 * Wraps a ColumnModel so a column editor can bind to its key, name, data type and enabled flag.
 * Each setter writes straight into the wrapped model and then raises change notification for that
 * property, so edits land in the model with no separate save step.
 */
using XPlatformShared.Data;

namespace ServerManagerLibrary
{
    /// <summary>A column of a column definition (ColumnsGenericDefinitionControl, RegExColumnsDefinitionControl).</summary>
    public class ColumnViewModel : BaseViewModel
    {
        public ColumnViewModel(ColumnModel model)
        {
            // The same model object is kept, so ColumnsViewModelEx.Changed, which rebuilds the
            // column list from each vm.Model, sees every edit made here.
            Model = model;
        }

        public ColumnModel Model { get; }

        /// <summary>The regular expression group (or field) the column is filled from.</summary>
        public string Key
        {
            get => Model.Key;
            set
            {
                Model.Key = value;
                NotifyPropertyChanged();
            }
        }

        public string Name
        {
            get => Model.Name;
            set
            {
                Model.Name = value;
                NotifyPropertyChanged();
            }
        }

        public DataTableDataTypes DataType
        {
            get => Model.DataType;
            set
            {
                Model.DataType = value;
                NotifyPropertyChanged();
            }
        }

        public bool Enabled
        {
            get => Model.Enabled;
            set
            {
                Model.Enabled = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the model's name as it stands, so a column with a null name shows as null.
        /// </summary>
        public override string ToString() => Name;
    }
}
