namespace DentalCAM.ViewModels.Module
{
    public static class Settings
    {
        /// <summary>GlobalV.MyComputer value of the developer machine (ToolPathCalculationModule treats 1 so).</summary>
        public const byte MY_CAD = 1;
    }

    /// <summary>Pieces of the developer message "File ... is missing".</summary>
    public static class Sentences
    {
        public const string DATEI = "File ";
        public const string FEHLT = " is missing.";
    }
}
