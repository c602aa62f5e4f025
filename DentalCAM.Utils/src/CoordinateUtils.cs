/*
 * Converts twips, 1440 per inch, into device pixels using a Graphics object's DPI, or into
 * 96-per-inch device independent units.
 */
using System.Drawing;

namespace DentalCAM.Utils
{
  public static class CoordinateUtils
  {
    #region Methods

    public static int TwipsToXPixelsX(this Graphics source, int twips)
    {
      // The factor equals 1/1440; example: 1440 twips at 120 DPI gives 120 pixels, and the int
      // cast drops any fraction.
      return (int)(twips * 0.0006944444444444445 * source.DpiX);
    }

    public static int TwipsToPixelsY(this Graphics source, int twips)
    {
      return (int)(twips * 0.0006944444444444445 * source.DpiY);
    }

    public static double TwipsToDIPs(double twips)
    {
      // Example: 1440 twips gives 1440 / 1440 * 96 = 96.
      return twips / 1440.0 * 96.0;
    }
    #endregion
  }
}
