// Enums of the material database as the cloud sends them (JSON numbers); names and numbers match the CAM* enums
// of DentalCAM.ViewModels, which converts them by number (and MaterialDiameter, BlockMandrelType by name).
namespace ObdaRa.DTOs
{
    /// <summary>
    /// Numbering starts at 1 with no zero member, so an unset (0) value matches no group.
    /// </summary>
    public enum MaterialGroup
    {
        Zirconia = 1,
        Metal = 2,
        Plastics = 3,
        Composites = 4,
        Ceramics = 5,
        Others = 6
    }

    /// <summary>
    /// Subgroup numbers run from 1 to 22 across all groups without restarting per group, so each
    /// number names one subgroup on its own.
    /// </summary>
    public enum MaterialSubgroup
    {
        Translucent = 1,
        Opaque = 2,
        CoCr = 3,
        SinterCoCr = 4,
        TitaniumGrade2 = 5,
        TitaniumGrade4 = 6,
        TitaniumGrade5 = 7,
        Acetal = 8,
        HighPerformancePlastics = 9,
        PMMA = 10,
        PMMABurn = 11,
        Polycarbonate = 12,
        Thermoflexibles = 13,
        Wax = 14,
        Caldefen = 15,
        Composites = 16,
        FiberComposites = 17,
        Oyaricom = 18,
        Ceramics = 19,
        HybridCeramics = 20,
        ModelPlaster = 21,
        Proficad = 22
    }

    public enum MaterialShape
    {
        Disc = 1,
        Block = 2,
        Prefab = 3
    }

    /// <summary>
    /// The numbers go in steps of ten from 10 to 70, so a received JSON number must be one of these
    /// values, not a position in the list.
    /// </summary>
    public enum ToolGroup
    {
        Plastic = 10,
        Composite = 20,
        Metal = 30,
        Zirconia = 40,
        Grinding = 50,
        PlasticWithP250 = 60,
        CompositeCoated = 70
    }

    /// <summary>
    /// Only Special has an explicit number; the rest follow as 1 to 6 in order. Inserting or moving
    /// a member therefore renumbers every member after it and changes what a received number means.
    /// </summary>
    public enum StrategyType
    {
        Special = 0,
        DiscMilling,
        DiscMetals,
        Prefab,
        BlockGrinding,
        DiscGrinding,
        BlockMilling
    }

    public enum CoolingType
    {
        DryMachining = 0,
        WetMachining = 1,
        DefaultDry = 2,
        DefaultWet = 3
    }

    /// <summary>
    /// The numbers run without gaps from 1 to 30; a new holder needs the same next number in the
    /// matching CAM enum.
    /// </summary>
    public enum MaterialHolderType
    {
        DiscHolder = 1,
        BlockHolder = 2,
        OyaRicomCylinderHolder = 3,
        CaldefenHolder = 4,
        Aidite = 5,
        ProfiCAD_Modeltray_Half = 6,
        PrograMill = 7,
        Medentika = 8,
        NTTradingUnilateral = 9,
        MIT = 10,
        Denracle = 11,
        Dess = 12,
        Elos = 13,
        DentalDirekt = 14,
        GeoMedi = 15,
        Organical = 16,
        Dentaswiss = 17,
        NTTradingBilateral = 18,
        ProfiCAD_Modeltray_Full = 19,
        ProfiCAD_Half = 20,
        ProfiCAD_Full = 21,
        OyaRicom_Cylinder_Holder_D16H18 = 22,
        OyaRicom_Cylinder_Holder_D16H20 = 23,
        OyaRicom_Cylinder_Holder_D16H22 = 24,
        OyaRicom_Cylinder_Holder_D16H25 = 25,
        OyaRicom_Cylinder_Holder_D20H18 = 26,
        OyaRicom_Cylinder_Holder_D20H20 = 27,
        OyaRicom_Cylinder_Holder_D20H22 = 28,
        OyaRicom_Cylinder_Holder_D20H25 = 29,
        Tribos_501_ProthetikDisk = 30
    }

    /// <summary>
    /// This enum is converted by name, so renaming a member breaks the mapping even if its number
    /// stays the same.
    /// </summary>
    public enum MaterialDiameter
    {
        MD98500 = 1,
        MD115000 = 2
    }

    public enum BlockMandrelType
    {
        Cerec = 1,
        CerecWithPlate = 2
    }

    /// <summary>
    /// Each member's number equals the suffix of its name, from 1 to 21.
    /// </summary>
    public enum TransformationType
    {
        MTYP1 = 1,
        MTYP2 = 2,
        MTYP3 = 3,
        MTYP4 = 4,
        MTYP5 = 5,
        MTYP6 = 6,
        MTYP7 = 7,
        MTYP8 = 8,
        MTYP9 = 9,
        MTYP10 = 10,
        MTYP11 = 11,
        MTYP12 = 12,
        MTYP13 = 13,
        MTYP14 = 14,
        MTYP15 = 15,
        MTYP16 = 16,
        MTYP17 = 17,
        MTYP18 = 18,
        MTYP19 = 19,
        MTYP20 = 20,
        MTYP21 = 21
    }

    public enum ProtectiveAreaType
    {
        Circular = 1,
        Trioval = 2
    }
}
