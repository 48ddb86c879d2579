/*
 * Static helpers that search a WPF visual tree by type, either downward by element name or upward
 * to the nearest ancestor.
 */
using System.Windows;
using System.Windows.Media;

namespace NotificationViewer.Views
{
    class VisualTreeInspector
    {
        /// <summary>
        /// Depth-first, pre-order search: each child is tested, then its subtree is searched,
        /// before the next sibling is examined, so the first match in that order wins. Only
        /// FrameworkElements carry a Name, and null is returned if nothing matches.
        /// </summary>
        public static T FindDescendant<T>(DependencyObject obj, string name)
            where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);

                if (child is T)
                {
                    if ((child as FrameworkElement)?.Name == name)
                    {
                        return (T)child;
                    }
                }

                T? result = FindDescendant<T>(child, name);
                if (result is not null)
                {
                    return result;
                }
            }
            return null;
        }

        public static T FindAncestor<T>(DependencyObject dependencyObject)
            where T : DependencyObject
        {
            // The starting object itself is never returned; the search begins at its visual parent
            // and returns null at the root.
            var parent = VisualTreeHelper.GetParent(dependencyObject);

            if (parent is null)
                return null;

            var parentT = parent as T;
            return parentT ?? FindAncestor<T>(parent);
        }
    }
}
