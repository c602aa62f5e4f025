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
      LNGdongle = 1;
    }

    public static string GEx(object key, params string[] inserts)
    {
      return DentalCAM.Localization.Language.FormatString(key, inserts);
    }

    //=============================================================================================
    public static void ExportLNG(ref object[,] DF)
    {
    }
  }
}
