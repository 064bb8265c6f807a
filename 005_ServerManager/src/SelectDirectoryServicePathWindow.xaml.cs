using System.Windows.Controls;

namespace ServerManager
{
    /// <summary>
    /// Interaction logic for SelectDirectoryServicePathWindow.xaml
    /// </summary>
    public partial class SelectDirectoryServicePathWindow : WindowBase
    {
    }
}
