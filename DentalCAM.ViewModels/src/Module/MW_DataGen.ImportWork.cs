/*
 * Turns triangle meshes into milling data and builds helper geometry for the module. An STL
 * triangle list is read and rasterized into an offset grid of per-cell values. Blank geometry is
 * built as triangle fans or strips and written to STL. Extra STL names are chosen per machine
 * series, blank and material. ImportWorkMW stores the lower surface in Side[1] with its Z negated
 * for most cells, which is why TrimStegWork negates Side[1].Z again before comparing. GetSVList
 * returns a name array whose slot 0 stays unset, and GenSV walks it from index 1, optimizing each
 * listed mesh from the application's SV folder into InDir.
 */
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using MeldeRix;
using System;
using System.Collections.Generic;
using ObdaRa;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {
        /// <summary>
        /// Reads the STL in FileName and sizes a new grid to the triangles' XY extent widened by a
        /// tool margin. It rasterizes every triangle into that grid and hands the grid back through
        /// GD; W is only read to get the shaft value. Every path that completes returns 1, so the
        /// return value does not tell an empty mesh apart from a full one.
        /// </summary>
        public static Byte ImportWorkMW(ref Work W, ref Utils.OffsetArray<Mill.GridValue> GD, string FileName = "")
        {
            tdFe[] D = default;
            // MW_GS is the grid step: world coordinates are divided by it and rounded to give grid
            // indices, so 0.05 gives 20 cells per unit. MinZ collects the largest Point1Z seen,
            // because its test in the loop below is greater-than.
            float XMax = 0, YMax = 0, MinZ = 0, XMin = 0, YMin = 0, ZMin = 0, MW_GS = (float)0.05;
            // The margin added on every XY side of the part is the shaft value from FP.MWwvShaft
            // plus 4.5, so the grid extends that far beyond the triangles.
            float MillR = FP.MWwvShaft(ref W, null) + (float)4.5;
            MeldeRix.ColoredMeshf M;
            // ReadSTL fills D with the triangles; both loops below start at index 1, so slot 0 of
            // D is never read.
            ReadSTL(FileName, out D, out M, false);

            // Bounds come from Point1 of each triangle only; Point2 and Point3 are not checked.
            // The i == 1 test seeds every bound from the first triangle. If D has one element or
            // fewer, all bounds stay 0 and the grid covers only the margin around the origin.
            for (int i = 1; i < D.Length; i++)
            {
                if ((i == 1 || D[i].Point1X < XMin)) XMin = D[i].Point1X;
                if ((i == 1 || D[i].Point1Y < YMin)) YMin = D[i].Point1Y;
                if ((i == 1 || D[i].Point1Z < ZMin)) ZMin = D[i].Point1Z;
                if ((i == 1 || D[i].Point1X > XMax)) XMax = D[i].Point1X;
                if ((i == 1 || D[i].Point1Y > YMax)) YMax = D[i].Point1Y;
                // This bound takes the maximum Z, and it is used further down as the symmetric
                // display range -MinZ..MinZ.
                if ((i == 1 || D[i].Point1Z > MinZ)) MinZ = D[i].Point1Z;
            }
            XMax = XMax + MillR;
            YMax = YMax + MillR;
            XMin = XMin - MillR;
            YMin = YMin - MillR;

            // Example: an XMin of -10.2 after the margin gives -10.2 / 0.05 = -204, and an XMax of
            // 12.03 gives round(240.6) = 241, so columns run -204..241. Math.Round uses banker's
            // rounding by default, so an exact half goes to the even index.
            int iXMin = (int)Math.Round(XMin / MW_GS);
            int iYMin = (int)Math.Round(YMin / MW_GS);
            int iXMax = (int)Math.Round(XMax / MW_GS);
            int iYMax = (int)Math.Round(YMax / MW_GS);
            // A new grid is allocated on each call, replacing whatever GD referred to before.
            GD = new Utils.OffsetArray<Mill.GridValue>(iXMin, iXMax, iYMin, iYMax);

            for (int i = 1; i < D.Length; i++)
            {
                // Each triangle is written into the grid with step MW_GS; the other arguments are
                // the constants 1, 0 and false for every triangle.
                Mill.SetDfeInGrid(ref D[i], ref GD, MW_GS, 1, 0, false);
            }
            // This first display always runs, with a fixed -10..10 range, and it comes before
            // CalcNV. The second display runs only when the calculation monitor or VisuAx4 is
            // switched on.
            CalcMonitor.ShowGrid(ref GD, -10f, 10f);
            // CalcNV runs once for side index 0 and once for side index 1, with the same grid
            // step.
            FBC.CalcNV(ref GD, 0, MW_GS);
            FBC.CalcNV(ref GD, 1, MW_GS);
            if (Mill.mGS.CalcMonitor == 1 || VisuAx4.Visu == 1)
                CalcMonitor.ShowGrid(ref GD, MinZ * -1, MinZ);

            // Cells whose Side[0].Style is 2 keep the sign of Side[1].Z; in all other cells it is
            // negated. TrimStegWork relies on this negated value when it tests a bar point against
            // the lower surface.
            for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
                {
                    if (GD[i, j].Side[0].Style != 2)
                    {
                        GD[i, j].Side[1].Z = GD[i, j].Side[1].Z * -1;
                    }
                }
            }
            return 1;
        }
        /// <summary>
        /// Fetches the name list for the current blank with For3Dworld 0. It then passes each name
        /// from index 1 to MW_MeshOptimation.OptiMesh, with the source in the application folder's
        /// SV subfolder, the target under the same name in InDir, plus 0.25 and the user data mwD
        /// path. An exception stops the remaining files and is only traced, not rethrown to the
        /// caller.
        /// </summary>
        private static void GenSV(ref Work W)
        {
            string[] A = null;

            try
            {
                // A For3Dworld of 0 selects PC_Col.stl and the SV_PC_SR variants in the PC
                // material branch of GetSVList.
                MW_DataGen.GetSVList(ref A, 0, Nesting.GetBlank());
                for (short i = 1; i < A.Length; i++)
                {
                    MW_MeshOptimation.OptiMesh(ApplicationInfo.GetDentalCAMPath() + "\\SV\\" + A[i], MW_DataGen.InDir + A[i], 0.25f, ApplicationInfo.UserDataPath + "\\mwD", false);
                }
            }
            catch (Exception x)
            {
                ExceptionHandler.TraceException(x);
            }
        }
        /// <summary>
        /// Gibt einen String-Array zurück, mit dem Namen
        /// der Dateien, die eingelesen werden müssen.
        /// </summary>
        public static void GetSVList(ref string[] STLname, Byte For3Dworld, Blank blank)
        {
            // Only shape 0 of the blank drives the selection: its material ID, its blank ID and,
            // in one branch, its height. Convert.ToInt16 throws if the blank ID does not fit in a
            // short.
            Blank.Shape shape = blank.GetShape(0);
            Int32 material_id = shape.MaterialID;
            short bidx = Convert.ToInt16(shape.BlankID);
            // Apart from the sidx < 2 test and the sidx 8/23 and 14/24/28 sub-cases, every branch
            // is chosen by EngineSets.GetEngineTyp(sidx) and not by sidx itself.
            short sidx = OEM.Instance.GetSeriesIndex(blank.MachineType);
            // No branch fills slot 0, so real names start at index 1. Every append grows the array
            // by one with Array.Resize and writes the new last slot.
            STLname = new string[1];
            // A series index below 2 gets no base file and keeps only the unset slot 0, unless a
            // material group below appends a name.
            if (sidx < 2) //250i
            {
                STLname = new string[1];
            }
            else if (EngineSets.GetEngineTyp(sidx) == 1) //340er Serie
            {
                STLname = new string[2];
                STLname[1] = "SV1.stl";
            }
            else if (EngineSets.GetEngineTyp(sidx) == 2) //320/420/480er Serie
            {
                // Example: a series index 8 that reaches this branch, with bidx 150, gives [unset,
                // SV2.stl, SVB1.stl]. A material ID of 31 then appends SV2_1000.stl in the
                // material section, for four slots in all.
                STLname = new string[2];
                if (sidx == 8 || sidx == 23) //320 S und 320Mi
                {
                    STLname[1] = "SV2.stl";
                    // Blank IDs 100 to 199, together with material IDs 70, 80, 98 and 102, form
                    // the group that adds or selects the SVB variants. Similar tests recur in
                    // other branches with small differences in bounds and IDs.
                    if ((bidx >= 100 && bidx < 200) || material_id == 70 || material_id == 80 || material_id == 98 || material_id == 102)
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SVB1.stl";
                    }

                }
                else //320 (alt), 420 u. 480er
                {
                    // In this sub-branch slot 1 takes either SVB2.stl or SV2R.stl, and nothing is
                    // appended for the group.
                    if ((bidx >= 100 && bidx < 200) || material_id == 70 || material_id == 80 || material_id == 98 || material_id == 102)
                    {
                        STLname[1] = "SVB2.stl";
                    }
                    else
                    {
                        STLname[1] = "SV2R.stl";
                    }
                }
                // Blank ID 5003 appends SV2_5003.stl whichever of the two sub-branches above ran.
                if ((bidx == 5003))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_5003.stl";
                }
            }
            else if (EngineSets.GetEngineTyp(sidx) == 3) //430er Serie
            {
                STLname = new string[2];
                STLname[1] = "SV3.stl";
            }
            else if (EngineSets.GetEngineTyp(sidx) == 4) //420er Serie
            {
                STLname = new string[2];
                STLname[1] = "SV4p.stl";
                double aiditeHolder;
                // The holder setting is parsed as a double. A null or non-numeric value makes
                // TryParse fail, so SV4p.stl stays in slot 1; only a value of exactly 1 switches
                // to SV4_H.stl.
                if (double.TryParse(GlobalV.S[(int)HK.Set.Aiditehalter].GetVal()?.ToString(), out aiditeHolder) && aiditeHolder == 1)
                {
                    STLname[1] = "SV4_H.stl";
                }
                // SV2_5003.stl is appended before the SVB1.stl test, so if both apply, that order
                // holds in the list.
                if ((bidx == 5003))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_5003.stl";
                }
                // In this branch the group test does not include material 80.
                if ((bidx >= 100 && bidx < 200) || material_id == 70 || material_id == 98 || material_id == 102)
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SVB1.stl";
                }
            }
            else if (EngineSets.GetEngineTyp(sidx) == 5) //440 u 640er + Compact
            {
                STLname = new string[2];

                // Series indices 14, 24 and 28 get SV5.stl plus possible extras. Material 189 is
                // tested first, so such blanks get SV5_1004.stl and never SVB5.stl. Any other
                // index of this engine type gets only SV5_SK-V1.stl.
                switch (sidx)
                {
                    case 14:
                    case 24:
                    case 28:         //490er Serie
                        STLname[1] = "SV5.stl";
                        if (material_id == 189)
                        {
                            Array.Resize(ref STLname, STLname.Length + 1);
                            STLname[STLname.Length - 1] = "SV5_1004.stl";
                        }
                        else if ((bidx >= 100 && bidx < 200) || material_id == 70 || material_id == 80 || material_id == 98 || material_id == 102)
                        {
                            Array.Resize(ref STLname, STLname.Length + 1);
                            STLname[STLname.Length - 1] = "SVB5.stl";
                        }
                        break;
                    default:
                        STLname[1] = "SV5_SK-V1.stl";
                        break;
                }
            }
            else if ((EngineSets.GetEngineTyp(sidx) == 6) || (EngineSets.GetEngineTyp(sidx) == 8)) //640er(alt)+680er
            {
                STLname = new string[2];
                STLname[1] = "SV6_A.stl";
                // Material 48 gets only SV6_A.stl. Any other material appends exactly one more
                // name: SV6_M.stl when Material.MaterialMandrelTyp reports CerecWithPlate, SV6.stl
                // otherwise.
                if (material_id != 48)
                {
                    if (Material.MaterialMandrelTyp(material_id) == CAMBlockMandrelType.CerecWithPlate)
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV6_M.stl";
                    }
                    else
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV6.stl";
                    }
                }
            }
            else if (EngineSets.GetEngineTyp(sidx) == 7) //740i
            {
                STLname = new string[2];
                STLname[1] = "SV7.stl";
                // Here the lower blank-ID bound is strict, so blank ID 100 itself does not add
                // SVB7.stl, and only material 70 joins the group.
                if ((bidx > 100 && bidx < 200) || material_id == 70)
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SVB7.stl";
                }
            }
            else if (EngineSets.GetEngineTyp(sidx) == 9) //380i/L/335i
            {
                STLname = new string[2];
                STLname[1] = "SV9.stl";
                if (Convert.ToDouble(GlobalV.S[(int)HK.Set.Aiditehalter].GetVal()) == 1)
                {
                    STLname[1] = "SV9A.stl";
                }
                if ((bidx > 100 && bidx < 200) || (material_id == 70 || material_id == 80 || material_id == 98 || material_id == 102))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SVB9.stl";
                }
            }
            else if (EngineSets.GetEngineTyp(sidx) == 10) //510i
            {
                STLname = new string[2];
                STLname[1] = "SV10_A.stl";
                // Same layout as the engine type 6/8 branch, with SV10 names and the same material
                // 48 exception.
                if (material_id != 48)
                {
                    if (Material.MaterialMandrelTyp(material_id) == CAMBlockMandrelType.CerecWithPlate)
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV10_M.stl";
                    }
                    else
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV10.stl";
                    }
                }
            }

            // The material groups below form one if/else chain, so at most one group contributes.
            // It runs after the series branch, and most groups test the engine type again to pick
            // a name.
            if (material_id == 23 || (material_id >= 338 && material_id <= 341)) //PC
            {
                if ((bidx == 300))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV_PC_H.stl";
                }
                else if ((bidx == 301))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV_PC_F.stl";
                }
                else if ((bidx == 302))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV_PCMT_H.stl";
                }
                else if ((bidx == 303))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV_PCMT_F.stl";
                }
                // With For3Dworld 0, slot 1 is overwritten with PC_Col.stl, which replaces the
                // series base name, and an SR file is appended. Blank IDs 300 and 302 take the H
                // variant, 301 and 303 the F variant. Example: bidx 301 on a two-slot base list
                // ends as [unset, PC_Col.stl, SV_PC_F.stl, SV_PC_SR_F.stl].
                if (For3Dworld == 0)
                {
                    STLname[1] = "PC_Col.stl";
                    if ((bidx == 300))
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV_PC_SR_H.stl";
                    }
                    else if ((bidx == 301))
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV_PC_SR_F.stl";
                    }
                    else if ((bidx == 302))
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV_PC_SR_H.stl";
                    }
                    else if ((bidx == 303))
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV_PC_SR_F.stl";
                    }
                }
            }
            else if (material_id == 31 || material_id == 48 || material_id == 64 || material_id == 103)
            {
                // Engine types 2 and 4 share SV2_1000.stl; engine types not listed in this group
                // append nothing.
                if ((EngineSets.GetEngineTyp(sidx) == 2 || EngineSets.GetEngineTyp(sidx) == 4))                                                 //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_1000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_1000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                                  //440 u 640er + Compact
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV5_1000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 6 || EngineSets.GetEngineTyp(sidx) == 8))                                            //640ers+680er
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV6_1000.stl";
                }
            }
            else if (material_id == 319)
            {
                if ((EngineSets.GetEngineTyp(sidx) == 2))                                                                                       //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_9000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_9000.stl";
                }
            }
            else if (material_id == 172)//CEREC Shade It
            {
                // Engine types 2 and 4 are ruled out first, so only types 3 and 5 append a file
                // for this material.
                if (!(EngineSets.GetEngineTyp(sidx) == 2 || EngineSets.GetEngineTyp(sidx) == 4))                                                  //320/420/480er Serie
                {
                    if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                   //430er Serie
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV3_1003.stl";
                    }
                    else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                              //440 u 640er + Compact
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV5_1003.stl";
                    }
                }
            }
            else if (material_id == 58)//CEREC Blocs PC
            {
                if ((EngineSets.GetEngineTyp(sidx) == 2))                                                                                       //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_1005.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_1005.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 4))                                                                                  //430er Serie
                {
                    // Engine type 4 receives the same SV3_1005.stl as type 3.
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_1005.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                                  //440 u 640er + Compact
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV5_1005.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 6 || EngineSets.GetEngineTyp(sidx) == 8))                                            //640er(alt)+680er
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV6_1005.stl";
                }
            }
            else if (material_id == 189)//CAMBlock Go2Forge
            {
                if (EngineSets.GetEngineTyp(sidx) == 3)                                                          //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_1004.stl";
                }
                else if (EngineSets.GetEngineTyp(sidx) == 6 || EngineSets.GetEngineTyp(sidx) == 8)               //640er(alt)+680er
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV6_1004.stl";
                }
            }
            else if (material_id == 69)//CEREC Blocs CoCo
            {
                if ((EngineSets.GetEngineTyp(sidx) == 2 || EngineSets.GetEngineTyp(sidx) == 4))                                                 //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_1000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_4000.stl";
                }
            }
            else if (material_id == 51)//CEREC Blocs IS
            {
                if ((EngineSets.GetEngineTyp(sidx) == 2))                                                                                       //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    // A For3Dworld of 1 selects the series-specific file; any other value selects
                    // SV2_1002_C.stl, which engine type 5 also uses.
                    if (For3Dworld == 1)
                    {
                        STLname[STLname.Length - 1] = "SV2_1002.stl";
                    }
                    else
                    {
                        STLname[STLname.Length - 1] = "SV2_1002_C.stl";
                    }
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                                  //440 u 640er + Compact
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    if (For3Dworld == 1)
                    {
                        STLname[STLname.Length - 1] = "SV5_1002.stl";
                    }
                    else
                    {
                        STLname[STLname.Length - 1] = "SV2_1002_C.stl";
                    }
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_1002.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 6 || EngineSets.GetEngineTyp(sidx) == 8))                                            //640er+680er
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV6_1002.stl";
                }
            }
            else if (material_id == 261)//CEREC Xpress
            {
                if ((EngineSets.GetEngineTyp(sidx) == 2))                                                                                       //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    // In the engine type 2 case both For3Dworld values give the same name; only
                    // the engine type 5 case depends on For3Dworld.
                    if (For3Dworld == 1)
                    {
                        STLname[STLname.Length - 1] = "SV2_1002_E.stl";
                    }
                    else
                    {
                        STLname[STLname.Length - 1] = "SV2_1002_E.stl";
                    }
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                                  //440 u 640er + Compact
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    if (For3Dworld == 1)
                    {
                        STLname[STLname.Length - 1] = "SV5_1002_E.stl";
                    }
                    else
                    {
                        STLname[STLname.Length - 1] = "SV2_1002_E.stl";
                    }
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_1002_E.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 6 || EngineSets.GetEngineTyp(sidx) == 8))                                            //640er+680er
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV6_1002_E.stl";
                }
            }
            else if (material_id == 84 || material_id == 96)//dents.HD-Ceramics
            {
                if ((EngineSets.GetEngineTyp(sidx) == 2 || EngineSets.GetEngineTyp(sidx) == 4))                                                 //320/420/480er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV2_6000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_6000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 6))                                                                                  //640er(alt)
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV6_6000.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                                  //440 u 640er + Compact
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV5_6000.stl";
                }
            }
            else if (material_id == 89)//Frialit HYBRIC
            {
                if (!((EngineSets.GetEngineTyp(sidx) == 2 || EngineSets.GetEngineTyp(sidx) == 4)))                                              //320/420/480er Serie
                {
                    if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                   //430er Serie
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV3_7000.stl";
                    }
                }
            }
            else if (material_id == 139)//CEREC Shade_Bloc
            {
                if (!((EngineSets.GetEngineTyp(sidx) == 2 || EngineSets.GetEngineTyp(sidx) == 4)))                                              //320/420/480er Serie
                {
                    if (((EngineSets.GetEngineTyp(sidx) == 3)))                                                                                 //430er Serie
                    {
                        Array.Resize(ref STLname, STLname.Length + 1);
                        STLname[STLname.Length - 1] = "SV3_1003.stl";
                    }
                }
            }
            else if (material_id == 226)//Celtra Duo
            {
                if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                   //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV3_8000.stl";
                }
            }
            else if (material_id == 254 || (material_id >= 342 && material_id <= 349))//ZIRCONIA
            {
                // The blank height is joined into the name as text. For example, blank ID 401 with
                // a height that prints as 14 gives SV0_401_D16_H14.stl. Blank IDs other than 401
                // and 402 append nothing.
                if ((bidx == 401))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV0_401_D16_H" + shape.BlankHeight + ".stl";
                }
                else if ((bidx == 402))
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SV0_402_D20_H" + shape.BlankHeight + ".stl";
                }
            }
            else if (material_id == 262)//Celasun Bloc
            {
                // For engine types 2 and 5 the name replaces the current last entry instead of
                // being appended, so whatever the series branch put last is dropped. Types 3, 6
                // and 10 append as the other groups do.
                if ((EngineSets.GetEngineTyp(sidx) == 2))                                                                                       //320er Serie
                {
                    STLname[STLname.Length - 1] = "SVBI2.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 3))                                                                                  //430er Serie
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SVBI3.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 5))                                                                                  //440/640er
                {
                    STLname[STLname.Length - 1] = "SVBI5.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 6))                                                                                  //640er alt
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SVBI6.stl";
                }
                else if ((EngineSets.GetEngineTyp(sidx) == 10))                                                                                 //510i
                {
                    Array.Resize(ref STLname, STLname.Length + 1);
                    STLname[STLname.Length - 1] = "SVBI10.stl";
                }
            }
        }
        /// <summary>
        /// Deletes Blank.stl in InDir, then writes new blank geometry there and returns half the
        /// height or diameter through Zmat. With D of 0 it builds two flat discs of radius 55 as
        /// triangle fans. Otherwise it builds the side surface of a cylinder of diameter D lying
        /// along X.
        /// </summary>
        private static void GenBlank(ref float Zmat, float D, float L)
        {
            float x1, y1, y2, z1;
            tdFe M = new tdFe();
            string STL = new string(' ', 80);
            float sPoint3X = 0, sPoint3Y = 0, sPoint3Z = 0;
            tdFe M1 = new tdFe();
            // Mx[0] and Mx[1] collect the two triangle sets; each set is passed to WriteSTL with
            // the same path, one after the other.
            List<List<tdFe>> Mx = new List<List<tdFe>>();
            for (int i = 0; i < 2; i++)
            {
                Mx.Add(new List<tdFe>());
            }

            if ((D == 0))
            {
                // LH is the blank height plus the material tolerance on both faces; for example, a
                // height of 20 with tolerance 0.5 gives LH 21 and Zmat 10.5.
                float LH = Nesting.GetHeight() + FP.GetGeneralParameters(HK.FbGeneralMW.MaterialTolerance) * 2;
                Zmat = LH / 2;
                Transfer.KillFile(MW_DataGen.InDir + "Blank.stl");
                float R = 55;
                // The top disc M sits at +LH/2 and the bottom disc M1 at -LH/2. Both are shifted
                // by the Z offset for the current material and height.
                M.Point1Z = LH / 2 + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                M.Point2Z = LH / 2 + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                M.Point3Z = LH / 2 + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                M1.Point1Z = LH / -2 + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                M1.Point2Z = LH / -2 + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                M1.Point3Z = LH / -2 + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                M.Point1X = 0;
                M.Point1Y = 0;
                M1.Point1X = 0;
                M1.Point1Y = 0;
                // i runs 0..180 and the angle is i*2 degrees, so 181 rim points close the full
                // circle and 180 triangles are made. i = 0 only seeds the previous point. Each
                // triangle is the centre, the current rim point and the previous rim point.
                for (short i = 0; i <= 180; i++)
                {
                    x1 = (float)(R * Math.Sin(i * 2 * Calc.Pi() / 180));
                    y1 = (float)(R * Math.Cos(i * 2 * Calc.Pi() / 180));
                    if ((i > 0))
                    {
                        M.Point2X = x1;
                        M.Point2Y = y1;
                        M.Point3X = sPoint3X;
                        M.Point3Y = sPoint3Y;
                        M1.Point2X = x1;
                        M1.Point2Y = y1;
                        M1.Point3X = sPoint3X;
                        M1.Point3Y = sPoint3Y;
                        Mx[0].Add(M);
                        Mx[1].Add(M1);
                    }

                    sPoint3X = x1;
                    sPoint3Y = y1;
                }
                MW_DataGen.WriteSTL(MW_DataGen.InDir + "Blank.stl", tdFeUtils.ToMesh(Mx[0], false));
                MW_DataGen.WriteSTL(MW_DataGen.InDir + "Blank.stl", tdFeUtils.ToMesh(Mx[1], false));
            }
            else
            {
                // Here Zmat and R are both the radius; for example, D of 10 gives 5 for each.
                Zmat = D / 2;
                Transfer.KillFile(MW_DataGen.InDir + "Blank.stl");
                float R = D / 2;
                // The strip runs in X from -4 to L + 1, reaching 4 before the start and 1 past L;
                // no end caps are built.
                M.Point1X = -4;
                M.Point2X = -4;
                M.Point3X = L + 1;
                M1.Point1X = L + 1;
                M1.Point2X = -4;
                M1.Point3X = L + 1;
                // For each 2 degree step, M and M1 form the two triangles of one rectangle between
                // the previous and current rim points. M uses the previous point at both X ends
                // and the current point at -4. M1 uses the current point at both ends and the
                // previous point at L + 1.
                for (short i = 0; i <= 180; i++)
                {
                    y2 = (float)(R * Math.Sin(i * 2 * Calc.Pi() / 180));
                    z1 = (float)(R * Math.Cos(i * 2 * Calc.Pi() / 180));
                    if ((i > 0))
                    {
                        M.Point1Y = sPoint3Y;
                        M.Point1Z = sPoint3Z;
                        M.Point2Y = y2;
                        M.Point2Z = z1;
                        M.Point3Y = sPoint3Y;
                        M.Point3Z = sPoint3Z;
                        M1.Point1Y = y2;
                        M1.Point1Z = z1;
                        M1.Point2Y = y2;
                        M1.Point2Z = z1;
                        M1.Point3Y = sPoint3Y;
                        M1.Point3Z = sPoint3Z;
                        Mx[0].Add(M);
                        Mx[1].Add(M1);
                    }

                    sPoint3Y = y2;
                    sPoint3Z = z1;
                }
                MW_DataGen.WriteSTL(MW_DataGen.InDir + "Blank.stl", tdFeUtils.ToMesh(Mx[0], false));
                MW_DataGen.WriteSTL(MW_DataGen.InDir + "Blank.stl", tdFeUtils.ToMesh(Mx[1], false));
            }
        }

        /// <summary>
        /// Appends a flat fan of 180 triangles to D, centred at (X, Y) at height Z with radius R.
        /// Each triangle has Color SI and an upward normal. Point3 is the centre, and Point1 and
        /// Point2 are rim points 2 degrees apart, starting on the +Y side. Example: for R 2 the
        /// first triangle has Point1 (X, Y+2) and Point2 about (X+0.0698, Y+1.9988).
        /// </summary>
        private static void GenBarRemoveCurve(ref tdFe[] D, short SI, float X, float Y, float Z, float R)
        {
            // j starts at the old length, so the new triangles fill exactly the 180 slots that the
            // resize adds.
            short j = (short)D.Length;
            Array.Resize(ref D, D.Length + 180);
            for (short i = 1; i <= 180; i++)
            {
                D[j].Color = SI;
                D[j].Point3X = X;
                D[j].Point3Y = Y;
                D[j].Point3Z = Z;
                D[j].Point2Z = Z;
                D[j].Point1Z = Z;
                D[j].NormalZ = 1;
                D[j].Point1X = (float)(X + Math.Sin((i - 1) * Calc.Pi() / 90) * R);
                D[j].Point1Y = (float)(Y + Math.Cos((i - 1) * Calc.Pi() / 90) * R);
                D[j].Point2X = (float)(X + Math.Sin(i * Calc.Pi() / 90) * R);
                D[j].Point2Y = (float)(Y + Math.Cos(i * Calc.Pi() / 90) * R);
                j = (short)(j + 1);
            }
        }

        /// <summary>
        /// Marks each cell reached by the tool-area offsets in TA, from index 1, around grid cell
        /// (Xk, Yk) as bar, storing Z0Bar there. TA[i].dX and dY are grid-index offsets, not world
        /// distances. The centre is drawn in red before and after.
        /// </summary>
        private static void MarkAsSteg(int Xk, int Yk, ref Utils.OffsetArray<Mill.GridValue> GD, ref ToolCalc.ToolAreaSet[] TA, float Z0Bar)
        {

            CalcMonitor.PrintPoint(0, Xk, Yk, 255, 0, 0, 4);
            for (int i = 1; i < TA.Length; i++)
            {
                MarkBarPoint(ref GD, Xk + TA[i].dX, Yk + TA[i].dY, Z0Bar);
            }
            CalcMonitor.PrintPoint(0, Xk, Yk, 255, 0, 0, 4);
        }
        /// <summary>
        /// Writes the bar flag and height into one grid cell and draws that cell in light red.
        /// </summary>
        private static void MarkBarPoint(ref Utils.OffsetArray<Mill.GridValue> GD, int X, int Y, float Z0)
        {

            // Any exception for this cell is traced and swallowed, so the loop in MarkAsSteg goes
            // on with the next offset.
            try
            {
                GD[X, Y].Side[1].Z_Mat = 1;                     // BarLift als Flag, daß es 'nen Steg ist.
                GD[X, Y].Side[0].Z_Mat = Z0;                        // höchster vorkommenden Zmat-Wert 
                CalcMonitor.PrintPoint(0, X, Y, 255, 200, 200, 2);
            }
            catch (Exception s)
            {
                ExceptionHandler.TraceException(s);
            }
        }

        /// <summary>
        /// Sets the color of bar points to -1 once their bar has a point lying inside the material of the grid.
        /// </summary>
        public static void TrimStegWork(ref tdFe[] Bar, ref Utils.OffsetArray<Mill.GridValue> GD, short NumBars)
        {
            // One byte per bar number, with index 0 unused, so bar colors must lie in 1..NumBars
            // or the lookup throws. Once a bar's entry is 1, every later point of that color is
            // set to -1 without a grid test; points seen before the hit keep their color.
            var trimmedSteg = new byte[NumBars + 1];
            for (int i = 1; i < Bar.Length; i++)
            {
                // Points with Color 0 or below, including those already trimmed to -1, are
                // skipped.
                if (Bar[i].Color > 0)
                {
                    if (trimmedSteg[Bar[i].Color] == 1)
                    {
                        Bar[i].Color = -1;
                    }
                    else
                    {
                        // The cell comes from Point1's X and Y divided by MW_GS and rounded, while
                        // the height tested is Point3Z. MW_GS here is not the local of the same
                        // name in ImportWorkMW.
                        int X2 = (int)Math.Round((Bar[i].Point1X / MW_GS));
                        int Y2 = (int)Math.Round((Bar[i].Point1Y / MW_GS));
                        // A point whose cell lies outside the grid, as judged by ToolCalc.InRange
                        // with zero margins, is left unchanged and does not trim its bar.
                        if ((ToolCalc.InRange(ref GD, X2, Y2, 0, 0, 0, 0) == 1))
                        {
                            // A point counts as inside material when the cell has a value, the
                            // upper Side[0].Z lies above Point3Z and the negated Side[1].Z lies
                            // below it. Example: Side[0].Z 3, Side[1].Z 2 and Point3Z 1 give 3 > 1
                            // and -2 < 1, so the bar is trimmed from this point on.
                            if ((GD[X2, Y2].Side[0].HasValue == 1)
                                && GD[X2, Y2].Side[0].Z > Bar[i].Point3Z
                                && GD[X2, Y2].Side[1].Z * -1 < Bar[i].Point3Z)
                            {
                                trimmedSteg[Bar[i].Color] = 1;
                                Bar[i].Color = -1;
                            }
                        }
                    }
                }
            }
        }
    }
}
