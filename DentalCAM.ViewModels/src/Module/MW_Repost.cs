/*
 * Converts the NC text files of an output folder into one binary order file for the machine. Each
 * order is a style value followed by every integer in an NCdataSet's MP array, and coordinates are
 * stored as thousandths. RePostFiles derives feed values (VSfeld) and several static mode flags
 * from the parameter set fB, then feeds each file's lines to CheckS. CheckS parses a line with
 * DevideMK, chooses the feed for the move, and writes feed, spindle and move orders. Static fields
 * (FullWidthCheck, IsDummy, KorrZ, Ax5Limit, mRVS, GD, TA) carry state from RePostFiles into
 * CheckS and its helpers, so they must be set before the lines are processed, and they keep their
 * values between calls. The grid GD holds a Z range per 0.1 cell: it is recorded from the moves in
 * dummy mode and saved to Dummy<side>.bin, or loaded (from that file or an STL) to pick a feed per
 * point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    // # MW_Repost #############################################################
    /// <summary>
    ///     Optimiert die ANC-Datei für die Ausführung auf der Maschine.<br />
    ///     - Parameter werden an der stelle ausgegeben, an der sie gebraucht werden.<br />
    /// </summary>
    public static class MW_Repost
    {
        /// <summary>
        ///     Datei für den Maschinenbediener erstellen
        /// </summary>
        public static void PostUserDialog(string DF, ref FB fB)
        {
            // Writes exactly one UserDialog order, with MP[0] taken from X_NC_Prename; the other
            // MP entries keep whatever a new NCdataSet holds.
            var ND = new OutPut.NCdataSet();
            // OpenOrCreate keeps an existing file and writes from its start without truncating, so
            // any bytes beyond the written length remain in the file.
            using (var BW = new BinaryWriter(
                File.Open(DF, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                ND.Style = OutPut.CNC.UserDialog;
                ND.MP[0] = Convert.ToInt32(fB.GetParameter(HK.FbMW.X_NC_Prename));
                BW.Write(ND.Style);
                for (var i = 0; i < ND.MP.Length; i++)
                {
                    BW.Write(ND.MP[i]);
                }
            }
        }

        /// <summary>
        ///     Optimiert die Ausgabe der Nc-Dateien in ein MK2100-Format
        /// </summary>
        /// <param name="DF">Zieldatei</param>
        /// <param name="WNr">WorkNr</param>
        /// <param name="Zmat">Material</param>
        /// <param name="MatUseGrindstrategy">Schleifstrategie aktiviert</param>
        public static void RePostFiles(string DF, short WNr, float Zmat, bool MatUseGrindstrategy, ref FB fB, ref Work W, string OutFolder, string MWfile, string InFolder)
        {
            // ND is the running move state. It is handed by ref to every CheckS call across all
            // files, so axes missing from a line keep their values from earlier lines and even
            // from earlier files.
            var ND = new OutPut.NCdataSet();
            var NDU = new OutPut.NCdataSet();
            // Index 0 is not filled; [1] is the normal feed, [2] the alternative feed and [3]
            // (four-element case only) the Z rate used by CheckVSZZ, all in thousandths. It stays
            // null unless one of the branches below sets it, and the code paths that read it are
            // gated by values that only those same branches set.
            int[] VSfeld = null;
            float ZBar = 0;
            float xmin = 0;
            float ymax = 0;
            byte BarNode = 0;
            
            // An engine of type 5 raises the material Z value passed to CheckS by 2.
            if (EngineSets.GetEngineTyp() == 5)
                Zmat += 2;


            // Ax5Limit is assigned nowhere else in this class except its initializer. When it is
            // 1, CheckS never turns a GA move with small angle changes into a PA move.
            if (Convert.ToDouble(GlobalV.S[(int) HK.Set.Ax5SimLimit].GetVal()) == 1 &&
                EngineSets.EngineAllows5AxLimit())
            {
                Ax5Limit = 1;
            }

            // X_Angle == 1 selects the other side, so the material Z shift is subtracted there and
            // added otherwise.
            if ( Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Angle))== 1)
                Zmat -= Material.GetMaterialZShift(Nesting.GetMaterialID(), Nesting.GetHeight());
            else
                Zmat += Material.GetMaterialZShift(Nesting.GetMaterialID(), Nesting.GetHeight());

            // Set to 1 only in the S10_CAV_180 branch. It makes the bar switch height be
            // recomputed per file from the cavity points.
            byte Checker = 0;
            // Static mode read by CheckS: 0 = no grid check, 1 = grid loaded from Dummy file, 2 =
            // zigzag Z-rate scaling, 3 = grid built from StegG.stl. It is reset here because the
            // field outlives the call.
            FullWidthCheck = 0;
            var GrindStegPos = Convert.ToByte(W.GetParameter(WorkConstants.C_GrindBarNode));

            // May adjust Zmat in place before it is passed to CheckS.
            Material.CheckClearenceLevel(ref Zmat);

            // Any exception in the block is traced and swallowed, so the caller gets no error, and
            // an output file may be left partly written.
            try
            {
                // Opened in the same non-truncating mode as in PostUserDialog.
                using (var BW = new BinaryWriter(
                    File.Open(DF, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
                {
                    // When the material has a measuring cycle, an ActVec order carrying the node
                    // count is written first, ahead of all file content.
                    if (Material.GetMeasuringCycle(Nesting.GetMaterialID()) != 0 )
                    {
                        ND.Style = OutPut.CNC.ActVec;
                        ND.MP[0] = Convert.ToInt32(W.GetParameter(WorkConstants.Nest_NodeCountMXB));
                        BW.Write(ND.Style);
                        for (var i = 0; i < ND.MP.Length; i++)
                        {
                            BW.Write(ND.MP[i]);
                        }
                    }

                    // Keeps only the file names, cut after the last backslash. Files are processed
                    // in the order Directory.GetFiles returns them, which is not guaranteed to be
                    // sorted.
                    var FL = Directory.GetFiles(OutFolder, "*.*")
                        .Select(path => path.Substring(path.LastIndexOf('\\') + 1)).ToList();

                    // Stays 1 until the first file with enough lines has been processed, so that
                    // file's second line (the rotation line) is emitted only for that first file.
                    short PassChan = 1;
                    float Mass = 0;
                    // When 1 (type 13), the body loop reads two lines and passes only the second
                    // one on.
                    byte DownHold = 0;
                    // Z threshold in thousandths, passed to CheckS as Z2VS. A value of 0 disables
                    // the threshold-based feed choice there.
                    int GrindingStegSwitch = 0;
                    P3D[] KP = null;
                    double dummyPath;
                    // A numeric X_Dummypath becomes IsDummy via its absolute value (for example
                    // "-1" gives 1). Anything that is not numeric gives 0.
                    if (double.TryParse(fB.GetParameter(HK.FbMW.X_Dummypath).ToString(), out dummyPath))
                    {
                        IsDummy = (byte)  Math.Abs(Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Dummypath)));
                    }
                    else IsDummy = 0;
                    // Dummy mode records every PA move into a fresh grid of cells -550..550 on
                    // both axes; at 0.1 per cell this covers ±55 units. TA supplies the tool
                    // footprint offsets used for recording.
                    if (IsDummy == 1)
                    {
                        GD = new OffsetArray<Mill.GridValue>(-550, 550, -550, 550);

                        ToolCalc.GetToolArea2D(0.2f, 0.1f, 1, ref TA);
                        CalcMonitor.ShowGrid(ref GD, -10f, 10f);
                    }

                    var ZSlowDive = 0;
                    // Grind sled with path style 0: Mass becomes the bar feed in thousandths, and
                    // CheckS uses it when a move comes within 300 of the bar height.
                    if (Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Typ)) == 9 // Grindingsled
                        && Convert.ToDouble(fB.GetParameter(HK.FbMW.X_PathStyle)) == 0)
                    {
                        Mass = Convert.ToSingle(fB.GetParameter(HK.FbMW.X_VS_Bar_Grinding))*1000;
                        // ZBar, xmin, ymax and BarNode are filled by the node lookup; xmin and
                        // ymax may then be overwritten from the bar geometry.
                        W.GetGrindBarNode(ref xmin, ref ymax, ref ZBar, ref BarNode);
                        Material.GetGrindBarGeo(ref xmin, ref ymax, ref W);

                        // Example: ZBar 4, ymax 2, X_Angle 1 gives -4 + 1 = -3, which later
                        // becomes -3000.
                        if (Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Angle)) == 1)
                            ZBar = -ZBar;

                        ZBar += ymax/2;

                        if (Convert.ToDouble(fB.GetParameter(HK.FbMW.X_ObjectAperture))==1)
                            ZBar += Material.GetRoughDistGrindBar(ref W, Convert.ToByte(fB.GetParameter(HK.FbMW.X_Angle)));

                        GrindingStegSwitch = (int) Math.Round(ZBar*1000);

                        // [1] is the HSC-checked normal feed and [2] the bar grinding feed.
                        VSfeld = new int[3];
                        VSfeld[1] =
                            (int)
                                Math.Round(Convert.ToDouble(
                                   FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB))*1000);
                        VSfeld[2] =
                            (int) Math.Round(Convert.ToDouble(fB.GetParameter(HK.FbMW.X_VS_Bar_Grinding))*1000);
                    }
                    else if (Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Typ)) == 13)
                    {
                        DownHold = 1;
                    }
                    else if (Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Typ)) == 24)
                    {
                        // The dive offset is X_Deliver in thousandths. Offsets below 200 are
                        // raised by half, for example 150 becomes 225, and are later used by
                        // CheckVSdiveWS.
                        ZSlowDive = (int) Math.Round(Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Deliver))*1000);
                        if (ZSlowDive < 200)
                        {
                            ZSlowDive = (int) Math.Round((ZSlowDive*1.5));
                        }

                        // [1] is the normal feed and [2] the full-cut feed, used for the slow part
                        // of a steep plunge.
                        VSfeld = new int[3];
                        VSfeld[1] = (int) Math.Round(Convert.ToDouble(fB.GetParameter(HK.FbMW.X_VS))*1000);
                        VSfeld[2] = (int) Math.Round(Convert.ToDouble(fB.GetParameter(HK.FbMW.X_VS_FullCut))*1000);
                    }
                    else if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "S10_CAV_180" // Kavitaet rund 12 mm
                             && Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                    {
                        // The bar grinding feed is checked against the X_VS_FullCut limits and
                        // goes into [2].
                        Checker = 1;
                        VSfeld = new int[3];
                        VSfeld[1] =
                            (int) Math.Round(Convert.ToDouble(
                                FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB))*1000);
                        VSfeld[2] =
                            (int) Math.Round(Convert.ToDouble(
                                FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS_Bar_Grinding), HK.FbMW.X_VS_FullCut, ref fB))*1000);
                    }
                    else
                    {
                        double fullCutValue;
                        // The grid-based modes only run when X_VS_FullCut is a non-empty number;
                        // otherwise FullWidthCheck stays 0 and VSfeld stays null.
                        if (Convert.ToString(fB.GetParameter(HK.FbMW.X_VS_FullCut)) != "" && double.TryParse(fB.GetParameter(HK.FbMW.X_VS_FullCut).ToString(), out fullCutValue))
                        {
                            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()) == true && Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Typ)) ==15)
                            {
                                // Mode 2 needs a fourth element: [3] is the Z rate that CheckVSZZ
                                // keeps while feeding at [2].
                                FullWidthCheck = 2;
                                VSfeld = new int[4];
                                VSfeld[1] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB))*1000);
                                VSfeld[2] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS_FullCut), HK.FbMW.X_VS_FullCut, ref fB))*1000);
                                VSfeld[3] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS_Bar_Grinding), HK.FbMW.X_VS_FullCut, ref fB))*1000);
                            }
                            else if (Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Typ)) == 23)
                            {
                                // Mode 3 starts from an empty grid (OnlyDefine 1) and marks the
                                // cells covered by StegG.stl; this also sets ZSteg, which CheckVS
                                // uses in this mode.
                                FullWidthCheck = 3;
                                VSfeld = new int[3];
                                VSfeld[1] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB))*1000);
                                VSfeld[2] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS_FullCut), HK.FbMW.X_VS_FullCut, ref fB))*1000);

                                ReadGD(InFolder, Convert.ToByte(fB.GetParameter(HK.FbMW.X_Angle)), 1);
                                SetSTLInGD((InFolder + @"\StegG.stl"), Convert.ToByte(fB.GetParameter(HK.FbMW.X_Angle)));
                            }
                            else // Nicht radialstrategie, aber einfräsen soll auch ins material gefräst werden
                            {
                                
                                // Mode 1 loads the grid that an earlier dummy run saved through
                                // SaveGD for the same X_Angle side.
                                FullWidthCheck = 1;
                                VSfeld = new int[3];
                                VSfeld[1] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB))*1000);
                                VSfeld[2] = (int) Math.Round(Convert.ToDouble(
                                    FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS_FullCut), HK.FbMW.X_VS_FullCut, ref fB))*1000);

                                ReadGD(InFolder, Convert.ToByte(fB.GetParameter(HK.FbMW.X_Angle)), 0);
                            }
                            CalcMonitor.ShowGrid(ref GD, -10f, 10f);
                        }
                    }

                    // KorrZ is static and is added to ND.MP[3] after every CheckS call. It is
                    // nonzero (120) only for R06_BNG_180 with the grinding strategy.
                    KorrZ = 0;
                    if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R06_BNG_180" // if name of file = R06_BNG_180
                        && Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                    {
                        KorrZ = 120;
                    }


                    // Counts the files that have at least one line, and serves as the index into
                    // the cavity points KP.
                    var MKOrderCount = 0;

                    for (short n = 0; n < FL.Count(); n++)
                    {
                        var FO = FL[n];

                        // Kommandodateien gesondert behandeln
                        if ((FO.Substring(FO.Length - 3, 3).ToUpper() == ".nc".ToUpper()) || (!string.IsNullOrEmpty(MWfile)) )
                        {
                            // Kommandodatei
                            if (Mill.mGS.PassKonWNr > 0)
                            {
                                // Example: a file named "ABC12_5.nc" gives FF "ABC12_5". The last
                                // "_" is at index 5, so FB1 is 6, and FB2 is cut to 1. MP[1] is 5
                                // + 1 = 6, FF becomes "ABC12", and MP[2] is 12. A name not shaped
                                // like this throws, and the outer catch ends the whole run.
                                var FF = FO.Substring(0, FO.Length - 3);
                                NDU.Style = OutPut.CNC.UserDialog;
                                NDU.MP[0] = Mill.mGS.PassKonWNr; // Promise
                                short FB1 = (short)(FF.LastIndexOf("_") + 1);
                                int FB2 = 2;
                                if (FB1 + FB2 > FF.Length)
                                    FB2 = FF.Length - FB1;
                                NDU.MP[1] = Convert.ToInt32(FF.Substring(FB1, FB2)) + 1;
                                FF = FF.Substring(0, FB1 - 1);
                                NDU.MP[2] = Convert.ToInt32(FF.Substring(FF.Length - 2, 2)); // Nesting
                                NDU.MP[3] = (int) Mill.mGS.MKC_Runs;
                                NDU.MP[4] = (int)(Mill.mGS.MKR_Range * 1000);
                                BW.Write(NDU.Style);
                                for (var i = 0; i < NDU.MP.Length; i++)
                                {
                                    BW.Write(NDU.MP[i]);
                                }

                                // Repeats the last spindle order after the dialog; mRVS is static
                                // and holds the value from the most recent S line, possibly from
                                // an earlier file or call.
                                var NDT = OutPut.GetRVSorder(mRVS);
                                BW.Write(NDT.Style);
                                for (var i = 0; i < NDT.MP.Length; i++)
                                {
                                    BW.Write(NDT.MP[i]);
                                }
                            }

                            using (
                                var BR = new StreamReader(File.Open(OutFolder + @"\" + FO, FileMode.Open,
                                    FileAccess.Read, FileShare.Read)))
                            {
                                if (!BR.EndOfStream)
                                {
                                    // Last feed written for this file. Starting at 0 means the
                                    // first nonzero feed in each file is always emitted.
                                    var OS = 0;
                                    MKOrderCount++;

                                    // KP is indexed by MKOrderCount, which starts at 1 for the
                                    // first file. Once the files outnumber the points, the switch
                                    // height becomes 30000.
                                    if (Checker == 1) // Wenn Kav rund 12mm
                                    {
                                        MW_Curves.GetCaviPoints(WNr, ref W, ref KP);
                                        if (MKOrderCount < KP.Length)
                                            GrindingStegSwitch = (int)Math.Round((KP[MKOrderCount].Z * 1000));

                                        else
                                            GrindingStegSwitch = 30000;
                                    }

                                    FO = BR.ReadLine();
                                    if (!BR.EndOfStream)
                                    {
                                        var S = BR.ReadLine();
                                        if (!BR.EndOfStream)
                                        {
                                            FO = BR.ReadLine();
                                            if (!BR.EndOfStream)
                                            {
                                                if (EngineSets.EngineAllows5AxLimit() &&
                                                    Convert.ToDouble(GlobalV.S[(int) HK.Set.Ax5SimLimit].GetVal()) == 1)
                                                {
                                                    // Preset before parsing; DevideMK overwrites MP[3]
                                                    // only when the line has a Z word, so the preset is
                                                    // written otherwise.
                                                    ND.MP[3] = -80000; // b-achse am anfang anheben
                                                }
                                                else
                                                {
                                                    FO = BR.ReadLine();
                                                }

                                                // The first move is a GA with isBeginningOfCycle
                                                // true, which stops CheckS from turning it into PA
                                                // even for small angle changes.
                                                ND.Style = OutPut.CNC.GA;

                                                /*Bearbeitung*/
                                                CheckS(FO, BW, ref OS, ref ND, MatUseGrindstrategy,ref VSfeld, GrindingStegSwitch, Zmat, Mass,
                                                    GrindStegPos, 0,
                                                    Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Typ)), true);
                                                if (PassChan == 1) // nochmal Rotation output, wenn vierte Achse ausgetauscht wurde
                                                    CheckS(S, BW, ref OS, ref ND, MatUseGrindstrategy,ref VSfeld, GrindingStegSwitch, 0, 0, 0,
                                                        0, 0);

                                                // Body lines start as PA; G, G01 and A lines change
                                                // the style inside CheckS, and X lines keep whatever
                                                // style is current.
                                                ND.Style = OutPut.CNC.PA;
                                                while (!BR.EndOfStream)
                                                {
                                                    FO = BR.ReadLine();


                                                    // Example with DownHold: body lines L5, L6, L7, L8
                                                    // result in only L6 and L8 being processed.
                                                    if (DownHold == 1 && !BR.EndOfStream)
                                                    {
                                                        FO = BR.ReadLine();
                                                    }


                                                    // Only the last line of the file gets GrindStegPos
                                                    // and XType; every other body line passes 0 for
                                                    // them.
                                                    if (BR.EndOfStream)
                                                        CheckS(FO, BW, ref OS,  ref ND, MatUseGrindstrategy,ref VSfeld, GrindingStegSwitch, Zmat,
                                                            Mass, GrindStegPos, ZSlowDive,
                                                            Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Typ)), false);
                                                    else
                                                        CheckS(FO, BW, ref OS,  ref ND, MatUseGrindstrategy,ref VSfeld, GrindingStegSwitch, Zmat,
                                                            Mass, 0, ZSlowDive, 0, false);
                                                }


                                                PassChan = 0;
                                            }
                                        }
                                    }
                                }

                                // Nach der Bearbeitung
                                if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Typ)) == 27 // Fit&Gap Stege
                                    || Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Typ)) == 28)
                                {
                                    // For types 27 and 28 the last move is repeated after each
                                    // file with MP[4] and MP[5] written as 0. This also happens
                                    // for an empty file, using ND as left by earlier files.
                                    BW.Write(ND.Style);
                                    for (var i = 0; i < ND.MP.Length; i++)
                                    {
                                        if (i == 4 || i == 5)
                                        {
                                            BW.Write(0);
                                        }
                                        else
                                        {
                                            BW.Write(ND.MP[i]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The grid collected in dummy mode is stored for later mode-1 runs on the same
                // side.
                if (IsDummy == 1)
                {
                    SaveGD(InFolder, Convert.ToByte(fB.GetParameter(HK.FbMW.X_Angle)));
                }

                if (ExternUI.Instance.ExternUI_Type() == 2)
                {
                    // For extern UI type 2, the NC and apt files of the folder's base path are
                    // merged into project files.
                    MergeSimfilesExocadCS(Main.GetPathBS(OutFolder, 1));
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        // Stegbearbeitung bei TochonBridge
        // zum point fahren, wenn geringere Ausrichtung zu tochon zieht
        private static float[] ZSteg = new float[3];

        /// <summary>
        /// Parses X, G01 and G lines like CheckS and classifies each point by MP[3] against
        /// Zbutton, which must be in the same negated thousandths as MP[3]. Points below Zbutton
        /// are written directly as GA; other points are written as PA steps by TochonToPoint from
        /// the previous point kept in _CheckSTochon_MDS.
        /// </summary>
        private static void CheckSTochon(string S, BinaryWriter BW, ref OutPut.NCdataSet DS, float Zbutton, short StpXY,
            short StpZ,
            ref P3D[] KP,
            byte FirstOrder = 0)
        {
            byte Checker = 0;
            //First Order : X Y Z Koord
            if (S.Substring(0, 1) == "X")
            {
                Checker = 1;
            }
            else if (S.Substring(0, 3) == "G01") // 3 Isoline Rotation
            {
                DS.Style = OutPut.CNC.PA;
                Checker = 1;
            }
            else if (S.Substring(0, 1) == "G") // 3 Isoline Rotation
            {
                DS.Style = OutPut.CNC.GA;
                DS.MP[0] = 200000;
                Checker = 1;
            }

            if (Checker == 1)
            {
                DevideMK(S, ref DS);
                // The style chosen here is what the written GA/PA order carries for points below
                // Zbutton.
                if (DS.MP[3] < Zbutton)
                {
                    DS.Style = OutPut.CNC.GA;
                }
                else
                {
                    DS.Style = OutPut.CNC.PA;
                }

                // If Last GA About that top, then make Gerade
                if (_CheckSTochon_MDS.Style == OutPut.CNC.GA && DS.MP[3] > Zbutton && FirstOrder == 0)
                {
                    _CheckSTochon_MDS = DS;
                    _CheckSTochon_MDS.MP[3] = (int) Zbutton;
                    _CheckSTochon_MDS.Style = OutPut.CNC.GA;
                    BW.Write(_CheckSTochon_MDS.Style);
                    for (var i = 0; i < _CheckSTochon_MDS.MP.Length; i++)
                    {
                        BW.Write(_CheckSTochon_MDS.MP[i]);
                    }
                    DS.Style = OutPut.CNC.PA;
                }
                // If new Point is about Steg. make point to point movement
                if (DS.MP[3] < Zbutton)
                {
                    BW.Write(DS.Style);
                    for (var i = 0; i < DS.MP.Length; i++)
                    {
                        BW.Write(DS.MP[i]);
                    }
                }
                else
                {
                    TochonToPoint(BW, ref _CheckSTochon_MDS, ref DS, StpXY, StpZ, ref KP);
                }
                // Remembers this point as the start of the next interpolation.
                _CheckSTochon_MDS = DS;
            }
        }

        private static OutPut.NCdataSet _CheckSTochon_MDS = null;
        private static int _CheckSTochon_mVS;
        private static byte _CheckS_SlowDownPos;


        /// <summary>
        /// Splits the move from S to E into interpolated PA orders. The step count is the larger of
        /// the XY distance / StpXY and the positive change of MP[3] / StpZ, each multiplied by
        /// KP.Length - 1. Example: XY distance 3000, StpXY 1000, 5 points, no rise gives
        /// 3000/1000*4 = 12 steps. Each step interpolates linearly, adds the KP offset at the
        /// running index and keeps A and B from S.
        /// </summary>
        private static void TochonToPoint(BinaryWriter BW, ref OutPut.NCdataSet S, ref OutPut.NCdataSet E, short StpXY,
            short StpZ, ref P3D[] KP)
        {
            int Up;
            double zb;
            double xyb;
            var xyz = new int[4];
            OutPut.NCdataSet w = null;
            double Schritte;
            for (short i = 1; i <= 3; i++)
                xyz[i] = (E.MP[i] - S.MP[i]);


            var xyb1 = (int) Math.Round(Math.Pow(Math.Pow(xyz[1], 2) + Math.Pow(xyz[2], 2), 0.5));

            // Only a positive change of MP[3] counts toward the step count; a negative change
            // counts as 0.
            if (xyz[3] > 0)
                Up = xyz[3];
            else
                Up = 0;

            xyb = (double) xyb1/StpXY*(KP.Length - 1);
            zb = (double) Up/StpZ*(KP.Length - 1);

            if (xyb > zb)
                Schritte = xyb;
            else
                Schritte = zb;


            for (var i = 1; i <= Math.Round(Schritte); i++)
            {
                for (byte j = 1; j <= 3; j++)
                    w.MP[j] = (int) Math.Round(S.MP[j] + (i/Schritte)*xyz[j]);
                // Static index that advances on every step and keeps its value across calls.
                _TochonToPointMKP++;
                if (_TochonToPointMKP > KP.Length - 1)
                    w.MP[1] = (int) Math.Round(w.MP[1] + KP[_TochonToPointMKP].X);

                w.MP[2] = (int) Math.Round(w.MP[2] + KP[_TochonToPointMKP].Y);
                w.Style = OutPut.CNC.PA;
                w.MP[4] = S.MP[4];
                w.MP[5] = S.MP[5];

                BW.Write(w.Style);
                for (var j = 0; j < w.MP.Length; j++)
                {
                    BW.Write(w.MP[j]);
                }
            }
        }

        private static byte _TochonToPointMKP = 0;


        /// <summary>
        /// Builds AnzKP points on a circle of radius R, starting at angle 0 and stepping 2π/AnzKP.
        /// Entry 0 keeps its default, and the points occupy 1..AnzKP. Example: R 10, AnzKP 4 gives
        /// about (10,0), (0,10), (-10,0), (0,-10).
        /// </summary>
        private static void CalcHelix(short R, byte AnzKP, ref P3D[] h)
        {
            double f;
            int i;
            double xi = 0;
            f = (Calc.Pi()*2)/AnzKP;
            h = new P3D[1];
            for (i = 1; i <= AnzKP; i++)
            {
                Array.Resize<P3D>(ref h, h.Length + 1);
                // Kurve im Uhrzeigersinne
                h[h.Length - 1].X = (float) (R*Math.Cos(xi));
                h[h.Length - 1].Y = (float) (R*Math.Sin(xi));
                h[h.Length - 1].Z = 0;
                xi += f;
            }
        }

        private static void CheckS(string S, BinaryWriter BW, ref int mVS, ref OutPut.NCdataSet DS,bool MatUseGrindstrategy, ref int[] VSfeld,
            int Z2VS, float Zmat = 0, float mVS2 = 0, byte GrindStegPos = 0, int ZSlowDive = 0, int XType = 0, bool isBeginningOfCycle= false)
        {
            // Dispatch on the first character: X is a move in the current style, G01 a PA move,
            // and G or A a GA move whose feed order is written at once. S writes a spindle order,
            // and any other line writes nothing. The Substring calls need lines of at least 3
            // characters (and 6 for S lines).
            byte Checker = 0;
            byte RotChange = 0;
            // Angles from before parsing, used below to detect how much A and B change.
            int LastA = DS.MP[4];
            int LastB = DS.MP[5];
            //First Order : X Y Z Koord
            if (S.Substring(0, 1) == "X")
            {
                Checker = 1;
            }
            else if (S.Substring(0, 3) == "G01") // 3 Isoline Rotation
            {
                DS.Style = OutPut.CNC.PA;
                Checker = 1;
            }
            else if ((S.Substring(0, 1) == "G") || (S.Substring(0, 1) == "A")) // 3 Isoline Rotation
            {
                if (S.Substring(0, 1) == "A")
                {
                    // After an A line has been written, the style is switched to PA, so following
                    // X lines are written as PA.
                    RotChange = 1;
                }
                
                DS.Style = OutPut.CNC.GA;
                // Preset feed for G and A lines; DevideMK replaces it if the line has its own F
                // word.
                DS.MP[0] = 100000; //OS
                Checker = 1;
                if (DS.MP[0] != mVS)
                {
                    if(IsDummy == 0)
                    {
                        var T = OutPut.GetVSorder(DS.MP[0]);
                        BW.Write(T.Style);
                        for (var i = 0; i < T.MP.Length; i++)
                        {
                            BW.Write(T.MP[i]);
                        }
                    }
                    mVS = DS.MP[0];
                }
            }
            else if ((S.Substring(0, 1) == "S") && (IsDummy == 0))
            {
                // Example: "S12000" gives the spindle value 12000, which is also kept in mRVS for
                // the repeat after a later dialog order.
                var T = OutPut.GetRVSorder(Convert.ToInt32(S.Substring(1, 5)));
                BW.Write(T.Style);
                for (var i = 0; i < T.MP.Length; i++)
                {
                    BW.Write(T.MP[i]);
                }
                mRVS = Convert.ToInt32(S.Substring(1, 5));
            }

            if (Checker == 1)
            {
                // Copy of the state before parsing; CheckVSZZ and CheckVSdiveWS use it as the
                // start point of the move.
                var MDS = new OutPut.NCdataSet();
                MDS.Style = DS.Style;
                Array.Copy(DS.MP, MDS.MP, DS.MP.Length);
                // Only the words present in the line are overwritten; missing axes keep their
                // previous values.
                DevideMK(S, ref DS);

                // MP[3]/-1 undoes the sign flip from DevideMK. Example: Z2VS -3000 and a line with
                // Z-3.2 give MP[3] 3200, which becomes -3200, a difference of 200 < 300, so the
                // feed becomes mVS2.
                if (mVS2 > 0 && Math.Abs(DS.MP[3]/-1 - Z2VS) < 300)
                {
                    DS.MP[0] = (int) mVS2;
                }
                // Without mVS2, PA moves above the threshold use VSfeld[2] and the rest use
                // VSfeld[1]. Example: Z2VS 2000 and MP[3] 2500 give VSfeld[2].
                if (Z2VS != 0 && DS.Style == OutPut.CNC.PA && mVS2 == 0)
                    // wenn GA: Steg und PA: VS < Z2VS --> VS2
                {
                    if (DS.MP[3] > Z2VS)
                        DS.MP[0] = VSfeld[2];
                    else
                        DS.MP[0] = VSfeld[1];
                }

                
                // In dummy mode PA moves are only recorded in the grid. Returning here skips
                // writing the move, the KorrZ shift and the RotChange style switch.
                if (IsDummy == 1)
                {
                    if (DS.Style == OutPut.CNC.PA)
                        AddToDummyField(ref DS);
                    return;
                }

                //check DS ob < ich verlasse das Material
                if ((FullWidthCheck == 1) || (FullWidthCheck == 3)) // falls Jawparallelwithzonesize
                {
                    // Modes 1 and 3 overwrite the feed per point from the grid.
                    CheckVS(ref VSfeld, ref DS, FullWidthCheck);
                }
                else if (FullWidthCheck == 2)
                {
                    // Mode 2 rescales the alternative feed so the Z component keeps the VSfeld[3]
                    // rate.
                    CheckVSZZ(ref DS, ref MDS, ref VSfeld);
                }
                else
                {
                    // Only a PA following a PA can be a plunge that gets split into a slow part.
                    if ((ZSlowDive > 0) && (MDS.Style == OutPut.CNC.PA) && (DS.Style == OutPut.CNC.PA))
                        CheckVSdiveWS(BW, ref MDS, ref DS, ref VSfeld, ZSlowDive);
                }


                // A feed of 0 means no feed is known, so no feed order is written.
                if (DS.MP[0] != 0) // wenn kein dummy drin vorhanden
                {
                    if (((DS.Style == OutPut.CNC.GA) || (DS.Style == OutPut.CNC.PA)))
                    {
                        if (DS.MP[0] != mVS)
                        {
                            var T = OutPut.GetVSorder(DS.MP[0]);
                            BW.Write(T.Style);
                            for (var i = 0; i < T.MP.Length; i++)
                            {
                                BW.Write(T.MP[i]);
                            }
                            mVS = DS.MP[0];
                        }
                    }
                }

                // A GA whose A and B each change by less than 2000 (while at least one changes) is
                // written as PA, unless the 5-axis limit is on or this is the first move. Example:
                // A changes by 1500, which gives PA; a change of 2500 stays GA.
                if (DS.Style == OutPut.CNC.GA)
                {
                    if ((Math.Abs(DS.MP[4] - LastA) > 0) || (Math.Abs(DS.MP[5] - LastB) > 0)) // wenn Winkel sich gändert haben
                    {
                        if ((Math.Abs(DS.MP[4] - LastA) < 2000) && (Math.Abs(DS.MP[5] - LastB) < 2000) // max 2° verschekierung (Toleranz)
                        && Ax5Limit == 0
                        && isBeginningOfCycle == false) // wenn 5 achs begrenzung aus
                        {
                            DS.Style = OutPut.CNC.PA;
                        }
                    }
                }

                BW.Write(DS.Style);
                for (var i = 0; i < DS.MP.Length; i++)
                {
                    BW.Write(DS.MP[i]);
                }
            }

            // Runs on every call that reaches this point, including lines that wrote nothing, so
            // with KorrZ 120 an unchanged MP[3] of 3000 becomes 3120.
            DS.MP[3] = DS.MP[3] + KorrZ;

            if (RotChange == 1)
            {
                DS.Style = OutPut.CNC.PA;
            }
        }

        /// <summary>
        /// For each of F, X, Y, Z, A, B, the first occurrence of the letter in the line is found,
        /// and the text up to the next space (or the line end) is read. The number is scaled by
        /// 1000 and rounded into MP[0..5]. Z is negated, and an A below -90000 gets 360000 added.
        /// Example: "X1.5 Z3 A-100" gives MP[1] 1500, MP[3] -3000, MP[4] 260000.
        /// </summary>
        private static void DevideMK(string S, ref OutPut.NCdataSet DS)
        {
            byte i;
            var ISX = new[] {"F", "X", "Y", "Z", "A", "B"};
            for (i = 0; i <= 5; i++)
            {
                short stop;
                short stop1 = (short) (S.IndexOf(ISX[i], 0) + 1);
                if (stop1 != 0)
                {
                    stop = (short) (S.IndexOf(" ", stop1 - 1) + 1);
                    if (stop == 0)
                        stop = (short) (S.Length + 1);

                    DS.MP[i] =
                        (int)
                            Math.Round(
                                Convert.ToDouble(Main.CheckKomma(S.Substring(stop1, stop - stop1 - 1).Trim()))*1000,
                                0);
                    if (i == 3)
                        DS.MP[i] *= -1;
                    if ((i == 4) && (DS.MP[i] < -90000))
                        DS.MP[i] += 360000;
                }
            }
        }

        /// <summary>
        /// Only PA moves are changed. The grid cell is MP/100 rounded, for example MP[1] 1234 goes
        /// to cell 12, and Z is recovered as MP[3]/-1000.
        /// </summary>
        private static void CheckVS(ref int[] VSfeld, ref OutPut.NCdataSet DS, byte Typ)
        {
            float Z0 = 0;
            float Z1 = 0;

            if (DS.Style != OutPut.CNC.PA)
                return;

            var X = (int) Math.Round(DS.MP[1]/100d);
            var Y = (int) Math.Round(DS.MP[2]/100d);

            
            if (Typ == 3)
            {
                // IsM1
                if (GetGDV(X*EngineSets.AxDir(1), Y*EngineSets.AxDir(2), ref Z0, ref Z1) == 1)
                {
                    var ZCheck = DS.MP[3]/-1000f;
                    if ((ZCheck < ZSteg[2] + 3.5) && (ZCheck > ZSteg[2] - 1.5)) // Stegsonderbehandlung
                    {
                        DS.MP[0] = VSfeld[2];
                    }
                    else
                    {
                        DS.MP[0] = VSfeld[1];
                    }
                }
            }
            else
            {
                // Mode 1: Z within the cell's recorded range widened by 0.4 gets VSfeld[2].
                // Example: Z0 2.0 and Z1 1.0 accept Z from 0.6 to 2.4. All other points, including
                // those in unrecorded cells, get VSfeld[1].
                if (GetGDV(X, Y, ref Z0, ref Z1) == 1)
                {
                    var ZCheck = DS.MP[3]/-1000f;
                    if ((ZCheck > (Z1 - 0.4)) && (ZCheck < (Z0 + 0.4)))
                    {
                        DS.MP[0] = VSfeld[2];
                        CalcMonitor.PrintPoint(0, X, Y, 255, 0, 0, 2);
                    }
                    else
                    {
                        DS.MP[0] = VSfeld[1];
                        CalcMonitor.PrintPoint(0, X, Y, 0, 255, 0, 1);
                    }
                }
                else
                {
                    DS.MP[0] = VSfeld[1];
                    CalcMonitor.PrintPoint(0, X, Y, 0, 255, 0, 1);
                }
            }
        }

        /// <summary>
        ///     CheckVS function for ConusParallel or Parallel with quickZ strategie (ZZ = ZigZag )
        /// </summary>
        private static void CheckVSZZ(ref OutPut.NCdataSet DS, ref OutPut.NCdataSet MDS, ref int[] VSfeld)
        {
            // Only PA moves at the alternative feed VSfeld[2] whose MP[3] increases are rescaled.
            if (DS.Style != OutPut.CNC.PA)
                return;
            var Za = MDS.MP[3];
            var Ze = DS.MP[3];
            if (DS.MP[0] == VSfeld[2])
            {
                var ZDif = Ze - Za;
                if (ZDif > 0)
                {
                    // The new feed is the 3D move length * VSfeld[3] / ZDif, so the Z component
                    // runs at VSfeld[3]. Example: length 1000, ZDif 500, VSfeld[3] 2000 gives
                    // 4000, which is capped to a VSfeld[2] of 3000.
                    var ZStg = ZDif/(double) VSfeld[3];
                    var NewVS =
                        (int)
                            Math.Round(Math.Round(Math.Pow(
                                Math.Pow(DS.MP[1] - MDS.MP[1], 2) +
                                Math.Pow(DS.MP[2] - MDS.MP[2], 2) +
                                Math.Pow(DS.MP[3] - MDS.MP[3], 2), 0.5))/ZStg);

                    if (NewVS > VSfeld[2])
                        NewVS = VSfeld[2];

                    DS.MP[0] = NewVS;
                }
            }
        }

        /// <summary>
        /// A plunge is a rise of MP[3] over 0.5 units with X and Y each moving less than 0.5. It is
        /// written as four orders: a move to ZSlowDive short of the target at the current feed, a
        /// feed order for VSfeld[2], the full move, and a feed order for VSfeld[1]. Example: from
        /// 1000 to 3000 with ZSlowDive 225, the intermediate point is 2775. DS leaves with feed
        /// VSfeld[1].
        /// </summary>
        private static void CheckVSdiveWS(BinaryWriter BW, ref OutPut.NCdataSet MDS, ref OutPut.NCdataSet DS,
            ref int[] VSfeld, int ZSlowDive)
        {
            var K = new P3D();
            int ZSave;
            // wenn steil angetaucht wird, dann 
            K.X = (DS.MP[1] - MDS.MP[1])/1000f;
            K.Y = (DS.MP[2] - MDS.MP[2])/1000f;
            K.Z = (DS.MP[3] - MDS.MP[3])/1000f;
            if ((K.Z > 0.5) && (Math.Abs(K.X) < 0.5) && (Math.Abs(K.Y) < 0.5))
            {
                ZSave = DS.MP[3];
                DS.MP[3] = DS.MP[3] - (ZSlowDive);
                BW.Write(DS.Style);
                for (var i = 0; i < DS.MP.Length; i++)
                {
                    BW.Write(DS.MP[i]);
                }
                DS.MP[0] = VSfeld[2];
                var VSOrder = OutPut.GetVSorder(VSfeld[2]);
                BW.Write(VSOrder.Style);
                for (var i = 0; i < VSOrder.MP.Length; i++)
                {
                    BW.Write(VSOrder.MP[i]);
                }
                DS.MP[3] = ZSave;
                BW.Write(DS.Style);
                for (var i = 0; i < DS.MP.Length; i++)
                {
                    BW.Write(DS.MP[i]);
                }
                DS.MP[0] = VSfeld[1];
                VSOrder = OutPut.GetVSorder(VSfeld[1]);
                BW.Write(VSOrder.Style);
                for (var i = 0; i < VSOrder.MP.Length; i++)
                {
                    BW.Write(VSOrder.MP[i]);
                }
            }
        }

        /// <summary>
        /// Grid with one cell per 0.1 units; Side[0].Z is the upper Z, Side[1].Z the lower Z, and
        /// Side[0].HasValue 1 marks a filled cell.
        /// </summary>
        private static OffsetArray<Mill.GridValue> GD;
        /// <summary>
        /// Tool footprint offsets, filled only in dummy mode and used by AddToDummyField;
        /// SetSTLInGD uses its own local footprint.
        /// </summary>
        private static ToolCalc.ToolAreaSet[] TA;
        private static byte FullWidthCheck = 0;
        private static byte IsDummy = 0;
        private static int mRVS;
        private static short KorrZ = 0;
        private static byte Ax5Limit = 0;

        /// <summary>
        /// Cell size; dividing the thousandths coordinates by 100 gives the same 0.1 cells as
        /// dividing real units by GS.
        /// </summary>
        private const double GS = 0.1; // Gridsize

        /// <summary>
        /// Widens every cell under the tool footprint (index 1 onward) so that it covers this
        /// point's Z; the first visit sets both bounds. Example: Z 1.2 then 0.8 give Side[0] 1.2
        /// and Side[1] 0.8. An index outside the grid is traced and ends the loop for this point.
        /// </summary>
        private static void AddToDummyField(ref OutPut.NCdataSet DS)
        {
            if (DS.Style != OutPut.CNC.PA)
                return;

            var X = (int) Math.Round(DS.MP[1] / 100d);
            var Y = (int) Math.Round(DS.MP[2] / 100d);
            var Z = DS.MP[3]/-1000f;

            try
            {
                for (var i = 1; i < TA.Length; i++)
                {
                    var XD = X + TA[i].dX;
                    var YD = Y + TA[i].dY;
                    if ((Z > GD[XD, YD].Side[0].Z) || (GD[XD, YD].Side[0].HasValue == 0))
                    {
                        GD[XD, YD].Side[0].Z = Z;
                    }
                    if ((Z < GD[XD, YD].Side[1].Z) || (GD[XD, YD].Side[0].HasValue == 0))
                    {
                        GD[XD, YD].Side[1].Z = Z;
                    }
                    GD[XD, YD].Side[0].HasValue = 1;
                    CalcMonitor.PrintPoint(0, X + TA[i].dX, Y + TA[i].dY, 255, 0, 0, 1);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
                return;
            }
        }

        /// <summary>
        /// Deletes the old file first, then writes one 16-byte record per filled cell: int X, int
        /// Y, float upper Z, float lower Z. ReadGD reads this same layout.
        /// </summary>
        private static void SaveGD(string InFolder, byte Side)
        {
            Transfer.KillFile(InFolder + @"\Dummy" + Side + ".bin");
            using (
                var BW = new BinaryWriter(File.Open(InFolder + @"\Dummy" + Side + ".bin", FileMode.OpenOrCreate,
                    FileAccess.Write,
                    FileShare.Write)))
            {
                for (var i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
                {
                    for (var j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
                    {
                        if (GD[i, j].Side[0].HasValue == 1)
                        {
                            BW.Write(i);
                            BW.Write(j);
                            BW.Write(GD[i, j].Side[0].Z);
                            BW.Write(GD[i, j].Side[1].Z);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always replaces the grid; with OnlyDefine 1 the grid is left empty for SetSTLInGD to
        /// fill.
        /// </summary>
        private static void ReadGD(string InFolder, byte Side, byte OnlyDefine)
        {
            GD = new OffsetArray<Mill.GridValue>(-550, 550, -550, 550);

            if (OnlyDefine == 1)
                return;

            using (
                var BR = new BinaryReader(
                    File.Open(InFolder + @"\Dummy" + Side + ".bin", FileMode.OpenOrCreate, FileAccess.Read,
                        FileShare.Read)))
            {
                while (BR.BaseStream.Position != BR.BaseStream.Length)
                {
                    int XT = BR.ReadInt32();
                    int YT = BR.ReadInt32();
                    float Z0 = BR.ReadSingle();
                    float Z1 = BR.ReadSingle();
                    SetGDV(XT, YT, Z0, Z1);
                }
            }
        }

        /// <summary>
        /// Cells outside the grid throw inside the indexer; the exception is traced and the point
        /// is dropped.
        /// </summary>
        private static void SetGDV(int X, int Y, float Z0, float Z1)
        {
            try
            {
                GD[X, Y].Side[0].HasValue = 1;
                GD[X, Y].Side[0].Z = Z0;
                GD[X, Y].Side[1].Z = Z1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Returns 1 only for a filled cell. For a cell outside the grid the exception is traced, 0
        /// is returned, and Z0 and Z1 stay unchanged.
        /// </summary>
        private static byte GetGDV(int X, int Y, ref float Z0, ref float Z1)
        {
            byte Value = 0;
            try
            {
                Value = GD[X, Y].Side[0].HasValue;
                Z0 = GD[X, Y].Side[0].Z;
                Z1 = GD[X, Y].Side[1].Z;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return Value;
        }

        /// <summary>
        /// Marks the footprint of radius 1 around each vertex of each triangle (from index 1) as a
        /// filled cell with Z 0. In mode 3 only whether a cell is filled is used.
        /// </summary>
        private static void SetSTLInGD(string FN, byte Side)
        {
            int YC;
            int XC;
            tdFe[] Triangles = null;
            ToolCalc.ToolAreaSet[] TA = null;
            ToolCalc.GetToolArea2D(1f, 0.1f, 1, ref TA);
            MeldeRix.ColoredMeshf Cmesh;

            MW_DataGen.ReadSTL(FN, out Triangles, out Cmesh, true); // Read File


            // Without triangles the grid stays empty and ZSteg keeps its earlier values.
            if (Triangles == null)
                return;

            for (var i = 1; i < Triangles.Length; i++)
            {
                XC = (int) Math.Round(Triangles[i].Point1X / GS);
                YC = (int) Math.Round(Triangles[i].Point1Y / GS);
                for (var m = 1; m < TA.Length; m++)
                {
                    SetGDV(XC + TA[m].dX, YC + TA[m].dY, 0, 0);
                }

                XC = (int) Math.Round(Triangles[i].Point2X / GS);
                YC = (int) Math.Round(Triangles[i].Point2Y / GS);
                for (var m = 1; m < TA.Length; m++)
                {
                    SetGDV(XC + TA[m].dX, YC + TA[m].dY, 0, 0);
                }

                XC = (int) Math.Round(Triangles[i].Point3X / GS);
                YC = (int) Math.Round(Triangles[i].Point3Y / GS);
                for (var m = 1; m < TA.Length; m++)
                {
                    SetGDV(XC + TA[m].dX, YC + TA[m].dY, 0, 0);
                }


                // Only Point1Z of each triangle is considered: ZSteg[0] becomes its maximum and
                // ZSteg[1] its minimum, and i == 1 seeds both.
                if ((i == 1) || (Triangles[i].Point1Z > ZSteg[0]))
                    ZSteg[0] = Triangles[i].Point1Z;
                if ((i == 1) || (Triangles[i].Point1Z < ZSteg[1]))
                    ZSteg[1] = Triangles[i].Point1Z;
            }

            // Example: Point1Z values 2, 5, 3 give ZSteg[2] 5 on side 0 and -2 on side 1.
            if (Side == 0)
                ZSteg[2] = ZSteg[0];
            else
                ZSteg[2] = ZSteg[1]*-1;
        }

        /// <summary>
        /// Concatenates every *.NC file in SF into &lt;base&gt;_&lt;project&gt;.NC and every *.apt
        /// file into &lt;base&gt;_&lt;project&gt;.apt; files[0] is not filled because the index
        /// follows Sidecounter.
        /// </summary>
        private static void MergeSimfilesExocadCS(string SF)
        {
            string baseFileName;
            string projectFileName;
            string[] SO;
            byte Sidecounter;
            var files = new string[3];
            
            projectFileName = ExternUI.Instance.ExternUI_ProjectName();
            baseFileName = Main.GetPathBS(ExternUI.Instance.ExternUI_OriginalFilePath(), 1);
            files[1] = baseFileName + "_" + projectFileName + ".NC";
            files[2] = baseFileName + "_" + projectFileName + ".apt";
            for (Sidecounter = 1; Sidecounter <= 2; Sidecounter++)
            {
                var SPF = SF;
                string FI;
                if (Sidecounter == 1)
                    FI = "*.NC";
                else
                    FI = "*.apt";
                List<string> FL = Directory.GetFiles(SPF, FI).ToList();
                // Create truncates an existing file, so no old content remains.
                using (var SW = new StreamWriter(File.Open(files[Sidecounter], FileMode.Create, FileAccess.Write, FileShare.Write)))
                {
                    //zeile schreiben
                    for (short i = 0; i <= FL.Count() - 1; i++)
                    {
                        // The content comes through ReadXMLExtern, and only the entries from index
                        // 1 onward are written.
                        SO = new string[1];
                        XML.Instance.ReadXMLExtern(FL[i], ref SO);
                        for (var j = 1; j < SO.Length; j++)
                        {
                            SW.WriteLine(SO[j]);
                        }
                    }
                }
            }
        }
    }
}
