using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>Importing a Server Manager 2018 configuration from a folder (ServerManager2018ImportDocView, File menu).</summary>
    public class ServerManager2018ImportDocViewModel : DocumentViewModel
    {
        public ServerManager2018ImportDocViewModel() : base(null) { }

        /// <summary>The folder imported from, once picked.</summary>
        public string Path { get; private set; }

        /// <summary>Imports the configuration files of the folder into the service.</summary>
        public Task ExecuteAsync(string path)
        {
            Path = path;
            NotifyPropertyChanged(nameof(Path));
            return MainViewModel.Instance.ImportAsync(path);
        }

        public override string ToString() => Resources.IMPORT_SERVER_MANAGER_2018;
    }
}
