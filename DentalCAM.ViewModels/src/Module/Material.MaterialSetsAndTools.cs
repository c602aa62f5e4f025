/*
 * Builds and keeps the per-material set parameters held in each material's MS.P array, saves them,
 * and answers tool and measurement queries from them. DefineMaterialSetValues first writes code
 * defaults for every material, then overlays values read from the matching ".msv" file through
 * ReadMSV and DevideMSetString. SaveMaterialSetValues writes the same arrays back in the
 * "$number$value$" format, with numbers scaled by 1000 and the favourite-height list kept as text.
 * The Is…ToolSelected and GetAmA… methods read from M, mostly for the material currently chosen in
 * Nesting, so they give meaningful results only after DefineMaterialSetValues has filled M.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Class managing all important settings of the process models.
    /// </summary>
    public static partial class Material
    {
        // Public methods

        public static void GetUShapeGeo(ref Work W, short BlankID, ref float XW, ref float YW, ref float Xb, ref float Yb, ref float Width)
        {
            //get value from blankdata
            P3D[] RefPoints = null;
            P3D RefP;

            RefP = default(P3D);

            float WorkExpXL = 0;
            float WorkExpXR = 0;
            float WorkExpYF = 0;
            float WorkExpYB = 0;
            float Height = 0;

            byte IBToff = 1;
            float BlankInHolderOffset = 0;

            // RefPoints is filled here but not read again in this method, because GetWorkRefPoint
            // builds its own copy of the reference points. The work expansion values are fetched
            // but are not passed on through the ref parameters either.
            GetRefPointsOfBlank(Nesting.GetBlank().GetShapes(), out RefPoints, IBToff, BlankInHolderOffset, 0, true);
            // The reference point closest in XY to the work position (XW, YW) becomes the blank
            // origin returned through Xb and Yb.
            GetWorkRefPoint(ref BlankID, ref XW, ref YW, ref RefP); //find closest reference point -> store in RefP

            MW_DataGen.GetWorkExpansion(ref WorkExpXL, ref WorkExpXR, ref WorkExpYF, ref WorkExpYB); //get rff to render

            Xb = RefP.X;
            Yb = RefP.Y;

            _ = Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.C_GrindBarNode));

            // Width is changed only for blank IDs 100 to 199, through BlankIsMatrixBlank, and the
            // Height it returns is discarded. For any other ID the caller's Width is returned as
            // it came in.
            if (BlankID >= 100 && BlankID < 200)
            {
                BlankIsMatrixBlank(Nesting.GetMaterialID(-1, true), BlankID, ref Width, ref Height);

                // The current blank ID is compared with the text of 190.0d, which formats as
                // "190". Only that blank gets 0.6 added to its width, so a width of 10 becomes
                // 10.6.
                if (Nesting.GetBlankID() == (190.0d).ToString())
                {
                    Width = (float)(Width + 0.6);
                }
            }
        }

        public static void GetWorkRefPoint(ref short BlankID, ref float XW, ref float YW, ref P3D RefP)
        {
            P3D[] RefPoints = null;
            float Dist = 0;
            short NumberRefP = 0;

            // RefPoints is read from index 1 upward, and RefPoints[i] belongs to shape Blk[i - 1].
            // Index 0 is never a candidate, but it is still returned when nothing qualifies.
            List<Blank.Shape> Blk = Nesting.GetBlank().GetShapes();
            GetRefPointsOfBlank(Blk, out RefPoints, 1, 0, 0, true);

            // Referenzpunkt der Marke suchen (blocktyp relevant)
            for (short i = 1; i <= RefPoints.GetUpperBound(0); i++)
            {
                if (!Blk[i - 1].IsDeleted)
                {
                    List<int> BlockTypes = GlobalV.Mp.MaterialToReferencePointBlockMap[Blk[i - 1].MaterialID];
                    // A point with X, Y and Z all zero is treated as absent and skipped. Shapes
                    // that are deleted, or whose material's block-type list lacks the current
                    // Mill.mGS.ProtDiskJobCount, are also skipped.
                    if (RefPoints[i].X != 0 || RefPoints[i].Y != 0 || RefPoints[i].Z != 0)
                    {
                        if (BlockTypes.Contains((int)Mill.mGS.ProtDiskJobCount))
                        {
                            // Plain XY Euclidean distance. From (10, 0), a point at (13, 4) is 5
                            // away and one at (10, 2) is 2 away, so the second point wins.
                            float NewD = (float)Math.Pow(
                                Math.Pow(XW - RefPoints[i].X, 2) + Math.Pow(YW - RefPoints[i].Y, 2),
                                0.5);

                            // The first candidate is always taken because NumberRefP is still 0,
                            // and later ones replace it only when strictly closer. On a tie the
                            // earlier shape is kept.
                            if (Math.Abs(NewD) < Dist || NumberRefP == 0)
                            {
                                Dist = Math.Abs(NewD);
                                NumberRefP = i;
                            }
                        }
                    }
                }
            }

            // If no shape qualified, NumberRefP is still 0 and RefPoints[0] is returned.
            RefP = RefPoints[NumberRefP];
        }

        public static byte MaterialHasFixUserlabel(ref int MatID)
        {
            // The checks run in order and the last match wins. Material 39 and prefab abutment
            // materials give 1, but 31 is forced to 0 even if it also counts as prefab. MatID is
            // passed by ref but never changed.
            byte InitFixedUserlabel = 0;
            if (MatID == 39)
            {
                InitFixedUserlabel = 1;
            }
            if (MaterialIsPreFabAb(MatID) == 1)
            {
                InitFixedUserlabel = 1;
            }
            if (MatID == 31)
            {
                InitFixedUserlabel = 0;
            }

            return InitFixedUserlabel;
        }

        public static void DefineMaterialSetValues()
        {
            float GrindBarD = 0;
            float Binder = 0;
            byte OtherSLW = 0;
            short CountColourLayers;
            string fileDirectory;

            // The "MST" folder under the user data path is always created, so the fallback
            // directory exists even when nothing has been saved yet.
            string UserDataFolder = ApplicationInfo.UserDataPath + "\\";
            Directory.CreateDirectory(UserDataFolder + "MST");

            // With AutoCalc 0 the files are always read from the user folder. Otherwise the CNC
            // folder's "MST" is used when it exists, and the user folder when it does not.
            if (GlobalV.AutoCalc == 0)
            {
                fileDirectory = UserDataFolder + "MST";
            }
            else
            {
                if (Directory.Exists(GlobalV.Mp.GetCNCFolder(0) + "\\MST"))
                {
                    fileDirectory = GlobalV.Mp.GetCNCFolder(0) + "\\MST";
                }
                else
                {
                    fileDirectory = UserDataFolder + "MST";
                }
            }

            // The bound is inclusive of GetNumMaterial(). Every material first gets defaults here,
            // and its file values are applied at the end of the same pass.
            for (short i = 0; i <= GetNumMaterial(); i++)
            {
                short WetProc = 0;
                float CavityMeasurement = 0;
                float BoreHoleMeasurement = 0;
                float ModelFitMeasurement = 0;
                byte LockSetsForSpecialTool = 0;

                // These locals are the code defaults. A value stored for the same parameter in the
                // material's .msv file replaces them later in ReadMSV.
                float BarWallStrength = 50;
                float EngravingHeight = 3F;
                float EngravingDepth = -0.2F;
                float BarWallStrengthValue = 0.4F;
                float ProtectiveCoatPraefab = 0.05F;

                OtherSLW = 0;
                CountColourLayers = 3;

                int mcc = Convert.ToInt32(M[i].camMaterialCode);
                byte TwistProtection = 0;
                byte TwistProtectionLong = 0;
                float hardnessVal1 = 0;
                float hardnessVal2 = 0;
                float wallThicknessVal1 = 0;
                float wallThicknessVal2 = 0;

                // GetBarParas fills the bar diameter, binder and related values through its ref
                // parameters for material index i.
                GetBarParas(i, ref GrindBarD, ref Binder, ref TwistProtection, ref TwistProtectionLong, ref hardnessVal1, ref hardnessVal2, ref wallThicknessVal1, ref wallThicknessVal2);

                //Helligkeit
                if (mcc == 43)
                {
                    // The number of colour layers follows the CAM material code, and codes not
                    // listed get 1. For example, code 72 gives 4 and code 95 gives 2.
                    CountColourLayers = 3;
                }
                else if (mcc == 72 || mcc == 78)
                {
                    CountColourLayers = 4;
                }
                else if (mcc == 85)
                {
                    CountColourLayers = 4;
                }
                else if (MaterialIsProteticDisk(mcc) == 1)
                {
                    // The prosthetic-disk test comes before codes 88, 95 and 129, so any of those
                    // codes that is also a prosthetic disk gets 2 layers.
                    CountColourLayers = 2;
                }
                else if (mcc == 88)
                {
                    CountColourLayers = 4;
                }
                else if (mcc == 95)
                {
                    CountColourLayers = 2;
                }
                else if (mcc == 129)
                {
                    CountColourLayers = 4;
                }
                else
                {
                    CountColourLayers = 1;
                }

                // A failure in one assignment is traced, and the assignments after it in this
                // block are skipped for that material. The loop itself carries on.
                try
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Bar_D] = GrindBarD;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Bar_A] = Binder;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Bar_RF] = BarWallStrength;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Cavity_Measurement] = CavityMeasurement;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Borehole_Measurement] = BoreHoleMeasurement;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.ModelFit_Measurement] = ModelFitMeasurement;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06] = 0;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06_Grind] = 0;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Activate03] = 0;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.CClampActivate03] = 0;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Activate06] = 1;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.CClampActivate06] = 1;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.BarWallStrength] = BarWallStrengthValue;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.ProtectiveCoatPraefab] = ProtectiveCoatPraefab;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.DrillWZG05] = OtherSLW;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.DrillLightRepetition] = WetProc;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.TwistProtection_Measurement] = 0;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.SpecialToolCav] = LockSetsForSpecialTool;
                }
                catch (Exception e)
                {
                    ExceptionHandler.TraceException(e);
                }

                // Heavy-metal and prefab abutment materials get sorting sequence type 1, and every
                // other material gets 0.
                if (MaterialIsHeavyMetal(mcc) == 1 || MaterialIsPreFabAb(mcc) == 1)
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Sorting_SequenceType] = 1;
                }
                else
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Sorting_SequenceType] = 0;
                }

                //Schleifen fürs Feueren
                if (MaterialUseGrindingStrategy(mcc))
                {
                    // For grinding-strategy materials that are not ceramics, the 0.6 activation
                    // flag is cleared after the defaults above were written.
                    if (M[i].subgroup != ParameterAddresses.CAMMaterialSubgroup.Ceramics)
                    {
                        M[i].MS.P[ParameterAddresses.HK.Set.MS.Activate06] = 0;
                        GrindBarD = 2.2F;
                        Binder = 0;
                    }
                }
                if (M[i].subgroup == ParameterAddresses.CAMMaterialSubgroup.HybridCeramics ||
                    M[i].subgroup == ParameterAddresses.CAMMaterialSubgroup.Composites)
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.Activate06_Grind] = 0;
                }

                // Only OEM 29 gets both the 1.2 drill and the rough tool flags set by default.
                if (OEM.Instance.OEMID() == 29)
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.DrillWZG12] = 1;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.RoughWZG] = 1;
                }
                else
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.DrillWZG12] = 0;
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.RoughWZG] = 0;
                }

                M[i].MS.P[ParameterAddresses.HK.Set.MS.EngravingHeight] = EngravingHeight;
                M[i].MS.P[ParameterAddresses.HK.Set.MS.EngravingDepth] = EngravingDepth;
                M[i].MS.P[ParameterAddresses.HK.Set.MS.CountColourLayers] = CountColourLayers;

                M[i].MS.P[ParameterAddresses.HK.Set.MS.UseACutter] = 1;
                M[i].MS.P[ParameterAddresses.HK.Set.MS.TwistProtectionLightRepeat] = 0;
                M[i].MS.P[ParameterAddresses.HK.Set.MS.TeleCaviArbitrationRepetition] = 0;
                // Invalid and wet cooling both map to -1, default dry maps to 0, and every other
                // cooling type maps to 1.
                if (M[i].coolingType == ParameterAddresses.CAMCoolingType.Invalid)
                {
                    WetProc = -1;
                }
                else if (M[i].coolingType == ParameterAddresses.CAMCoolingType.WetMachining)
                {
                    WetProc = -1;
                }
                else if (M[i].coolingType == ParameterAddresses.CAMCoolingType.DefaultDry)
                {
                    WetProc = 0;
                }
                else
                {
                    WetProc = 1;
                }
                M[i].MS.P[ParameterAddresses.HK.Set.MS.WetProcessing] = WetProc;

                if (M[i].isGrinding)
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.IsGrinding] = 1;
                }
                else
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.IsGrinding] = 0;
                }

                string fileName;
                // The file name depends on the mode. A material with grinding uses "#2" when in
                // grinding mode and "#1" otherwise, so code 72 in grinding mode reads
                // "MS_72#2.msv". Materials without grinding use "MS_<code>.msv".
                if (M[i].materialHasGrinding)
                {
                    if (M[i].isGrinding)
                    {
                        //Grinding
                        fileName = fileDirectory + "\\MS_" + mcc.ToString() + "#2.msv";
                    }
                    else
                    {
                        //Firing
                        fileName = fileDirectory + "\\MS_" + mcc.ToString() + "#1.msv";
                    }
                }
                else
                {
                    fileName = fileDirectory + "\\MS_" + mcc.ToString() + ".msv";
                }

                // Values in the file override the defaults written above. A missing file leaves
                // the defaults as they are.
                ReadMSV(fileName, i);

                // This runs after the file read, so for invalid or wet cooling the -1 stays in
                // place whatever the file stored.
                if (WetProc == -1)
                {
                    M[i].MS.P[ParameterAddresses.HK.Set.MS.WetProcessing] = WetProc;
                }
            }
        }

        private static void ReadMSV(string FN, short MatIndex)
        {
            short PNr = 0;
            float V = 0;
            string savedString = string.Empty;

            try
            {
                // A missing file is not an error; the material simply keeps its current values.
                if (File.Exists(FN))
                {
                    using (StreamReader sw = IOStreamHelper.CreateReader(FN))
                    {
                        while (!sw.EndOfStream)
                        {
                            string rl = sw.ReadLine();
                            // Lines that are empty or cannot be split give rs = 0 and are skipped.
                            // An exception thrown later, for example while parsing a list pair,
                            // ends reading of the rest of this file.
                            byte rs = DevideMSetString(rl, ref PNr, ref V, ref savedString);

                            if (rs == 1)
                            {
                                // This parameter holds text, not a number. It is stored as a list
                                // of (int, string) pairs, or as the string "0" when the field is
                                // empty or "0".
                                if (PNr == ParameterAddresses.HK.Set.MS.FavoriteHeightDimensionPairs)
                                {
                                    if (savedString != string.Empty && savedString != "0")
                                    {
                                        // The text is the format written by
                                        // ExtractFavoriteHeightDimensionString. "(1,a);(2,b);"
                                        // splits into "(1,a)", "(2,b)" and a trailing empty entry,
                                        // which is skipped, giving [(1, "a"), (2, "b")].
                                        string[] keyValuePairStrings = savedString.Split(';');
                                        List<(int key, string value)> tupleList = new List<(int key, string value)>();
                                        foreach (string pair in keyValuePairStrings)
                                        {
                                            if (pair != string.Empty)
                                            {
                                                string[] keyValueStrings = pair.Trim('(', ')').Split(',');
                                                tupleList.Add((Convert.ToInt32(keyValueStrings[0]), keyValueStrings[1]));
                                            }
                                        }
                                        M[MatIndex].MS.P[PNr] = tupleList;
                                    }
                                    else
                                    {
                                        M[MatIndex].MS.P[PNr] = "0";
                                    }
                                }
                                else
                                {
                                    // Numbers are stored in the file scaled by 1000 (see
                                    // SaveMaterialSetValues), so the file value 400 is set as 0.4.
                                    SetMSP(MatIndex, PNr, V / 1000.0f);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                ExceptionHandler.TraceException(e);
            }
        }

        private static byte DevideMSetString(string Expression, ref short PNr, ref float V, ref string savedString)
        {
            byte Isgood = 0;

            try
            {
                // Blank or whitespace lines return 0 without touching PNr, V or savedString.
                if (string.IsNullOrWhiteSpace(Expression))
                {
                    return 0;
                }

                Isgood = 0;
                // The line has the form "$number$value$". For "$12$400$": Pos1 = 1, Pos2 = 4, Pos3
                // = 8, so PNr is Substring(1, 2) = "12" and the value is Substring(4, 3) = "400".
                // A line without enough '$' makes Substring throw, which is traced and returns 0.
                int Pos1 = (Expression.IndexOf("$") + 1);
                int Pos2 = (Expression.IndexOf("$", Pos1 + 1) + 1);
                int Pos3 = (Expression.IndexOf("$", Pos2 + 1) + 1);
                PNr = Convert.ToInt16(Expression.Substring(Pos1, Pos2 - Pos1 - 1));

                // Parameter 54 keeps its value as raw text in savedString. Every other parameter
                // is parsed into V with Convert.ToSingle, which uses the current culture.
                if (PNr == 54)
                {
                    savedString = Expression.Substring(Pos2, Pos3 - Pos2 - 1);
                }
                else
                {
                    V = Convert.ToSingle(Expression.Substring(Pos2, Pos3 - Pos2 - 1));
                }

                Isgood = 1;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            return Isgood;
        }

        /// <summary>
        /// Set-Parameter speichern
        /// </summary>
        /// <param name="MatIndex">Materialindex in der Materialdatenbank</param>
        /// <param name="PNr">Parameternummer</param>
        /// <param name="V">Wert</param>
        public static void SetMSP(short MatIndex, short PNr, float V)
        {
            try
            {
                // An invalid material index or parameter number is traced and swallowed, so the
                // caller gets no error.
                M[MatIndex].MS.P[PNr] = V;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// Hilfsmethode, die Tupels der favorisierten Höhen-Dimensions-Paare in den Speicher-String umwandelt
        /// </summary>
        private static string ExtractFavoriteHeightDimensionString(short i, short J)
        {
            string favoriteHeightStoreString = string.Empty;
            // Builds "(key,value);" for each pair, so [(1, "a"), (2, "b")] becomes "(1,a);(2,b);".
            // ReadMSV splits this same form back into pairs.
            foreach ((int key, string value) in M[i].MS.P[J] as List<(int, string)>)
            {
                favoriteHeightStoreString += "(" + key + "," + value + ");";
            }

            return favoriteHeightStoreString;
        }

        /// <summary>
        /// Diese Methode Speichert die Materialien, des aktuellen Serie beim ändern
        /// in die Einstellungsdatei.
        /// </summary>
        public static void SaveMaterialSetValues()
        {
            HashSet<string> validFiles = new HashSet<string>();
            // This name is added to the kept set, so a backed-up file with exactly this name is
            // not copied back in the restore below.
            validFiles.Add("SM" + Format.fctAddZeros(Convert.ToInt16(GlobalV.S[ParameterAddresses.HK.Set.Series].GetVal()).ToString(), 2));

            string fileDirectoryTMP = Path.Combine(ApplicationInfo.UserDataPath, ".tempMST");
            // This path ends in a separator and formattedName adds another before "MS_". The file
            // name is taken after the last backslash, so it still matches the names returned by
            // Directory.GetFiles.
            string fileDirectory = Path.Combine(ApplicationInfo.UserDataPath, "MST\\");

            // The current files are backed up and the folder emptied, so every file rewritten
            // below starts empty; the files not rewritten, such as those of materials not in M,
            // are restored from the backup afterwards, also when a write fails.
            Transfer.CopyFolder(fileDirectory, fileDirectoryTMP);
            Transfer.ClearFolder(fileDirectory);

            try
            {
                for (short i = 0; i < M.Count; i++)
                {
                    string formattedName;
                    if (M[i].materialHasGrinding)
                    {
                        if (M[i].isGrinding)
                        {
                            // Grinding
                            formattedName = fileDirectory + "\\MS_" + M[i].camMaterialCode + "#2.msv";
                        }
                        else
                        {
                            // Firing
                            formattedName = fileDirectory + "\\MS_" + M[i].camMaterialCode + "#1.msv";
                        }
                    }
                    else
                    {
                        formattedName = fileDirectory + "\\MS_" + M[i].camMaterialCode + ".msv";
                    }
                    // Each name written is recorded so the restore in the finally block does not
                    // overwrite the new file with its backup.
                    validFiles.Add(formattedName.Substring(formattedName.LastIndexOf("\\") + 1));

                    using (StreamWriter sw = IOStreamHelper.CreateWriter(formattedName, FileShare.None))
                    {
                        string caviTeleLine = string.Empty;
                        // Every parameter from 1 to NumP is written, one line each, in the
                        // "$number$value$" form that DevideMSetString reads.
                        for (short j = 1; j <= ParameterAddresses.HK.Set.MS.NumP; j++)
                        {
                            // The favourite-height parameter holds a list, which GetMSP cannot
                            // convert to float, so it is written as text, or as "0" when it is not
                            // a list.
                            if (j == ParameterAddresses.HK.Set.MS.FavoriteHeightDimensionPairs)
                            {
                                if (M[i].MS.P[j] != null && M[i].MS.P[j] is List<(int, string)>)
                                {
                                    caviTeleLine = "$" + j + "$" + ExtractFavoriteHeightDimensionString(i, j) + "$";
                                }
                                else
                                {
                                    caviTeleLine = "$" + j + "$0$";
                                }
                            }
                            else
                            {
                                // The value is scaled by 1000 here and divided by 1000 again in
                                // ReadMSV. For example, 0.4 is written as "$j$400$".
                                caviTeleLine = "$" + j + "$" + (GetMSP(i, j) * 1000.0f) + "$";
                            }

                            if (caviTeleLine != "0$")
                            {
                                sw.WriteLine(caviTeleLine);
                            }
                        }
                    }
                }
            }
            finally
            {
                // This runs even if a write above threw, so files not rewritten in the interrupted
                // pass are still copied back.
                string[] filesToDelete = Directory.GetFiles(fileDirectoryTMP);

                foreach (string file in filesToDelete)
                {
                    string fileName = file.Substring(file.LastIndexOf("\\") + 1);
                    if (!validFiles.Contains(fileName) && !File.Exists(fileDirectory + fileName))
                    {
                        // Files that were not rewritten, such as other material codes, are copied
                        // back; rewritten ones are not, so the new content is kept, nor are files
                        // the emptying could not delete (e.g. a locked one), which kept their content.
                        File.Copy(file, fileDirectory + fileName);
                    }
                }
            }

            // The backup folder is removed only after a pass that did not throw. If an exception
            // escaped, it stays on disk.
            Transfer.ClearFolder(fileDirectoryTMP);
            Directory.Delete(fileDirectoryTMP, true);
        }

        public static float GetMSP(short MatIndex, short PNr)
        {
            // The stored object is converted to float. Values read from a file are floats and the
            // code defaults are numbers, but the favourite-height list cannot be converted.
            return Convert.ToSingle(M[MatIndex].MS.P[PNr]);
        }

        public static byte IsCavitiesToolSelected_0_6mm(Work W, int materialIndex, int materialID)
        {
            // anySurfaceSet is true if any surface parameter other than KaviSchlicht06 is set. The
            // same parameter is left out in both branches below, including the grinding one.
            bool anySurfaceSet = false;
            foreach (short s in _surfaceParameters)
            {
                if (s != ParameterAddresses.HK.Set.MS.KaviSchlicht06)
                {
                    anySurfaceSet |= Convert.ToBoolean(M[materialIndex].MS.P[s]);
                }
            }

            bool allowCavtiesTool;
            // The tool is allowed when its own flag is set (the _Grind flag for grinding-strategy
            // materials) or when no other surface flag is set. For example, own flag 0 with
            // another flag 1 is not allowed.
            if (MaterialUseGrindingStrategy(materialID))
            {
                allowCavtiesTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06_Grind]) || !anySurfaceSet;
            }
            else
            {
                allowCavtiesTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06]) || !anySurfaceSet;
            }

            // `&` binds tighter than `?:`, so 1 is returned only when the work constant enables
            // the 0.6 mm cavities tool and the material allows it.
            return Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.CavitiesTool_0_6mm)) & allowCavtiesTool ? (byte)1 : (byte)0;
        }

        public static byte IsInlaysToolSelected_0_6mm(Work W, int materialIndex, int materialID)
        {
            // Same rule as the cavities check, but for the inlay flags. KaviSchlicht06_Inlay is
            // left out of the other-surfaces test.
            bool anySurfaceSet = false;
            foreach (short s in _surfaceParameters)
            {
                if (s != ParameterAddresses.HK.Set.MS.KaviSchlicht06_Inlay)
                {
                    anySurfaceSet |= Convert.ToBoolean(M[materialIndex].MS.P[s]);
                }
            }
            
            bool allowInlaysTool;
            if (MaterialUseGrindingStrategy(materialID))
            {
                allowInlaysTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06_Inlay_Grind]) || !anySurfaceSet;
            }
            else
            {
                allowInlaysTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06_Inlay]) || !anySurfaceSet;
            }
            
            // Returns 1 only when both the work's inlay tool constant and the material rule agree.
            return Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.InlaysTool_0_6mm)) & allowInlaysTool ? (byte)1 : (byte)0;
        }

        public static byte IsVeneersToolSelected_0_6mm(Work W, int materialIndex, int materialID)
        {
            // Same rule for veneers. KaviSchlicht06_Veneer is left out, and the _Grind flag is
            // used for grinding-strategy materials.
            bool anySurfaceSet = false;
            foreach (short s in _surfaceParameters)
            {
                if (s != ParameterAddresses.HK.Set.MS.KaviSchlicht06_Veneer)
                {
                    anySurfaceSet |= Convert.ToBoolean(M[materialIndex].MS.P[s]);
                }
            }

            bool allowVeneersTool;
            if (MaterialUseGrindingStrategy(materialID))
            {
                allowVeneersTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06_Veneer_Grind]) || !anySurfaceSet;
            }
            else
            {
                allowVeneersTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.KaviSchlicht06_Veneer]) || !anySurfaceSet;
            }
            
            return Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.VeneersTool_0_6mm)) & allowVeneersTool ? (byte)1 : (byte)0;
        }

        public static byte IsOcclusalSurfacesToolSelected_0_3mm(Work W, int materialIndex)
        {
            bool s = false;
            // Activate03 is skipped in the loop, so s ends up equal to the CClampActivate03 flag
            // alone.
            List<int> surfaceList = new List<int>();
            surfaceList.Add(ParameterAddresses.HK.Set.MS.CClampActivate03);
            surfaceList.Add(ParameterAddresses.HK.Set.MS.Activate03);
            foreach (int p in surfaceList)
            {
                if (p != ParameterAddresses.HK.Set.MS.Activate03)
                {
                    s |= Convert.ToBoolean(M[materialIndex].MS.P[p]);
                }
            }
            // The result is 1 when the work enables the 0.3 mm occlusal tool and either Activate03
            // is set or CClampActivate03 is not.
            if (Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_3mm)) && (Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.Activate03]) || !s))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Soll die Teleskop-Caviwerkzeugprfung an erfolgen.
        /// </summary>
        /// <returns>
        /// Returns 1 if It shall be arbitrted
        /// </returns>
        public static byte GetTeleCaviSLW()
        {
            // Uses the current nested material, not a material passed in. The stored value is
            // converted to a byte for the caller.
            int matIdx = GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1);
            return Convert.ToByte(M[matIdx].MS.P[ParameterAddresses.HK.Set.MS.TeleCaviArbitrationRepetition]);
        }

        public static byte IsOcclusalSurfacesToolSelected_0_6mm(Work W, int materialIndex, int materialID)
        {
            // s collects every surface flag except Activate06. For grinding-strategy materials the
            // material's own flag is then Activate06_Grind instead.
            bool s = false;
            foreach (short p in _surfaceParameters)
            {
                if (p != ParameterAddresses.HK.Set.MS.Activate06)
                {
                    s |= Convert.ToBoolean(M[materialIndex].MS.P[p]);
                }
            }
            
            bool allowOcclusalSurfacesTool;
            if (MaterialUseGrindingStrategy(materialID))
            {
                allowOcclusalSurfacesTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.Activate06_Grind]) || !s;
            }
            else
            {
                allowOcclusalSurfacesTool = Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.Activate06]) || !s;
            }
            
            return Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_6mm)) & allowOcclusalSurfacesTool ? (byte)1 : (byte)0;
        }

        public static byte IsCClampToolSelected_0_6mm(Work W)
        {
            // Unlike the occlusal checks, this works on the current nested material and looks up
            // its index again on every access.
            bool s = false;
            foreach (short p in _surfaceParameters)
            {
                if (p != ParameterAddresses.HK.Set.MS.CClampActivate06)
                {
                    // s is true if any surface parameter other than CClampActivate06 is set for
                    // the current material.
                    s |= Convert.ToBoolean(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[p]);
                }
            }
            if (Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.CClampTool_0_6mm)) && (Convert.ToBoolean(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.CClampActivate06]) || !s))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public static byte IsCClampToolSelected_0_3mm(Work W)
        {
            bool s = false;
            // CClampActivate03 is skipped in the loop, so s reflects only Activate03. This mirrors
            // the 0.3 mm occlusal check with the two flags swapped.
            List<int> surfaceList = new List<int>();
            surfaceList.Add(ParameterAddresses.HK.Set.MS.CClampActivate03);
            surfaceList.Add(ParameterAddresses.HK.Set.MS.Activate03);
            foreach (int p in surfaceList)
            {
                if (p != ParameterAddresses.HK.Set.MS.CClampActivate03)
                {
                    s |= Convert.ToBoolean(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[p]);
                }
            }
            if (Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.CClampTool_0_3mm)) && (Convert.ToBoolean(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.CClampActivate03]) || !s))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public static float GetAmA_Kav()
        {
            // Aktuelles Vermaß Kavitäten
            float GetAmA_Kav = Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.Cavity_Measurement]);

            //Korrektur LIZ; LIZH; Prettau
            if (Nesting.GetMaterialID(-1, true) == 9 || Nesting.GetMaterialID(-1, true) == 24 || Nesting.GetMaterialID(-1, true) == 37)
            {
                // Materials 9, 24 and 37 get 0.02 added, so a stored cavity value of 0.05 gives
                // 0.07.
                GetAmA_Kav += 0.02F;
            }

            return GetAmA_Kav;
        }

        public static float GetAmA_GES()
        {
            // The stored attachment tolerance is halved, so 0.1 gives 0.05.
            return Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.ToleranceOfAttachments]) / 2.0f;
        }

        public static float GetAmA_Inlay()
        {
            // Aktuelles Vermaß Inlay
            float GetAmA_Inlay = Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.Inlay_Measurement]);

            return GetAmA_Inlay;
        }

        /// <summary>
        /// Returns the adajusted restaural measurement value for the
        /// curret material settings
        /// </summary>
        public static float GetAmA_Rest()
        {
            float measureMent = Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.Rest_Measurement]);
            // The stored restoration measurement minus the material's general contour offset. A
            // stored 0.1 with an offset of 0.02 gives 0.08.
            return measureMent - GeneralContourOffset(Nesting.GetMaterialID(-1, true));
        }

        public static float GetD0GrindBar(Work W)
        {
            // The grind bar diameter is 3, or 4 when the work has more than one fit.
            float D0GrindBar = 3;
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)) > 1)
            {
                D0GrindBar = 4;
            }

            return D0GrindBar;
        }

        public static float GetRFremBar()
        {
            return Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.Bar_RF]);
        }

        public static float GetAmA_MP()
        {
            // Aktuelles Vermaß Modellpassung
            return Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.ModelFit_Measurement]);
        }

        public static float GetAmA_Drill()
        {
            // Aktuelles Vermaß Bohrungen
            float GetAmA_Drill = Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.Borehole_Measurement]);

            //Korrektur LIZ; LIZH; Prettau
            if (Nesting.GetMaterialID(-1, true) == 9 || Nesting.GetMaterialID(-1, true) == 37)
            {
                // Only materials 9 and 37 get the 0.03 drill addition; material 24 is not included
                // here, unlike the cavity correction.
                GetAmA_Drill += 0.03F;
            }

            return GetAmA_Drill;
        }

        public static float GetAmA_AntiRotationProtection()
        {
            return Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.TwistProtection_Measurement]);
        }

        public static float GetAmAVeneer()
        {
            float outMeasurement = Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)].MS.P[ParameterAddresses.HK.Set.MS.Veneer_Measurement]);
            return outMeasurement;
        }

        public static byte IsRoughingToolSelected_2_5mm(Work W, int materialIndex)
        {
            // The work constant is only the starting value. Engine type 9 replaces it by tool
            // group, and the later checks can only force it to 1.
            byte IsRoughingToolSelected_2_5mm = Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Roughing_Tool_2_5mm));

            if (EngineSets.GetEngineTyp(0) == 9) // iSeries
            {
                if (M[materialIndex].toolGroup != ParameterAddresses.CAMToolGroup.Composite
                    && M[materialIndex].toolGroup != ParameterAddresses.CAMToolGroup.Zirconia
                    && M[materialIndex].toolGroup != ParameterAddresses.CAMToolGroup.CompositeCoated)
                {
                    // if material is not compsite or zirconia -> use 2-5R tool for roughing
                    IsRoughingToolSelected_2_5mm = 1;
                }
                else
                {
                    IsRoughingToolSelected_2_5mm = 0;
                }
            }

            // if the selected material is from PB group -> use 2-5R tool for roughing
            if (MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1)
            {
                // Prosthesis materials force the 2.5 mm roughing tool, whatever the engine or tool
                // group gave.
                IsRoughingToolSelected_2_5mm = 1;
            }

            // custom logic for some prefabs
            if (Nesting.GetMaterialID(-1, true) == 178)
            {
                // Material IDs 178, 263 and 142 also force 1 for every engine type.
                IsRoughingToolSelected_2_5mm = 1;
            }
            else if (Nesting.GetMaterialID(-1, true) == 263)
            {
                IsRoughingToolSelected_2_5mm = 1;
            }
            else if (Nesting.GetMaterialID(-1, true) == 142)
            {
                IsRoughingToolSelected_2_5mm = 1;
            }
            return IsRoughingToolSelected_2_5mm;
        }

        public static byte IsDrillingSurfacesToolSelected_1_2mm(Work W, int materialIndex)
        {
            // DrillWZG12 is skipped in the loop, so s is just the 1.2 mm attachment flag. The
            // result is 1 when the work enables the tool and either DrillWZG12 is set or the
            // attachment flag is not.
            bool s = false;
            List<short> surfaceList = new List<short>();
            surfaceList.Add(ParameterAddresses.HK.Set.MS.DrillWZG12);
            surfaceList.Add(ParameterAddresses.HK.Set.MS.Activate12_Attachment);
            foreach (short p in surfaceList)
            {
                if (p != ParameterAddresses.HK.Set.MS.DrillWZG12)
                {
                    s |= Convert.ToBoolean(M[materialIndex].MS.P[p]);
                }
            }
            if (Convert.ToBoolean(W.GetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_2mm)) && (Convert.ToBoolean(M[materialIndex].MS.P[ParameterAddresses.HK.Set.MS.DrillWZG12]) || !s))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
