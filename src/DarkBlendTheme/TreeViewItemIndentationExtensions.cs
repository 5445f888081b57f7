/*
 * Indents tree rows by depth: the converter takes a TreeViewItem and returns a left margin of
 * Length times that item's depth. The depth is found by climbing the visual tree, one ancestor
 * TreeViewItem at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DarkBlendTheme
{
    public class LeftMarginMultiplierConverter : IValueConverter
    {
        /// <summary>
        /// Margin width added for each nesting level.
        /// </summary>
        public double Length { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var item = value as TreeViewItem;
            if (item == null) 
                return new Thickness(0);
            // With Length 19 and an item two levels below a root item (depth 2), the left margin
            // is 38.
            return new Thickness(this.Length * item.GetDepth(), 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public static class TreeViewItemExtensions
    {
        public static int GetDepth(this TreeViewItem item)
        {
            TreeViewItem parent;
            // The body returns on its first pass, so this loop acts as an if. Depth is the number
            // of TreeViewItem ancestors, counted by recursion.
            while ((parent = GetParent(item)) != null)
            {
                return GetDepth(parent) + 1;
            }

            return 0;
        }

        private static TreeViewItem GetParent(TreeViewItem item)
        {
            var parent = VisualTreeHelper.GetParent(item);
            // Climbing stops at the first TreeViewItem or TreeView. A TreeView yields null, so
            // root items get depth 0.
            while (!(parent is TreeViewItem || parent is TreeView))
            {
                if (parent == null) return null;
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as TreeViewItem;
        }
    }
}
