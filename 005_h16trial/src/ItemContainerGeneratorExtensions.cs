using System.Windows.Controls;

namespace ServerManager
{
    public static class ItemContainerGeneratorExtensions
    {
        /// <summary>
        /// The TreeViewItem of an item at any depth of the tree; null when its branch has not
        /// generated containers (collapsed).
        /// </summary>
        public static TreeViewItem ContainerFromItemRecursive(this ItemContainerGenerator generator, object item)
        {
            if (generator.ContainerFromItem(item) is TreeViewItem found)
                return found;
            foreach (var child in generator.Items)
            {
                if (generator.ContainerFromItem(child) is TreeViewItem parent)
                {
                    var nested = parent.ItemContainerGenerator.ContainerFromItemRecursive(item);
                    if (nested != null)
                        return nested;
                }
            }
            return null;
        }
    }
}
