using System.Collections.Generic;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A drop-down choice of one of several kinds (ComboBoxEx, the combo-box cells of BaseDataGrid):
    /// the kinds offered and the id of the chosen one.
    /// </summary>
    public class SelectPolymorphicTypeViewModel : BaseViewModel
    {
        private IEnumerable<PolymorphicTypeViewModel> availableItems = new PolymorphicTypeViewModel[0];
        private int selectedId;

        /// <summary>The kinds offered; ComboBoxEx sizes itself to the widest name when they are replaced.</summary>
        public IEnumerable<PolymorphicTypeViewModel> AvailableItems
        {
            get => availableItems;
            set
            {
                availableItems = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The id of the chosen kind.</summary>
        public int SelectedId
        {
            get => selectedId;
            set
            {
                selectedId = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>One kind offered by a SelectPolymorphicTypeViewModel.</summary>
    public class PolymorphicTypeViewModel : BaseViewModel
    {
        public PolymorphicTypeViewModel(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }
    }
}
