using System;
using System.IO;
using System.Threading.Tasks;
using XPlatformShared.IO;

namespace ServerManagerLibrary
{
    /// <summary>Importing a Server Manager 2018 configuration from a folder (ServerManager2018ImportDocView, File menu).</summary>
    public class ServerManager2018ImportDocViewModel : DocumentViewModel
    {
        public ServerManager2018ImportDocViewModel() : base(null) { }

        /// <summary>The folder imported from, once picked.</summary>
        public string Path { get; private set; }

        /// <summary>Imports the configuration files of the folder into the service: they are sent as one zip, which the service upgrades.</summary>
        public async Task ExecuteAsync(string path)
        {
            Path = path;
            NotifyPropertyChanged(nameof(Path));
            var zip = XFile.Compress(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N")), Directory.GetFiles(path));
            try
            {
                await MainViewModel.Instance.ImportAsync(zip);
            }
            finally
            {
                File.Delete(zip);
            }
        }

        public override string ToString() => Resources.IMPORT_SERVER_MANAGER_2018;
    }
}
