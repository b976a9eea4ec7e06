/*
 * Static helpers for walking the WPF visual tree. One searches down for the first descendant of a
 * type, one walks up for the nearest ancestor of a type, and one checks whether an element sits
 * inside a DataGrid header.
 */
using System.Windows;
using System.Windows.Media;

namespace CampaignEditor.Helpers
{
    public static class VisualTreeTraversalHelper
    {
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first pre-order search: each child is tested before its own subtree, and child
            // i's whole subtree is searched before child i+1. If nothing matches, the result is
            // null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                    return child as T;

                var v = FindVisualChild<T>(child);
                if (v != null)
                    return v;
            }
            return default(T);
        }

        /// <summary>
        /// The starting element itself is never tested, only its ancestors. The loop ends when
        /// GetParent returns null at the root.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject;
            while (child != null)
            {
                parentObject = VisualTreeHelper.GetParent(child);
                if (parentObject is T)
                    return parentObject as T;

                child = parentObject;
            }

            return default(T);
        }


        public static bool IsCellInDataGridHeader(DependencyObject obj)
        {
            var current = obj;
            // Matches by the runtime type name "DataGridHeaderBorder" rather than by type. Unlike
            // FindVisualParent, it also tests the starting element itself.
            while (current != null && current.DependencyObjectType.Name != "DataGridHeaderBorder")
            {
                current = VisualTreeHelper.GetParent(current);
            }
            return current != null;
        }
    }
}
