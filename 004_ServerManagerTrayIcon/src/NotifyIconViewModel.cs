using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;

namespace ServerManagerTrayIcon
{
    /// <summary>
    /// What the notify-icon controls show: the status text, the current message, and the size the
    /// controls measure for it.
    /// </summary>
    public class NotifyIconViewModel : BaseViewModel
    {
        private string toolTipText;
        // NaN (automatic size) until a control has measured its text.
        private double width = double.NaN;
        private double height = double.NaN;
        private MessageViewModel currentVM;

        public string ToolTipText
        {
            get { return toolTipText; }
            set { toolTipText = value; NotifyPropertyChanged(); }
        }

        public double Width
        {
            get { return width; }
            set { width = value; NotifyPropertyChanged(); }
        }

        public double Height
        {
            get { return height; }
            set { height = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The message last received; the tray popup shows it again.
        /// </summary>
        public MessageViewModel CurrentVM
        {
            get { return currentVM; }
            set { currentVM = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Starts the management console from the install folder and closes the window the clicked
        /// control is shown in.
        /// </summary>
        public void Open(UserControl control)
        {
            Process.Start(Path.Combine(CBPath.InstallDirectory, "ServerManager.exe"));
            Window.GetWindow(control)?.Close();
        }
    }
}
