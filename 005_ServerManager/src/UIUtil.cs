using System.Windows;
using System.Windows.Media;

namespace ServerManager
{
    /// <summary>Walks the visual tree.</summary>
    public static class UIUtil
    {
        /// <summary>The nearest element of type T at or above the child; null if none.</summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            for (var node = child; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is T found)
                    return found;
            }
            return null;
        }

        /// <summary>The first element of type T below the parent, breadth first; null if none.</summary>
        public static T FindFirstChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                if (VisualTreeHelper.GetChild(parent, i) is T found)
                    return found;
            }
            for (var i = 0; i < count; i++)
            {
                var found = FindFirstChild<T>(VisualTreeHelper.GetChild(parent, i));
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Every element of type T below the parent, depth first.</summary>
        public static System.Collections.Generic.List<T> GetChildrenOfTypeEx<T>(this DependencyObject parent) where T : DependencyObject
        {
            return XPlatformWindowsShared.UIUtil.GetChildrenOfType<T>(parent);
        }

        /// <summary>Every element of type T below the parent, depth first (the message-preview grid's groups).</summary>
        public static System.Collections.Generic.List<T> GetChildrenOfType<T>(this DependencyObject parent) where T : DependencyObject
        {
            return XPlatformWindowsShared.UIUtil.GetChildrenOfType<T>(parent);
        }
    }
}
