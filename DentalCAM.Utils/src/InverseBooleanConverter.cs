/*
 * One-way converter that negates a bool, for bindings whose target property is bool.
 */
using System;
using System.Windows.Data;

namespace DentalCAM.Utils
{
  public class InverseBooleanConverter : IValueConverter
  {
    #region Methods

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Throws unless the target type is exactly bool; a nullable bool target also throws.
      if (targetType != typeof(Boolean))
          throw new InvalidOperationException("The target must be a boolean");

      // Unboxing throws if value is null or not a bool.
      return !((Boolean)value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }

    #endregion
  }
}
