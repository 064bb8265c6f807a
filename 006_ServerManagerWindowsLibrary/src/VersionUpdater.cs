/*
 * Checks an online version manifest for a newer release of the installed product component, then
 * downloads and launches its installer. Construction starts the check on a background task.
 * Installed product codes in the registry pick which manifest element to read, and that element's
 * version is compared with the running assembly's version. A newer version is stored in cvi and is
 * either handed to the UI handler on the dispatcher thread, which may then call Download or
 * Cancel, or downloaded at once when there is no handler. Progress is published through
 * PercentComplete and PropertyChanged.
 */
using ServerManagerLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using XPlatformShared;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// This class checks for the latest version and downloads/installs it if the client/user desires.
    /// </summary>
    public class VersionUpdater : INotifyPropertyChanged
    {
        private const string WEB_DIRECTORY = "https://www.updates.example/downloads/";
        private const string VERSION_FILE = "Versions.xml";
        /// <summary>
        /// Manifest element names, one per product flavour; GetLatestVersionInfoAsync reads only
        /// the first element whose name matches the chosen key.
        /// </summary>
        private const string KEY = "sm22";
        private const string KEY_CONSOLE = "smConsole22";
        private const string KEY_AGENT = "smAgent22";
        /// <summary>
        /// Attribute names read from the chosen manifest element; number must have four
        /// dot-separated parts for any comparison to happen.
        /// </summary>
        private const string NUMBER_VALUE = "number";
        private const string SIZE_VALUE = "size";
        private const string FILE_VALUE = "file";
        private const string FILEX64_VALUE = "filex64";
        /// <summary>
        /// Each product code is appended to this uninstall path, and a DisplayVersion value under
        /// it counts as that product being installed.
        /// </summary>
        private const string REG_KEY = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string MSI_SERVICE = "{6303BB2A-C1E3-48DD-9AE1-427DE1030325}";
        private const string MSI_CONSOLE = "{EEE11D24-A73B-4F1C-91E3-ECB1953E644D}";
        private const string MSI_AGENT = "{2F5787C7-7746-4D59-ADF4-17574600AF36}";

        private readonly IBaseLogger logger;
        private readonly ProductComponents pc;
        private readonly bool calledByUser;
        private readonly bool isUI;
        private readonly Action<VersionUpdater> uiHandler;

        /// <summary>
        /// Written by the background check and read by DownloadAsync. It stays null when there is
        /// no newer version, so Download is only meaningful after the UI handler has received this
        /// instance.
        /// </summary>
        private CurrentVersionInfo cvi;
        private WebClient webClient;
        /// <summary>
        /// Set by Cancel so that a download ending after cancellation, by completion or by error,
        /// neither launches the installer nor shows an error.
        /// </summary>
        private bool cancelRequested;

        /// <summary>
        /// Gets or sets the percent complete.
        /// </summary>
        public int PercentComplete { get; set; }

        private readonly bool showMessage;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pc">The product component.</param>
        /// <param name="isUI">True if called by the UI.</param>
        /// <param name="calledByUser">True if called by the user.</param>
        /// <param name="uiHandler">The UI downloader handler.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="showMessage">True to show the message.</param>
        public VersionUpdater(ProductComponents pc, bool isUI, bool calledByUser, Action<VersionUpdater> uiHandler, IBaseLogger logger, bool showMessage = true)
        {
            this.pc = pc;
            this.calledByUser = calledByUser;
            this.isUI = isUI;
            this.logger = logger;
            this.uiHandler = uiHandler;
            this.showMessage = showMessage;

            // Fire-and-forget: the constructor returns before the check ends, and ExecuteAsync
            // catches its own exceptions because nothing awaits it.
            Task.Run(() => ExecuteAsync());
        }

        private async Task ExecuteAsync()
        {
            try
            {
                cvi = await GetLatestVersionInfoAsync();

                if (cvi != null)
                {
                    if (uiHandler != null)
                    {
                        // The check runs on a pool thread, so the handler is marshalled to the UI
                        // dispatcher. Its exceptions are displayed there and do not reach the
                        // outer catch.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                uiHandler(this);
                            }
                            catch (Exception ex)
                            {
                                Commands.DisplayException(ex);
                            }
                        }));
                    }
                    else
                    {
                        // With no handler the update is downloaded and launched without asking the
                        // user.
                        await DownloadAsync();
                    }
                }
                else if (calledByUser && showMessage)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Commands.DisplayInformation(Resources.UPDATE_CURRENT);
                    }));
                }
            }
            catch (Exception ex)
            {
                // This catch handles registry, manifest download, XML parsing, missing-element and
                // number-conversion failures. It always logs, but shows a message only for
                // user-requested checks.
                Log(ex);
                if (calledByUser && showMessage)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Commands.DisplayException(Resources.UPDATE_CURRENT_ERROR.AppendKvp(Resources.ERROR, ex.Message));
                    }));
                }
            }
        }

        /// <summary>
        /// Downloads the latest version.
        /// </summary>
        public void Download()
        {
            Task.Run(() => DownloadAsync());
        }

        /// <summary>
        /// Downloads the latest version.
        /// </summary>
        public async Task DownloadAsync()
        {
            var url = WEB_DIRECTORY + cvi.FileName;

            try
            {
                // A UI instance stores the installer in the per-user data folder; otherwise it
                // uses the machine-wide folder.
                var directoryPath = isUI ? CBPath.UserApplicationDataPath : CBPath.CommonApplicationDataPath;
                var fileName = directoryPath + "\\" + cvi.FileName;

                // Resolving both paths removes any ".." segments in the manifest's file name. If
                // the name was "..\x.exe", the full path lands in the parent folder, fails the
                // prefix test, and the exception below is logged by the outer catch.
                var fullDirectoryPath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(fileName).StartsWith(fullDirectoryPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(cvi.FileName);
                }

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var fi = new FileInfo(fileName);

                // A file left over from an earlier download of the same name is removed first.
                if (fi.Exists)
                {
                    fi.Delete();
                }

                // The client is stored in the field so Cancel can reach it while the transfer
                // runs.
                using (webClient = new WebClient())
                {
                    Log(Level.INFO, Resources.VERSION_UPDATER_DOWNLOADING.AppendKvp(Resources.URL, url));

                    webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    try
                    {
                        await webClient.DownloadFileTaskAsync(url, fileName);
                    }
                    finally
                    {
                        // The progress handler is detached in finally, so it is removed even when
                        // the download fails or is cancelled.
                        webClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
                    }

                    // A transfer that still finishes after Cancel is left on disk but is not
                    // launched.
                    if (cancelRequested)
                    {
                        return;
                    }

                    Log(Level.INFO, Resources.DOWNLOAD_COMPLETE);

                    if (uiHandler != null)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            Log(Level.INFO, Resources.VERSION_UPDATER_LAUNCHING.AppendKvp(Resources.FILE, fileName));
                            // The UI path starts the installer with only the no-restart argument
                            // and then shuts the application down.
                            Process.Start(new ProcessStartInfo(fileName, "-norestart"));
                            // shutdown the UI.
                            Application.Current.Shutdown();
                        }));
                    }
                    else
                    {
                        Log(Level.INFO, Resources.VERSION_UPDATER_LAUNCHING.AppendKvp(Resources.FILE, fileName));
                        // Without a UI handler the installer gets the longer argument set, and
                        // this process keeps running.
                        Process.Start(new ProcessStartInfo(fileName)
                        {
                            Arguments = "-q -norestart ISSILENT=1"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, Resources.VERSION_UPDATER_DOWNLOAD_ERROR.AppendKvps(new Dictionary<string, object>() { { Resources.ERROR, ex.Message }, { Resources.URL, url } }));
                // A cancelled transfer normally ends up here with an exception. It is logged, but
                // no error is shown.
                if (cancelRequested)
                {
                    return;
                }

                if (uiHandler != null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Commands.DisplayException(Resources.UPDATE_FAILED.AppendKvp(Resources.ERROR, ex.Message));
                    }));
                }
            }
        }

        /// <summary>
        /// Cancels the download.
        /// </summary>
        public void Cancel()
        {
            // The flag is set before CancelAsync so that the failing download already sees it when
            // it reaches its catch block.
            cancelRequested = true;
            webClient?.CancelAsync();
        }

        /// <summary>
        /// Call back for file download progress.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                // Exceptions thrown here, including those from PropertyChanged subscribers, are
                // swallowed so they do not escape into the WebClient progress callback.
                PercentComplete = e.ProgressPercentage;
                NotifyPropertyChanged("PercentComplete");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gets the latest version info.
        /// </summary>
        /// <returns>The latest version info.</returns>
        private async Task<CurrentVersionInfo> GetLatestVersionInfoAsync()
        {
            CurrentVersionInfo cvi = null;
            Log(Level.INFO, Resources.VERSION_UPDATER_CHECKING);

            // The registry is read through a management scope for the local host.
            var ms = WmiHelper.GetManagementScope(new HostModel(XPlatformShared.NetworkUtil.LocalHostName));

            string key = null;
            // Key choice: service requires the service product. Console prefers the service key
            // when the service is installed and falls back to the console key. Agent uses only the
            // agent product.
            switch (pc)
            {
                case ProductComponents.service:
                    if (GetInstalledVersion(ms, MSI_SERVICE) == null)
                    {
                        return null;
                    }
                    key = KEY;
                    break;

                case ProductComponents.console:
                    if (GetInstalledVersion(ms, MSI_SERVICE) != null)
                    {
                        key = KEY;
                    }
                    else if (GetInstalledVersion(ms, MSI_CONSOLE) != null)
                    {
                        key = KEY_CONSOLE;
                    }
                    break;

                case ProductComponents.agent:
                    if (GetInstalledVersion(ms, MSI_AGENT) != null)
                    {
                        key = KEY_AGENT;
                    }
                    break;

                default:
                    // An unrecognised component is reported as an exception and is logged by
                    // ExecuteAsync.
                    throw new KeyNotFoundException();
            }

            // When no matching product is installed, null is returned without fetching the
            // manifest.
            if (key == null)
            {
                return null;
            }

            byte[] bytes;
            using (var wc = new WebClient())
            {
                var uri = new Uri(WEB_DIRECTORY+ VERSION_FILE);
                bytes = await wc.DownloadDataTaskAsync(uri);
            }
             
            XmlDocument doc;
            using (var ms2 = new MemoryStream(bytes))
            {
                doc = new XmlDocument();
                doc.Load(ms2);
            }                               

            var nodes = doc.GetElementsByTagName(key);
            if (nodes.Count < 1)
            {
                throw new KeyNotFoundException(key);
            }

            var ht = new Hashtable();

            // All attributes of the first matching element are copied into a table. A missing
            // attribute then reads as null, and Convert.ToInt32(null) gives 0 for size.
            for (int i = 0; i < nodes[0].Attributes.Count; i++)
            {
                ht.Add(nodes[0].Attributes[i].Name, nodes[0].Attributes[i].Value);
            }

            var currentVersion = (string)ht[NUMBER_VALUE];
            // A non-numeric part makes Convert.ToInt32 throw below, and the exception reaches the
            // ExecuteAsync catch.
            var nums = currentVersion.Split('.');

            // The comparison uses the executing assembly's version; the registry only chose which
            // manifest element to read.
            var installedVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var nums2 = installedVersion.Split('.');

            Log(Level.INFO, $"{Resources.VERSION_UPDATER_INSTALLED_VERSION}: {installedVersion}  {Resources.VERSION_UPDATER_LATEST_VERSION}: {currentVersion}");

            if (nums.Length == 4 && nums2.Length == 4)
                for (int i = 0; i < 4; i++)
                {
                    if (Convert.ToInt32(nums[i]) > Convert.ToInt32(nums2[i]))
                    {
                        cvi = new CurrentVersionInfo()
                        {
                            Number = currentVersion,
                            Size = Convert.ToInt32(ht[SIZE_VALUE]),
                            X86FileName = (string)ht[FILE_VALUE]
                        };
                        if (ht.ContainsKey(FILEX64_VALUE))
                        {
                            cvi.X64FileName = (string)ht[FILEX64_VALUE];
                        }
                        break;
                    }
                    else if (Convert.ToInt32(nums[i]) < Convert.ToInt32(nums2[i]))
                    {
                        break;
                    }
                }

            return cvi;
        }

        /// <summary>
        /// Gets the installed version.
        /// </summary>
        /// <param name="ms">The management scope.</param>
        /// <param name="key">The key.</param>
        /// <returns>The installed version.</returns>
        private static string GetInstalledVersion(System.Management.ManagementScope ms, string key)
        {
            try
            {
                key = REG_KEY + key;
                // Only KeyNotFoundException is mapped to null (not installed); any other failure
                // propagates to the caller.
                return RegistryHelper.GetValue(ms, key, new RegistryAttributeModel("DisplayVersion", RegistryValueKind.REG_SZ)).ToString();
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Event handler to deal with INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Used for INotifyPropertyChanged
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Log(Exception ex)
        {
            // Exceptions are logged at error level with the stack trace, using the same prefix as
            // the other overload.
            logger.Log(Level.ERROR, "[VersionUpdater] " + ex.Message + "\r\n" + ex.StackTrace);
        }

        private void Log(Level level, string message)
        {
            logger.Log(level, "[VersionUpdater] " + message);
        }
    }
}
