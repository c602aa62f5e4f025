/*
 * A one-way WPF value converter that turns a ListViewItem container into its position in the
 * ListView that owns it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DentalCAM.Utils
{
    public class ListViewItemToIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as ListViewItem;
            if (item == null)
                return DependencyProperty.UnsetValue;

            // Returns UnsetValue when the value is not a ListViewItem or has no owning ListView,
            // so the binding falls back instead of showing a wrong index.
            var listView = ItemsControl.ItemsControlFromItemContainer(item) as ListView;
            if (listView == null)
                return DependencyProperty.UnsetValue;

            // The index is the container's position in the generator. Converting back is not
            // supported.
            return listView.ItemContainerGenerator.IndexFromContainer(item);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
