using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Base of the view models: change notification for the bindings of the views. It holds no
    /// WPF type, so the library stays free of WPF.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
