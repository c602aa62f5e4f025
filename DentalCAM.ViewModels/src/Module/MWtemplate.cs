/*
 * Turns one machining feature block, with its tool and work data, into script elements that are
 * written to a StreamWriter. CreateCircel first works out a clearance height ZCA from the block's
 * Z extents and stores it in a static field. It then reads the block's type number and hands off
 * to one strategy writer per type. DefaultClearence and DefaultClearence_CClamp read that stored
 * ZCA, so they reflect whichever block CreateCircel handled last. The rest are shared helpers for
 * the header, indentation, number text, tolerances, names and lookups in the mill file-set array.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using DentalCAM.Localization;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.MW_DataGen;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        private const double BorderAddition = 0.1;
        public const short ScipCavity = 1;
        public const short Have5AxBG = 1;
        public const short mNew5Ax = 0;
        public static byte UseHSM;
        /// <summary>
        /// Z1CA, Z0CA and ZCA are overwritten at the start of every CreateCircel call; ZCA is then
        /// read by both DefaultClearence variants, where a value of 0 means no numeric clearance
        /// applies.
        /// </summary>
        private static float Z1CA;
        private static float Z0CA;
        private static float ZCA;
        private static float mLastDepth;
        private static float _Create_WS_Freistellen_2DC_mLastTiefe;
        private static float _Create_WS_Freistellen_2DC_OLD_mLastTiefe;

        /// <summary>
        /// Returns 1 once the chosen strategy has run, including when the type matches no case and
        /// nothing is written. It also returns 1 early for a dummy-path rough block. It returns 0
        /// only when an exception is caught, and that exception is printed to the console rather
        /// than rethrown.
        /// </summary>
        public static byte CreateCircel(StreamWriter writer, ref FB fB, ref Tool Tool, ref Work W, ref float RZE, ref short WNr, ref BarMarker[] RMBar, ref short Run, ref float ZWmin, ref float ZWmax)
        {
            byte CreateCircelRV = 0;
            try
            {
                // Negating ZWmin turns a downward extent into a positive height, so a ZWmin of -12
                // gives Z1CA = 12.
                Z1CA = (ZWmin * -1.0F);
                Z0CA = ZWmax;
                ZCA = 0.0F;
                // X_Angle 1 picks the negated lower extent and any other value picks the upper
                // extent. ZCA only becomes nonzero when the chosen extent is above RZE, in which
                // case 8 is added. Example: with ZWmax 20, RZE 15 and an angle other than 1, ZCA =
                // 28; with ZWmax 10 it stays 0.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                {
                    if (Z1CA > RZE)
                    {
                        ZCA = Z1CA + 8.0F;
                    }
                }
                else if (Z0CA > RZE)
                {
                    ZCA = Z0CA + 8.0F;
                }

                int fbType = Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ));

                switch (fbType)
                {
                    case 0:
                        // The empty-string test comes first because Convert.ToInt32 on an empty
                        // string throws FormatException. A flag of 1 returns 1 without writing any
                        // rough path.
                        if (!(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Dummypath).ToString() == "") && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Dummypath)) == 1)
                        {
                            CreateCircelRV = 1;
                            return CreateCircelRV;
                        }
                        Create_Rough(writer, ref fB, ref Tool, 0, ref W, ref RZE);
                        break;
                    case 1:
                        // _GES_ und /GES_:  logica P - restdefekte vor dem Semi
                        var fbName = (string)fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName);
                        // IndexOf returns -1 when "_GES_" is absent. Blocks without that marker,
                        // or any block whose tool diameter is below 0.7, take the rest-rough path.
                        // For example, a "_GES_" block with a 0.6 tool still goes to
                        // Create_RestRough.
                        if (fbName.IndexOf("_GES_") == -1 || Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 0.7)
                        {
                            Create_RestRough(writer, ref fB, ref Tool, 1, ref W);
                        }
                        else
                            // Secondary grinding step
                        {
                            Create_Rough_Attachments(writer, ref fB, ref Tool, 0, ref W);
                        }

                        break;
                    case 2:
                        Create_ConstantCusp(writer, ref fB, ref Tool, 2, ref W, ref RZE, ref Run);
                        break;
                    // Constant Cusp
                    case 3:
                        // Materials that use the grinding strategy get the grind variant of the
                        // pre-finish; all others get the milled one.
                        if (!Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                        {
                            Create_PPFinish(writer, ref fB, ref Tool, 2, ref W);
                        }
                        else
                        {
                            Create_PPFinishGrind(writer, ref fB, ref Tool, 2, ref W);
                        }
                        break;
                        // Figur vorfertig PP schneiden
                    case 4:
                        // The three branches are checked in order: a tool of type 3 always drills
                        // the slot undercut, whatever the predecessor value. Otherwise a
                        // predecessor value of 0 runs the full type-4 rough, and any other value
                        // runs the rest-rough drilling.
                        if (Convert.ToInt32(Tool.GetParameter(ParameterAddresses.HK.T.Typ)) == 3)
                        {
                            Create_Slot_Undercut_Drilling(writer, ref fB, ref Tool, 4, ref W);
                        }
                        else if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) == 0)
                        {
                            Create_Rough(writer, ref fB, ref Tool, 4, ref W, ref RZE);
                        }
                        else
                        {
                            Create_RestRough_Drilling(writer, ref fB, ref Tool, 4, ref W);
                        }

                        break;
                    case 5:
                        Create_ConstantCusp(writer, ref fB, ref Tool, 5, ref W, ref RZE, ref Run);
                        break;
                    // MBar Constant  Cusp
                    case 6:
                        Create_Rough(writer, ref fB, ref Tool, 6, ref W, ref RZE);
                        break;
                    // MBar Pre-Fabrication
                    case 7:
                        Create_ConstantCusp(writer, ref fB, ref Tool, 7, ref W, ref RZE, ref Run);
                        break;
                    // Mbar constant cusp
                    case 8:
                        // The "_PincutGrind_0" substring in the block name selects the pin-cut
                        // writer; any other name falls back to the type-8 rough.
                        if (((string)fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName)).Contains("_PincutGrind_0"))
                        {
                            Create_CCZZ_PinCut(writer, ref fB, ref Tool, 8, ref W);
                        }
                        else
                        {
                            Create_Rough(writer, ref fB, ref Tool, 8, ref W, ref RZE);
                        }

                        break;
                    // Anschlussvorfertigung B-Achse korrigieren, HEUTE NICHT EBUTZT ??? Das ist der default
                    case 9:
                        Create_Parallelcuts(writer, ref fB, ref Tool, 8, ref W);
                        break;
                    // MBar Anschlussvorfertigung
                    case 10:
                        Create_GrindFinish(writer, ref fB, ref Tool, 8, ref W);
                        break;
                    // MBar Conturenschleifen
                    case 11:
                        // This case writes nothing through writer. It passes RZE, WNr and RMBar by
                        // reference, so the grind routine can change the caller's values.
                        FB_Grind.GrindWV(fB, Tool, ref RZE, ref WNr, ref RMBar);
                        break;
                    // Schleifen
                    case 12:
                        Create_GrindBar(writer, ref fB, ref Tool, 8, ref W);
                        break;
                    // Bars grinden
                    case 13:
                        Create_Drillhelix(writer, ref fB, ref Tool, 8, ref W, ref RZE);
                        break;
                    case 14:
                        // The "_CAVforX_" marker in the block name chooses the CavForX variant of
                        // the 5-axis constant-Z writer; other names use Create_ConstantZ5Ax_32,
                        // the same writer as type 18.
                        if (((string)fB.GetParameter(ParameterAddresses.HK.fB.FBName)).Contains("_CAVforX_"))
                        {
                            Create_ConstantZ5Ax_CavForX(writer, ref fB, ref Tool, 8, ref W);
                        }
                        else
                        {
                            Create_ConstantZ5Ax_32(writer, ref fB, ref Tool, 8, ref W);
                        }

                        break;
                    case 15:
                        Create_ZigZag(writer, ref fB, ref Tool, 8, ref W);
                        break;
                    // Side_OCC_Rough
                    case 16:
                        Create_ConstantZ(writer, ref fB, ref Tool, 16, ref W);
                        break;
                    // Constant Z
                    case 17:
                        Create_PreFabRough(writer, ref fB, ref Tool, 17, ref Run);
                        break;
                    case 18:
                        // Flash cut
                        Create_ConstantZ5Ax_32(writer, ref fB, ref Tool, 8, ref W);
                        break;
                    case 20:
                        Create_STLEngraving(writer, ref fB, ref Tool, 8, ref W);
                        break;
                    case 23:
                        Create_CCZZ(writer, ref fB, ref Tool, 2, ref W);
                        break;
                    case 24:
                        // fbName is declared in case 1, but C# switch sections share one scope, so
                        // it is only assigned here. The tests run in order, so a name containing
                        // both "R24_WS_Side" and "_SinSteg_" goes to Create_WS_Open.
                        fbName = (string)fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName);
                        if (fbName.Contains("R24_WS_Side"))
                        {
                            Create_WS_Open(writer, ref fB, ref Tool, 2, ref W);
                        }
                        else if (fbName.Contains("_SinSteg_"))
                        {
                            Create_WS_Freistellen(writer, ref fB, ref Tool, 2, ref W);
                        }
                        else
                        {
                            Create_WS_Freistellen_2DC(writer, ref fB, ref Tool, 2, ref W);
                        }

                        break;
                    // mw CCZZ 2 folgen - 2015 rough and spezial spindle speed
                    case 25:
                        Create_CCZZ_Rough2019(writer, ref fB, ref Tool, 2, ref W);
                        break;
                    // mw CCZZ 2 folgen - 2019 +new rough with 32mm tool and improved parameters for better breakout prevention
                    case 26:
                        Create_RestRough_HSC_PinPreRough(writer, ref fB, ref Tool, 2, ref W);
                        break;
                    // mw CCZZ 2 folgen -   restrough with corner passes, pin rough
                    case 27:
                        // test preFinish für CClamp
                        Create_CClamp_pre_finish(writer, ref fB, ref Tool, 2, ref W, ref RZE);
                        break;
                    case 28:
                        // test rest road finish für CClamp
                        Create_CClamp_rest_finish(writer, ref fB, ref Tool, 2, ref W, ref RZE, ref Run);
                        break;
                    case 29:
                        Create_ConstantZ_IVO(writer, ref fB, ref Tool, 29, ref W, ref RZE);
                        break;
                    // mw CCZZ 2 folgen - IVO constant Z with tilt
                    case 30:
                        Create_Undercut_Roughing_32(writer, ref fB, ref Tool, 0, ref W, ref RZE);
                        break;
                    case 31:
                        Create_RestRough(writer, ref fB, ref Tool, 2, ref W);
                        break;
                }

                // Reached after every case and after type numbers with no case, so success means
                // only that no exception was raised.
                CreateCircelRV = 1;
            }
            catch (Exception exception)
            {
                // On failure, output already written for this block stays in the writer and
                // CreateCircelRV remains 0.
                Console.WriteLine(exception.ToString());
            }

            return CreateCircelRV;
        }

        /// <summary>
        /// A linear scan that starts at index 1, so entry 0 is never compared. It returns 1 as soon
        /// as one entry matches both BIndex and WNr, and 0 otherwise; the ref arguments are only
        /// read.
        /// </summary>
        public static byte MillCircle(ref short BIndex, ref short WNr, ref Mill.MillFileSet[] DLs)
        {
            byte MillCircleRV = 0;
            for (short i = 1; i < DLs.GetLength(0); i++)
            {
                if (DLs[i].BIndex == BIndex && DLs[i].WNr == WNr)
                {
                    MillCircleRV = 1;
                    break;
                }
            }

            return MillCircleRV;
        }

        /// <summary>
        /// Finds the first entry matching both BIndex and WNr, then searches the entries after it
        /// for any other entry with the same WNr, whatever its BIndex. Example: with entries
        /// [unused, (B2,W1), (B3,W1)], asking for B2/W1 finds index 1, then sees W1 again at index
        /// 2 and returns 0. When no entry matches, myi ends at the array length, the second loop
        /// never runs, and the result is 1.
        /// </summary>
        public static byte IsLastCycle(ref short BIndex, ref short WNr, ref Mill.MillFileSet[] DLs)
        {
            byte IsLastCycleRV = 1;
            short myi = 1;
            for (; myi < DLs.GetLength(0); myi++)
            {
                if (DLs[myi].BIndex == BIndex && DLs[myi].WNr == WNr)
                {
                    break;
                }
            }

            // Skips past the matched entry so that the match itself is not counted as a later
            // cycle.
            myi += 1;
            for (; myi < DLs.GetLength(0); myi++)
            {
                if (DLs[myi].WNr == WNr)
                {
                    IsLastCycleRV = 0;
                    break;
                }
            }

            return IsLastCycleRV;
        }

        /// <summary>
        /// The block's spindle speed is converted to an integer and passed through
        /// FP.CheckHSCParameter, which may replace it. A null result writes an empty spindle_speed
        /// element at indentation depth 2.
        /// </summary>
        private static void SetSpindle(StreamWriter writer, ref FB fB)
        {
            object settingMW = Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SpindleSpeed));
            object val = FP.CheckHSCParameter(settingMW, ParameterAddresses.HK.FbMW.X_SpindleSpeed, ref fB);
            writer.WriteLine(AddTab(2) + "<spindle_speed>" + (val == null ? default(string) : val.ToString()) + "</spindle_speed>");
        }

        /// <summary>
        /// Builds a single height element for the clearance plane, and the first rule that matches
        /// wins. The order is: a type-20 block, then the 4-axis engine setting, then a positive
        /// SetMeOnZ, then the disk and material checks, then Typ and block-name rules, and finally
        /// ZCA from the last CreateCircel call. With a null fb, Convert.ToInt32(null) gives 0 and
        /// each fb?. name comparison yields null, so none of the name rules match.
        /// </summary>
        private static string DefaultClearence(short Typ, float SetMeOnZ = 0f, FB fb = null)
        {
            string DefaultClearenceRV = null;

            if (Convert.ToInt32(fb?.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 20)
            {
                return "<height>blank_collcheck_max_mach+5</height>";
            }

            // When this engine setting is on, it overrides even an explicit SetMeOnZ.
            if (EngineSets.GetParaAx4Ax())
            {
                //Workaround für stiftlosen Drehring und 4-Achsenkomma
                return "<height>blank_collcheck_max_mach+4</height>";
            }

            if (SetMeOnZ > 0f)
            {
                // Math.Round uses round-half-to-even here, so a SetMeOnZ of 24.5 gives a height of
                // 24 and 25.5 gives 26.
                DefaultClearenceRV = "<height>" + Math.Round(SetMeOnZ, 0) + "</height>";
            }
            else
            {
                if (Caldefen.IsCaldefenDisk(0) == 1)
                {
                    DefaultClearenceRV = "<height>25</height>";
                }
                else if (Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1)
                {
                    DefaultClearenceRV = "<height>30</height>";
                }
                else if (Nesting.GetMaterialID() == 23
                         || Nesting.GetMaterialID() >= 338  && Nesting.GetMaterialID() <= 341)
                {
                    DefaultClearenceRV = "<height>38</height>";
                }
                else if (Typ == 0)
                {
                    // For Typ 0, a positive ZCA only becomes a numeric height for the block named
                    // "R25_0". Every other Typ-0 block gets the symbolic blank_max_mach+3, whether
                    // ZCA is set or not.
                    if (ZCA > 0f)
                    {
                        // 2012 change z clearance if rough FB
                        if (fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R25_0")
                        {						// necessary to save approximating moves and time
                            DefaultClearenceRV = "<height>" + Math.Round(ZCA, 0) + "</height>";
                        }
                        else { DefaultClearenceRV = "<height>blank_max_mach+3</height>"; }  // for all other FBs -  necessary to avoid collisions with cones
                    }
                    else
                    {
                        DefaultClearenceRV = "<height>blank_max_mach+3</height>";
                    }
                }
                else if (fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "G20_0"
                         || fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S20_0"
                         || fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S10_0")
                {
                    DefaultClearenceRV = "<height>blank_collcheck_max_mach+4</height>";
                }
                else if (fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_BNG_0"
                         || fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_0"
                         || fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S10_BNG_0"
                         || fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R12_BNG_0")
                {
                    DefaultClearenceRV = "<height>" + 33 + "</height>";
                }
                else if (fb?.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R12_BNG_0")
                {
                    DefaultClearenceRV = "<height>" + 35 + "</height>";
                }
                else if (ZCA > 0f)
                {
                    DefaultClearenceRV = "<height>" + Math.Round(ZCA, 0) + "</height>";
                }
                else
                {
                    DefaultClearenceRV = "<height>blank_collcheck_max_mach+4</height>";
                }
            }

            return DefaultClearenceRV;
        }

        /// <summary>
        /// Follows the same ladder as DefaultClearence but without the type-20, 4-axis and
        /// block-name rules. Here a positive ZCA gives a numeric height for every Typ. When ZCA is
        /// 0, Typ 0 falls back to blank_max_mach+3 and every other Typ to the closed collcheck
        /// symbol plus 4.
        /// </summary>
        private static string DefaultClearence_CClamp(short Typ, float SetMeOnZ = 0f)
        {
            string DefaultClearence_CClampRV = null;

            if (SetMeOnZ > 0f)
            {
                DefaultClearence_CClampRV = "<height>" + Math.Round(SetMeOnZ, 0) + "</height>";
            }
            else
            {
                if (Caldefen.IsCaldefenDisk(0) == 1)
                {
                    DefaultClearence_CClampRV = "<height>25</height>";
                }
                else if (Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1)
                {
                    DefaultClearence_CClampRV = "<height>30</height>";
                }
                else if (Nesting.GetMaterialID() == 23
                         || Nesting.GetMaterialID() >= 338 && Nesting.GetMaterialID() <= 341)
                {
                    DefaultClearence_CClampRV = "<height>38</height>";
                }
                else if (Typ == 0)
                {
                    if (ZCA > 0f)
                    {
                        DefaultClearence_CClampRV = "<height>" + Math.Round(ZCA, 0) + "</height>";
                    }
                    else
                    {
                        DefaultClearence_CClampRV = "<height>blank_max_mach+3</height>";
                    }
                }
                else if (ZCA > 0f)
                {
                    DefaultClearence_CClampRV = "<height>" + Math.Round(ZCA, 0) + "</height>";
                }
                else
                {
                    DefaultClearence_CClampRV = "<height>blank_collcheck_closed_max_mach+4</height>";
                }
            }

            return DefaultClearence_CClampRV;
        }

        /// <summary>
        /// Returns null for every Typ except 14 and 18. For those two it returns the element that
        /// holds the orientation until blank_collcheck_max_mach+100.
        /// </summary>
        private static string KeepOrientation(short Typ)
        {
            string KeepOrientationRV = null;

            switch (Typ)
            {
                case 14:
                case 18:
                    if (Typ == 0)
                    {
                        KeepOrientationRV = "<keep_orientation_until>blank_max_mach+100</keep_orientation_until>";
                    }
                    else
                    {
                        KeepOrientationRV = "<keep_orientation_until>blank_collcheck_max_mach+100</keep_orientation_until>";
                    }

                    break;
            }

            return KeepOrientationRV;
        }

        /// <summary>
        /// An explicit value in the block is returned unchanged, with no doubling or floor.
        /// X_CutTol is read when ForGoughe is 0 and X_GougheTol otherwise. Default values are
        /// computed only when that field is DBNull, null or blank.
        /// </summary>
        private static float GetCutTolerance(ref FB fB, byte ForGoughe = 0)
        {
            bool isSet = false;
            float TolRV = 0.0F;
            var Typ = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ));

            if (ForGoughe == 0)
            {
                // DBNull and blank values are filtered out before conversion, because
                // Convert.ToSingle throws on DBNull and on an empty string.
                if (!(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutTol) is DBNull) && !string.IsNullOrWhiteSpace(Convert.ToString(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutTol))))
                {
                    // Tolerance ist eingestellt
                    TolRV = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutTol));
                    isSet = true;
                }
            }
            else
            {
                if (!(fB.GetParameter(ParameterAddresses.HK.FbMW.X_GougheTol) is DBNull) && !string.IsNullOrWhiteSpace(Convert.ToString(fB.GetParameter(ParameterAddresses.HK.FbMW.X_GougheTol))))
                {
                    // Tolerance ist eingestellt
                    TolRV = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_GougheTol));
                    isSet = true;
                }
            }

            if (!isSet)
            {
                // Tolerance ist nicht eingestellt, es wird default gesetzt
                TolRV = 0.05f;
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                {
                    if (Typ == 9)
                    {
                        TolRV = 0.02f;
                    }
                    else
                    {
                        TolRV = 0.02f;
                    }
                }
                else if (Typ == 4 || Typ == 5)
                {
                    TolRV = 0.008f;
                }

                // Only a ForGoughe of exactly 1 applies the gouge adjustments. Example: Typ 4 on a
                // milling material gives 0.008, doubled to 0.016 and raised to the 0.05 floor.
                // Grinding with Typ 2 is forced to 0.05, and any positive 5-axis release value
                // then overrides everything with 0.03.
                if (ForGoughe == 1)
                {
                    TolRV *= 2.0F;
                    if (TolRV < 0.05)
                    {
                        TolRV = 0.05f;
                    }

                    if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                    {
                        if (Typ == 2)
                        {
                            TolRV = 0.05f;
                        }
                    }

                    double Rel;
                    // When the release value does not parse as a number, the tolerance is left as
                    // already computed.
                    if (double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease).ToString(), out Rel))
                    {
                        if (Rel > 0)
                        {
                            TolRV = 0.03f;
                        }
                    }
                }
            }

            return TolRV;
        }

        /// <summary>
        /// Writes the XML declaration, the units line and the machine-definition line, and leaves
        /// the script element open for the elements written afterwards. The post-process name is
        /// used twice, as the folder and as the file name, so a name P gives ..\Machines\P\P.xml.
        /// </summary>
        public static void CreateHeader(StreamWriter writer)
        {
            // Character 34 is the double quote, so the version attribute comes out quoted.
            writer.WriteLine("<?xml version=" + Convert.ToChar(34) + "1.0" + Convert.ToChar(34) + "?>");
            writer.WriteLine("<!-- edited with XMLSpy v2009 sp1 (http://www.altova.com) by jdoe (SAMPLECORP) -->");
            writer.WriteLine("<script>");
            short i = 1;
            writer.WriteLine(AddTab(i) + "<units>metric</units>");
            writer.WriteLine(AddTab(1) + "<machdef>..\\Machines\\" + EngineSets.GetPostProcessName() + "\\" + EngineSets.GetPostProcessName() + ".xml</machdef>");
        }

        public static string AddTab(short Num)
        {
            // Character 9 is the tab, so Num gives the nesting depth in tabs. For example, 2
            // produces two tabs, and a negative Num makes the string constructor throw.
            return new string(Convert.ToChar(9), Num);
        }

        /// <summary>
        /// Maps tool type 1 to Sphere, 0 to End and 2 to Bullnose; every other value, such as 3,
        /// maps to Slot.
        /// </summary>
        private static string GetToolTypTextMW(short Typ)
        {
            string GetToolTypTextMWRV = null;
            if (Typ == 1)
            {
                GetToolTypTextMWRV = "Sphere";
            }
            else if (Typ == 0)
            {
                GetToolTypTextMWRV = "End";  // benutze end
            }
            else if (Typ == 2)
            {
                GetToolTypTextMWRV = "Bullnose";
            }
            else
            {
                GetToolTypTextMWRV = "Slot";
            }

            return GetToolTypTextMWRV;
        }

        /// <summary>
        /// Null and empty input are rejected before parsing. float.TryParse here uses the current
        /// culture, so whether "1,5" counts as a number depends on the machine's regional settings.
        /// </summary>
        private static bool IsNumber(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj.ToString() == "")
            {
                return false;
            }

            return float.TryParse(obj.ToString(), out var dummy);
        }

        /// <summary>
        /// Commas become dots before parsing with the invariant culture, and the value is rounded
        /// to three decimals and printed invariantly. For example, "1,23456" becomes "1.235" and
        /// 2.5 stays "2.5".
        /// </summary>
        public static string SetDecPunkt(object Expression)
        {
            if (double.TryParse(Expression.ToString().Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,  out var rounder))
            {
                {
                    Expression = (Convert.ToDouble(Math.Round((double)rounder, 3))).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            // The second Replace only matters for input that did not parse, which is returned as
            // its own text with its commas changed to dots.
            return Expression.ToString().Replace(",", ".");
        }

        /// <summary>
        /// Maps a block type number to a strategy name, so several types share one name, for
        /// example 0, 4, 6, 8 and 30 all map to Rough. Types with no case, such as 11, 16 to 27, 29
        /// and anything above 30, return null.
        /// </summary>
        private static string GetMwFbName(short FBindex)
        {
            string GetMwFbNameRV = null;
            switch (FBindex)
            {
                case 0:
                    GetMwFbNameRV = "Rough";
                    break;
                case 1:
                    GetMwFbNameRV = "restrough";
                    break;
                case 2:
                    GetMwFbNameRV = "ConstantCusp";
                    break;
                case 3:
                    GetMwFbNameRV = "Projectcurves";
                    break;
                case 4:
                    GetMwFbNameRV = "Rough";
                    break;
                case 5:
                    GetMwFbNameRV = "ConstantCusp";
                    break;
                case 6:
                    GetMwFbNameRV = "Rough";
                    break;
                case 7:
                    GetMwFbNameRV = "ConstantCusp";
                    break;
                case 8:
                    GetMwFbNameRV = "Rough";
                    break;
                case 9:
                    GetMwFbNameRV = "Parallelcuts";
                    break;
                case 10:
                    GetMwFbNameRV = "Projectcurves";
                    break;
                case 12:
                    GetMwFbNameRV = "Projectcurves";
                    break;
                case 13:
                    GetMwFbNameRV = "helical";
                    break;
                case 14:
                    GetMwFbNameRV = "zlevel";
                    break;
                case 15:
                    GetMwFbNameRV = "Projectcurves";
                    break;
                case 28:
                    GetMwFbNameRV = "ConstantCusp";
                    break;
                case 30:
                    GetMwFbNameRV = "Rough";
                    break;
            }

            return GetMwFbNameRV;
        }
    }
}
