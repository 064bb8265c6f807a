using System.Windows;

namespace ServerManager
{
    /// <summary>The console's questions to the user: Yes, No or Cancel.</summary>
    public static class MessageBoxUtil
    {
        public static MessageBoxResult AskQuestion(string question)
        {
            return AskQuestion(Application.Current?.MainWindow, question);
        }

        public static MessageBoxResult AskQuestion(Window owner, string question)
        {
            var caption = ServerManagerLibrary.AboutViewModel.AssemblyTitle;
            return owner == null
                ? MessageBox.Show(question, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                : MessageBox.Show(owner, question, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        }
    }
}
