/*
 * Multi-value converter that hands back all bound values as one object array.
 */
using System;
using System.Windows.Data;

namespace DentalCAM.Utils
{
  public class CommandParameterConverter : IMultiValueConverter
  {
    #region Methods

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Clone returns a new shallow copy, so the result does not share the array passed in by the
      // binding.
      return values.Clone();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
      // One-way only.
      throw new NotImplementedException();
    }

    #endregion
  }
}
