using System;

namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
    /// <summary>
    /// Each field holds a parameter address (index), not the parameter value itself.
    /// </summary>
    public static partial class HK { public static class Mill
    {
        public static short
            GridSize, FileOutCompact, SmaxInsideBars, NumVectorArcBars, DistSinStekWork;
    }
    }
    
    /// <summary>
    /// Addresses into the bar parameter table. The bracketed tags in the comments give the field's
    /// value kind and its slot number.
    /// </summary>
    public static partial class HK { public static partial class Set { public static class Bar
    {
        public static short D0;                            //Kugelfr.-D. [f00]
        public static short Angle;                         //Winkel zur Endseitendefinition [f01]                
        public static short FinishingSurface;              //Schlichtaufmass [f02]                               
        public static short DefaultType;                   //DfEc [b03]                                          
        public static short SinBarB;                       //SinBar-Breite [f17]                                 
        public static short SinBarH;                       //Sinbar- Höhe [f18]                                  
        public static short SinBarStyle;                   //SinbarKuppelform [b19]
    }; 
    } }
    
    /// <summary>
    /// Default-type codes. They are static fields rather than constants, so they read 0 until
    /// something assigns them.
    /// </summary>
    public static class DfEcode
    {
        public static short Default;
        public static short SInBar;
        public static short Fit;
        public static short Drilling;
    }
    public static partial class HK {
    public static class Grafic
    {
        public static short
         GridStep, GridAddition,		//Konst. G_RSTEP und G_RADD
         ColFactor,			//HK-Color-Gitteranzahl Span-3D-Grafikveraenderung
         ColRed, ColYel, ColBlue, 	//HK-Color-Grenzwerte
         BV_X, BV_Y, BV_Z,		//HK-Bildverschiebung
         PrintAreaXs, PrintAreaXe,	//HK-Druck-Grenzwerte
         PrintAreaYs, PrintAreaYe,
         ContourShaftWidth,		//HK-Konturbreite/Bohrungstiefe
         SafetyDistance,		//HK-Sicheremindestabstaende
         CalcMonitor;		    //Monitorparameter bei Berechnungen
    }
    
    public static class BlOpti
    {
        /// <summary>
        /// Unlike the other address structs these are floats, so this struct holds the optimization
        /// values themselves, not addresses.
        /// </summary>
        public static float AMax, AStep, BStep, GridSize, MatTol;
    }

    /// <summary>
    /// Shares its field layout with GeneralFB, one with German names and one with English names.
    /// </summary>
    public struct AllgFB
    {
        public short MatTolZ, Flughoehe, PLVergroesserung, AnzParas;
    }

    public static class FBGeneral
    {
        public static short MatTolZ, FlightLevel, PLEnlargement, NumParameters;
    }

    public static class fB
    {
        /// <summary>
        /// Addresses into a machining-type parameter record. NumPs comes last and holds the
        /// parameter count.
        /// </summary>
        public static short 
            Number, Typ, FBName, ToolNumber, Angle, ContourOffset, ZOverlapGS,
            WZGSpeed, WZGstatNumber, WZGvs1, WZGvs2, WZGvs3, WZGvs4, WZGImmersionAngle, KF_ZStep, KF_Vectorlength, 
            KF_Enlargement, KF_MaxImmersionAngle, KF_2DOS, KF_dTvg, KF_FixETT, TF_ZStep, TF_PathSpacing,
            TF_Direction, TF_Lmin, TF_KO, TF_O2D, TF_MaxImmersionAngle, DS_D_Drilling_Max,
            DS_D_Drilling1, DS_PathSpacing, DS_Feed_Drilling1,
            DS_Feed_FollowUpDrilling, DS_MinDistance, DS_Slope1, DS_Slope2,
            DS_BoreholeResolution, DS_DZmin, DS_MinDepth, KR_PathSpacing, KR_Direction,
            KR_OvermilledOffset, KR_GW_Z, KR_Lmin, KR_Overlap, KR_dZ, KR_BarsSL, KR_PathSpacingBars, KR_LengthBars,
            KR_dDToolFitting, KR_MillFitting, KR_MillRest, KR_DWZG_VG, KR_TolZ_VGWZ, KR_Ax45,
            KR_PrepEW, Execute, KP_GridEnlargementFactor, KP_2DOffset, KP_ZStep, 
            KP_PathSpacing, KP_Vectorlength, BG_ImmersionAngle, BG_PathSpacingVF, BG_PathSpacingSL,
            BG_PitchMeasureDrilling, BG_PitchClear, 
            BG_RVGHead, BG_DrillingAllowance, BG_3AxisLimitation, 
            NumPs;
    }

    public static class FbMW
    {
        /// <summary>
        /// Addresses into a machining-type record of the MW variant. NumP holds the parameter
        /// count.
        /// </summary>
        public static short X_Execute, X_Number, X_Typ, X_FBName, X_ToolNumber, X_Angle, X_ContourOffset,
            X_WZGStation, X_Deliver, X_PathSpacing, X_SpindleSpeed, X_VS, X_EdgeOverlap, 
            X_M_RemainingSurface, X_M_Fitting, X_DPredecessorWZG, X_PreplineLimit, X_5axRelease,
            X_M_SinBar, X_Offset2DCurve, X_PathStyle, X_ResidualMaterialThickness, X_PathSpacing_T2,
            X_Pinoffset, X_ToolNumber_T2, X_RampAngle, X_CutOrder,
            X_VS_Bar_Grinding, X_AngleStart, X_AngleEnd, X_MillFlatlands, X_M_ModelFitting,
            X_StopmassZigZag, X_SideMeasurementSupplement, X_CornerradiusVG, X_2_D_Offsetstrategie, 
            X_ObjectAperture, X_Offset_Holes, X_PathDistanceZp, X_PathDistanceZm, X_LeftMaterialLevel, 
            X_VS_FullCut, X_Dummypath, X_Desired_5Ax_Angle, X_NC_Prename, X_ToolRadius, X_HSC_VSfactor,
            X_HSC_VSfactorFWC, X_HSC_Stepoverfactor, X_HSC_StepoverfactorZm, X_CutTol, X_GougheTol;
        /// <summary>
        /// T0/T1 each carry two addresses: A is read through the b03 access and B through the i04
        /// access.
        /// </summary>
        public static short T0_A, T0_B;   //A = Zugriff b03, B = Zugriff i04
        public static short T1_A, T1_B;   //A = Zugriff b03, B = Zugriff i04
        public static short NumP;
    }


    public static class GAGrid
    {
        public static short GS;
    }
    }

