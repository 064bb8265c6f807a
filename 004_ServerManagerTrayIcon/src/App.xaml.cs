using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ServerManagerLibrary;
using XPlatformShared;
using Forms = System.Windows.Forms;

namespace ServerManagerTrayIcon
{
    /// <summary>
    /// The tray icon program: an icon in the notification area, connected to the tray-icon object
    /// of each server in the user's list. A desktop action shows its message in a CBNotifyIconEx
    /// balloon, a plain status in a CBNotifyIcon balloon, a sound action plays; a click on the icon
    /// shows the last message again in the tray popup.
    /// </summary>
    public partial class App : Application
    {
        public static App Instance { get; private set; }

        private Logger logger;
        private readonly NotifyIconViewModel viewModel = new NotifyIconViewModel();
        private readonly List<ConnectionData> connections = new List<ConnectionData>();
        private Forms.NotifyIcon notifyIcon;
        private Window balloon;
        private Window trayPopup;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Instance = this;
            logger = FileLogger.CreateInstance("Server Manager Tray Icon", Path.Combine(CBPath.UserApplicationDataPath, "TrayIcon.log"), 1);

            notifyIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Information,
                Text = AboutViewModel.ProductName,
                ContextMenu = new Forms.ContextMenu(new[] { new Forms.MenuItem("Exit", (s, a) => Shutdown()) }),
                Visible = true
            };
            notifyIcon.MouseClick += NotifyIcon_MouseClick;

            Task.Run(ConnectAsync);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            notifyIcon.Dispose();
            lock (connections)
            {
                foreach (var cd in connections)
                {
                    cd.Client.Close();
                }
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Connects to each server, subscribes to its tray-icon object and shows its current
        /// status as the icon's text. A server that cannot be reached is logged and skipped.
        /// </summary>
        private async Task ConnectAsync()
        {
            var client = new TrayIconClient(logger);
            foreach (var model in TrayIconClient.GetServers())
            {
                try
                {
                    var cd = client.Connect(model);
                    lock (connections)
                    {
                        connections.Add(cd);
                    }
                    await client.SubscribeAsync(cd, OnMessage, OnStatus, OnSound);
                    var status = await client.GetGlobalStatusAsync(cd);
                    Dispatcher.Invoke(() => SetStatus(status));
                }
                catch (Exception ex)
                {
                    logger.Log(Level.Error, $"{ServerManagerLibrary.Resources.HOST}: {model.Host}  {ex.Message}");
                }
            }
        }

        private void OnMessage(MessageViewModel message)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                viewModel.CurrentVM = message;
                ShowBalloon(new CBNotifyIconEx());
            }));
        }

        private void OnStatus(GlobalStatus status)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetStatus(status);
                ShowBalloon(new CBNotifyIcon());
            }));
        }

        private void OnSound(byte[] bytes)
        {
            new SoundPlayer(new MemoryStream(bytes)).Play();
        }

        private void SetStatus(GlobalStatus status)
        {
            if (status == null)
            {
                return;
            }
            viewModel.ToolTipText = status.Title + Environment.NewLine + status.Message;
            // The notify icon's text is limited to 63 characters.
            notifyIcon.Text = viewModel.ToolTipText.Length > 63 ? viewModel.ToolTipText.Substring(0, 63) : viewModel.ToolTipText;
        }

        /// <summary>
        /// Left click: the last message in the tray popup, or the status when no message came yet.
        /// </summary>
        private void NotifyIcon_MouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Left)
            {
                return;
            }
            if (viewModel.CurrentVM != null)
            {
                CloseTrayPopup();
                trayPopup = Show(new CBNotifyIconEx(true));
            }
            else
            {
                ShowBalloon(new CBNotifyIcon());
            }
        }

        private void ShowBalloon(UserControl control)
        {
            CloseBalloon();
            balloon = Show(control);
        }

        /// <summary>
        /// Shows the control in a borderless window above the notification area, at the bottom
        /// right of the work area; the window follows the size the control measures.
        /// </summary>
        private Window Show(UserControl control)
        {
            control.DataContext = viewModel;
            var window = new Window
            {
                Content = control,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                Topmost = true
            };
            window.SizeChanged += (s, a) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight;
            };
            window.Show();
            return window;
        }

        public void CloseBalloon()
        {
            balloon?.Close();
            balloon = null;
        }

        public void CloseTrayPopup()
        {
            trayPopup?.Close();
            trayPopup = null;
        }
    }
}
