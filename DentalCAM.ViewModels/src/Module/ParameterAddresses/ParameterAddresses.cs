/*
 * Gives a large set of static integer fields a fixed number each, and clears those fields back to
 * zero. SetHK fills several independent numbering schemes. WorkConstants runs from 0 upward.
 * DfEcode uses powers of ten. HK's nested groups each start again at a small number and close with
 * a field holding the group's size or top number. The fields are shared static state, so code that
 * reads them sees whatever SetHK or Reset wrote last. SetHK must therefore run before anything
 * reads these numbers. Reset puts the fields it names back to 0, and SetHK must run again before
 * they are read.
 */
namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
        /// <summary>
        /// Each statement stores a constant into a static field and reads nothing. The result does
        /// not depend on the order of the statements, and calling the method again writes the same
        /// values. Numbers are only unique within one group, not across groups. For example,
        /// WorkConstants.Imp_Quality and HK.Grafic.PrintAreaXe are 2 and 13, while HK.Set.Language
        /// is 3 and HK.T.Typ is also 3. A number must always be read together with the group it
        /// came from.
        /// </summary>
        public static void SetHK()
        {
            // The four DfEcode values are 1, 10, 100 and 1000, each a separate power of ten. Any
            // sum of distinct codes therefore keeps each code in its own decimal digit. For
            // example, Fit + Drilling = 110 and Default + SInBar = 1001, and no two different
            // subsets give the same sum.
            DfEcode.Default = 1;

            // Fit is 10 and Drilling is 100, so one value is a tenth of the other. If a new code
            // is added, it has to take the next unused power, 10000, for the digit-per-code
            // property to hold.
            DfEcode.Fit = 10;
            // the work step for Fitting areas- explicit list
            DfEcode.Drilling = 100;
            // Bohrungs-Arbeitsschritt- explicit list
            DfEcode.SInBar = 1000;
            // sinusstift
            WorkConstants.Imp_STLFileName = 0;
            //STLfilename
            WorkConstants.Imp_IndicationType = 1;
            //       Indikation (1=Inlay/2=Krone/3=BrückenDisc/4=BrückenBar/5=Schiene
            WorkConstants.Imp_Quality = 2;
            //       "Genauigkeit (ScharfTief/Mittel/Weich)
            WorkConstants.Imp_IsWorkTilted = 3;
            //       Ist das work Schräg
            WorkConstants.Imp_IsDetectCavitiesActivated = 4;
            //       Sollen Hinterschneidungen detektiert werden
            WorkConstants.Imp_IsDetectDrillingsActivated = 5;
            // WorkConstants forms one unbroken zero-based run. It goes from Imp_STLFileName = 0 to
            // BlockPosition = 124, with each number between used exactly once. Inserting a key in
            // the middle would mean shifting every later number. Appending at the end only needs
            // the next free number.
            WorkConstants.Imp_Zposition = 6;
            //       Z-Position des Scan-Workes (fürs Blankmapping benötigt)
            WorkConstants.Imp_ZheightBLO0 = 7;
            //             Die verwendbare Blankhöhe (incl. Materialtoleranz)
            WorkConstants.Imp_ZheightBLO1 = 8;
            //             Die verwendbare Blankhöhe (incl. Materialtoleranz)
            WorkConstants.Imp_4AxModus = 9;
            //      4-achsbearbeitung aktiviert (STLimp) 
            WorkConstants.Imp_4AxPrior = 10;
            //      4-achsbearbeitung Vorrang 0=alles/1=Brücken
            WorkConstants.Nest_TranslationX = 11;
            // The translation and rotation axes are not adjacent in this run. TranslationX is 11,
            // TranslationY 12 and RotationZ 13, but TranslationZ is 46 and RotationX and RotationY
            // are 73 and 74. Computing one axis from another, such as TranslationX + 2, gives
            // RotationZ (13), not TranslationZ.
            WorkConstants.Nest_TranslationY = 12;
            WorkConstants.Nest_RotationZ = 13;
            // Nest_MMill continues the run at 14. The Imp_, Nest_ and C_ prefixes are interleaved
            // through the whole sequence, so a prefix does not mark a contiguous block. Nest_ keys
            // appear at 11 to 15 and again at 22, 23, 32 to 34, 36 to 38, 45, 46 and later.
            WorkConstants.Nest_MMill = 14;
            // Maximaler Teil-Z-Versatz
            WorkConstants.Nest_Windex = 15;
            // Worknest (0, 1, 2, ..).
            WorkConstants.C_AbloMW = 16;
            // Die A-Drehung der Bearbeitung
            WorkConstants.C_BbloMW = 17;
            // Die B-Drehung der Bearbeitung
            WorkConstants.C_OptiAngle = 18;
            //      Aktueller Optimierungswinkel
            WorkConstants.C_Surface = 19;
            //        Geschätzte Flaeche an der block in BAr bearbeitet wird 
            WorkConstants.C_ChrashBlank = 20;
            //      Kollision mit Rohteil im Bereich i?
            WorkConstants.C_ChrashWork = 21;
            //        Kollision mit Work    im Bereich i?
            WorkConstants.Nest_SB_On = 22;
            //        sinusstift vergeben dann true
            WorkConstants.Nest_WorkFileName = 23;
            //   Dateiname des zu bearbeitenden Works
            WorkConstants.C_NumFits = 24;
            //                Nummer des zu bearbeitenden Bereichs
            WorkConstants.Imp_HasAx5sf = 25;
            //       5-Achsiger Oberflächen-Bereich aktiviert (STLimp) 
            WorkConstants.Imp_Ax5Side1 = 26;
            //       5-achsbearbeitung seiten
            WorkConstants.C_NumModelFits = 27;
            //       Anzahl ModelFitter gefunden
            WorkConstants.C_NumDrillings = 28;
            //       Anzahl Distraktoren gefunden
            WorkConstants.C_GrindBarNode = 29;
            // nodeanzahl am Schliff Bar geändert
            WorkConstants.C_ZCaviGround = 30;
            // nodeanzahl am Schliff Tele
            WorkConstants.C_ZCaviContact = 31;
            // der Z der Kavi Unterschnitt
            WorkConstants.Nest_UserMark = 32;
            // Benutzermarker aktiv
            WorkConstants.Nest_UserMarkVX = 33;
            // xPos des Benutzermarkers
            WorkConstants.Nest_UserMarkVY = 34;
            // yPos des Benutzermarkers
            WorkConstants.C_IsIndividualCrown = 35;
            // Numbering continues past 35 without a gap. Nest_NodeCountMXB takes 36, and the two
            // removed-bar flags take 37 and 38.
            WorkConstants.Nest_NodeCountMXB = 36;
            // max node count from all blank holders used in work
            WorkConstants.Nest_HaveRemoveBar1 = 37;
            // blank holder(s) for work 1 were previously cut off 
            WorkConstants.Nest_HaveRemoveBar2 = 38;
            // blank holder(s) for work 2 were previously cut off 
            WorkConstants.Imp_BlankDesignation = 39;
            // Imp_BlankSize at 40 sits right after Imp_BlankDesignation at 39. The CAD xml pair
            // that follows takes 41 and 42.
            WorkConstants.Imp_BlankSize = 40;
            WorkConstants.Imp_CADxmlFile = 41;
            WorkConstants.Imp_CADxmlTyp = 42;
            // The Imp_Abut keys are split into two runs. Imp_AbutDDrill and Imp_AbutDShelter are
            // 43 and 44. Imp_AbutLBlank through Imp_AbutXoffSetMill are 49 to 52, and
            // Imp_AbutRotTeiler and Imp_AbutMtyp come much later at 90 and 91.
            WorkConstants.Imp_AbutDDrill = 43;
            WorkConstants.Imp_AbutDShelter = 44;
            // Nest_WorkFolderName at 45 is separate from Nest_WorkFileName at 23, so the file name
            // and folder name keys are not neighbours.
            WorkConstants.Nest_WorkFolderName = 45;
            WorkConstants.Nest_TranslationZ = 46;
            WorkConstants.Imp_BarWideH = 47;
            WorkConstants.Imp_BarWideV = 48;
            WorkConstants.Imp_AbutLBlank = 49;
            WorkConstants.Imp_AbutDs2 = 50;
            WorkConstants.Imp_AbutXDs2 = 51;
            WorkConstants.Imp_AbutXoffSetMill = 52;
            // The twenty Imp_TO keys fill 53 to 72 in order, so Imp_TOn equals 52 + n. For
            // example, Imp_TO1 is 53, Imp_TO7 is 59 and Imp_TO20 is 72.
            WorkConstants.Imp_TO1 = 53;
            WorkConstants.Imp_TO2 = 54;
            WorkConstants.Imp_TO3 = 55;
            WorkConstants.Imp_TO4 = 56;
            WorkConstants.Imp_TO5 = 57;
            WorkConstants.Imp_TO6 = 58;
            WorkConstants.Imp_TO7 = 59;
            WorkConstants.Imp_TO8 = 60;
            WorkConstants.Imp_TO9 = 61;
            WorkConstants.Imp_TO10 = 62;
            WorkConstants.Imp_TO11 = 63;
            WorkConstants.Imp_TO12 = 64;
            WorkConstants.Imp_TO13 = 65;
            WorkConstants.Imp_TO14 = 66;
            WorkConstants.Imp_TO15 = 67;
            WorkConstants.Imp_TO16 = 68;
            WorkConstants.Imp_TO17 = 69;
            WorkConstants.Imp_TO18 = 70;
            WorkConstants.Imp_TO19 = 71;
            WorkConstants.Imp_TO20 = 72;
            // RotationX and RotationY follow Imp_TO20 directly at 73 and 74. Of the three rotation
            // keys, only RotationZ (13) lies in the early block.
            WorkConstants.Nest_RotationX = 73;
            WorkConstants.Nest_RotationY = 74;
            // The Nest_SB keys take 75 to 79 here. HK.Set has keys with the same suffixes, SB_Typ
            // to SB_S, at 188 to 192. The two sets use different numbers and must not be swapped.
            WorkConstants.Nest_SB_Typ = 75;
            WorkConstants.Nest_SB_H1 = 76;
            WorkConstants.Nest_SB_H2 = 77;
            WorkConstants.Nest_SB_H3 = 78;
            WorkConstants.Nest_SB_S = 79;
            WorkConstants.C_RotAngleStep = 80;
            WorkConstants.C_CountAttachments = 81;
            WorkConstants.Imp_PatientsInfo1 = 82;
            WorkConstants.Imp_PatientsInfo2 = 83;
            WorkConstants.Imp_MatIDfilter = 84;
            WorkConstants.Imp_BlankIDfilter = 85;
            WorkConstants.Imp_IDcode = 86;
            WorkConstants.Imp_STLProtDSID = 87;
            WorkConstants.Imp_HasProteticStripCrown = 88;
            WorkConstants.Imp_LP = 89;
            WorkConstants.Imp_AbutRotTeiler = 90;
            WorkConstants.Imp_AbutMtyp = 91;
            WorkConstants.Imp_CAMVersion = 92;
            WorkConstants.Nest_dZminToBlank = 93;
            WorkConstants.Imp_MatIDfilterPrefab = 94;
            // The clamp keys take 95 to 101 as one block: two minimum-point coordinates, two
            // maximum-point coordinates, the machining direction, then the two boundary indexes.
            WorkConstants.MinCClampPointX = 95;
            WorkConstants.MinCClampPointY = 96;
            WorkConstants.MaxCClampPointX = 97;
            WorkConstants.MaxCClampPointY = 98;
            WorkConstants.CClampMachiningDirection = 99;
            WorkConstants.MinCClampBlankBoundaryIndex = 100;
            WorkConstants.MaxCClampBlankBoundaryIndex = 101;
            WorkConstants.Imp_OffsetPrefab = 102;
            WorkConstants.Imp_PrefabManufacturer = 103;
            // The tool-size keys take 104 to 115. Three more, CClampTool_0_3mm, CClampTool_0_6mm
            // and DrillingSurfacesTool_1_5mm, follow at 119 to 121, after the folder keys.
            // DrillingSurfacesTool_1_5mm is therefore not next to the other drilling-surface keys
            // at 111 to 113.
            WorkConstants.Roughing_Tool_2_5mm = 104;
            WorkConstants.OcclusalSurfacesTool_0_3mm = 105;
            WorkConstants.OcclusalSurfacesTool_0_6mm = 106;
            WorkConstants.BasalSurfacesTool_0_6mm = 107;
            WorkConstants.CavitiesTool_0_6mm = 108;
            WorkConstants.InlaysTool_0_6mm = 109;
            WorkConstants.VeneersTool_0_6mm = 110;
            WorkConstants.DrillingSurfacesTool_1_2mm = 111;
            WorkConstants.DrillingSurfacesTool_0_6mm = 112;
            WorkConstants.DrillingSurfacesTool_0_5mm = 113;
            WorkConstants.AttachmentSurfacesTool_1_2mm = 114;
            WorkConstants.AttachmentSurfacesTool_0_6mm = 115;
            // ReferencePoint and the two job folder keys take 116 to 118. They split the tool-size
            // keys into two runs.
            WorkConstants.ReferencePoint = 116;
            WorkConstants.JobOutputFolder = 117;
            WorkConstants.JobInputFolder = 118;
            WorkConstants.CClampTool_0_3mm = 119;
            WorkConstants.CClampTool_0_6mm = 120;
            WorkConstants.DrillingSurfacesTool_1_5mm = 121;
            WorkConstants.Dead_Area_Name = 122;
            WorkConstants.JobBlockCalculated = 123;
            WorkConstants.BlockPosition = 124;
            // NumPs is 125, which is the count of slots 0 to 124 in this zero-based run. A key
            // appended after BlockPosition would take 125, and NumPs would then become 126.
            WorkConstants.NumPs = 125;
            // A second sequence starts here at 1. HK.Mill, HK.Grafic, HK.BlOpti and HK.GAGrid
            // share it, so their numbers never collide with each other. Numbers 2 and 3 are not
            // assigned in this sequence, and HK.Grafic.GridAddition continues at 4.
            HK.Mill.GridSize = 1;
            // Grobe Nodeabstand, muss auf allen Gitterlininen liegen
            HK.Grafic.GridAddition = 4;
            // Aufslag auf GridSize für mehr Nodes Grafikkarten abhängig
            HK.Grafic.ColFactor = 5;
            // The three colour keys take 6 to 8 and the three BV axis keys take 9 to 11, each
            // group in red-yellow-blue or X-Y-Z order. The four print-area bounds follow at 12 to
            // 15.
            HK.Grafic.ColRed = 6;
            HK.Grafic.ColYel = 7;
            HK.Grafic.ColBlue = 8;
            HK.Grafic.BV_X = 9;
            HK.Grafic.BV_Y = 10;
            HK.Grafic.BV_Z = 11;
            HK.Grafic.PrintAreaXs = 12;
            HK.Grafic.PrintAreaXe = 13;
            HK.Grafic.PrintAreaYs = 14;
            HK.Grafic.PrintAreaYe = 15;
            HK.Grafic.ContourShaftWidth = 16;
            HK.Grafic.SafetyDistance = 17;
            HK.Grafic.CalcMonitor = 18;
            // HK.Mill.FileOutCompact (19) sits among HK.Grafic and HK.BlOpti keys. The owning
            // group of a key cannot be read from its position in the sequence.
            HK.Mill.FileOutCompact = 19;
            HK.BlOpti.AMax = 20;
            HK.BlOpti.AStep = 21;
            HK.BlOpti.BStep = 22;
            HK.BlOpti.GridSize = 23;
            // HK.GAGrid.GS takes 24, between HK.BlOpti.GridSize (23) and HK.BlOpti.MatTol (25).
            // HK.BlOpti's numbers are therefore not contiguous.
            HK.GAGrid.GS = 24;
            HK.BlOpti.MatTol = 25;
            HK.Mill.SmaxInsideBars = 26;
            HK.Mill.NumVectorArcBars = 27;
            HK.Mill.DistSinStekWork = 28;
            // HK.NumParasP is 28, equal to DistSinStekWork, the highest number in this one-based
            // sequence. Here the stored value is the top number, not the number of names assigned,
            // since 2 and 3 are unused.
            HK.NumParasP = 28;
            // HK.Set opens its own one-based sequence. The HK.Set.Bar subgroup draws from it too:
            // Bar.D0 and Bar.Angle take 5 and 6, between InternBars and PWD_FP.
            HK.Set.LastFilename = 1;
            HK.Set.LastMaterial = 2;
            HK.Set.Language = 3;
            HK.Set.InternBars = 4;
            HK.Set.Bar.D0 = 5;
            HK.Set.Bar.Angle = 6;
            HK.Set.PWD_FP = 7;
            HK.Set.DDrops = 8;
            HK.Set.AutoSave = 9;
            HK.Set.AutoEnd = 10;
            HK.Set.ArchiveFolder = 11;
            HK.Set.OpenSTLFilter = 12;
            HK.Set.OpenSTLPreview = 13;
            HK.Set.LastHeight = 14;
            HK.Set.STLimp_Quality = 15;
            HK.Set.ShowReport = 16;
            HK.Set.TransferFolder = 17;
            HK.Set.Series = 18;
            HK.Set.STLImp_IndicationType = 19;
            HK.Set.MillingSequence = 20;
            HK.Set.ShowWDetails = 21;
            HK.Set.LastBlank = 22;
            // The HK.Set.Bar keys sit at 5, 6, 23 to 26 and 37, spread through the HK.Set sequence
            // rather than forming a block of their own.
            HK.Set.Bar.FinishingSurface = 23;
            HK.Set.Bar.DefaultType = 24;
            HK.Set.Bar.SinBarB = 25;
            HK.Set.Bar.SinBarH = 26;
            // Number 27 is not assigned in HK.Set, and Last4AxModi continues at 28.
            HK.Set.Last4AxModi = 28;
            HK.Set.Last4AxPriority = 29;
            HK.Set.MouseRotSlider = 30;
            HK.Set.DDrops1 = 31;
            HK.Set.CNCfolderCouter = 32;
            HK.Set.RootDir = 33;
            HK.Set.OpenSTLPreviewSA = 34;
            HK.Set.STLimp_PassDif = 35;
            HK.Set.STLImp_IsDetectDrillingsActivated = 36;
            HK.Set.Bar.SinBarStyle = 37;
            HK.Set.BlankIDcounter = 38;
            // Number 39 is not assigned in HK.Set, and STLimp_ViewStyle continues at 40.
            HK.Set.STLimp_ViewStyle = 40;
            HK.Set.STLimp_LastFilenameClassic = 41;
            HK.Set.SmallSupport = 42;
            HK.Set.BeginAx5FG_Side0 = 43;
            // BeginAx5FG_Side0 is 43 and BeginAx5FG_Side1 is 100. The next key, WorkStatusMilled,
            // is 154. HK.Set assigns nothing in 44 to 99 or 101 to 153.
            HK.Set.BeginAx5FG_Side1 = 100;
            HK.Set.WorkStatusMilled = 154;
            HK.Set.AlowMultiCalc = 155;
            HK.Set.MultiScal = 156;
            HK.Set.VisuImportOptions = 157;
            HK.Set.SingleMilling = 158;
            HK.Set.WetModuleAvailable = 159;
            HK.Set.UserLabel = 160;
            HK.Set.UserlabelCounter = 161;
            HK.Set.STLsim = 162;
            HK.Set.FileFilterIndex = 163;
            HK.Set.MWoutFolCounter = 164;
            HK.Set.CountDaysDataBackup = 165;
            HK.Set.UseZDtool = 166;
            HK.Set.User = 167;
            HK.Set.mBDside0 = 168;
            HK.Set.mBDside1 = 169;
            HK.Set.STLimpPath = 170;
            HK.Set.STLimpOwn = 171;
            HK.Set.STLimpExtern = 172;
            HK.Set.IsCScam = 173;
            HK.Set.UseM200R4 = 174;
            HK.Set.SilentGrindMode = 175;
            HK.Set.Use_PXXXR1D = 176;
            HK.Set.Ax5SimLimit = 177;
            HK.Set.DataID = 178;
            HK.Set.LastDayID = 179; //13.05.2009 neueID-scheme
            HK.Set.BlankIDcounterDay = 180; //13.05.2009 neueID-scheme
            HK.Set.HSC = 181;
            // Number 182 is not assigned in HK.Set, and LatestMaterialDatabaseUpdate takes 183.
            HK.Set.LatestMaterialDatabaseUpdate = 183;
            HK.Set.Directory_STL_Log = 184;
            HK.Set.NornefenSpezial = 185;
            HK.Set.E5UseZP = 186;
            HK.Set.E5UsePP = 187;
            HK.Set.SB_Typ = 188;
            HK.Set.SB_H1 = 189;
            HK.Set.SB_H2 = 190;
            HK.Set.SB_H3 = 191;
            HK.Set.SB_S = 192;
            HK.Set.WorkspaceIndividual = 193;
            HK.Set.DownloadCAMdcm = 194;
            // The holder keys take 195 to 199 in one block, with the three CrescentHolder keys at
            // 197 to 199.
            HK.Set.Aiditehalter = 195;
            HK.Set.DirectDiskK5 = 196;
            HK.Set.CrescentHolder4 = 197;
            HK.Set.CrescentHolder5 = 198;
            HK.Set.CrescentHolder9 = 199;
            HK.Set.IVOS = 200;
            HK.Set.DeploymentType = 201;
            HK.Set.SeriesAvailable = 202;
            HK.Set.UseMetadata = 203;
            // The two automatic-placement switches take 204 and 205 as neighbours.
            HK.Set.AutomaticPositioningEnabled = 204; 
            HK.Set.AutomaticPinningEnabled = 205; 
            HK.Set.CurrentlyExecutedVersion = 206;
            HK.Set.OemID = 207;
            HK.Set.UpdateDialogVersion = 208;
            HK.Set.LatestOEMDatabaseUpdate = 209;
            HK.Set.LatestToolDatabaseUpdate = 210;
            HK.Set.CloudEnvironmentIndex = 211;
            HK.Set.DefaultMachineTypeForMeshType = 212;
            // The sort keys pair up: archive key and direction at 213 and 214, then blank-tab key
            // and direction at 215 and 216.
            HK.Set.DefaultBlankArchiveSortKey = 213;
            HK.Set.DefaultBlankArchiveSortDirection = 214;
            HK.Set.DefaultBlankTabSortKey = 215;
            HK.Set.DefaultBlankTabSortDirection = 216;
            // The filter switches take 217 to 223. Disc keys are at 217 to 219 and block keys at
            // 220 to 223, with the block group having one extra size filter.
            HK.Set.NewDiscIsFavouriteFilteringChecked = 217;
            HK.Set.NewDiscIsGenericFilteringChecked = 218;
            HK.Set.NewDiscIsMultiLayerFilteringChecked = 219;
            HK.Set.NewBlockIsFavouriteFilteringChecked = 220;
            HK.Set.NewBlockIsGenericFilteringChecked = 221;
            HK.Set.NewBlockIsMultiLayerFilteringChecked = 222;
            HK.Set.NewBlockIsAvailableSizesFilteringChecked = 223;
            // NumParas is 223, equal to NewBlockIsAvailableSizesFilteringChecked, the highest
            // HK.Set number. Because of the gaps at 27, 39, 44 to 99, 101 to 153 and 182, it
            // tracks the top number rather than how many names have a number. A key appended after
            // 223 would need this value raised to match.
            HK.Set.NumParas = 223;

            // HK.Set.MS has its own sequence, starting here at 2. Number 1 is not assigned in this
            // group.
            HK.Set.MS.WorkspaceOverlap = 2;
            HK.Set.MS.Bar_RF = 3;
            HK.Set.MS.Cavity_Measurement = 4;
            HK.Set.MS.Borehole_Measurement = 5;
            HK.Set.MS.RoughWZG = 6;
            HK.Set.MS.DrillWZG12 = 7;
            HK.Set.MS.KaviSchlicht06 = 8;
            HK.Set.MS.Activate03 = 9;
            HK.Set.MS.ModelFit_Measurement = 10;
            HK.Set.MS.DrillWZG06 = 11;
            HK.Set.MS.Activate06 = 12;
            HK.Set.MS.Inlay_Measurement = 13;
            HK.Set.MS.EngravingHeight = 14;
            HK.Set.MS.EngravingDepth = 15;
            HK.Set.MS.Activate06_180 = 16;
            HK.Set.MS.BarWallStrength = 17;
            HK.Set.MS.IsUserDefined = 18;
            HK.Set.MS.DrillWZG05 = 19;
            // Number 20 is not assigned in HK.Set.MS, and FitCheck takes 21 after DrillWZG05 at
            // 19.
            HK.Set.MS.FitCheck = 21;
            HK.Set.MS.Rest_Measurement = 22;
            HK.Set.MS.UseACutter = 23;
            HK.Set.MS.CountColourLayers = 24; // instead of count_tool use the count of colour layers
            HK.Set.MS.ProtectiveCoatPraefab = 25;
            HK.Set.MS.ProteticDiskOklusal = 26;
            HK.Set.MS.DrillLightRepetition = 27;
            HK.Set.MS.TwistProtection_Measurement = 28; //25.11.2014 neue Measurement-Einstellung für Twistprotection
            HK.Set.MS.TwistProtectionLightRepeat = 29;//25.11.2014   parameter durchlaufquote für ausdünnung twist protection 
            HK.Set.MS.SpecialToolCav = 30;
            HK.Set.MS.ToleranceOfAttachments = 31;
            HK.Set.MS.TeleCaviArbitrationRepetition = 32;//25.11.2014 parameter for option model fit detection 12 stepen
            HK.Set.MS.WetProcessing = 33; // Nassbearbeitung
            HK.Set.MS.Activate06_Attachments = 34; //activate06_Attachments
            HK.Set.MS.Bar_D = 35;//austreten auf 3er-Bar auf markteinführung 2015
            HK.Set.MS.Bar_A = 36;//austreten auf 3er-Bar auf markteinführung 2015
            // The KaviSchlicht06 keys take 8, 37 and 38. Their _Grind counterparts take 50 to 52,
            // so the base keys and grinding keys are apart in the sequence.
            HK.Set.MS.KaviSchlicht06_Inlay = 37;//Inlay kavi im schlicht fräsen 0,6
            HK.Set.MS.KaviSchlicht06_Veneer = 38;//Veneer kavi im schlicht fräsen 0,6
            HK.Set.MS.Activate12_Attachment = 39;
            HK.Set.MS.Sorting_MillSequence = 40;
            HK.Set.MS.Sorting_SequenceType = 41;
            HK.Set.MS.CClampActivate03 = 42;
            HK.Set.MS.CClampActivate06 = 43;
            HK.Set.MS.UseDiaCutter = 44;
            HK.Set.MS.Veneer_Measurement = 45; //Veneer Aufmaß 
            HK.Set.MS.ReduceNoiseOperation = 46; // Rauschunterdrückung
            HK.Set.MS.IsFavorite = 47;
            // The grinding keys take 48 to 53 as one block: the IsGrinding switch, then
            // Activate06_Grind, the three KaviSchlicht06 grinding keys and DrillWZG06_Grind.
            HK.Set.MS.IsGrinding = 48;
            HK.Set.MS.Activate06_Grind = 49;
            HK.Set.MS.KaviSchlicht06_Grind = 50;
            HK.Set.MS.KaviSchlicht06_Inlay_Grind = 51;
            HK.Set.MS.KaviSchlicht06_Veneer_Grind = 52;
            HK.Set.MS.DrillWZG06_Grind = 53;
            HK.Set.MS.FavoriteHeightDimensionPairs = 54;
            // DrillWZG15 takes 55. The other DrillWZG keys sit at 7, 11, 19 and 53, so the drill
            // keys are not neighbours.
            HK.Set.MS.DrillWZG15 = 55;
            // NumP is 56, one above DrillWZG15 (55). This differs from HK.Set and HK.fB, where the
            // stored value equals the top number. Adding a key to HK.Set.MS means choosing between
            // these two conventions deliberately.
            HK.Set.MS.NumP = 56;
            // HK.T has ten keys numbered 1 to 10 with no gaps. No size field is assigned for this
            // group.
            HK.T.Nr = 1;
            HK.T.ToolName = 2;
            HK.T.Typ = 3;
            HK.T.D = 4;
            HK.T.lS = 5;
            HK.T.DShaft = 6;
            HK.T.LCuttingEdge = 7;
            HK.T.LCollet = 8;
            HK.T.ConeStart = 9;
            HK.T.CornerRadius = 10;
            // HK.fB runs from Number = 1 to BG_3AxisLimitation = 70 with no gaps.
            HK.fB.Number = 1;
            HK.fB.Typ = 2;
            HK.fB.FBName = 3;
            HK.fB.Angle = 4;
            HK.fB.ZOverlapGS = 5;
            HK.fB.ContourOffset = 6;
            HK.fB.ToolNumber = 7;
            HK.fB.WZGstatNumber = 8;
            HK.fB.WZGSpeed = 9;
            HK.fB.WZGvs1 = 10;
            HK.fB.WZGvs2 = 11;
            HK.fB.WZGvs3 = 12;
            HK.fB.WZGvs4 = 13;
            HK.fB.WZGImmersionAngle = 14;
            // The prefixed runs are KF_ at 15 to 20, TF_ at 21 to 26, DS_ at 27 to 37 and KR_ at
            // 38 to 50. Later keys reuse these prefixes out of order: TF_ at 51, KF_ at 52, KR_ at
            // 54, 55, 61 and 67. A prefix does not give a contiguous range.
            HK.fB.KF_ZStep = 15;
            HK.fB.KF_Vectorlength = 16;
            HK.fB.KF_Enlargement = 17;
            HK.fB.KF_MaxImmersionAngle = 18;
            HK.fB.KF_2DOS = 19;
            HK.fB.KF_dTvg = 20;
            HK.fB.TF_ZStep = 21;
            HK.fB.TF_PathSpacing = 22;
            HK.fB.TF_Direction = 23;
            HK.fB.TF_Lmin = 24;
            HK.fB.TF_KO = 25;
            HK.fB.TF_O2D = 26;
            // The DS_ keys fill 27 to 37 as the longest unbroken prefixed run in HK.fB, from
            // DS_D_Drilling1 to DS_MinDepth.
            HK.fB.DS_D_Drilling1 = 27;
            HK.fB.DS_D_Drilling_Max = 28;
            HK.fB.DS_PathSpacing = 29;
            HK.fB.DS_Feed_Drilling1 = 30;
            HK.fB.DS_Feed_FollowUpDrilling = 31;
            HK.fB.DS_Slope1 = 32;
            HK.fB.DS_Slope2 = 33;
            HK.fB.DS_BoreholeResolution = 34;
            HK.fB.DS_MinDistance = 35;
            HK.fB.DS_DZmin = 36;
            HK.fB.DS_MinDepth = 37;
            HK.fB.KR_PathSpacing = 38;
            HK.fB.KR_Direction = 39;
            HK.fB.KR_GW_Z = 40;
            HK.fB.KR_dZ = 41;
            HK.fB.KR_Lmin = 42;
            HK.fB.KR_OvermilledOffset = 43;
            HK.fB.KR_Overlap = 44;
            HK.fB.KR_BarsSL = 45;
            HK.fB.KR_PathSpacingBars = 46;
            HK.fB.KR_LengthBars = 47;
            HK.fB.KR_dDToolFitting = 48;
            HK.fB.KR_MillFitting = 49;
            HK.fB.KR_MillRest = 50;
            // TF_MaxImmersionAngle takes 51, after KR_MillRest. KF_MaxImmersionAngle is at 18, so
            // the two immersion-angle keys of different prefixes are far apart.
            HK.fB.TF_MaxImmersionAngle = 51;
            HK.fB.KF_FixETT = 52;
            HK.fB.Execute = 53;
            HK.fB.KR_DWZG_VG = 54;
            HK.fB.KR_TolZ_VGWZ = 55;
            // The KP_ keys take 56 to 60 as one block.
            HK.fB.KP_ZStep = 56;
            HK.fB.KP_2DOffset = 57;
            HK.fB.KP_GridEnlargementFactor = 58;
            HK.fB.KP_PathSpacing = 59;
            HK.fB.KP_Vectorlength = 60;
            HK.fB.KR_Ax45 = 61;
            // The BG_ keys take 62 to 70, except 67, which KR_PrepEW occupies between
            // BG_PitchClear and BG_RVGHead.
            HK.fB.BG_ImmersionAngle = 62;
            HK.fB.BG_PathSpacingVF = 63;
            HK.fB.BG_PathSpacingSL = 64;
            HK.fB.BG_PitchMeasureDrilling = 65;
            HK.fB.BG_PitchClear = 66;
            HK.fB.KR_PrepEW = 67;
            HK.fB.BG_RVGHead = 68;
            HK.fB.BG_DrillingAllowance = 69;
            HK.fB.BG_3AxisLimitation = 70;
            // NumPs is 70, equal to BG_3AxisLimitation. In this gap-free one-based run, the top
            // number and the count of keys coincide.
            HK.fB.NumPs = 70;

            // Allgemeine Parameter manuell erstellte Fräsebenen

            HK.FBGeneral.FlightLevel = 1;
            // HK.FBGeneral numbers its three keys 1 to 3.
            HK.FBGeneral.MatTolZ = 2;
            HK.FBGeneral.PLEnlargement = 3;

            // NumParameters is 3, matching both the top number and the key count of HK.FBGeneral.
            HK.FBGeneral.NumParameters = 3;


            // Allgemeine Parameter MW (Mirror World) 25.01.2010


            HK.FbGeneralMW.MaterialTolerance = 1;
            // HK.FbGeneralMW numbers its keys 1 to 4 separately from HK.FBGeneral. FlightLevel is
            // 2 here but 1 in HK.FBGeneral, so the two FlightLevel keys do not share a number.
            HK.FbGeneralMW.FlightLevel = 2;
            HK.FbGeneralMW.Z_SafetyZPos = 3;
            HK.FbGeneralMW.Milldirection = 4;

            // NumPs is 4, equal to Milldirection, the top HK.FbGeneralMW number.
            HK.FbGeneralMW.NumPs = 4;


            // Parameter manuell erstellte Fräsebenen MW (Mirror World) 25.01.2010

            HK.FbMW.X_Number = 1;
            // HK.FbMW runs without gaps from X_Number = 1 to X_GougheTol = 52. Its first keys take
            // 1 to 4 in the same order as HK.fB's Number, Typ and FBName (1 to 3), but X_Execute
            // is 4 here while HK.fB.Execute is 53. The two groups' numbers cannot be swapped.
            HK.FbMW.X_Typ = 2;
            HK.FbMW.X_FBName = 3;
            HK.FbMW.X_Execute = 4;
            HK.FbMW.X_ToolNumber = 5;
            HK.FbMW.X_Angle = 6;
            HK.FbMW.X_WZGStation = 7;
            HK.FbMW.X_ContourOffset = 8;
            HK.FbMW.X_Deliver = 9;
            HK.FbMW.X_PathSpacing = 10;
            HK.FbMW.X_SpindleSpeed = 11;
            // X_VS takes 12. The related X_VS_Bar_Grinding is 28 and X_VS_FullCut is 42, so the
            // three are not neighbours.
            HK.FbMW.X_VS = 12;
            HK.FbMW.X_EdgeOverlap = 13;
            HK.FbMW.X_M_RemainingSurface = 14;
            HK.FbMW.X_M_Fitting = 15;
            HK.FbMW.X_DPredecessorWZG = 16;
            HK.FbMW.X_PreplineLimit = 17;
            HK.FbMW.X_5axRelease = 18;
            HK.FbMW.X_M_SinBar = 19;
            HK.FbMW.X_Offset2DCurve = 20;
            HK.FbMW.X_PathStyle = 21;
            HK.FbMW.X_ResidualMaterialThickness = 22;
            HK.FbMW.X_PathSpacing_T2 = 23;
            HK.FbMW.X_Pinoffset = 24;
            // X_ToolNumber_T2 takes 25, far from X_ToolNumber at 5. Likewise X_PathSpacing_T2 is
            // 23 while X_PathSpacing is 10.
            HK.FbMW.X_ToolNumber_T2 = 25;
            HK.FbMW.X_RampAngle = 26;
            HK.FbMW.X_CutOrder = 27;
            HK.FbMW.X_VS_Bar_Grinding = 28;
            HK.FbMW.X_AngleStart = 29;
            HK.FbMW.X_AngleEnd = 30;
            HK.FbMW.X_MillFlatlands = 31;
            HK.FbMW.X_M_ModelFitting = 32;
            HK.FbMW.X_StopmassZigZag = 33;
            HK.FbMW.X_SideMeasurementSupplement = 34;
            HK.FbMW.X_CornerradiusVG = 35;
            HK.FbMW.X_2_D_Offsetstrategie = 36;
            HK.FbMW.X_ObjectAperture = 37;
            HK.FbMW.X_Offset_Holes = 38;
            // The two path-distance keys are neighbours at 39 and 40, with the Zp variant before
            // the Zm variant.
            HK.FbMW.X_PathDistanceZp = 39;
            HK.FbMW.X_PathDistanceZm = 40;
            HK.FbMW.X_LeftMaterialLevel = 41;
            HK.FbMW.X_VS_FullCut = 42;
            HK.FbMW.X_Dummypath = 43;
            HK.FbMW.X_Desired_5Ax_Angle = 44;
            HK.FbMW.X_NC_Prename = 45;
            HK.FbMW.X_ToolRadius = 46;
            // The four HSC factor keys take 47 to 50 as one block.
            HK.FbMW.X_HSC_VSfactor = 47;
            HK.FbMW.X_HSC_Stepoverfactor = 48;
            HK.FbMW.X_HSC_StepoverfactorZm = 49;
            HK.FbMW.X_HSC_VSfactorFWC = 50;
            HK.FbMW.X_CutTol = 51;
            HK.FbMW.X_GougheTol = 52;

            // NumP is 52, equal to X_GougheTol, the top number in this gap-free run.
            HK.FbMW.NumP = 52;
        }

        /// <summary>
        /// Writes 0 to each field listed below. Apart from WorkConstants.Imp_STLFileName, SetHK
        /// gives none of these names 0. After this method, a 0 in one of the other fields means it
        /// holds no key number until SetHK runs again. The size fields (NumPs, NumParas, NumP,
        /// NumParasP, NumParameters) also become 0, describing an empty group.
        /// </summary>
        public static void Reset()
        {
            // With all four DfEcode values at 0, any sum of codes is also 0, so sums no longer
            // distinguish one code from another.
            DfEcode.Default = 0;
            DfEcode.Fit = 0;
            DfEcode.Drilling = 0;
            DfEcode.SInBar = 0;
            // Imp_STLFileName is 0 both here and in SetHK. For this one field, its value cannot
            // tell whether Reset or SetHK ran last.
            WorkConstants.Imp_STLFileName = 0;
            WorkConstants.Imp_IndicationType = 0;
            WorkConstants.Imp_Quality = 0;
            WorkConstants.Imp_IsWorkTilted = 0;
            WorkConstants.Imp_IsDetectCavitiesActivated = 0;
            WorkConstants.Imp_IsDetectDrillingsActivated = 0;
            WorkConstants.Imp_Zposition = 0;
            WorkConstants.Imp_ZheightBLO0 = 0;
            WorkConstants.Imp_ZheightBLO1 = 0;
            WorkConstants.Imp_4AxModus = 0;
            WorkConstants.Imp_4AxPrior = 0;
            WorkConstants.Nest_TranslationX = 0;
            WorkConstants.Nest_TranslationY = 0;
            WorkConstants.Nest_RotationZ = 0;
            WorkConstants.Nest_MMill = 0;
            WorkConstants.Nest_Windex = 0;
            WorkConstants.C_AbloMW = 0;
            WorkConstants.C_BbloMW = 0;
            WorkConstants.C_OptiAngle = 0;
            WorkConstants.C_Surface = 0;
            WorkConstants.C_ChrashBlank = 0;
            WorkConstants.C_ChrashWork = 0;
            WorkConstants.Nest_SB_On = 0;
            WorkConstants.Nest_WorkFileName = 0;
            WorkConstants.C_NumFits = 0;
            WorkConstants.Imp_HasAx5sf = 0;
            WorkConstants.Imp_Ax5Side1 = 0;
            WorkConstants.C_NumModelFits = 0;
            WorkConstants.C_NumDrillings = 0;
            WorkConstants.C_GrindBarNode = 0;
            WorkConstants.C_ZCaviGround = 0;
            WorkConstants.C_ZCaviContact = 0;
            WorkConstants.Nest_UserMark = 0;
            WorkConstants.Nest_UserMarkVX = 0;
            WorkConstants.Nest_UserMarkVY = 0;
            WorkConstants.C_IsIndividualCrown = 0;
            WorkConstants.Nest_NodeCountMXB = 0;
            WorkConstants.Nest_HaveRemoveBar1 = 0;
            WorkConstants.Nest_HaveRemoveBar2 = 0;
            WorkConstants.Imp_BlankDesignation = 0;
            WorkConstants.Imp_BlankSize = 0;
            WorkConstants.Imp_CADxmlFile = 0;
            WorkConstants.Imp_CADxmlTyp = 0;
            WorkConstants.Imp_AbutDDrill = 0;
            WorkConstants.Imp_AbutDShelter = 0;
            WorkConstants.Nest_WorkFolderName = 0;
            WorkConstants.Nest_TranslationZ = 0;
            WorkConstants.Imp_BarWideH = 0;
            WorkConstants.Imp_BarWideV = 0;
            WorkConstants.Imp_AbutLBlank = 0;
            WorkConstants.Imp_AbutDs2 = 0;
            WorkConstants.Imp_AbutXDs2 = 0;
            WorkConstants.Imp_AbutXoffSetMill = 0;
            WorkConstants.Imp_TO1 = 0;
            WorkConstants.Imp_TO2 = 0;
            WorkConstants.Imp_TO3 = 0;
            WorkConstants.Imp_TO4 = 0;
            WorkConstants.Imp_TO5 = 0;
            WorkConstants.Imp_TO6 = 0;
            WorkConstants.Imp_TO7 = 0;
            WorkConstants.Imp_TO8 = 0;
            WorkConstants.Imp_TO9 = 0;
            WorkConstants.Imp_TO10 = 0;
            WorkConstants.Imp_TO11 = 0;
            WorkConstants.Imp_TO12 = 0;
            WorkConstants.Imp_TO13 = 0;
            WorkConstants.Imp_TO14 = 0;
            WorkConstants.Imp_TO15 = 0;
            WorkConstants.Imp_TO16 = 0;
            WorkConstants.Imp_TO17 = 0;
            WorkConstants.Imp_TO18 = 0;
            WorkConstants.Imp_TO19 = 0;
            WorkConstants.Imp_TO20 = 0;
            WorkConstants.Nest_RotationX = 0;
            WorkConstants.Nest_RotationY = 0;
            WorkConstants.Nest_SB_Typ = 0;
            WorkConstants.Nest_SB_H1 = 0;
            WorkConstants.Nest_SB_H2 = 0;
            WorkConstants.Nest_SB_H3 = 0;
            WorkConstants.Nest_SB_S = 0;
            WorkConstants.C_RotAngleStep = 0;
            WorkConstants.C_CountAttachments = 0;
            WorkConstants.Imp_PatientsInfo1 = 0;
            WorkConstants.Imp_PatientsInfo2 = 0;
            WorkConstants.Imp_MatIDfilter = 0;
            WorkConstants.Imp_BlankIDfilter = 0;
            WorkConstants.Imp_IDcode = 0;
            WorkConstants.Imp_STLProtDSID = 0;
            WorkConstants.Imp_HasProteticStripCrown = 0;
            WorkConstants.Imp_LP = 0;
            WorkConstants.Imp_AbutRotTeiler = 0;
            WorkConstants.Imp_AbutMtyp = 0;
            WorkConstants.Imp_CAMVersion = 0;
            WorkConstants.Nest_dZminToBlank = 0;
            WorkConstants.Imp_MatIDfilterPrefab = 0;
            // WorkConstants.NumPs returns to 0 together with the keys above it.
            WorkConstants.NumPs = 0;
            HK.Mill.GridSize = 0;
            HK.Grafic.GridAddition = 0;
            HK.Grafic.ColFactor = 0;
            HK.Grafic.ColRed = 0;
            HK.Grafic.ColYel = 0;
            HK.Grafic.ColBlue = 0;
            HK.Grafic.BV_X = 0;
            HK.Grafic.BV_Y = 0;
            HK.Grafic.BV_Z = 0;
            HK.Grafic.PrintAreaXs = 0;
            HK.Grafic.PrintAreaXe = 0;
            HK.Grafic.PrintAreaYs = 0;
            HK.Grafic.PrintAreaYe = 0;
            HK.Grafic.ContourShaftWidth = 0;
            HK.Grafic.SafetyDistance = 0;
            HK.Grafic.CalcMonitor = 0;
            HK.Mill.FileOutCompact = 0;
            HK.BlOpti.AMax = 0;
            HK.BlOpti.AStep = 0;
            HK.BlOpti.BStep = 0;
            HK.BlOpti.GridSize = 0;
            HK.GAGrid.GS = 0;
            HK.BlOpti.MatTol = 0;
            HK.Mill.SmaxInsideBars = 0;
            HK.Mill.NumVectorArcBars = 0;
            HK.Mill.DistSinStekWork = 0;
            // HK.NumParasP goes to 0 along with the keys of the shared HK.Mill, HK.Grafic,
            // HK.BlOpti and HK.GAGrid sequence.
            HK.NumParasP = 0;
            // The HK.Set keys, including the HK.Set.Bar subgroup, are cleared from here to
            // NumParas.
            HK.Set.LastFilename = 0;
            HK.Set.LastMaterial = 0;
            HK.Set.Language = 0;
            HK.Set.InternBars = 0;
            HK.Set.Bar.D0 = 0;
            HK.Set.Bar.Angle = 0;
            HK.Set.PWD_FP = 0;
            HK.Set.DDrops = 0;
            HK.Set.AutoSave = 0;
            HK.Set.AutoEnd = 0;
            HK.Set.ArchiveFolder = 0;
            HK.Set.OpenSTLFilter = 0;
            HK.Set.OpenSTLPreview = 0;
            HK.Set.LastHeight = 0;
            HK.Set.STLimp_Quality = 0;
            HK.Set.ShowReport = 0;
            HK.Set.TransferFolder = 0;
            HK.Set.Series = 0;
            HK.Set.STLImp_IndicationType = 0;
            HK.Set.MillingSequence = 0;
            HK.Set.ShowWDetails = 0;
            HK.Set.LastBlank = 0;
            HK.Set.Bar.FinishingSurface = 0;
            HK.Set.Bar.DefaultType = 0;
            HK.Set.Bar.SinBarB = 0;
            HK.Set.Bar.SinBarH = 0;
            HK.Set.Last4AxModi = 0;
            HK.Set.Last4AxPriority = 0;
            HK.Set.MouseRotSlider = 0;
            HK.Set.DDrops1 = 0;
            HK.Set.CNCfolderCouter = 0;
            HK.Set.RootDir = 0;
            HK.Set.OpenSTLPreviewSA = 0;
            HK.Set.STLimp_PassDif = 0;
            HK.Set.STLImp_IsDetectDrillingsActivated = 0;
            HK.Set.Bar.SinBarStyle = 0;
            HK.Set.BlankIDcounter = 0;
            HK.Set.STLimp_ViewStyle = 0;
            HK.Set.STLimp_LastFilenameClassic = 0;
            HK.Set.SmallSupport = 0;
            HK.Set.BeginAx5FG_Side0 = 0;
            HK.Set.BeginAx5FG_Side1 = 0;
            HK.Set.WorkStatusMilled = 0;
            HK.Set.AlowMultiCalc = 0;
            HK.Set.MultiScal = 0;
            HK.Set.VisuImportOptions = 0;
            HK.Set.SingleMilling = 0;
            HK.Set.WetModuleAvailable = 0;
            HK.Set.UserLabel = 0;
            HK.Set.UserlabelCounter = 0;
            HK.Set.STLsim = 0;
            HK.Set.MWoutFolCounter = 0;
            HK.Set.CountDaysDataBackup = 0;
            HK.Set.UseZDtool = 0;
            HK.Set.User = 0;
            HK.Set.mBDside0 = 0;
            HK.Set.mBDside1 = 0;
            HK.Set.STLimpPath = 0;
            HK.Set.STLimpOwn = 0;
            HK.Set.UseMetadata = 0;
            HK.Set.STLimpExtern = 0;
            HK.Set.IsCScam = 0;
            HK.Set.UseM200R4 = 0;
            HK.Set.SilentGrindMode = 0;
            HK.Set.Use_PXXXR1D = 0;
            HK.Set.Ax5SimLimit = 0;
            HK.Set.DataID = 0;
            HK.Set.LastDayID = 0;
            HK.Set.BlankIDcounterDay = 0;
            HK.Set.HSC = 0;
            HK.Set.Directory_STL_Log = 0;
            HK.Set.NornefenSpezial = 0;
            HK.Set.E5UseZP = 0;
            HK.Set.E5UsePP = 0;
            HK.Set.SB_Typ = 0;
            HK.Set.SB_H1 = 0;
            HK.Set.SB_H2 = 0;
            HK.Set.SB_H3 = 0;
            HK.Set.SB_S = 0;
            HK.Set.WorkspaceIndividual = 0;
            HK.Set.DownloadCAMdcm = 0;
            HK.Set.Aiditehalter = 0;
            HK.Set.DirectDiskK5 = 0;
            HK.Set.CrescentHolder4 = 0;
            HK.Set.CrescentHolder5 = 0;
            HK.Set.CrescentHolder9 = 0;
            HK.Set.DeploymentType = 0;
            // HK.Set.NumParas goes to 0 after the HK.Set keys listed above it.
            HK.Set.NumParas = 0;
            // The HK.Set.MS keys are cleared from here. Their size field, NumP, is written last.
            HK.Set.MS.Bar_RF = 0;
            HK.Set.MS.Cavity_Measurement = 0;
            HK.Set.MS.Borehole_Measurement = 0;
            HK.Set.MS.RoughWZG = 0;
            HK.Set.MS.DrillWZG12 = 0;
            HK.Set.MS.KaviSchlicht06 = 0;
            HK.Set.MS.Activate03 = 0;
            HK.Set.MS.ModelFit_Measurement = 0;
            HK.Set.MS.DrillWZG06 = 0;
            HK.Set.MS.Activate06 = 0;
            HK.Set.MS.Inlay_Measurement = 0;
            HK.Set.MS.EngravingHeight = 0;
            HK.Set.MS.EngravingDepth = 0;
            HK.Set.MS.Activate06_180 = 0;
            HK.Set.MS.BarWallStrength = 0;
            HK.Set.MS.DrillWZG05 = 0;
            HK.Set.MS.FitCheck = 0;
            HK.Set.MS.Rest_Measurement = 0;
            HK.Set.MS.CountColourLayers = 0;
            HK.Set.MS.ProtectiveCoatPraefab = 0;
            HK.Set.MS.ProteticDiskOklusal = 0;
            HK.Set.MS.DrillLightRepetition = 0;
            HK.Set.MS.TwistProtection_Measurement = 0; //25.11.2014 neue Measurement-Einstellung für Twistprotection
            HK.Set.MS.TwistProtectionLightRepeat = 0;//25.11.2014   parameter durchlaufquote für ausdünnung twist protection 
            HK.Set.MS.SpecialToolCav = 0;
            HK.Set.MS.ToleranceOfAttachments = 0;
            HK.Set.MS.TeleCaviArbitrationRepetition = 0;//25.11.2014 parameter for option model fit detection 12 stepen
            HK.Set.MS.WetProcessing = 0; // Nassbearbeitung
            HK.Set.MS.Activate06_Attachments = 0;
            HK.Set.MS.Bar_D = 0;//austreten auf 3er-Bar auf markteinführung 2015
            HK.Set.MS.Bar_A = 0;//austreten auf 3er-Bar auf markteinführung 2015
            HK.Set.MS.KaviSchlicht06_Inlay = 0;
            HK.Set.MS.KaviSchlicht06_Veneer = 0;
            HK.Set.MS.Activate12_Attachment = 0;
            HK.Set.MS.Sorting_MillSequence = 0;
            HK.Set.MS.Sorting_SequenceType = 0;
            HK.Set.MS.UseACutter = 0;
            // HK.Set.MS.NumP goes to 0, after the HK.Set.MS keys listed above it.
            HK.Set.MS.NumP = 0;
            // The ten HK.T keys go back to 0 in the same order SetHK numbered them.
            HK.T.Nr = 0;
            HK.T.ToolName = 0;
            HK.T.Typ = 0;
            HK.T.D = 0;
            HK.T.lS = 0;
            HK.T.DShaft = 0;
            HK.T.LCuttingEdge = 0;
            HK.T.LCollet = 0;
            HK.T.ConeStart = 0;
            HK.T.CornerRadius = 0;
            // The HK.fB keys are cleared from Number through BG_3AxisLimitation, in their
            // numbering order, before NumPs.
            HK.fB.Number = 0;
            HK.fB.Typ = 0;
            HK.fB.FBName = 0;
            HK.fB.Angle = 0;
            HK.fB.ZOverlapGS = 0;
            HK.fB.ContourOffset = 0;
            HK.fB.ToolNumber = 0;
            HK.fB.WZGstatNumber = 0;
            HK.fB.WZGSpeed = 0;
            HK.fB.WZGvs1 = 0;
            HK.fB.WZGvs2 = 0;
            HK.fB.WZGvs3 = 0;
            HK.fB.WZGvs4 = 0;
            HK.fB.WZGImmersionAngle = 0;
            HK.fB.KF_ZStep = 0;
            HK.fB.KF_Vectorlength = 0;
            HK.fB.KF_Enlargement = 0;
            HK.fB.KF_MaxImmersionAngle = 0;
            HK.fB.KF_2DOS = 0;
            HK.fB.KF_dTvg = 0;
            HK.fB.TF_ZStep = 0;
            HK.fB.TF_PathSpacing = 0;
            HK.fB.TF_Direction = 0;
            HK.fB.TF_Lmin = 0;
            HK.fB.TF_KO = 0;
            HK.fB.TF_O2D = 0;
            HK.fB.DS_D_Drilling1 = 0;
            HK.fB.DS_D_Drilling_Max = 0;
            HK.fB.DS_PathSpacing = 0;
            HK.fB.DS_Feed_Drilling1 = 0;
            HK.fB.DS_Feed_FollowUpDrilling = 0;
            HK.fB.DS_Slope1 = 0;
            HK.fB.DS_Slope2 = 0;
            HK.fB.DS_BoreholeResolution = 0;
            HK.fB.DS_MinDistance = 0;
            HK.fB.DS_DZmin = 0;
            HK.fB.DS_MinDepth = 0;
            HK.fB.KR_PathSpacing = 0;
            HK.fB.KR_Direction = 0;
            HK.fB.KR_GW_Z = 0;
            HK.fB.KR_dZ = 0;
            HK.fB.KR_Lmin = 0;
            HK.fB.KR_OvermilledOffset = 0;
            HK.fB.KR_Overlap = 0;
            HK.fB.KR_BarsSL = 0;
            HK.fB.KR_PathSpacingBars = 0;
            HK.fB.KR_LengthBars = 0;
            HK.fB.KR_dDToolFitting = 0;
            HK.fB.KR_MillFitting = 0;
            HK.fB.KR_MillRest = 0;
            HK.fB.TF_MaxImmersionAngle = 0;
            HK.fB.KF_FixETT = 0;
            HK.fB.Execute = 0;
            HK.fB.KR_DWZG_VG = 0;
            HK.fB.KR_TolZ_VGWZ = 0;
            HK.fB.KP_ZStep = 0;
            HK.fB.KP_2DOffset = 0;
            HK.fB.KP_GridEnlargementFactor = 0;
            HK.fB.KP_PathSpacing = 0;
            HK.fB.KP_Vectorlength = 0;
            HK.fB.KR_Ax45 = 0;
            HK.fB.BG_ImmersionAngle = 0;
            HK.fB.BG_PathSpacingVF = 0;
            HK.fB.BG_PathSpacingSL = 0;
            HK.fB.BG_PitchMeasureDrilling = 0;
            HK.fB.BG_PitchClear = 0;
            HK.fB.KR_PrepEW = 0;
            HK.fB.BG_RVGHead = 0;
            HK.fB.BG_DrillingAllowance = 0;
            HK.fB.BG_3AxisLimitation = 0;
            // HK.fB.NumPs goes to 0 after its 70 keys.
            HK.fB.NumPs = 0;
            // HK.FBGeneral's three keys and its NumParameters size field are cleared together
            // here.
            HK.FBGeneral.FlightLevel = 0;
            HK.FBGeneral.MatTolZ = 0;
            HK.FBGeneral.PLEnlargement = 0;

            HK.FBGeneral.NumParameters = 0;


            // Allgemeine Parameter MW (Mirror World) 25.01.2010



            HK.FbGeneralMW.MaterialTolerance = 0;
            // HK.FbGeneralMW's keys and its NumPs size field are cleared together.
            HK.FbGeneralMW.FlightLevel = 0;
            HK.FbGeneralMW.Z_SafetyZPos = 0;
            HK.FbGeneralMW.Milldirection = 0;

            HK.FbGeneralMW.NumPs = 0;


            // Parameter manuell erstellte Fräsebenen MW (Mirror World) 25.01.2010

            HK.FbMW.X_Number = 0;
            // HK.FbMW's keys are cleared in their numbering order, 1 to 52.
            HK.FbMW.X_Typ = 0;
            HK.FbMW.X_FBName = 0;
            HK.FbMW.X_Execute = 0;
            HK.FbMW.X_ToolNumber = 0;
            HK.FbMW.X_Angle = 0;
            HK.FbMW.X_WZGStation = 0;
            HK.FbMW.X_ContourOffset = 0;
            HK.FbMW.X_Deliver = 0;
            HK.FbMW.X_PathSpacing = 0;
            HK.FbMW.X_SpindleSpeed = 0;
            HK.FbMW.X_VS = 0;
            HK.FbMW.X_EdgeOverlap = 0;
            HK.FbMW.X_M_RemainingSurface = 0;
            HK.FbMW.X_M_Fitting = 0;
            HK.FbMW.X_DPredecessorWZG = 0;
            HK.FbMW.X_PreplineLimit = 0;
            HK.FbMW.X_5axRelease = 0;
            HK.FbMW.X_M_SinBar = 0;
            HK.FbMW.X_Offset2DCurve = 0;
            HK.FbMW.X_PathStyle = 0;
            HK.FbMW.X_ResidualMaterialThickness = 0;
            HK.FbMW.X_PathSpacing_T2 = 0;
            HK.FbMW.X_Pinoffset = 0;
            HK.FbMW.X_ToolNumber_T2 = 0;
            HK.FbMW.X_RampAngle = 0;
            HK.FbMW.X_CutOrder = 0;
            HK.FbMW.X_VS_Bar_Grinding = 0;
            HK.FbMW.X_AngleStart = 0;
            HK.FbMW.X_AngleEnd = 0;
            HK.FbMW.X_MillFlatlands = 0;
            HK.FbMW.X_M_ModelFitting = 0;
            HK.FbMW.X_StopmassZigZag = 0;
            HK.FbMW.X_SideMeasurementSupplement = 0;
            HK.FbMW.X_CornerradiusVG = 0;
            HK.FbMW.X_2_D_Offsetstrategie = 0;
            HK.FbMW.X_ObjectAperture = 0;
            HK.FbMW.X_Offset_Holes = 0;
            HK.FbMW.X_PathDistanceZp = 0;
            HK.FbMW.X_PathDistanceZm = 0;
            HK.FbMW.X_LeftMaterialLevel = 0;
            HK.FbMW.X_VS_FullCut = 0;
            HK.FbMW.X_Dummypath = 0;
            HK.FbMW.X_Desired_5Ax_Angle = 0;
            HK.FbMW.X_NC_Prename = 0;
            HK.FbMW.X_ToolRadius = 0;
            HK.FbMW.X_HSC_VSfactor = 0;
            HK.FbMW.X_HSC_Stepoverfactor = 0;
            HK.FbMW.X_HSC_StepoverfactorZm = 0;
            HK.FbMW.X_HSC_VSfactorFWC = 0;
            HK.FbMW.X_CutTol = 0;
            HK.FbMW.X_GougheTol = 0;

            // HK.FbMW.NumP is the last field Reset writes. The HK.FbMW group ends with its size
            // field at 0, like the groups above.
            HK.FbMW.NumP = 0;
        }
    }
}