#if false // repeats of ToolSets.cs, SetHK.cs and FBSetGeneralMW.cs: the copies in their own files are built (as HK.T, HK.Set, HK.FbGeneralMW) because the code uses their members
    public struct ToolSets
    {
        /// <summary>
        /// Addresses into a tool record. NumTParams holds the tool parameter count.
        /// </summary>
        public short Number, ToolName, Typ, Dy, L0, L1, L2, L3,
            D0, D1, D2, D3, DlToolCenter, Beta, Betat, Flutes, MaxBarLen, MaxDepth, Ident,
            BaseColor, GrindDirection, VRestartDepth0, MaxPathlength,
            AInnenkontur, AGrundschraegung, FParams, NumTParams;
    }

    //Parameter aus inContust.dll
    
    public struct SetHK
    {
        // int pnr, 0
        public short
         Language,
         ContourStyle,
         Tool,
         Cycle,
         IdxCard,
         DentalCam,
         DentalCamShow,
         DentalCamColors,
         RXlist,
         CADCAMdatabase,
         SendCHO,
         MonitorHK,
         HoldingType,
         Position,
         BuPosition,
         Abbreviation,
         MaterialTolerance,
         PostMIN_MAX_diff,
         F1_AA,
         F1_SH,
         F1_OL,
         F1_PE,
         F1_SC,
         Amount,
         BlankID,
         DfEc,
         InsertType,
         DiscNr,
         OptDiscHandling,
         Profil,
         PatientName,
         Firma,
         Blankthickness,
         vb_WorkHeight,
         vb_ToolDiameter,
         vb_ManualMachiningType,
         vb_ShowSettings,
            IndirectLightOn;
    }

    //Parameter aus inCont.dll

    
    public struct FBSetGeneralMW
    {
        /// <summary>
        /// Addresses into the general part of an MW machining-type record.
        /// </summary>
        public short
            Number,         
            UsedAlg,        
            ReducedVG,      
            ToolName,       
            FBName, 
            ExecuteWork,    
            WorkDirection;  
    }
