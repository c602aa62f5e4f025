/*
 * Holds locale constants, a dongle flag and the text ids for GEx, which forwards a key and its
 * inserts to DentalCAM.Localization.Language.FormatString.
 */
using DentalCAM.Localization;
namespace DentalCAM.ViewModels.Module
{
    using static ParameterAddresses;

  public static class Language
  {
    //=============================================================================================
    // LocaleID is a 32-bit value
    private const int LCID_PRC = 0X804;
    private const long LCID_Japanese = 0X411;
    private static byte LNGdongle = 0;
    //=============================================================================================

    private static string LocalizeANSI(string Expression, long LCID)
    {
      return null;
    }

    //=============================================================================================
    public static void LanguageDongle()
    {
      // The flag is only ever set to 1; nothing in this class clears it.
      LNGdongle = 1;
    }

    /// <summary>Text ids for GEx (the main program's translations hold them as _DBID.000739..743).</summary>
    public enum LI { g_crash_err = 739, g_crash_rot_err = 740, g_msgbox_barPin = 741, g_msgbox_type3Bar = 742, g_no_workspace = 743 }

    public static string GEx(object key, params string[] inserts)
    {
      // key is taken as object, so an LI value or any other key is handed on unchanged together
      // with the inserts.
      return DentalCAM.Localization.Language.FormatString(key, inserts);
    }

    //=============================================================================================
    public static void ExportLNG(ref object[,] DF)
    {
    }
  }
}
