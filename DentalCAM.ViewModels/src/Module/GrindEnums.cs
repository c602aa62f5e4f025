namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Side of the work, numbered like the GetSTLExtension result: 1 = max Y, 2 = max X, 3 = min Y, 4 = min X.
    /// </summary>
    public enum eSide
    {
        N = 1,
        E = 2,
        S = 3,
        W = 4
    }

    /// <summary>
    /// Result of Material.NewGrindingStrategy: 1 when the material uses the grinding strategy.
    /// </summary>
    public enum MaterialTech_Rough
    {
        Composite = 0,
        Ceramic = 1
    }
}
