using System.Windows;
using System.Windows.Media;
using ServerManager.Properties;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// The console's start: keeps the command line (MainViewModel.ProcessCommandLineArgs reads it
    /// after sign-in), sets the data folders and opens MainWindow, which shows the sign-in view.
    /// </summary>
    public partial class App : Application
    {
        public static string[] Args { get; private set; } = new string[0];

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Args = e.Args;
            CBPath.Initialize("Server Manager 2022");
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// Applies the theme stored in the settings (Settings.Default.Theme).
        /// </summary>
        public static void ApplyTheme()
        {
            ApplyTheme((ThemeTypes)Settings.Default.Theme);
        }

        /// <summary>
        /// Sets the application's theme brushes: dark background and light text for Dark, the
        /// reverse for Light.
        /// </summary>
        public static void ApplyTheme(ThemeTypes theme)
        {
            if (Current == null)
                return;
            bool dark = theme == ThemeTypes.Dark;
            Current.Resources["ThemeBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x2D, 0x2D, 0x30) : Colors.White);
            Current.Resources["ThemeForegroundBrush"] = new SolidColorBrush(dark ? Colors.WhiteSmoke : Colors.Black);
        }
    }
}
