using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    /// <summary>
    /// The properties of an object edited in a dialog (a filter, an action): its properties
    /// document; OK keeps the changes. The property views of the documents are not built yet
    /// (issue 16), so the document shows as its name.
    /// </summary>
    public class ObjectPropertiesWindowEx : OkCancelWindow
    {
        public ObjectPropertiesWindowEx(BaseViewModel vm) : base(vm.ToString(), new ContentControl { Content = vm, MinWidth = 300, MinHeight = 100 })
        {
            VM = vm;
            DataContext = vm;
        }

        public BaseViewModel VM { get; }

        protected override bool Accept()
        {
            return true;
        }
    }
}
