using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Base of the view models: change notification for the bindings of the views. It holds no
    /// WPF type, so the library stays free of WPF.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged, IBaseViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isWaitingForResult;

        /// <summary>True while a request to the service runs; the view shows it busy and ignores repeats.</summary>
        public bool IsWaitingForResult
        {
            get => isWaitingForResult;
            set
            {
                isWaitingForResult = value;
                NotifyPropertyChanged();
            }
        }

        private bool isFocused;

        /// <summary>True while the item is the selected one of a grid that has the keyboard focus.</summary>
        public bool IsFocused
        {
            get => isFocused;
            set
            {
                isFocused = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The values of a grid row by column index: the grids' columns sort on Values[i] (BaseDataGrid).</summary>
        public object[] Values { get; set; }

        private bool isExpanded;

        /// <summary>True while the item's children are shown (a node of a tree).</summary>
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                NotifyPropertyChanged();
            }
        }

        private bool isSelected;

        /// <summary>True while the item is selected in the grid or tree that shows it.</summary>
        public virtual bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>True once the view showing this view model has loaded it.</summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Called by the view once it has loaded (the console's views and dock panes); from then on
        /// changes the user makes count as edits.
        /// </summary>
        public virtual void InitializationComplete()
        {
            IsInitialized = true;
        }
    }
}
