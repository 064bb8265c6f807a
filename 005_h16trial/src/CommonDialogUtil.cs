using System.Windows;
using Microsoft.Win32;

namespace ServerManager
{
    /// <summary>The console's file and folder dialogs; each returns null when cancelled.</summary>
    public static class CommonDialogUtil
    {
        /// <summary>Asks for an existing file, starting in the folder given.</summary>
        public static string Open(Window owner, string title, string filter, string initialDirectory, string fileName)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                InitialDirectory = initialDirectory,
                FileName = fileName ?? "",
                CheckFileExists = true
            };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        /// <summary>Asks for the file to save to, offering the name given.</summary>
        public static string SaveAs(Window owner, string title, string filter, string initialDirectory, string fileName)
        {
            var dialog = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                InitialDirectory = initialDirectory,
                FileName = fileName ?? ""
            };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        /// <summary>Asks for a folder, starting in the one given.</summary>
        public static string SelectFolder(Window owner, string selectedPath)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = selectedPath ?? "" })
            {
                var result = owner is System.Windows.Forms.IWin32Window win32 ? dialog.ShowDialog(win32) : dialog.ShowDialog();
                return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