#endif

    /// <summary>
    /// Global address tables. Every field is static and mutable, so its values are shared
    /// process-wide and are default until assigned.
    /// </summary>
    public static partial class HK
    {
        public static short NumParasP;

    }

    /// <summary>
    /// The numeric values are stored, so keep them fixed when editing.
    /// </summary>
    public enum CAMCoolingType
    {
        DryMachining = 0,
        WetMachining = 1,
        DefaultDry = 2,
        DefaultWet = 3,
        Invalid = -1
    }

    /// <summary>
    /// Numbering starts at 1. A value of 0 matches no named member.
    /// </summary>
    public enum CAMMaterialGroup //CRBMATERIALGROUPTOSTRING in Epoch macro
    {
        Zirconia      = 1,
        Metal         = 2,
        Plastics      = 3,
        Composites    = 4,
        Ceramics      = 5,
        Others        = 6
    }

    public enum CAMMaterialSubgroup // CRBMATSUBGROUPTOSTRING in Epoch Macro
    {
        Translucent      = 1,
        Opaque           = 2,
        CoCr             = 3,
        SinterCoCr       = 4,
        TitaniumGrade2   = 5,
        TitaniumGrade4   = 6,
        TitaniumGrade5   = 7,
        Acetal           = 8,
        HighPerformancePlastics = 9,
        PMMA             = 10,
        PMMABurn         = 11,
        Polycarbonate    = 12,
        Thermoflexibles  = 13,
        Wax              = 14,
        Caldefen          = 15,
        Composites       = 16,
        FiberComposites  = 17,
        Oyaricom         = 18,
        Ceramics         = 19,
        HybridCeramics   = 20,
        ModelPlaster     = 21,
        Proficad         = 22,
        ThreeDPrinting   = 23,
        AluminiumTitaniumCorundum = 24,
        Zirconia         = 25
    }
    public enum CAMMaterialShape
    {
        Disc = 1,
        Block = 2,
        Prefab = 3
    }

    /// <summary>
    /// Diameter codes (1 and 2) are identifiers, not sizes.
    /// </summary>
    public enum CAMMaterialDiameter
    {
        MD98500 = 1,
        MD115000 = 2
    }

    public enum CAMMaterialHolderType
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

    public enum CAMBlockMandrelType
    {
        Cerec = 1,
        CerecWithPlate = 2
    }

    /// <summary>
    /// Numbered transformation types with values equal to their suffix.
    /// </summary>
    public enum CAMTransformationType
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

    /// <summary>
    /// Groups are spaced in tens, so casting an arbitrary int may land between members.
    /// </summary>
    public enum CAMToolGroup {
            Plastic = 10,
            Composite = 20,
            Metal = 30,
            Zirconia = 40,
            Grinding = 50,
            PlasticWithP250 = 60,
            CompositeCoated = 70
    }

    /// <summary>
    /// Special is 0 and the rest count up from 1 in declaration order, so inserting a member shifts
    /// the stored values.
    /// </summary>
    public enum CAMStrategyType
    {
        Special = 0,
        DiscMilling,
        DiscMetals,
        Prefab,
        BlockGrinding,
        DiscGrinding,
        BlockMilling
    }
    }
}
