/*
 * One-way WPF value converter that turns a color string into a frozen Brush, returning null for
 * null, empty or unparsable input.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace DentalCAM.Utils
{
  /// <summary>
  /// Converts between a Hex-String and a Brush-Instance
  /// Format: AARRGGBB
  /// </summary>
  public class BrushHexConverter : IValueConverter
  {
    #region Methods

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var stringValue = value as String;
      // Null, non-string and empty values all yield null without any parse attempt.
      if (stringValue != null && !String.IsNullOrEmpty(stringValue))
      {
        var converter = new BrushConverter();
        Brush brush;
        try
        {
          // BrushConverter also accepts named colors and shorter hex forms, not only AARRGGBB.
          brush = (Brush) converter.ConvertFromString(stringValue); //#ccffb5
          // Freezing makes the brush read-only, so it can be shared and used from other threads.
          brush.Freeze();
        }
        catch (Exception exception) // no valid color - handle here
        {
          // A parse failure is logged through ExceptionHandler, and the target gets null instead
          // of an exception.
          ExceptionHandler.TraceException(exception);
          return null;
        }
        
        return brush;
      }
      else
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Only source-to-target conversion is supported.
      throw new NotImplementedException();
    }

    #endregion
  }
}
