using System.Windows;
using System.Windows.Controls;

using ServerManagerLibrary;

namespace ServerManager
{
    class FileExplorerTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DisksControlTemplate { get; set; }
        public DataTemplate DirectoriesControlTemplate { get; set; }

        public override DataTemplate SelectTemplate(
            object item, DependencyObject container)
        {
            // A host gets the disks template if any child is a disk. Otherwise, including when it
            // has no children, it gets the directories template.
            if (item is HostViewModel hostModel)
            {
                foreach (var n in hostModel.Children)
                {
                    if (n is DiskItemViewModel i)
                        return DisksControlTemplate;
                }

                return DirectoriesControlTemplate;
            }
            else if (item is FileSystemItemViewModel dirModel)
            {
                return DirectoriesControlTemplate;
            }

            // Null lets WPF fall back to its default template.
            return null;
        }
    }
}
