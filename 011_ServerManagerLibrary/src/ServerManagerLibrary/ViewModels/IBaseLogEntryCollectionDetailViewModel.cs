using System.ComponentModel;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A log view whose grid can hide repeated entries (BaseLogDataGrid keeps the choice in the user's
    /// settings) and make a filter of the selected entries.
    /// </summary>
    public interface IBaseLogEntryCollectionDetailViewModel : INotifyPropertyChanged
    {
        bool IsHideDuplicatesSupported { get; }

        bool IsHideDuplicatesEnabled { get; set; }

        /// <summary>Sets the starting value from the user's settings.</summary>
        void SetInitialHideDuplicatesValue(bool value);

        void FilterSelectedEntries();
    }
}
