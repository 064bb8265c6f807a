/*
 * Lets a sort definition be edited in place: each setter writes straight into the wrapped
 * ColumnDescriptionEx before raising its change notice, so the model holds every edit as it is
 * made.
 */
using System.ComponentModel;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>A column a table is sorted by, and the direction (SortByDefinitionControl).</summary>
    public class SortByViewModel : BaseViewModel
    {
        public SortByViewModel(ColumnDescriptionEx model)
        {
            // The reference is kept, not copied, so anything else holding this model sees the same
            // edits.
            Model = model;
        }

        public ColumnDescriptionEx Model { get; }

        public string Key
        {
            get => Model.Key;
            set
            {
                Model.Key = value;
                NotifyPropertyChanged();
            }
        }

        public string ColumnName
        {
            get => Model.ColumnName;
            set
            {
                Model.ColumnName = value;
                NotifyPropertyChanged();
            }
        }

        public ListSortDirection SortDirection
        {
            get => Model.SortDirection;
            set
            {
                Model.SortDirection = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// A list of these shows each column's name.
        /// </summary>
        public override string ToString() => ColumnName;
    }
}
