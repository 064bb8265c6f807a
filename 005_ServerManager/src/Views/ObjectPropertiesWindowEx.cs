using System.Threading.Tasks;
using ServerManagerLibrary;

namespace ServerManager.Views
{
    /// <summary>
    /// The properties of an object edited in a dialog (a filter, an action): its properties
    /// document in its view; OK stores it through the service and closes once that is done.
    /// </summary>
    public class ObjectPropertiesWindowEx : OkCancelWindow
    {
        public ObjectPropertiesWindowEx(BaseViewModel vm) : base(vm.ToString(), new PropertiesDocView { DataContext = vm, MinWidth = 400, MinHeight = 300 })
        {
            VM = vm;
            DataContext = vm;
        }

        public BaseViewModel VM { get; }

        protected override bool Accept()
        {
            SaveAsync().FireAndForget();
            return false;
        }

        private async Task SaveAsync()
        {
            await ((IObjectViewModel)VM).Save(true);
            DialogResult = true;
        }
    }
}
