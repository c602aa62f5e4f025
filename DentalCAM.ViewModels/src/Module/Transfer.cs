/*
 * Handles the files around a milling job: it clears and copies folders, writes the key=value
 * protocol file Protokoll.txt into the job's CNC folder, reads parts of it back and adds entries
 * to it later. CreateProtocol writes header lines, optional reference-point and block lines, then
 * tool, work and DRL sections split by 60-dash lines, an empty CLF section and a closing KEY line.
 * AddCalculatedSegments inserts lines below the CLF marker using a static counter that
 * CreateProtocol resets, so it must follow CreateProtocol for the same file. ReadProtocol reads
 * header keys up to the first dash line. A progress number and the CNC.txt status byte are read
 * and written separately.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ObdaRa.DTOs;

namespace DentalCAM.ViewModels.Module
{
    public static class Transfer
    {
        /// <summary>
        /// Cached on first access of JobProgressFilePath, so the user data path is combined only
        /// once per process.
        /// </summary>
        private static string _jobProgressPath;
        /// <summary>
        /// Number of lines AddCalculatedSegments has inserted below the CLF line since the last
        /// CreateProtocol; used as the insert offset so entries keep their arrival order.
        /// </summary>
        private static int _clfLineCounter;

        /// <summary> Liefert den Pfad zur JobProgress-Datei. </summary>
        public static string JobProgressFilePath => _jobProgressPath ?? (_jobProgressPath = Path.Combine(ApplicationInfo.UserDataPath, "CAM.txt"));

        /// <summary> Löscht alle Dateien des Verzeichnisses außer CNC.txt. </summary>
        public static void ClearFolder(string FolderName)
        {
            // Every exception in this method is swallowed, so a failed delete or a missing
            // dispatcher leaves the folder partly cleared without notice.
            try
            {
                // Appends a trailing backslash so the name compare below sees a full file path; an
                // empty name makes Substring throw, which the catch turns into doing nothing.
                if (FolderName.Substring(FolderName.Length - 1, 1) != @"\")
                    FolderName = FolderName + @"\";
                if (!Directory.Exists(FolderName))
                    return;
                // Queues an empty action at Background priority and waits for it, so dispatcher
                // work of higher priority, such as rendering, is processed before the deletion
                // starts.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                string[] strFileNames = Directory.GetFiles(FolderName, "*.*");
                // The broadcast list is taken before deleting and still contains CNC.txt and every
                // file about to be removed.
                Mediator.Instance.Send("MainFileNamesListUpdated", strFileNames);
                for (int x = 0, loopTo = strFileNames.Length - 1; x <= loopTo; x++)
                {
                    // Only the file name after the last backslash is compared, case-sensitively,
                    // so "cnc.txt" would be deleted; subfolders are not touched.
                    if (strFileNames[x].Substring(strFileNames[x].LastIndexOf(@"\") + 1) != "CNC.txt")
                        KillFile(strFileNames[x]);
                }

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
            }
            catch
            {
            }
        }

        /// <summary> Kopiert ein Verzeichnis rekursiv. </summary>
        public static void CopyFolder(string folderPath, string newPath)
        {
            // No exception handling here: a missing source folder or a locked target file stops
            // the copy partway and propagates to the caller.
            if (!Directory.Exists(newPath))
            {
                Directory.CreateDirectory(newPath);
            }
            foreach (var directory in Directory.GetDirectories(folderPath))
            {
                // Paths are split at backslashes, so both arguments must use backslash separators.
                var dirName = directory.Substring(directory.LastIndexOf("\\") + 1);
                var dstDirectory = newPath + "\\" + dirName;
                // Subfolders are copied depth-first before the files of the current folder.
                CopyFolder(directory, dstDirectory);
            }

            foreach (var file in Directory.GetFiles(folderPath))
            {
                var fileName = file.Substring(file.LastIndexOf("\\") + 1);
                var dstFile = newPath + "\\" + fileName;
                // Existing target files are overwritten.
                File.Copy(file, dstFile, true);
            }
        }

        /// <summary> Setzt die Schreibgeschützt-Flag für die Datei FN zurück und löscht sie anschliessend. </summary>
        public static void KillFile(string FN)
        {
            try
            {
                if (File.Exists(FN))
                {
                    // The read-only flag is cleared first because File.Delete throws on read-only
                    // files; any remaining failure is swallowed.
                    Main.ReSetFileProtection(FN);
                    File.Delete(FN);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the folder with all contents and returns 1; returns 0 both when the folder does
        /// not exist and when deletion fails, so callers cannot tell these apart.
        /// </summary>
        public static byte KillFolder(string FolderName)
        {
            try
            {
                if (Directory.Exists(FolderName))
                {
                    Directory.Delete(FolderName, true);
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary> Schreibt die Protokolldatei Protokoll.txt in den CNC-Ordner des aktuellen Jobs. </summary>
        public static void CreateProtocol(ref MP Pr, ref short[] WL, ref Mill.MillFileSet[] DLs, ref Mill.ToolListSet[] TL, ILicenseService licenseService)
        {
            // Maps a reference-point number to the work index placed at it; 0 means no work.
            // Filled from each work's Nest_NodeCountMXB value.
            short[] workByRefPoint = new short[101];
            P3D[] refPoints = null;
            float scaleX = 0f;
            float scaleY = 0f;
            float scaleZ = 0f;
            float blankSizeY = 0f;
            float blankSizeX = 0f;
            // Reset so that the first AddCalculatedSegments call after this file is written
            // inserts directly below the CLF line.
            _clfLineCounter = 0;

            // Written to the CNC folder of job ProtDiskJobCount - 1; FileShare.None keeps other
            // readers and writers out until the using block closes.
            using (StreamWriter writer = IOStreamHelper.CreateWriter(GlobalV.Mp.GetCNCFolder(Mill.mGS.ProtDiskJobCount - 1, Nesting.GetBlank().DeletedShapesPrefixSum) + "\\Protokoll.txt", FileShare.None))
            {
                writer.WriteLine("TCV=" + Constants.Version);
                writer.WriteLine("TOS=" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                writer.WriteLine("MBR=" + GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()?.ToString());
                writer.WriteLine("PPT=" + EngineSets.GetEngineTyp(0).ToString());
                writer.WriteLine("PPN=" + EngineSets.GetPostProcessName());
                writer.WriteLine("FBN=" + FP.GetLoadedFBName());
                // WL is used from index 1, so its upper bound is the number of works the work
                // section below writes.
                writer.WriteLine("AOW=" + WL.GetUpperBound(0).ToString());
                // Mill time is scaled by 10000 and rounded, e.g. 0.25 is written as 2500.
                writer.WriteLine("MIT=" + Math.Round(Nesting.GetMillTime() * 10000d, 0).ToString());
                writer.WriteLine("IND=1");

                string diskSuffix = "";
                // For disk-type materials the material name gets language text 633 when
                // ProtDiskJobCount is 1, otherwise text 634.
                if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1 || Material.MaterialIsProteticValtara(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    if (Mill.mGS.ProtDiskJobCount == 1)
                        diskSuffix = " " + Language.GEx(633);
                    else
                        diskSuffix = " " + Language.GEx(634);
                }
                writer.WriteLine("MAN=" + Material.GetMaterialName(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) + diskSuffix);
                writer.WriteLine("MID=" + Nesting.GetMaterialID(-1, true).ToString());

                // Prefab material on series 15 or 25 takes the first work's Nest_UserMark as BLN;
                // this reads WL[1], so at least one work is expected. Other cases build the name
                // from material, blank ID and height.
                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1
                    && (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 15 || Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 25))
                {
                    writer.WriteLine("BLN=" + GlobalV.Mp.SendWork(WL[1]).GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark)?.ToString());
                }
                else
                {
                    // A blank ID that does not parse leaves blankId at 0.
                    short.TryParse(Nesting.GetBlankID(), out short blankId);
                    writer.WriteLine("BLN=" + Material.GetCNCBlankname(Nesting.GetMaterialID(-1, true), blankId, Nesting.GetHeight()));
                }

                writer.WriteLine("BID=" + Nesting.GetBlankID());
                // For IOP material the job count is appended, e.g. user blank ID "A12" with count
                // 2 gives "A12 S2".
                if (Material.MaterialIsIOP(0, null) == 1)
                    writer.WriteLine("BIU=" + Nesting.GetUserBlankID() + " S" + Mill.mGS.ProtDiskJobCount.ToString());
                else
                    writer.WriteLine("BIU=" + Nesting.GetUserBlankID());
                writer.WriteLine("BSE=" + (Nesting.GetHeight() * 1000f).ToString());
                writer.WriteLine("STP=" + Convert.ToInt32(Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1))).ToString());
                writer.WriteLine("SID=" + Material.GetStrategieID(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)).ToString());

                // BLM is 0 as soon as any dead area exists, the material/blank pair is flagged to
                // skip it, or the material is IOP; otherwise 1.
                if (DeadArea.DeadAreas.GetDeadAreaCount() > 0 || Material.SkipBlm(Nesting.GetMaterialID(-1, true), Nesting.GetBlankID()) == 1 || Material.MaterialIsIOP(0, null) == 1)
                    writer.WriteLine("BLM=0");
                else
                    writer.WriteLine("BLM=1");

                writer.WriteLine("NBA=" + Material.WetProcessing(Nesting.GetMaterialID(-1, true)).ToString());
                writer.WriteLine("NSF=" + Material.SetWetSwitchFreeToUser(Nesting.GetMaterialID(-1, true)).ToString());
                writer.WriteLine("MKC=" + Material.GetNumRoundFitMilling(Nesting.GetMaterialID(-1, true)).ToString());

                // Infinite results are written as the markers 1 or -1; finite values are scaled by
                // 1000, e.g. 0.005 becomes 5. ReadProtocol divides MKS and MKR by 1000 again.
                float fitStep = Material.GetFitMeasurementCav(Nesting.GetMaterialID(-1, true), 2f, Material.GetNumRoundFitMilling(Nesting.GetMaterialID(-1, true)));
                if (float.IsPositiveInfinity(fitStep))
                    fitStep = 1f;
                else if (float.IsNegativeInfinity(fitStep))
                    fitStep = -1f;
                else
                    fitStep *= 1000f;
                writer.WriteLine("MKS=" + fitStep.ToString());
                writer.WriteLine("MKR=" + Math.Round(Material.GetFitMeasurementCav(Nesting.GetMaterialID(-1, true), 2f, 2f) * 1000f, 0).ToString());
                writer.WriteLine("NPZ=" + Material.GetMeasuringCycle(Nesting.GetMaterialID(-1, true)).ToString());

                // Keeps the Imp_CADxmlTyp of the last work visited, or 0 when the material has no
                // measuring cycle.
                short xmlType = 0;
                if (Material.GetMeasuringCycle(Nesting.GetMaterialID(-1, true)) > 0)
                {
                    // Works sharing the same node count overwrite each other, so the later work
                    // wins that reference point.
                    for (short work = 1; work < WL.GetLength(0); work++)
                    {
                        workByRefPoint[Convert.ToInt16(GlobalV.Mp.SendWork(WL[work]).GetParameter(ParameterAddresses.WorkConstants.Nest_NodeCountMXB))] = WL[work];
                        xmlType = Convert.ToInt16(GlobalV.Mp.SendWork(WL[work]).GetParameter(ParameterAddresses.WorkConstants.Imp_CADxmlTyp));
                    }

                    // Material ID 51 fetches the reference points once with mode 0; other
                    // materials use mode 1 and refetch per point with that work's abutment length.
                    if (Nesting.GetMaterialID(-1, true) == 51)
                    {
                        Material.GetRefPointsOfBlank(Nesting.GetShapes(), out refPoints, 0, 0f, 0, true);
                        for (short point = 1; point < refPoints.GetLength(0); point++)
                        {
                            if (workByRefPoint[point] > 0)
                                writer.WriteLine(BuildRefPointLine(point, refPoints[point], workByRefPoint[point]));
                        }
                    }
                    else
                    {
                        Material.GetRefPointsOfBlank(Nesting.GetShapes(), out refPoints, 1, 0f, 0, true);
                        for (short point = 1; point <= refPoints.GetLength(0); point++)
                        {
                            if (workByRefPoint[point] > 0)
                            {
                                // Recomputes the points with this work's Imp_AbutLBlank so the
                                // written point matches the work placed there.
                                Material.GetRefPointsOfBlank(Nesting.GetShapes(), out refPoints, 1, Convert.ToSingle(GlobalV.Mp.SendWork(workByRefPoint[point]).GetParameter(ParameterAddresses.WorkConstants.Imp_AbutLBlank)), 0, true);
                                writer.WriteLine(BuildRefPointLine(point, refPoints[point], workByRefPoint[point]));
                            }
                        }
                    }
                }

                writer.WriteLine("XMT=" + xmlType.ToString());
                writer.WriteLine("MND=" + Material.MaterialNeedFlowrateSensor(Nesting.GetMaterialID(-1, true)).ToString());
                writer.WriteLine("MPJ=" + Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)).ToString());
                writer.WriteLine("MLL=" + Nesting.GetMLlagen().ToString());
                writer.WriteLine("MFP=" + Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)).ToString());

                // HMH appears only for engines with a crescent holder: blank IDs below 10 get the
                // CrescentHolder5 setting, all others 0.
                if (EngineSets.EngineHasCrescentHolder(0))
                {
                    if (Convert.ToDouble(Nesting.GetBlankID()) < 10d)
                        writer.WriteLine("HMH=" + GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder5].GetVal().ToString());
                    else
                        writer.WriteLine("HMH=0");
                }

                writer.WriteLine("IID=" + Caldefen.IsCaldefenDisk(Nesting.GetMaterialID(-1, true)).ToString());

                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    // Both prefab parameters are scaled by 1000 before writing.
                    writer.WriteLine("SWS=" + (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), ParameterAddresses.HK.Set.MS.BarWallStrength) * 1000f).ToString());
                    writer.WriteLine("SAG=" + (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), ParameterAddresses.HK.Set.MS.ProtectiveCoatPraefab) * 1000f).ToString());
                }

                // Engine types 6 and 8 get NPW=1 with blank sizes and Z shift only for non-prefab
                // material with an upper bound of 1 on the reference-point array; all other cases
                // get NPW=0.
                if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8)
                {
                    Material.BlankIsMatrixBlank(0, Convert.ToInt16(Nesting.GetBlankID()), ref blankSizeY, ref blankSizeX);
                    Material.GetRefPointsOfBlank(Nesting.GetShapes(), out refPoints, 0, 0f, 0, true);
                    if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0 & refPoints.GetUpperBound(0) == 1)
                    {
                        writer.WriteLine("NPW=1");
                        writer.WriteLine("WKX=" + Math.Round(blankSizeX * 1000f, 0).ToString() + "WKY=" + Math.Round(blankSizeY * 1000f, 0).ToString() + "WKZ=" + Math.Round(Nesting.GetHeight() * 1000f, 0).ToString());
                        writer.WriteLine("MVZ=" + Math.Round(Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight()) * 1000f, 0).ToString());
                    }
                    else
                    {
                        writer.WriteLine("NPW=0");
                    }
                }

                // Convert.ToByte of the combined condition writes 1 only when the machine supports
                // ionization for this engine and series and the material uses it, else 0.
                writer.WriteLine("ION=" + Convert.ToByte(EngineSets.DoesMachineSupportIonization(EngineSets.GetEngineTyp(0), GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetIntVal()) && Material.MaterialUseION(Nesting.GetMaterialID(-1, true)) == 1).ToString());

                // The limit is multiplied by 0 or 1, so A5L is 0 when the engine does not allow
                // the 5-axis limit.
                if (EngineSets.Is5AxEngine())
                    writer.WriteLine("A5L=" + (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal()) * Convert.ToByte(EngineSets.EngineAllows5AxLimit(0))).ToString());

                // Scale factors come from the blank shape at index ProtDiskJobCount - 1 and are
                // formatted with the OEM's decimal count.
                Nesting.GetDefaultScalFactors(ref scaleX, ref scaleY, ref scaleZ, Nesting.GetBlank().GetShape(Mill.mGS.ProtDiskJobCount - 1));
                writer.WriteLine("CST=" + ExternUI.Instance.ExternUI_Type().ToString());
                writer.WriteLine("SCX=" + Format.GAS(scaleX, OEM.Instance.OEM_AnzDecScal()));
                writer.WriteLine("SCY=" + Format.GAS(scaleY, OEM.Instance.OEM_AnzDecScal()));
                writer.WriteLine("SCZ=" + Format.GAS(scaleZ, OEM.Instance.OEM_AnzDecScal()));
                writer.WriteLine("IOP=" + Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null).ToString());
                writer.WriteLine("PDC=" + Mill.mGS.ProtDiskJobCount.ToString());

                // Block material writes one BLOCK line per reference point, pairing point n with
                // shape n - 1. X extends toward smaller values when the point's Z is 2; Y and Z
                // are centred. Example: X=10, lengthX=15, Z=2 gives X1=10000, X2=-5000; Y=5,
                // lengthY=12 gives Y1=-1000, Y2=11000; height 20 with shift 0 gives Z1=-10000,
                // Z2=10000.
                if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
                {
                    Material.GetRefPointsOfBlank(Nesting.GetShapes(), out refPoints, 0, 0f, 0, true);
                    List<Blank.Shape> shapes = Nesting.GetShapes();
                    for (int blockIndex = 1; blockIndex < refPoints.GetLength(0); blockIndex++)
                    {
                        Blank.Shape shape = shapes[blockIndex - 1];
                        float lengthX = 0f;
                        float lengthY = 0f;
                        Material.BlankIsMatrixBlank(shape.MaterialID, shape.BlankID, ref lengthY, ref lengthX);
                        double x1 = Math.Round(refPoints[blockIndex].X * 1000f, 0);
                        double x2 = refPoints[blockIndex].Z == 2f ? x1 - lengthX * 1000f : x1 + lengthX * 1000f;
                        double y1 = Math.Round((refPoints[blockIndex].Y - lengthY / 2f) * 1000f, 0);
                        double y2 = Math.Round((refPoints[blockIndex].Y + lengthY / 2f) * 1000f, 0);
                        float zShift = Material.GetMaterialZShift(shape.MaterialID, shape.BlankHeight);
                        float z1 = -1f * (shape.BlankHeight / 2f) + zShift;
                        float z2 = shape.BlankHeight / 2f + zShift;
                        writer.WriteLine("BLOCK=" + shape.BlockPosition.ToString()
                            + " MAN=" + Material.GetMaterialName(shape.MaterialID)
                            + " BLN=" + shape.Diameter
                            + " X1=" + x1.ToString()
                            + " X2=" + x2.ToString()
                            + " Y1=" + y1.ToString()
                            + " Y2=" + y2.ToString()
                            + " Z1=" + Math.Round(z1 * 1000f, 0).ToString()
                            + " Z2=" + Math.Round(z2 * 1000f, 0).ToString()
                            + " LX=" + Math.Round(lengthX * 1000f, 0).ToString()
                            + " LY=" + Math.Round(lengthY * 1000f, 0).ToString()
                            + " LZ=" + Math.Round(shape.BlankHeight * 1000f, 0).ToString());
                    }
                }

                // Dash lines separate the sections; ReadProtocol stops at the first one, so every
                // key it needs must be written above here.
                writer.WriteLine(new string('-', 60));
                // UsedTime is always written as 0 here.
                for (short tool = 1; tool < TL.GetLength(0); tool++)
                {
                    string toolLine = "Tool$" + tool.ToString() + " CAMNr=" + TL[tool].TNr.ToString() + " UsedTime=0";
                    writer.WriteLine(toolLine);
                }

                writer.WriteLine(new string('-', 60));
                // W is the loop position, not the WL value; these lookups use the passed Pr while
                // other parts of this method use GlobalV.Mp. S is the surface times 100, rounded,
                // e.g. 12.3456 becomes 1235.
                for (short work = 1; work < WL.GetLength(0); work++)
                {
                    var workItem = Pr.SendWork(WL[work]);
                    writer.WriteLine("W=" + work.ToString()
                        + " T=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)?.ToString()
                        + " Q=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality)?.ToString()
                        + " CD=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_IsDetectCavitiesActivated)?.ToString()
                        + " SD=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_IsDetectDrillingsActivated)?.ToString()
                        + " S=" + Math.Round(Convert.ToDouble(workItem.GetParameter(ParameterAddresses.WorkConstants.C_Surface)) * 100d, 0).ToString()
                        + " STL=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName)?.ToString()
                        + " SPID=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_STLProtDSID)?.ToString()
                        + " PIF1=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_PatientsInfo1)?.ToString()
                        + " PIF2=" + workItem.GetParameter(ParameterAddresses.WorkConstants.Imp_PatientsInfo2)?.ToString());
                }

                writer.WriteLine(new string('-', 60));
                writer.WriteLine("DRL");
                // Each drill entry's NC file name is listed once per repetition; entries with a
                // zero WIndex or BIndex keep 1 repetition.
                for (short drill = 1; drill < DLs.GetLength(0); drill++)
                {
                    short repetitions = 1;
                    if (DLs[drill].WIndex > 0 && DLs[drill].BIndex > 0)
                    {
                        string fbName = FP.SendFB(DLs[drill].BIndex).GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();
                        // The two BG/BNG groups add a material repetition value to 1;
                        // S10_CAV_180_SK_SW replaces it with the value; S10_CAV_180 on
                        // non-heavy-metal uses value + 1 only for indication types 4 and 13, else
                        // 1. The cast to short truncates, e.g. 1 + 2.7 gives 3.
                        if (fbName == "S10_BG_180" || fbName == "S10_BNG_180")
                        {
                            repetitions = (short)(repetitions + Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), ParameterAddresses.HK.Set.MS.DrillLightRepetition));
                        }
                        else if (fbName == "R05_BNG_180" || fbName == "R06_BNG_180")
                        {
                            repetitions = (short)(repetitions + Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), ParameterAddresses.HK.Set.MS.TwistProtectionLightRepeat));
                        }
                        else if (fbName == "S10_CAV_180_SK_SW")
                        {
                            repetitions = (short)Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), ParameterAddresses.HK.Set.MS.TeleCaviArbitrationRepetition);
                        }
                        else if (fbName == "S10_CAV_180" & Material.MaterialIsHeavyMetal(Nesting.GetMaterialID(-1, true)) == 0)
                        {
                            repetitions = (short)(Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), ParameterAddresses.HK.Set.MS.TeleCaviArbitrationRepetition) + 1f);
                            if (Convert.ToInt32(GlobalV.Mp.SendWork(DLs[drill].WIndex).GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) != 4
                                && Convert.ToInt32(GlobalV.Mp.SendWork(DLs[drill].WIndex).GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) != 13)
                            {
                                repetitions = 1;
                            }
                        }
                    }

                    // A repetition count of 0 or less lists the file not at all.
                    for (short repeat = 1; repeat <= repetitions; repeat++)
                    {
                        writer.WriteLine(GetNCFileName(DLs[drill].WNr, DLs[drill].BIndex, -1));
                    }

                    // Only after the first drill entry, for IOP material in a single-job protocol,
                    // the engine-specific IVO_FS file is copied into job 0's CNC folder and
                    // listed.
                    if (drill == 1 && Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 1)
                    {
                        File.Copy(ApplicationInfo.GetDentalCAMPath() + "\\Caldefen\\Job\\IVO_FS_T" + EngineSets.GetEngineTyp(0).ToString() + ".txt", GlobalV.Mp.GetCNCFolder(0, null) + "\\IVO_FS_T" + EngineSets.GetEngineTyp(0).ToString() + ".txt");
                        writer.WriteLine("IVO_FS_T" + EngineSets.GetEngineTyp(0).ToString() + ".txt");
                    }
                }

                // The CLF section is left with one empty line; AddCalculatedSegments inserts its
                // entries between the CLF line and this empty line.
                writer.WriteLine(new string('-', 60));
                writer.WriteLine("CLF");
                writer.WriteLine("");
                writer.WriteLine(new string('-', 60));
                // The KEY line is produced by the license service from the parsed program version
                // and an empty byte array, and closes the file.
                writer.WriteLine("KEY=" + licenseService.EncryptJobSegment(TaltetraVersion.Parse(Constants.Version), new byte[0]));
            }
        }

        /// <summary>
        /// X and Y are scaled by 1000 and rounded, Z is rounded unscaled as D, e.g. X=12.3456 gives
        /// X=12346; LR and DR take the work's abutment length and blank size times 1000.
        /// </summary>
        private static string BuildRefPointLine(short point, P3D refPoint, short work)
        {
            return "RPU=" + point.ToString()
                + " X=" + Math.Round(refPoint.X * 1000f, 0).ToString()
                + " Y=" + Math.Round(refPoint.Y * 1000f, 0).ToString()
                + " D=" + Math.Round(refPoint.Z, 0).ToString()
                + " RN=" + GlobalV.Mp.SendWork(work).GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark)?.ToString()
                + " LR=" + Math.Round(Convert.ToDouble(GlobalV.Mp.SendWork(work).GetParameter(ParameterAddresses.WorkConstants.Imp_AbutLBlank)) * 1000d, 0).ToString()
                + " DR=" + Math.Round(Convert.ToDouble(GlobalV.Mp.SendWork(work).GetParameter(ParameterAddresses.WorkConstants.Imp_BlankSize)) * 1000d, 0).ToString();
        }

        /// <summary> Liest die Messwerte und die Jobanzahl aus dem Kopf der Protokolldatei. </summary>
        public static void ReadProtocol(string Folname)
        {
            // Defaults stay in place for any key the header does not contain.
            Mill.mGS.MKC_Runs = 1f;
            Mill.mGS.MKR_Range = 0f;
            Mill.mGS.MKS_Step = 0f;
            using (StreamReader reader = IOStreamHelper.CreateReader(Folname + "\\Protokoll.txt"))
            {
                float value;
                string line;
                // Reads line by line until a line starting with "---" or the end of the file, so
                // only header keys are seen.
                do
                {
                    line = reader.ReadLine();
                    if (line.Substring(0, 4) == "MKC=")
                    {
                        // A value that fails to parse is stored as 0.
                        float.TryParse(line.Substring(4), out value);
                        Mill.mGS.MKC_Runs = value;
                    }
                    if (line.Substring(0, 4) == "MKS=")
                    {
                        float.TryParse(line.Substring(4), out value);
                        // Undoes the factor 1000 from CreateProtocol, e.g. MKS=5 becomes 0.005.
                        Mill.mGS.MKS_Step = value / 1000f;
                    }
                    if (line.Substring(0, 4) == "MKR=")
                    {
                        float.TryParse(line.Substring(4), out value);
                        Mill.mGS.MKR_Range = value / 1000f;
                    }
                    if (line.Substring(0, 4) == "PDC=")
                    {
                        float.TryParse(line.Substring(4), out value);
                        // PDC is converted to a byte, which rounds fractional values.
                        Mill.mGS.ProtDiskJobCount = Convert.ToByte(value);
                    }
                } while (!(line.Substring(0, 3) == "---") && !reader.EndOfStream);
            }
        }

        /// <summary>
        /// Builds the name from work and FB numbers only, e.g. WNr 3 and FBNr 7 give "W3B7.txt".
        /// </summary>
        public static string GetNCFileName(short WNr, short FBNr, short index = -1)
        {
            return "W" + WNr.ToString() + "B" + FBNr.ToString() + ".txt";
        }

        /// <summary> Hängt einen Eintrag an die Protokolldatei an und wiederholt, bis er als letzte Zeile steht. </summary>
        public static void AddToProtocol(string Expression, MP calcMP = null)
        {
            string protocolFile;
            // Without calcMP the global job's folder is used; either way job 0's CNC folder.
            if (calcMP == null)
                protocolFile = GlobalV.Mp.GetCNCFolder(0, null) + "\\Protokoll.txt";
            else
                protocolFile = calcMP.GetCNCFolder(0, null) + "\\Protokoll.txt";

            // Each pass appends again; the loop ends only when an append succeeded and that entry
            // is also the file's last line.
            while (ProtocolEntry(protocolFile, Expression) != 1 || LastEntry(protocolFile) != Expression)
            {
            }
        }

        /// <summary> Fügt einen Eintrag im CLF-Abschnitt der Protokolldatei ein. </summary>
        public static void AddCalculatedSegments(string Expression, MP calcMP)
        {
            // Reads the whole file, inserts at counter lines below the first line starting with
            // CLF in any case, then rewrites the file. Without a CLF line the file is rewritten
            // unchanged but the counter still grows.
            string cncFolder = calcMP.GetCNCFolder(0, null);
            List<string> lines = IOStreamHelper.ReadAllLines(cncFolder + "\\Protokoll.txt").ToList();
            _clfLineCounter++;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith("CLF", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: the first call inserts right after CLF, the second one line
                    // further, so entries appear in call order.
                    lines.Insert(i + _clfLineCounter, Expression);
                    break;
                }
            }
            IOStreamHelper.WriteAllLines(cncFolder + "\\Protokoll.txt", lines);
        }

        public static string LastEntry(string fileName)
        {
            // Reads lazily to the end; an empty file makes Last throw.
            return File.ReadLines(fileName).Last();
        }

        /// <summary>
        /// Returns 1 after the line is appended, 0 when opening or writing failed; exceptions are
        /// swallowed.
        /// </summary>
        public static byte ProtocolEntry(string FileName, string Expression)
        {
            byte result = 0;
            try
            {
                using (StreamWriter writer = IOStreamHelper.CreateWriter(FileName, FileMode.Append, FileShare.None))
                {
                    writer.WriteLine(Expression);
                }
                result = 1;
            }
            catch
            {
            }
            return result;
        }

        /// <summary> Schreibt die Fortschrittsangabe in die JobProgress-Datei. </summary>
        /// <param name="progress">Ein Fortschrittswert, der in die JobProgress-Datei geschrieben wird. </param>
        /// <returns> wahr, falls das Schreiben erfolgreich war. </returns>
        public static bool WriteJobProgress(int progress)
        {
            try
            {
                // Replaces the whole file content with the number, so only the latest value is
                // kept.
                File.WriteAllText(JobProgressFilePath, progress.ToString());
                return true;
            }
            catch (Exception exception)
            {
                ExceptionHandler.TraceException(exception);
                return false;
            }
        }

        /// <summary> Liest den letzten Fortschrittswert, der in die JobProgress-Datei geschrieben wurde. </summary>
        /// <param name="progress">Die Ausgabevariable mit der letzten Fortschrittsangabe. 0, falls das Lesen nicht erfolgreich war. </param>
        /// <returns> wahr, falls das Lesen erfolgreich war. </returns>
        public static bool TryReadJobProgress(out int progress)
        {
            try
            {
                var lines = File.ReadAllLines(JobProgressFilePath);
                // An empty file or empty first line counts as failure without an exception.
                if (!lines.Any() || string.IsNullOrEmpty(lines[0]))
                {
                    progress = 0;
                    return false;
                }
                // Text that is not an integer throws here and ends in the catch, which logs it and
                // returns false with 0.
                progress = Convert.ToInt32(lines[0]);
                return true;
            }
            catch (Exception exception)
            {
                ExceptionHandler.TraceException(exception);
                progress = 0;
                return false;
            }
        }

        /// <summary> Liest den Fräsmaschinenstatus aus der Datei CNC.txt im Transferordner. </summary>
        public static void CheckCNC()
        {
            try
            {
                // The first line of CNC.txt in the configured transfer folder is parsed as a byte;
                // a missing file or unparsable text leaves CNC_Mill unchanged because errors are
                // swallowed.
                using (StreamReader reader = IOStreamHelper.CreateReader(GlobalV.S[(int)ParameterAddresses.HK.Set.TransferFolder].GetVal()?.ToString() + "\\CNC.txt"))
                {
                    string line = reader.ReadLine();
                    GlobalV.CNC.CNC_Mill = Convert.ToByte(line);
                }
            }
            catch
            {
            }
        }
    }
}
