using System;
using System.Diagnostics;
using System.IO;

namespace ServerManager
{
    /// <summary>Opens the console's help at a topic: Help\&lt;topic&gt;.html beside the program.</summary>
    public static class HelpProvider
    {
        public static void ShowHelpTopic(string topic)
        {
            var fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", (topic ?? "Introduction") + ".html");
            if (!File.Exists(fileName))
                throw new FileNotFoundException(null, fileName);
            Process.Start(new ProcessStartInfo { FileName = fileName, UseShellExecute = true });
        }
    }
}
