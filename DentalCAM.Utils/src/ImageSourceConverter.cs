using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace DentalCAM.Utils
{
  /// <summary>
  /// Loads a bitmap from a file path. Null, empty, unreadable or zero-size images give null.
  /// </summary>
  public class ImageSourceConverter : IValueConverter
  {
    public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var path = value as string;
      if ( path != null && !String.IsNullOrEmpty(path) )
      {
        try
        {
          var source = new BitmapImage();
          using ( var stream = File.OpenRead(path) )
          { 
            source.BeginInit();
            // Initialize IO-Stream for the Source of BitmapIamge
            source.StreamSource = stream;
            // OnLoad reads all pixels during EndInit, so the stream can be disposed right
            // afterward.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.EndInit();
          }
        
          // (Otherwise the IO-Stream is not be closed)
          source.Freeze();
        
          // Resource A bitmap image with Width and Height = 0 raises an exception if it is used as image source for a thumbnail editor
          if ( source.PixelWidth == 0 || source.PixelHeight == 0 )
          {
            return null;
          }
          else
          {
            return source;
          }
        }
        catch (System.Exception exception)
        {
          ExceptionHandler.TraceException(exception);
          return null;
        }
      }
      else
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
