/*
 * Keeps a flat set of process-wide short values, each a public static auto-property that any code
 * may read or overwrite at any time. Nothing here assigns them, so each reads 0 until a caller
 * sets it and keeps its value until it is replaced or the process ends. Grouping by name prefix
 * and blank lines carries no behaviour, and no property depends on another.
 */
namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
    /// <summary>
    /// Being static, this class cannot be instantiated; members are reached as
    /// ParameterAddresses.WorkConstants.Name, so renaming a property breaks every reference that
    /// uses that path.
    /// </summary>
    public static class WorkConstants
    {
        /// <summary>
        /// Each property is a 16-bit short and holds only -32768 through 32767. Assigning an int
        /// needs an explicit cast, and an unchecked cast of 40000 wraps to -25536.
        /// </summary>
        public static short Imp_STLFileName { get; set; }
        public static short Imp_IndicationType { get; set; }
        public static short Imp_Quality { get; set; }
        public static short Imp_IsWorkTilted { get; set; }
        public static short Imp_IsDetectCavitiesActivated { get; set; }
        public static short Imp_IsDetectDrillingsActivated { get; set; }
        public static short Imp_Zposition { get; set; }
        public static short Imp_ZheightBLO0 { get; set; }
        public static short Imp_ZheightBLO1 { get; set; }
        public static short Imp_4AxModus { get; set; }
        public static short Imp_4AxPrior { get; set; }
        public static short Imp_HasAx5sf { get; set; }
        public static short Imp_Ax5Side1 { get; set; }
        public static short Imp_BlankDesignation { get; set; }
        public static short Imp_BlankSize { get; set; }
        public static short Imp_CADxmlFile { get; set; }
        public static short Imp_CADxmlTyp { get; set; }
        public static short Imp_AbutDDrill { get; set; }
        public static short Imp_AbutDShelter { get; set; }
        public static short Imp_BarWideH { get; set; }
        public static short Imp_BarWideV { get; set; }
        public static short Imp_AbutLBlank { get; set; }
        public static short Imp_AbutDs2 { get; set; }
        public static short Imp_AbutXDs2 { get; set; }
        public static short Imp_AbutXoffSetMill { get; set; }
        /// <summary>
        /// The twenty numbered TO properties are separate members, not an array, so code cannot
        /// index them by number; reaching TO7 from the number 7 needs a switch or reflection on the
        /// name.
        /// </summary>
        public static short Imp_TO1 { get; set; }
        public static short Imp_TO2 { get; set; }
        public static short Imp_TO3 { get; set; }
        public static short Imp_TO4 { get; set; }
        public static short Imp_TO5 { get; set; }
        public static short Imp_TO6 { get; set; }
        public static short Imp_TO7 { get; set; }
        public static short Imp_TO8 { get; set; }
        public static short Imp_TO9 { get; set; }
        public static short Imp_TO10 { get; set; }
        public static short Imp_TO11 { get; set; }
        public static short Imp_TO12 { get; set; }
        public static short Imp_TO13 { get; set; }
        public static short Imp_TO14 { get; set; }
        public static short Imp_TO15 { get; set; }
        public static short Imp_TO16 { get; set; }
        public static short Imp_TO17 { get; set; }
        public static short Imp_TO18 { get; set; }
        public static short Imp_TO19 { get; set; }
        public static short Imp_TO20 { get; set; }
        /// <summary>
        /// No property checks for duplicates, so two entries such as PatientsInfo1 and
        /// PatientsInfo2 may hold the same value without any error.
        /// </summary>
        public static short Imp_PatientsInfo1 { get; set; }
        public static short Imp_PatientsInfo2 { get; set; }
        public static short Imp_MatIDfilter { get; set; }
        public static short Imp_MatIDfilterPrefab { get; set; }
        public static short Imp_BlankIDfilter { get; set; }
        public static short Imp_IDcode { get; set; }
        public static short Imp_STLProtDSID { get; set; }
        public static short Imp_HasProteticStripCrown { get; set; }
        public static short Imp_LP { get; set; }
        public static short Imp_AbutRotTeiler { get; set; }
        public static short Imp_AbutMtyp { get; set; }
        public static short Imp_PrefabManufacturer { get; set; }
        public static short Imp_CAMVersion { get; set; }

        public static short Nest_TranslationX { get; set; }
        public static short Nest_TranslationY { get; set; }
        public static short Nest_RotationZ { get; set; }
        public static short Nest_RotationX { get; set; }
        public static short Nest_RotationY { get; set; }
        public static short Nest_MMill { get; set; }
        public static short Nest_Windex { get; set; }
        public static short Nest_WorkFileName { get; set; }
        public static short Nest_UserMark { get; set; }
        public static short Nest_UserMarkVX { get; set; }
        public static short Nest_UserMarkVY { get; set; }
        public static short Nest_NodeCountMXB { get; set; }
        public static short Nest_HaveRemoveBar1 { get; set; }
        public static short Nest_HaveRemoveBar2 { get; set; }
        public static short Nest_WorkFolderName { get; set; }
        /// <summary>
        /// Nest_TranslationZ sits apart from TranslationX and TranslationY; declaration order has
        /// no effect on any stored value, so members can be regrouped freely.
        /// </summary>
        public static short Nest_TranslationZ { get; set; }
        public static short Nest_SB_On { get; set; }
        public static short Nest_SB_Typ { get; set; }
        public static short Nest_SB_H1 { get; set; }
        public static short Nest_SB_H2 { get; set; }
        public static short Nest_SB_H3 { get; set; }
        public static short Nest_SB_S { get; set; }
        public static short Nest_dZminToBlank { get; set; }

        /// <summary>
        /// A C_ entry left unassigned reads 0, which cannot be told apart from an explicit
        /// assignment of 0, so code that must detect a missing value has to track that separately.
        /// </summary>
        public static short C_AbloMW { get; set; }
        public static short C_BbloMW { get; set; }
        public static short C_OptiAngle { get; set; }
        public static short C_Surface { get; set; }
        public static short C_ChrashBlank { get; set; }
        public static short C_ChrashWork { get; set; }
        public static short C_NumFits { get; set; }
        public static short C_NumModelFits { get; set; }
        public static short C_NumDrillings { get; set; }
        public static short C_GrindBarNode { get; set; }
        public static short C_ZCaviGround { get; set; }
        public static short C_ZCaviContact { get; set; }
        public static short C_IsIndividualCrown { get; set; }
        public static short C_RotAngleStep { get; set; }
        public static short C_CountAttachments { get; set; }

        /// <summary>
        /// The four clamp point properties are independent; nothing keeps the Min values at or
        /// below the Max values, so any such ordering must be kept by the code that assigns them.
        /// </summary>
        public static short MinCClampPointX { get; set; }
        public static short MinCClampPointY { get; set; }
        public static short MaxCClampPointX { get; set; }
        public static short MaxCClampPointY { get; set; }
        public static short CClampMachiningDirection { get; set; }
        public static short MinCClampBlankBoundaryIndex { get; set; }
        public static short MaxCClampBlankBoundaryIndex { get; set; }

        /// <summary>
        /// The sizes in these names are not stored anywhere; each property holds only whatever
        /// short a caller assigned, which by itself says nothing about a size.
        /// </summary>
        public static short Roughing_Tool_2_5mm { get; set; }
        public static short OcclusalSurfacesTool_0_3mm { get; set; }
        public static short OcclusalSurfacesTool_0_6mm { get; set; }
        public static short BasalSurfacesTool_0_6mm { get; set; }
        public static short CavitiesTool_0_6mm { get; set; }
        public static short InlaysTool_0_6mm { get; set; }
        public static short VeneersTool_0_6mm { get; set; }
        public static short DrillingSurfacesTool_1_5mm { get; set; }
        public static short DrillingSurfacesTool_1_2mm { get; set; }
        public static short DrillingSurfacesTool_0_6mm { get; set; }
        public static short DrillingSurfacesTool_0_5mm { get; set; }
        public static short AttachmentSurfacesTool_1_2mm { get; set; }
        public static short AttachmentSurfacesTool_0_6mm { get; set; }
        public static short CClampTool_0_3mm { get; set; }
        public static short CClampTool_0_6mm { get; set; }

        /// <summary>
        /// These three are shorts, not strings or coordinates, so whatever they refer to has to be
        /// resolved by the code that uses the number.
        /// </summary>
        public static short ReferencePoint { get; set; }
        public static short JobOutputFolder { get; set; }
        public static short JobInputFolder { get; set; }

        /// <summary>
        /// Setters are public, so a write from any thread replaces the value for every later
        /// reader; the class adds no locking and no change notification.
        /// </summary>
        public static short Imp_OffsetPrefab { get; set; }
        public static short Dead_Area_Name { get; set; }
        public static short NumPs { get; set; }
        public static short JobBlockCalculated { get; set; }
        /// <summary>
        /// Like every member here, BlockPosition keeps its value for the life of the process unless
        /// reassigned, so a value set for one piece of work is still present for the next until a
        /// caller resets it.
        /// </summary>
        public static short BlockPosition { get; set; }
    }
    }
}
