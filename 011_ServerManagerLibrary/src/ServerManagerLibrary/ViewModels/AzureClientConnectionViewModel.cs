namespace ServerManagerLibrary
{
    /// <summary>A server reached through an Azure relay.</summary>
    public class AzureClientConnectionViewModel : BaseViewModel
    {
        public AzureClientConnectionViewModel(IpcServerModel model)
        {
            Model = model;
        }

        public IpcServerModel Model { get; }
    }
}
