namespace ServerManagerLibrary
{
    /// <summary>A server reached directly over TCP: its host and port.</summary>
    public class ClientConnectionViewModel : BaseViewModel
    {
        public ClientConnectionViewModel(IpcServerModel model)
        {
            Model = model;
        }

        public IpcServerModel Model { get; }
    }
}
