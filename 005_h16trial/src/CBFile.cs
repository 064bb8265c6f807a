using System;
using System.IO;
using XPlatformShared.IO;
using System.Windows.Controls;
using System.Windows;

namespace ServerManager
{
    public static class CBFile
    {
        /// <summary>
        /// Shows an open or save dialog and starts in the folder of an existing file when one is
        /// given.
        /// </summary>
        public static string GetFileName(UserControl sender, string title, string initialDirectory, string fileName, string filter, bool isOpenDialog)
        {
            try
            {
                // Any failure reading the path leaves the given initial directory unchanged.
                if (!String.IsNullOrEmpty(fileName))
                {
                    FileInfo fi = new FileInfo(fileName);
                    if (fi.Exists)
                        initialDirectory = fi.Directory.FullName;
                }
            }
            catch (Exception)
            {
            }

            if (!isOpenDialog)
                return CommonDialogUtil.SaveAs(Window.GetWindow(sender), title, filter, initialDirectory, fileName);
            else
                return CommonDialogUtil.Open(Window.GetWindow(sender), title, filter, initialDirectory, fileName);
        }
    }
}
