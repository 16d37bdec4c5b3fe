/*
 * A one-way WPF value converter that turns a ListViewItem into its 1-based row number as a string.
 * For example, the third row gives "3". Any other value, or a container outside a ListView, gives
 * "0", and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace MacroRecorder
{
    public class IndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ListViewItem item)
            {
                var listView = ItemsControl.ItemsControlFromItemContainer(item) as ListView;
                if (listView != null)
                {
                    // If the container is not found, IndexFromContainer returns -1, so this also
                    // yields "0".
                    return (listView.ItemContainerGenerator.IndexFromContainer(item) + 1).ToString();
                }
            }
            return "0";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
