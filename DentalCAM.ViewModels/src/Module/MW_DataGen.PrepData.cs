/*
 * Prepares one work's input folder of STL meshes for the MeldeRix CAM calculation and then hands
 * it to script generation. PrepData creates a numbered Input folder and clears it, and resets the
 * grinding state held in mGS. It then gathers blank, bar and work meshes and builds the work grid
 * and helper geometry. Next it moves the meshes into machine position and ends with GenScript.
 * Most steps branch on GlobalV.AutoCalc: below 2 the geometry is generated from the grid and
 * TransSTLs places it, while at 2 prepared files are copied from the CNC folder's Blank subfolder
 * and each mesh is transformed one by one. The InDir field set here is shared with the helper
 * generators. The Markers array carries per-bar data from index 1 upward.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using MeldeRix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using static DentalCAM.ViewModels.Module.FP;
using static DentalCAM.ViewModels.Module.Mill;


namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Data generation for the MeldeRix CAM calculation
    /// </summary>
    public static partial class MW_DataGen
    {
        /// <summary>
        /// Builds every input file for work W in InDir. WNr names the folder ("Input3" for WNr 3)
        /// and is passed on to GenScript, which fills DLs. Zmat is set by ResizeBlank, GenFixBar or
        /// the fixed value below, and the final Z height is derived from it. calcMP supplies the
        /// CNC folder and the works whose transforms the bars use. workIndex reaches only
        /// GenBarRemCurve.
        /// </summary>
        private static void PrepData(Work W, ref short WNr,
            ref MillFileSet[] DLs, ref float Zmat, MP calcMP, short workIndex)
        {
            OffsetArray<GridValue> B = null;
            OffsetArray<byte> WV_Grid = null;
            P3D P = new P3D();
            int i;
            string s;

            float AddGrindOffset = 0.0f;
            float AddGrindOffsetZ = 0.0f;
            float[,] TransMatrix = null;
            tdFe[] lTri = null;
            float[,] TransMatrixYturn = null, TransMatrixESTAb = null, TransMatrixSSAb = null;
            float[] Q = null;
            byte GrindBarSide = 0;
            float WorkOffsetX = 0.0f, WorkOffsetY = 0.0f;
            Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1));

            // The stored reference point is 1-based; a positive value is shifted to 0-based (2
            // becomes 1), while 0 and negatives pass unchanged to every TransSTL call.
            int ReferencePoint = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
            if (ReferencePoint > 0)
            {
                ReferencePoint -= 1;
            }

            // One default entry, so Markers.Length - 1 is zero bars unless the AutoCalc 2 path or
            // a fix bar replaces the array.
            BarMarker[] Markers = new BarMarker[1];

            // UseHSM is cleared first so a value from a previous work cannot carry over; it is 1
            // only for materials using the grinding strategy.
            MWtemplate.UseHSM = 0;
            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)))
            {
                MWtemplate.UseHSM = 1;
            }
            string cncFolder = calcMP.GetCNCFolder(0, null);
            Main.DCCP(cncFolder, "AutoCalc: " + GlobalV.AutoCalc.ToString());
            // GetMWDir ends with a separator, so the last character is cut off before logging and
            // before the Directory calls.
            Main.DCCP(cncFolder, "Datafolder: " + GetMWDir().Substring(0, GetMWDir().Length - 1));
            if (!Directory.Exists(GetMWDir().Substring(0, GetMWDir().Length - 1)))
            {
                Directory.CreateDirectory(GetMWDir().Substring(0, GetMWDir().Length - 1));
            }
            // Each work gets its own folder, e.g. "<MWDir>Input3\" for WNr 3; it is emptied so
            // files from an earlier run are not transformed again.
            InDir = GetMWDir() + "Input" + WNr.ToString() + "\\";
            if (!Directory.Exists(InDir.Substring(0, InDir.Length - 1)))
            {
                Directory.CreateDirectory(InDir.Substring(0, InDir.Length - 1));
            }
            Transfer.ClearFolder(InDir);
            // Grinding side state in mGS is shared with later steps and is reset here, before any
            // generator runs for this work.
            mGS.GrindedSide = 0;
            mGS.WVrExpandedUsedSide[0] = 0;
            mGS.WVrExpandedUsedSide[1] = 0;
            mGS.Side0_ObjectShutterMarker = 0;
            mGS.Side1_ObjectShutterMarker = 0;
            mGS.FirstSideFinished = 0;

            // Below AutoCalc 2 a unit Z vector is saved as HESV; the AutoCalc 2 path saves the
            // same vector as SBEV instead.
            if (GlobalV.AutoCalc < 2)
            {
                P.X = 0.0f;
                P.Y = 0.0f;
                P.Z = 1.0f;
                SaveVector("HESV", ref P, "");
            }
            GenSV(ref W);
            List<Steg3D> bars = new List<Steg3D>();
            if (GlobalV.AutoCalc == 2)
            {
                P.X = 0.0f;
                P.Y = 0.0f;
                P.Z = 1.0f;
                SaveVector("SBEV", ref P, "");

                if (Caldefen.IsCaldefenDisk(0) == 1)
                {
                    // Blank.stl is copied without overwrite, which relies on ClearFolder having
                    // emptied InDir; BlankC and BlankML2 use overwrite.
                    File.Copy(sourceFileName: ApplicationInfo.GetDentalCAMPath() + @"\BD\IVDc.stl", destFileName: InDir + "BlankC.stl", overwrite: true);
                }
                if (File.Exists(cncFolder + @"\Blank" + "\\" + "Blank.stl"))
                {
                    File.Copy(sourceFileName: cncFolder + @"\Blank" + "\\" + "Blank.stl", destFileName: InDir + "Blank.stl");
                }
                if (File.Exists(cncFolder + @"\Blank" + "\\" + "BlankML2.stl"))
                {
                    File.Copy(sourceFileName: cncFolder + @"\Blank" + "\\" + "BlankML2.stl",
                        destFileName: InDir + "BlankML2.stl", overwrite: true);
                }
                // Runs before the work folder copy below, so blank_collcheck_open.stl exists when
                // its folder is copied into InDir.
                GenerateBlankCollCheckOpen(W); // used for automatic collision check
                DirectoryUtils.CopyDirectory(
                    cncFolder + @"\Blank" + "\\" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName)?.ToString(),
                    InDir.Substring(0, InDir.Length - 1));
                
                // The IOP material with ProtDiskJobCount 2 condition recurs below with engine type
                // 5 added. It selects the merged WorkSteg handling and the extra 3/4 pi rotation.
                if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1
                    && Mill.mGS.ProtDiskJobCount == 2)
                {
                    File.Copy(ApplicationInfo.GetDentalCAMPath() + @"\Caldefen\Job\blank_caldefen_oversize.stl",
                        InDir + "blank_caldefen_oversize.stl");
                }

                // Bar arrays are 1-based: for 3 bars barCount is 4, Markers has slots 0 to 3 and
                // slot 0 stays unused.
                int barCount = StegUtils.BarCount(Nesting.GetBlank()) + 1;
                Markers = new BarMarker[barCount];
                // Bars from all works of GlobalV.Mp are collected in work order, so bar j of the
                // blank is bars[j - 1] below.
                for (short k = 1; k <= GlobalV.Mp.CountWorks(); k++)
                {
                    GlobalV.Mp.SendWork(k).GetBars().ToList<KeyValuePair<short, Steg3D>>().ForEach(
                        delegate (KeyValuePair<short, Steg3D> x)
                        {
                            bars.Add(x.Value);
                        });
                }
                for (short j = 1; j <= (short)(barCount - 1); j++)
                {
                    // GetBarMarker fills Markers[j] relative to this work's nest index. A positive
                    // WI_BarTransMatrix names the work whose transform the bar follows, and only
                    // such bars get a Steg<j>.stl copy.
                    StegUtils.GetBarMarker(j, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), ref Markers[(int)j], bars);

                    if (Markers[(int)j].WI_BarTransMatrix > 0)
                    {
                        File.Copy(sourceFileName: cncFolder + @"\Blank" + "\\" + bars[(int)((short)(j - 1))].GetBarFileName(),
                            destFileName: InDir + "Steg" + j.ToString() + ".stl", overwrite: true);
                    }
                }
                // Material 23 and IDs 338 to 341 take a fixed Zmat of 20 and the PCT mesh. All
                // others get Zmat from ResizeBlank on the copied Blank.stl. The same set is
                // excluded from GenDFstl at the end.
                if (Nesting.GetMaterialID(-1, true) == 23 || Nesting.GetMaterialID(-1, true) >= 338 && Nesting.GetMaterialID(-1, true) <= 341)
                {
                    Zmat = 20.0f;
                    File.Copy(sourceFileName: ApplicationInfo.GetDentalCAMPath() + @"\BD\PCT.stl",
                        destFileName: InDir + @"\PCT.stl");
                }
                else
                {
                    ResizeBlank(InDir+"Blank.stl", ref Zmat);
                }
                GenDrillCover(ref W, cncFolder);
                GenDrops(InDir, ref W);
            }
            else
            {
                // Outside AutoCalc 2 only the work mesh is copied, renamed to W.stl, which
                // ImportWorkMW reads next.
                File.Copy(sourceFileName: cncFolder + @"\Blank" + "\\" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName)?.ToString(),
                    destFileName: InDir + "W.stl", true);
            }
            // B and WV_Grid are created here and passed by ref to later generators, so these three
            // calls must come first. GenStock gets twice Zmat, e.g. 40 for Zmat 20.
            ImportWorkMW(ref W, ref B, InDir + "W.stl");
            GenStock(ref W, ref B, Zmat * 2.0f);
            PrepWV(ref W, ref B, ref WV_Grid);
            if (Material.MaterialHasFixBar(Nesting.GetMaterialID(-1, true)) == 1)
            {
                // A fix bar replaces any earlier Markers with one bar at index 1. That bar is
                // marked for removal and tied to this work's own nest index.
                GenFixBar(ref W, ref B, ref Zmat);
                Markers = new BarMarker[2];
                Markers[1].RemoveIndex = 1;
                Markers[1].WI_BarTransMatrix = Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex));
            }
            if (GlobalV.AutoCalc < 2)
            {
                // Special-blank grind offsets are read by ref, then forced to zero for PritiCrown
                // and PreFabAb materials before GenBlank uses them.
                Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1, true), Convert.ToInt16(Nesting.GetBlankID()), ref AddGrindOffset, ref AddGrindOffsetZ);
                if (Material.MaterialIsPritiCrown(Nesting.GetMaterialID(-1, true)) == 1 || Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    AddGrindOffset = 0.0f;
                    AddGrindOffsetZ = 0.0f;
                }
                GenBlank(ref Zmat, AddGrindOffset, AddGrindOffsetZ);
                GenDrillCover(ref W, ref B, Zmat, ref WV_Grid);
                ModelFit.CheckForModelFit(ref W, ref B);
                GenSinterBarLimitations(ref W, ref B, Zmat);
                // The 5-axis split of W.stl runs only when the imported work reports a positive
                // Imp_HasAx5sf value.
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_HasAx5sf)) > 0.0)
                {
                    AnalysisSplit5Ax.SplitSTL_HS(InDir + "W.stl");
                }
            }
            else
            {
                GenBarRemCurve(ref B, ref W, InDir, ref Markers, cncFolder, workIndex);
            }
            // For PreFabAb materials the limiting surfaces come from the prefab generator. Its
            // WorkBlank.stl is duplicated as RT.stl without overwrite, and GenLimitationAreas is
            // skipped.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                MW_DataGenPrefab.GenerateLimitingSurfacesPreFab(ref W, ref B, Zmat, ref WV_Grid, 1);
                File.Copy(InDir + @"WorkBlank.stl", InDir + @"RT.stl");
            }
            else if (GlobalV.AutoCalc < 2)
            {
                // Markers.Length - 1 is the bar count, e.g. 0 for the default single-entry array
                // and 1 after a fix bar.
                GenLimitationAreas(ref W, ref B, Zmat, ref WV_Grid, (short)(Markers.Length-1));
            }
            if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID(-1, true)) == 1)
            {
                File.Copy(ApplicationInfo.GetDentalCAMPath() + @"\BD\IVCS0.stl", InDir + @"IVCS0.stl");
                File.Copy(ApplicationInfo.GetDentalCAMPath() + @"\BD\IVCS1.stl", InDir + @"IVCS1.stl");
            }
            if (GlobalV.AutoCalc < 2)
            {
                if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    GenAEquatorPath(ref W, ref B);
                    GenUShapeBG(ref W, ref B);
                }
                // WorkOffsetX and WorkOffsetY are still zero here; GenScript receives them by ref
                // afterwards.
                TransSTLs(ref W, ref Markers, Zmat, WorkOffsetX, WorkOffsetY);
                if (W.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark).ToString() != "")
                {
                    UserLabel.SetGravingDepth(InDir);
                }
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1.0) 
                {
                    SplitSinBar();
                }
                TrimDrops(ref W);
                // Grind-bar materials without a fix bar, and PritiCrown materials, reset Markers
                // to two fresh entries before script generation.
                if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1 && Material.MaterialHasFixBar(Nesting.GetMaterialID(-1, true)) == 0 || Material.MaterialIsPritiCrown(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    Markers = new BarMarker[2];
                }
                TrimWS(ref W, Zmat);
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1.0)
                {
                    TrimRestBlank();
                    TrimStock(ref Zmat);
                }
                // The script's Z level is Zmat plus the general FlightLevel parameter, e.g. 20 + 5
                // gives 25.
                GenScript(ref W, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)), 
                    Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality)), WNr, ref DLs, Zmat + GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.FlightLevel), 
                    ref Markers, ref WorkOffsetX, ref WorkOffsetY, "");
            }
            else
            {
                MW_DataGenWing_3D.Gen3D(ref W, InDir, ref Markers, cncFolder);

                // WV.stl is extended into WVsl.stl by the pre-finishing tool diameter plus 0.2, so
                // a 1.0 tool gives 1.2.
                ExtendWV(ref InDir, InDir + "WV.stl", InDir + "WVsl.stl",
                    Material.GetPreFinishingToolD(Nesting.GetMaterialID(-1, true)) + 0.2f,
                    Material.GetExpansionWVslBar(Nesting.GetMaterialID(-1, true)), ref Markers);
                if (Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    float h1 = 0.0f;
                    float h2 = 0.0f;
                    Material.GetPPProtectiveBeltGeo(Nesting.GetMaterialID(-1, true), ref h1, ref h2);
                    tdFe[] Cav0 = new tdFe[1];
                    // C_NumFits is parsed as a number; a null or unparsable value gives 0 fits, so
                    // no CavD file is read.
                    int numFits = (int)(double.TryParse((string)(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null ? W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() : null), out var val9) ? val9 : 0.0);
                    for (int k = 1; k <= numFits; k++)
                    {
                        ReadSTL(InDir + "CavD" + k.ToString() + ".stl", out lTri, out var _, false);
                        i = 1;
                        // Triangle arrays from ReadSTL are used from index 1, as in every triangle
                        // loop here, so index 0 of lTri and Cav0 stays unused.
                        while (i < lTri.Length)
                        {
                            // The Point1 to Point3 edge keeps its direction but is cut to length
                            // h1. With Point1 at the origin, Point3 at (0,0,4) and h1 1.5, Point3
                            // becomes (0,0,1.5).
                            P.X = lTri[i].Point3X - lTri[i].Point1X;
                            P.Y = lTri[i].Point3Y - lTri[i].Point1Y;
                            P.Z = lTri[i].Point3Z - lTri[i].Point1Z;
                            NormaliseVector(ref P);
                            lTri[i].Point3X = lTri[i].Point1X + h1 * P.X;
                            lTri[i].Point3Y = lTri[i].Point1Y + h1 * P.Y;
                            lTri[i].Point3Z = lTri[i].Point1Z + h1 * P.Z;
                            // Cav0 grows by one slot per triangle and collects the shortened
                            // triangles of all fits into PLSG.stl.
                            Array.Resize<tdFe>(ref Cav0, Cav0.Length + 1);
                            Cav0[Cav0.Length - 1] = lTri[i];
                            i++;
                        }
                    }
                    SaveFieldInFile(ref Cav0, InDir + "PLSG.stl", false);
                }
                // TransMatrix takes this work's transform; most meshes in InDir are moved with it
                // in the loop below.
                W.SendTransMatrix(ref TransMatrix, 0, 0, false);
                // For flip-side materials TransMatrixYturn is a half-turn (pi) placed in the
                // fourth or fifth angle argument depending on the parallel axis turn setting;
                // otherwise it is the identity. It is applied only to SV files.
                if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    if (EngineSets.GetParalellAxisTurn(0) == 2)
                    {
                        World3D.Instance.GetTransMatrix(0.0f, 0.0f, 0.0f, 0.0f, (float)Calc.Pi(), 0.0f, ref TransMatrixYturn, 0);
                    }
                    else
                    {
                        World3D.Instance.GetTransMatrix(0.0f, 0.0f, 0.0f, (float)Calc.Pi(), 0.0f, 0.0f, ref TransMatrixYturn, 0);
                    }
                }
                else
                {
                    World3D.Instance.GetTransMatrix(0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, ref TransMatrixYturn, 0);
                }
                if (EngineSets.GetEngineTyp(0) == 5 && Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 2)
                {
                    // STL_IOMB and Steg1 to Steg<n> are merged into WorkSteg.stl so they are
                    // transformed together; the split after the loop writes the Steg files back.
                    List<string> stlNames = new List<string>() { InDir + "\\STL_IOMB.stl"};
                    Blank blank = Nesting.GetBlank();
                    for (short j = 1; j <= StegUtils.BarCount(blank); j++)
                    {
                        stlNames.Add(InDir + "\\Steg" + j.ToString() + ".stl");
                    }
                    IVOS.MergeIOFile(InDir + "\\WorkSteg.stl", stlNames, true);
                }
                // Only file names are kept, cut after the last backslash. The list is a snapshot
                // taken after WorkSteg.stl and PLSG.stl exist, and both transform loops below use
                // it.
                List<string> ffnames = Directory.EnumerateFiles(
                    path: InDir.Substring(0, InDir.Length - 1),
                    searchPattern: "*", System.IO.SearchOption.TopDirectoryOnly).Select(path => path.Substring(path.LastIndexOf('\\') + 1)).ToList();

                // TransMatrixESTAb is a 3/4 pi rotation in the sixth angle argument. tem is that
                // rotation multiplied by the work transform, unpacked row by row so data[6] lands
                // in tem[1,2].
                World3D.Instance.GetTransMatrix(0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f / 4.0f * 3.0f * (float)Calc.Pi(),
                    ref TransMatrixESTAb, 0);
                TransformationMatrixManaged arr1 = TransformationMatrixUtils.ToMwMatrix(TransMatrix);
                var data = (TransformationMatrixUtils.ToMwMatrix(TransMatrixESTAb) * arr1).GetData();
                float[,] tem = new float[4, 4];
                for (int i1 = 0; i1 < 4; i1++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        tem[i1, j] = data[4 * i1 + j];
                    }
                }
                // The X extent of the WorkBlank vertices is passed with the prefab offset to
                // ScaleWorkBlankWithOffset, and the result overwrites WorkBlank.stl before the
                // transform loop moves it.
                if (System.IO.File.Exists(InDir + "WorkBlank.stl"))
                {
                    tdFe[] lTri3;
                    ReadSTL(InDir + "WorkBlank.stl", out lTri3, out var workBitmap, false);
                    float minX = 1e+09f, maxX = -1e+09f;
                    for (int i1 = 1; i1 < lTri3.GetLength(0); i1++)
                    {
                        if (lTri3[i1].Point1X < minX)
                        {
                            minX = lTri3[i1].Point1X;
                        }
                        else if (lTri3[i1].Point1X > maxX)
                        {
                            maxX = lTri3[i1].Point1X;
                        }
                        if (lTri3[i1].Point2X < minX)
                        {
                            minX = lTri3[i1].Point2X;
                        }
                        else if (lTri3[i1].Point2X > maxX)
                        {
                            maxX = lTri3[i1].Point2X;
                        }
                        if (lTri3[i1].Point3X < minX)
                        {
                            minX = lTri3[i1].Point3X;
                        }
                        else if (lTri3[i1].Point3X > maxX)
                        {
                            maxX = lTri3[i1].Point3X;
                        }
                    }
                    Import.ScaleWorkBlankWithOffset(minX, maxX, lTri3, Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_OffsetPrefab)));
                    SaveFieldInFile(ref lTri3, InDir + "WorkBlank.stl", false);
                }
                // Each .stl in the snapshot is moved into machine position. Blank*, Steg*, SBEV,
                // UserLabel, UserLabel_MP and UBG are skipped here; the label, UBG and bar files
                // get their own transforms further down.
                for (i = 0; i <= ffnames.Count - 1; i++)
                {
                    s = ffnames[i];
                    if (s.Substring(s.Length - 4, 4) == ".stl")
                    {
                        if (!(s.Substring(0, 5) == "Blank") && !(s.Substring(0, 4) == "Steg") 
                            && !(s == "SBEV.stl") && !(s == "UserLabel.stl") && !(s == "UserLabel_MP.stl") 
                            && !(s == "UBG.stl"))
                        {
                            if (s.Substring(0, 2) == "SV")
                            {
                                float offsetX = 0.0f, offsetY = 0.0f;
                                TransSTL(InDir + s, ref TransMatrixYturn, ref offsetX, ref offsetY, ReferencePoint, true, null);
                            }
                            else if (s == "Wsr.stl")
                            {
                                // Wsr.stl uses a copy of the work transform with its X translation
                                // shifted by the prefab offset, so TransMatrix stays unchanged for
                                // the other files.
                                float[,] Arr2 = (float[,])TransMatrix.Clone();
                                bool flag;
                                // On engine type 3 the offset is added when the X translation is
                                // zero or more; on other engines it is added only when it is
                                // negative. For example, engine 3, translation 12 and offset 0.3
                                // give 12.3.
                                if (EngineSets.GetEngineTyp(0) == 3)
                                {
                                    if (TransMatrix[0, 3] < 0.0f)
                                    {
                                        flag = false;
                                    }
                                    else
                                    {
                                        flag = true;
                                    }
                                }
                                else
                                {
                                    if (TransMatrix[0, 3] < 0.0f)
                                    {
                                        flag = true;
                                    }
                                    else
                                    {
                                        flag = false;
                                    }
                                }

                                if (flag)
                                {
                                    Arr2[0, 3] += Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_OffsetPrefab));
                                }
                                else
                                {
                                    Arr2[0, 3] -= Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_OffsetPrefab));
                                }
                                float offsetX2 = 0.0f, offsetY2 = 0.0f;
                                TransSTL(InDir+s, ref Arr2, ref offsetX2, ref offsetY2, ReferencePoint, true, null);
                            }
                            else if (s == "W.stl" || s == "W_original.stl")
                            {
                                // Only W.stl and W_original.stl write their offsets back into
                                // WorkOffsetX and WorkOffsetY, which GenScript later receives;
                                // other files discard theirs.
                                TransSTL(InDir + s, ref TransMatrix, ref WorkOffsetX, ref WorkOffsetY, ReferencePoint, true, null);
                            }
                            else
                            {
                                float offsetX = 0.0f, offsetY = 0.0f;
                                TransSTL(InDir+s, ref TransMatrix, ref offsetX, ref offsetY, ReferencePoint, true, null);
                            }
                        }
                        // In the IOP case every .stl in the snapshot gets a second transform,
                        // including the names skipped above. StegNB* files get the combined tem
                        // and all others except SV* get the 3/4 pi rotation.
                        if (EngineSets.GetEngineTyp(0) == 5 && Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 2)
                        {
                            if (s.Length > 6 && s.Substring(0, 6) == "StegNB")
                            {
                                float offsetX = 0.0f, offsetY = 0.0f;
                                TransSTL(InDir + s, ref tem, ref offsetX, ref offsetY, ReferencePoint, true, null);
                            }
                            else if (s.Substring(0, 2) != "SV")
                            {
                                float offsetX = 0.0f, offsetY = 0.0f;
                                TransSTL(InDir + s, ref TransMatrixESTAb, ref offsetX, ref offsetY, ReferencePoint, true, null);
                            }
                        }
                    }
                }
                if (EngineSets.GetEngineTyp(0) == 5 && Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 2)
                {
                    // WorkSteg.stl is read after its transform and split by triangle colour into
                    // one list per bar of the current blank. Each list overwrites its Steg<j>.stl.
                    try
                    {
                        ReadSTL(InDir + "\\WorkSteg.stl", out lTri, out var _, false);
                        Blank blank = Nesting.GetBlank();
                        List<List<tdFe>> triangles = new List<List<tdFe>>(StegUtils.BarCount(blank) + 1);
                        for (int j = 0; j < StegUtils.BarCount(blank); j++)
                        {
                            triangles.Add(new List<tdFe>());
                        }
                        for (int j = 1; j < lTri.Length; j++)
                        {
                            // Triangles colored 3 and above are bar n - 2. For example, color 3
                            // goes to Steg1. Colors 0 and 1 belong to the work and are dropped. A
                            // color of 2 or above the bar count would throw, and the calculation
                            // fails.
                            if (lTri[j].Color > 1)
                            {
                                triangles[lTri[j].Color - 3].Add(lTri[j]);
                            }
                        }
                        for (int j = 0; j < triangles.Count; j++)
                        {
                            WriteSTL(InDir + "\\Steg" + (j + 1).ToString() + ".stl", triangles[j].ToMesh(false));
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is traced and rethrown, so a failed split aborts the whole
                        // preparation.
                        ExceptionHandler.TraceException(e);
                        throw;
                    }
                }
                if (File.Exists(InDir + "UserLabel.stl"))
                {
                    // TransMatrix becomes a pure translation. X and Y are the work's nest
                    // translation plus the user mark vector, and Z is half the blank height plus
                    // 0.5, e.g. 10.5 for height 20.
                    World3D.Instance.GetTransMatrix(Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX)) + Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX)),
                        Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)) + Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVY)), Nesting.GetHeight() / 2.0f + 0.5f,
                        0.0f, 0.0f, 0.0f, ref TransMatrix, 0);
                    float offsetX = 0.0f, offsetY = 0.0f;
                    TransSTL(InDir + "UserLabel.stl", ref TransMatrix, ref offsetX, ref offsetY, ReferencePoint, true, null);
                    // Graving depth is set after the label has been moved.
                    if (W.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark).ToString() != "")
                    {
                        UserLabel.SetGravingDepth(InDir);
                    }
                    if (File.Exists(InDir + "UserLabel_MP.stl"))
                    {
                        float offsetX2 = 0.0f, offsetY2 = 0.0f;
                        TransSTL(InDir + "UserLabel_MP.stl", ref TransMatrix, ref offsetX2, ref offsetY2, ReferencePoint, true, null);
                    }
                }
                // The second argument 1 asks the work for a different transform than the one used
                // above; it places only UBG.stl.
                W.SendTransMatrix(ref TransMatrix, 0, 1, false);
                float UBG_X = 0.0f, UBG_Y = 0.0f;
                TransSTL(InDir + "UBG.stl", ref TransMatrix, ref UBG_X, ref UBG_Y, ReferencePoint, true, null);
                // TransMatrixSSAb holds this work's transform and is used for the StegNB_C files
                // of bars marked for removal.
                W.SendTransMatrix(ref TransMatrixSSAb, 0, 0, false);
                for (i = 1; i < Markers.Length; i++)
                {
                    if (Markers[i].WI_BarTransMatrix > 0)
                    {
                        // Outside the IOP case each bar follows the transform of the work named by
                        // its marker, since the Steg files were not merged and split.
                        if (EngineSets.GetEngineTyp(0) != 5 || Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) != 1 || Mill.mGS.ProtDiskJobCount != 2)
                        {
                            calcMP.SendWork(Markers[i].WI_BarTransMatrix).SendTransMatrix(ref TransMatrix, 0, 0, false);
                            float offsetX = 0.0f, offsetY = 0.0f;
                            TransSTL(InDir + "Steg" + i.ToString() + ".stl", ref TransMatrix, ref offsetX, ref offsetY, ReferencePoint, true, null);
                            if (Markers[i].RemoveIndex > 0)
                            {
                                float offsetX2 = 0.0f, offsetY2 = 0.0f;
                                TransSTL(InDir + "StegNB_C" + i.ToString() + ".stl", ref TransMatrixSSAb, ref offsetX2, ref offsetY2, ReferencePoint, true, null);
                            }
                        }

                        if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1)
                        {
                            // For grind bars the node side decides the bar begin. Side 2 gives
                            // Q[4] + 0.6 and other sides give Q[2] - 0.6.
                            DefineGrindBarPos(InDir + "Steg" + i.ToString() + ".stl", ref W, StegUtils.GetBarZ((short)i, bars, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex))));
                            GetSTLExtension(InDir + "Steg" + i.ToString() + ".stl", out Q);
                            float nullVar1 = 0f, nullVar2 = 0f, nullVar3 = 0f;
                            W.GetGrindBarNode(ref nullVar1, ref nullVar2, ref nullVar3, ref GrindBarSide);
                            if (GrindBarSide == 2)
                            {
                                W.SetGrindBarBegin(Q[4] + 0.6f);
                            }
                            else
                            {
                                W.SetGrindBarBegin(Q[2] - 0.6f);
                            }
                            // RFremBar is a percentage between Q[5] and Q[6]: 40 with Q[5] 2 and
                            // Q[6] 12 gives a pin cut Z of 6.
                            mGS.GrindBarPinCutZ = Material.GetRFremBar() / 100.0f;
                            mGS.GrindBarPinCutZ = Q[5] + mGS.GrindBarPinCutZ * (Q[6] - Q[5]);
                        }
                    }
                }
                if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    PrepProteticData(ref W, ref Zmat);
                }
                // Flip-side materials rotate every snapshot .stl whose name does not contain
                // "Blank.stl" by a half-turn. Axis turn setting 1 uses the fourth angle argument
                // and any other value uses the fifth.
                if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    if (EngineSets.GetParalellAxisTurn(0) == 1)
                    {
                        World3D.Instance.GetTransMatrix(0.0f, 0.0f, 0.0f, (float)Calc.Pi(), 0.0f, 0.0f, ref TransMatrix, 0);
                    }
                    else
                    {
                        World3D.Instance.GetTransMatrix(0.0f, 0.0f, 0.0f, 0.0f, (float)Calc.Pi(), 0.0f, ref TransMatrix, 0);
                    }
                    for (i = 0; i <= ffnames.Count - 1; i++)
                    {
                        s = ffnames[i];
                        if (!s.Contains("Blank.stl") && s.Substring(s.Length - 4, 4) == ".stl")
                        {
                            float offsetX = 0.0f, offsetY = 0.0f;
                            TransSTL(InDir + s, ref TransMatrix, ref offsetX, ref offsetY, ReferencePoint, true, null);
                        }
                    }
                }
                // For material 87 every W.stl triangle is flattened to the height from
                // RTAINER_GetVal(1). A second copy at RTAINER_GetVal(2) is then appended, so 100
                // triangles become entries 1 to 200.
                if (Nesting.GetMaterialID(-1, true) == 87)
                {
                    ReadSTL(InDir + "W.stl", out lTri, out var workBitmap, false);
                    for (int i1 = 1; i1 < lTri.Length; i1++)
                    {
                        lTri[i1].Point1Z = Material.RTAINER_GetVal(1);
                        lTri[i1].Point2Z = lTri[i1].Point1Z;
                        lTri[i1].Point3Z = lTri[i1].Point1Z;
                    }
                    i = lTri.Length - 1;
                    Array.Resize<tdFe>(ref lTri, i * 2 + 1);
                    for (int i1 = 1; i1 <= i; i1++)
                    {
                        lTri[i1 + i] = lTri[i1];
                        lTri[i1 + i].Point1Z = Material.RTAINER_GetVal(2);
                        lTri[i1 + i].Point2Z = lTri[i1 + i].Point1Z;
                        lTri[i1 + i].Point3Z = lTri[i1 + i].Point1Z;
                    }
                    SaveFieldInFile(ref lTri, InDir + "W.stl", false);
                }
                if (Nesting.GetMaterialID(-1, true) != 23)
                {
                    if (Nesting.GetMaterialID(-1, true) < 338 || Nesting.GetMaterialID(-1, true) > 341)
                    {
                        GenDFstl(ref W, ref InDir, Zmat: Zmat, cncFolder: cncFolder);
                    }
                }
                // This path passes cncFolder to GenScript, while the AutoCalc-below-2 path passes
                // an empty string.
                GenScript(ref W, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)), Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality)), WNr, ref DLs, Zmat + GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.FlightLevel), ref Markers, ref WorkOffsetX, ref WorkOffsetY, cncFolder);
            }
        }

        /// <summary>
        /// Reads blank_collcheck_closed.stl from the work folder and writes blank_collcheck_open.stl,
        /// leaving out the triangles between the clamp boundary indices in both halves of the mesh.
        /// </summary>
        private static void GenerateBlankCollCheckOpen(Work W)
        {
            // Without a closed collision-check blank in the work folder nothing is written and no
            // open variant exists.
            if (!File.Exists(Nesting.GetWFolname(W)?.ToString() + "blank_collcheck_closed.stl")) return;
            int OffsetIndexStart = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampBlankBoundaryIndex));
            int OffsetIndexEnd = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.MaxCClampBlankBoundaryIndex));
            ReadSTL(Nesting.GetWFolname(W)?.ToString() + "blank_collcheck_closed.stl", out var lTri2,
                out var workBitmap, false);
            // The mesh is treated as two halves of equal layout: 100 triangles give a half size of
            // 99 / 2 + 1 = 50.
            int triCounterHalf = (workBitmap.TriangleCount - 1) / 2 + 1;
            List<tdFe> TrianglesIn = new List<tdFe>();
            for (int i = 0; i < workBitmap.TriangleCount; i++)
            {
                var p1 = workBitmap.GetTriangleFirstVertexPosition(i);
                var p2 = workBitmap.GetTriangleSecondVertexPosition(i);
                var p3 = workBitmap.GetTriangleThirdVertexPosition(i);
                var normal = workBitmap.GetTriangle(i).Normal;
                short color = workBitmap.GetTriangleColor(i);
                // A triangle is kept only when it lies outside the boundary range in both halves.
                // For start 10, end 20 and half 50, triangles 10 to 20 and 60 to 70 are dropped.
                if (i < OffsetIndexStart || i > OffsetIndexEnd)
                {
                    if (i < OffsetIndexStart + triCounterHalf || i > OffsetIndexEnd + triCounterHalf)
                    {
                        TrianglesIn.Add(new tdFe
                        {
                            Point1X = p1.X,
                            Point1Y = p1.Y,
                            Point1Z = p1.Z,
                            Point2X = p2.X,
                            Point2Y = p2.Y,
                            Point2Z = p2.Z,
                            Point3X = p3.X,
                            Point3Y = p3.Y,
                            Point3Z = p3.Z,
                            NormalX = normal.X,
                            NormalY = normal.Y,
                            NormalZ = normal.Z,
                            Color = color
                        });
                    }
                }
            }
            // The kept triangles keep their colours and normals in the written mesh.
            MeldeRix.ColoredMeshf workBitmap3 = TrianglesIn.ToMesh(false);
            WriteSTL(Nesting.GetWFolname(W)?.ToString() + $"\\blank_collcheck_open.stl", workBitmap3);
        }
    }
}
