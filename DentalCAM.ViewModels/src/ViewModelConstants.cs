namespace DentalCAM.ViewModels
{
    /// <summary>Standard view indexes of World3D.SetStandardPerspective.</summary>
    public static class GLDefines
    {
        public static class Enum
        {
            /// <summary>View 3, the isometric view used for a single work ("work stl file open mode").</summary>
            public const short wsIsometric = 3;
        }
    }

    /// <summary>
    /// Machine model codes (series) of the machines offered with the Dorrivan holder: engine type 4
    /// (series 12, 18) and engine type 9 (series 20), the engine types whose holder files switch on
    /// HK.Set.Aiditehalter.
    /// </summary>
    public enum BaseOEMType
    {
        Ralrovo_VMP_AC5_FZ_2K = 12,
        Ralrovo_VMP_Inspire_HDM = 18,
        ThermoFisher_DentalPro = 20
    }

    /// <summary>Values of WorkConstants.Nest_MMill; 3 marks a deleted work (Nesting.ReSwitchWork on delete).</summary>
    public enum MillType
    {
        Abra_Mill = 3
    }
}
