/*
 * Attached ColumnCount property that rebuilds a Grid's columns as that many equal star-sized
 * columns whenever the value changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Properties
{
    public static class GridHelpers
    {
        // Attached Property für die Anzahl der Spalten
        public static readonly DependencyProperty ColumnCountProperty =
            DependencyProperty.RegisterAttached("ColumnCount", typeof(int), typeof(GridHelpers), new PropertyMetadata(0, OnColumnCountChanged));

        public static int GetColumnCount(DependencyObject obj)
        {
            return (int)obj.GetValue(ColumnCountProperty);
        }

        public static void SetColumnCount(DependencyObject obj, int value)
        {
            obj.SetValue(ColumnCountProperty, value);
        }

        // Callback-Funktion zur Aktualisierung der ColumnDefinitions im Grid
        private static void OnColumnCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-Grid targets are ignored. Setting 3 replaces all existing columns, including any
            // declared in XAML, with three 1* columns of a third each; 0 or a negative count
            // leaves none.
            if (d is Grid grid)
            {
                int columnCount = (int)e.NewValue;

                // Lösche vorhandene ColumnDefinitions und füge neue hinzu
                grid.ColumnDefinitions.Clear();
                for (int i = 0; i < columnCount; i++)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
            }
        }
    }
}
