namespace DentalCAM.ViewModels.Module
{
    // No data in the repository fixes these numbers; they are chosen here, once, to follow the rules Tools.cs
    // applies to CNC cam numbers: tens digit = tool group (CAMToolGroup / 10), units digit = geometry (3 torus,
    // 5 conus, 6 cylindrical, 9 probe), +1000 for the 35 mm series (GetToolLen). Machine-specific variants use
    // the 2000 (MillBox), 3000 (Microlution D2), 4000 (SLM) and 5000 (Bluemilltec) ranges.

    /// <summary>
    /// Indices of the built-in CAM tool table (Tools.DefineT, 1..27, in the order of its cases), and the
    /// base cam numbers Tools.cs compares with.
    /// </summary>
    public enum ToolNr
    {
        T2_5 = 1, T2_0, T1_0, T1_2, T0_6, T0_3, T2_5_CoCr, T2_0_CoCr, T1_0_CoCr, T1_2_CoCr, T0_6_CoCr, T6_0, T3_0,
        T1_0_GK, T0_6_GK, T1_2_GK, T0_5, T0_6_Torus_GK, T2_4_GK, T2_4, T2_0_Torus, T1_0K, T0_5_CoCr,
        T1_0_Torus_CoCr, T1_5_Torus_CoCr,

        T_Imes = 9, T35 = 35, T36 = 36, Roughing = 41, FinishOcclusal = 42, T15_CoCr = 53,
        Roughing_MILLBOX = 2041, FinishOcclusal_MILLBOX = 2042
    }

    /// <summary>
    /// Cam numbers of the 35 mm (1000) series and of machine-specific variants; Finishing and FinishIntern
    /// are the tool groups (composite, zirconia) that universal tools also join.
    /// </summary>
    public enum ToolNr1010
    {
        Finishing = 2, FinishIntern = 4,
        imes = 1009, Roughing = 1041, FinishOcclusal = 1042, FinishingInlay = 1022, ShaftFinishing = 1072,
        AttachmentFinishing = 1074, Roughing_MICROLUTION_D2 = 3041, FinishOcclusal_MICROLUTION_D2 = 3042,
        T36_SLM = 4036, MESSPIN_SLM = 4009, MESSPIN_BLUEMILTEC = 5009
    }

    /// <summary>Engine types (EngineSets.GetEngineTyp) of the machines with 40 mm tools; beyond the 1..10 this version maps.</summary>
    public enum MachineType : short
    {
        SLM = 11, Microlution_D2 = 12, Microlution_D1 = 13, Bluemilltec = 14, MillBox = 15
    }
}
