namespace ServerManagerLibrary.Legacy
{
    /// <summary>The Server Manager 2018 document (ServerManager2018DocView): the import of a 2018 configuration, and whether to offer it at start-up.</summary>
    public class ServerManager2018DocViewModel : DocumentViewModel
    {
        public ServerManager2018DocViewModel() : base(null) { }

        public override string ToString() => Resources.IMPORT_SERVER_MANAGER_2018;
    }
}
