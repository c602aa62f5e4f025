/*
 * Describes a material as a tree: a Material holds colours, each colour holds discs, blocks and
 * prefabs, and each of these holds layers that pair a GUI colour with a percentage. A Material
 * also lists the machine models it applies to, each with a strategy id, and the OEMs as plain
 * strings. Identity values come only through constructors and are read-only. The rest are
 * settable, with strings starting empty and lists starting as new empty lists, so they are
 * non-null unless a caller assigns null. When System.Text.Json builds these types, constructor
 * parameters fill the read-only properties by name and setters fill the rest.
 */
using TransformationType = ObdaRa.DTOs.TransformationType;

namespace ObdaRa.DTOs
{
    public class Material
    {
        public Material(Guid id, string camMaterialCode)
        {
            Id = id;
            CAMMaterialCode = camMaterialCode;
        }
        
        public Guid Id { get; }

        public string Name { get; set; } = "";
        public List<MaterialColour> MaterialColours { get; set; } = new ();

        public string CAMMaterialCode { get; }

        public bool Archived { get; set; }
        public string SoftwareVersion { get; set; } = "";
        public List<MaterialMachineModel> MachineModels { get; set; } = new ();
        public List<string> OEMs { get; set; } = new ();

        public MaterialGroup Group { get; set; }

        /// <summary>
        /// Subgroup is declared nullable, unlike Group, so a material may carry no subgroup.
        /// </summary>
        public MaterialSubgroup? Subgroup { get; set; }
        
        public MaterialShape Shape { get; set; }

        public decimal OcclusalSurfaceDirection { get; set; }
        public decimal ScalingFactorX { get; set; }
        public decimal ScalingFactorY { get; set; }
        public decimal ScalingFactorZ { get; set; }
        
        public ToolGroup ToolGroup { get; set; }

        public StrategyType StrategyType { get; set; }

        public CoolingType CoolingType { get; set; }

        public bool Ionisation { get; set; }

        /// <summary>
        /// Each bar setting comes as a Default, Max and Min trio, and nothing in this class checks
        /// that Min ≤ Default ≤ Max.
        /// </summary>
        public int BarCrossSectionAreaDefault { get; set; }
        public int BarCrossSectionAreaMax { get; set; }
        public int BarCrossSectionAreaMin { get; set; }
        public decimal BarAngleDefault { get; set; }
        public decimal BarAngleMax { get; set; }
        public decimal BarAngleMin { get; set; }
        public decimal BarReductionDefault { get; set; }
        public decimal BarReductionMax { get; set; }
        public decimal BarReductionMin { get; set; }
        public string? MaterialManufacturer { get; set; }

        // optional
        public MaterialHolderType? MaterialHolderType { get; set; }
        public bool? GenericMaterial { get; set; }
        public MaterialDiameter? MaterialDiameter { get; set; }
        public bool? HasPlasticRing { get; set; }
        public BlockMandrelType? BlockMandrelType { get; set; }
        public int? BlockMandrelOffsetZ { get; set; }

        public int? BlockNestingOffsetX { get; set; }

        public int? BlockNestingOffsetY { get; set; }
        /// <summary>
        /// Wall thickness follows the same Default/Max/Min pattern as the bar settings, but any of
        /// the three may be null.
        /// </summary>
        public int? BarWallThicknessDefault { get; set; }
        public int? BarWallThicknessMax { get; set; }
        public int? BarWallThicknessMin { get; set; }
    }

    /// <summary>
    /// Prefab identified by a CAM prefab code and a name, both fixed at construction; Active starts
    /// as true, and the two lists and Screenlabel start empty rather than null.
    /// </summary>
    public class MaterialPrefab
    {
        public MaterialPrefab(
            string camPrefabCode,
            string name)
        {
            CAMPrefabCode = camPrefabCode;
            Name = name;
        }

        public string? PrefabManufacturer { get; set; }

        public string CAMPrefabCode { get; }
        public string Name { get; }
        public List<MaterialLayer> MaterialLayers { get; set; } = new ();
        public bool Active { get; set; } = true;
        public List<string> CadIds { get; set; } = new ();
        public TransformationType TransformationType { get; set; }
        public string Screenlabel { get; set; } = "";
        public string? DatabaseEntryOrigin { get; set; }
        public string? OfficialName { get; set; }
        public string? CadIdSci { get; set; }
        /// <summary>
        /// The non-nullable sizes BlankDiameter, NestingOffsetToZeropoint and RotaryDivider default
        /// to 0 when never set, while the nullable ones stay null.
        /// </summary>
        public int BlankDiameter { get; set; }
        public int? ScrewChannelDiameter { get; set; }
        public int? ProtectionAreaDiameter { get; set; }
        public int? MillingOffsetToFront { get; set; }
        public int NestingOffsetToZeropoint { get; set; }
        public int? BlankLength { get; set; }
        public int? AdditionalProtectionAreaDiameter { get; set; }
        public int? AdditionalProtectionAreaDistance { get; set; }
        public ProtectiveAreaType ProtectiveAreaType { get; set; }
        public decimal? RotationAngleExocad { get; set; }
        public int RotaryDivider { get; set; }
        public string? AdditionalInformation { get; set; }
    }

    public class MaterialColour
    {
        /// <summary>
        /// Stores the passed lists themselves, not copies, so later changes the caller makes to
        /// those lists show through Discs, Blocks and Prefabs.
        /// </summary>
        public MaterialColour(string name, List<MaterialDisc> discs, List<MaterialBlock> blocks, List<MaterialPrefab> prefabs)
        {
            Name = name;
            Discs = discs;
            Blocks = blocks;
            Prefabs = prefabs;
        }

        public string Name { get; }
        public List<MaterialDisc> Discs { get; }
        public List<MaterialBlock> Blocks { get; }
        public List<MaterialPrefab> Prefabs { get; }
    }

    public class MaterialDisc
    {
        public MaterialDisc(
            string name,
            int height,
            List<MaterialLayer> materialLayers)
        {
            Name = name;
            Height = height;
            MaterialLayers = materialLayers;
        }

        public string Name { get; }
        public int Height { get; }
        public List<MaterialLayer> MaterialLayers { get; }
    }

    /// <summary>
    /// Block blank identified by a name and an integer size code, with its layers stored as the
    /// given list.
    /// </summary>
    public class MaterialBlock
    {
        public MaterialBlock(
            string name,
            int blockSizeCode,
            List<MaterialLayer> materialLayers)
        {
            Name = name;
            BlockSizeCode = blockSizeCode;
            MaterialLayers = materialLayers;
        }

        public string Name { get; }
        public int BlockSizeCode { get; }
        public List<MaterialLayer> MaterialLayers { get; }
    }

    /// <summary>
    /// One layer of a blank; nothing here checks that the percents in a layer list add up to 100,
    /// and GUIColour is kept as an uninterpreted string.
    /// </summary>
    public class MaterialLayer
    {
        public MaterialLayer(string guiColour, decimal percent)
        {
            Percent = percent;
            GUIColour = guiColour;
        }
        
        public decimal Percent { get; }
        public string GUIColour { get; }
    }

    /// <summary>
    /// Ties a material to one machine model by code; StrategyId starts empty and is filled in
    /// later, for example during deserialization.
    /// </summary>
    public class MaterialMachineModel
    {
        public MaterialMachineModel(string machineModelCode)
        {
           MachineModelCode = machineModelCode;
        }
        
         public string StrategyId { get; set; } = "";

        public string MachineModelCode { get; }
    }
}
