using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace XPlatformWindowsShared
{
    /// <summary>Finds elements in WPF's visual tree.</summary>
    public static class UIUtil
    {
        /// <summary>Every element of type T below the parent, depth first.</summary>
        public static List<T> GetChildrenOfType<T>(DependencyObject parent) where T : DependencyObject
        {
            var children = new List<T>();
            AddChildrenOfType(parent, children);
            return children;
        }

        private static void AddChildrenOfType<T>(DependencyObject parent, List<T> children) where T : DependencyObject
        {
            if (parent == null)
                return;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    children.Add(found);
                AddChildrenOfType(child, children);
            }
        }

        /// <summary>
        /// The element of type T with the name that shares a parent with the element (looked for
        /// under the element's parent, then under each ancestor in turn); null if none.
        /// </summary>
        public static T FindSibling<T>(DependencyObject element, string name) where T : FrameworkElement
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                foreach (var child in GetChildrenOfType<T>(parent))
                {
                    if (child.Name == name)
                        return child;
                }
            }
            return null;
        }
    }
}
