/*
 * Runs a dialog where the user confirms save-as options, asks an ISaveAs view model to produce the
 * file, and writes the returned contents beside the original file. OK subscribes to save-as events
 * and starts the request, keeping the subscription and task ids. The completion event is posted to
 * the main view model's context and handled by OnComplete. OnComplete checks the returned file
 * name, applies the chosen save option, writes the bytes and can open the matching extracted file.
 * Unloading the window unsubscribes and cancels any request whose id is still recorded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using ServerManagerLibrary;
using XPlatformShared.IO;
using XPlatformShared.Protocols;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SaveAsOptionsWindow.xaml
    /// </summary>
    public partial class SaveAsOptionsWindow : Window
    {
        #region Variables
        /// <summary>
        /// SaveAsOptions
        /// </summary>
        public SaveAsOptionsViewModel OptionsVM { get; private set; }
        private readonly ISaveAs vm;
        /// <summary>
        /// Zero means no live subscription; SaveAs sets it and DisposeAsync clears it.
        /// </summary>
        private uint subscriptionId;
        /// <summary>
        /// Zero means no outstanding request; DisposeAsync cancels it only while it is non-zero.
        /// </summary>
        private int taskId;

        #endregion

        #region Constructors, Destructor, et. al.
        /// <summary>
        /// Constructor
        /// </summary>
        public SaveAsOptionsWindow(ISaveAs vm, SaveAsOptionsViewModel optionsVM)
        {
            InitializeComponent();

            Unloaded += Window_Unloaded;

            Title = ServerManagerLibrary.Resources.SAVE_AS_TITLE;

            this.vm = vm;
            OptionsVM = optionsVM;
            // The window itself is the binding source, so XAML reaches the options through the
            // OptionsVM property.
            DataContext = this;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // The Unloaded handler cannot await, so cleanup runs detached.
            DisposeAsync().FireAndForget();
        }

        private async Task DisposeAsync()
        {
            // Each id is reset after use, so a second call does nothing for that step.
            if (subscriptionId > 0)
            {
                // Unsubscribe
                await MainViewModel.Instance.UnSubscribeFromSaveAs(subscriptionId);
                subscriptionId = 0;
            }
            // Cancel the request
            if (taskId > 0)
            {
                await MainViewModel.Instance.CancelSaveAsSummaryReport(taskId);
                taskId = 0;
            }
        }

        #endregion

        #region Event Handlers
        // Event fired when the OK button is pressed
        private void OK(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is an async operation
                SaveAs().FireAndForget();
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private async Task SaveAs()
        {
            // Are we busy?
            if (OptionsVM.IsWaitingForResult)
                return;

            // This is set before the first await, so a second OK click returns at the busy check
            // above.
            OptionsVM.IsWaitingForResult = true;

            try
            {
                // Subscribe to EventTriggered events
                subscriptionId = await MainViewModel.Instance.SubscribeToSaveAs(OnEventTriggered);

                // Ask the VM to perform the save as
                taskId = await vm.SaveAs(OptionsVM.Name);
            }
            catch (Exception ex)
            {
                Commands.DisplayException(ex);

                // This flag is cleared only on failure; on success it stays set until OnComplete
                // finishes.
                OptionsVM.IsWaitingForResult = false;
            }
        }

        // Event fired when the Cancel button is pressed
        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnEventTriggered(ObjectInterfaceDefinition oid, Event e, object[] parameters)
        {
            // The completion callback runs inside Post on the main view model's context rather
            // than on the caller's thread.
            MainViewModel.Instance.Context.Post(x =>
            {
                OnComplete((SaveAsModel)parameters[0]);
            }, null);
        }

        private void OnComplete(SaveAsModel saveAsModel)
        {
            try
            {
                // Check for an error
                if (!string.IsNullOrEmpty(saveAsModel.Error))
                    throw new Exception(saveAsModel.Error);

                FileInfo fi = new FileInfo(OptionsVM.Path);
                // Build the destination path
                string directory = fi.Directory.FullName;
                // GetFullPath resolves segments such as "..", so a name like "..\x.txt" becomes a
                // path outside the folder and the check below rejects it.
                string newpath = Path.GetFullPath(Path.Combine(directory, saveAsModel.FileName));
                if (!IsInsideDirectory(newpath, directory))
                    throw new Exception("The file name is outside the destination folder: " + saveAsModel.FileName);

                // Delete the old file
                if (OptionsVM.SaveOptions != SaveOptions.Backup)
                    XFile.Delete(newpath);
                // Except for Backup, any existing file at the new path has already been deleted.
                // Backup deletes it only after the original has been backed up.
                switch (OptionsVM.SaveOptions)
                {
                    case SaveOptions.Overwrite:
                        // Delete the original file
                        XFile.Delete(OptionsVM.Path);
                        File.WriteAllBytes(newpath, saveAsModel.Contents);
                        break;
                    case SaveOptions.Backup:
                        // Backup original file
                        XFile.BackupPreviousFile(OptionsVM.Path);
                        XFile.Delete(newpath);
                        File.WriteAllBytes(newpath, saveAsModel.Contents);
                        break;
                    case SaveOptions.InsertPre:
                        throw new NotImplementedException();
                }

                // Open the file if this option is selected
                foreach (string f in XFile.DecompressFiles(newpath))
                {
                    // Only an extracted file whose name matches the original file's name is
                    // opened, and only when Open is set.
                    FileInfo fiDestination = new FileInfo(f);
                    if (fiDestination.Name == fi.Name)
                    {
                        if (OptionsVM.Open)
                            // Open the file
                            Process.Start(fiDestination.FullName);
                    }
                }

                // We're done
                OptionsVM.IsWaitingForResult = false;
                // Setting DialogResult closes the dialog, which raises Unloaded and triggers the
                // cleanup in DisposeAsync.
                DialogResult = true;
            }
            catch (Exception ex) { Commands.DisplayException(ex); }
        }

        private static bool IsInsideDirectory(string path, string directory)
        {
            // The trailing separator stops prefix matches on sibling folders. For example, with
            // directory "C:\out", the path "C:\outside\a" fails to match "C:\out\".
            string root = directory.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? directory
                : directory + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
