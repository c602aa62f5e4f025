/*
 * Writes the text curve files and XML part-definition files that describe one machining step to
 * the CAM engine. GenCurveInFile and GenCurveFileDFstl each open a curve file and write named
 * START_x/END_x blocks of points, such as insertion directions, contours sampled from STL meshes
 * and fixed C-clamp geometry. Each then writes a partdef XML that names that curve file and the
 * STL meshes for stock, coping, collision checks and simulation. GetNumInsertVectors fills the
 * InsertT table that the direction and curve loops of GenCurveInFile walk, GetWVname picks the
 * contour mesh for a step, and SaveInsertionDirection limits direction tilt to the machine's
 * maximum angle before writing. Results also flow back through ref parameters and Mill.mGS fields,
 * such as FirstGo, BindexBlankManipulation and WVrExpandedUsedSide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.IO;
using MeldeRix;
using DentalCAM.ViewModels.Module;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static class MW_Curves
    {
        /// <summary>
        /// One insertion-vector entry: the STL file names for a direction line and its curve, plus
        /// two byte flags that GenCurveInFile tests for 1. Tables of these are 1-based, and slot 0
        /// is left empty.
        /// </summary>
        public struct InsertT
        {
            /// <summary>
            /// File that GetVector reads a direction from. When it is empty, no GetVector call is
            /// made and the previous direction in P0/P1 is reused. GetVector writes the resolved
            /// full path with .stl back into this field.
            /// </summary>
            public string FN_Vector;
            /// <summary>
            /// Curve mesh name relative to GetInDir_MW(). An entry whose file does not exist writes
            /// no C block.
            /// </summary>
            public string FN_Curve;
            /// <summary>
            /// With 1, the curve mesh is split into one C block per run of equal facet Color, and
            /// these blocks are numbered from 1 independently of the entry index.
            /// </summary>
            public byte InternMulticurve;
            /// <summary>
            /// With 1, reading of the curve mesh stops at the first facet whose successor has a
            /// different Color, so only the first color run is written.
            /// </summary>
            public byte EndWhenCChange;
        }

        /// <summary>
        /// Collects one point per fit: the first vertex of facet 1 of Input{WNr}/CavC{i}.stl, for i
        /// from 1 to C_NumFits. P is rebuilt 1-based with slot 0 left at default, so C_NumFits = 3
        /// yields P.Length 4. Any earlier content of P is discarded.
        /// </summary>
        public static void GetCaviPoints(short WNr, ref Work W, ref P3D[] P)
        {
            tdFe[] STLmesh = null;

            P = new P3D[1];
            // The bound is converted again on every pass. A null parameter converts to 0, so the
            // loop is skipped and P keeps only slot 0.
            for (int i = 1; i <= Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)); i++)
            {
                MW_DataGen.ReadSTL(MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + "\\CavC" + i.ToString() + ".stl", out STLmesh, out _, false);
                // Growing the array by one per fit keeps P.Length equal to the fit count plus 1.
                // GenCurveInFile relies on this when it loops ndx from 1 to P.Length - 1.
                Array.Resize<P3D>(ref P, P.Length + 1);
                P[P.Length - 1].X = STLmesh[1].Point1X;
                P[P.Length - 1].Y = STLmesh[1].Point1Y;
                P[P.Length - 1].Z = STLmesh[1].Point1Z;
            }
        }

        /// <summary>
        /// Returns 1 when the material does not use the grinding strategy. Otherwise it returns 0
        /// only for the two named cavity functions on a front-tooth cavity at position PLc, and 1
        /// in every other case.
        /// </summary>
        private static byte AddCurve(ref Work W, ref FB fB, ref Tool Tool, short FBtyp, short PLc) //Ab hier neue Curv für Zirkon ohne NEST
        {
            byte ADDC = 1;

            short N = Nesting.GetMaterialID(-1, true);

            // The early return keeps the default 1, so the name checks below only matter for
            // grinding materials.
            if (Material.MaterialUseGrindingStrategy(N) == false) return ADDC;

            //Stumpf zu RR
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "H26_CAV_180" && W.GetIsFrontToothCavity(PLc) == 1) ADDC = 0;
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "C26_CAV_180" && W.GetIsFrontToothCavity(PLc) == 1) ADDC = 0;
            return ADDC;
        }

        /// <summary>
        /// Writes the curve file and partdef for a stock-trimming step chosen by Index. Both file
        /// names are built through MW_Shell from the negated Index, in the argument position where
        /// GenCurveInFile passes b. Indices below 3 trim against RestBlank{Index-1}, and indices 3
        /// and 4 against SB3_Top{Index-3}. Any other value writes empty contours and no
        /// containment.
        /// </summary>
        public static void GenCurveFileDFstl(ref Work W, short Index, ref byte[] mDo)
        {
            //GenerateCurveFiles

            P3D P1 = default, P2 = default;
            tdFe[] mesh = null;
            string Astr = null;
            string Fstr = null;

            // The index is marked as generated before any file work, so the flag stays set even if
            // writing later throws. mDo must have at least Index + 1 slots.
            mDo[Index] = 1;

            // FileShare.None keeps other openers out while the file is written. The using block
            // disposes the writer even if a ReadSTL call throws.
            using (StreamWriter curvesfile = IOStreamHelper.CreateWriter(MW_DataGen.GetInDir_MW() + MW_Shell.GetCurveFileName((short)(Index * -1), 0, 0), FileShare.None))
            {
                string FN = "HESV";
                // GetVector resolves HESV to GetInDir_MW()+HESV.stl and reads facets 1 and 5. FN
                // is a local variable, so the rewritten path goes nowhere else.
                GetVector(ref FN, ref P1, ref P2);
                SaveInsertionDirection(curvesfile, "I", ref P1, ref P2);

                // A MinCClampPointX value that parses as a float switches the contour to the
                // closed collision mesh, whatever the Index. The parsed number itself is
                // discarded.
                if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float _))
                {
                    MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "blank_collcheck_closed.stl", out mesh, out _, false);
                }
                else if (Index < 3)
                {
                    if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 0)
                        MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WS.stl", out mesh, out _, false);
                    else
                        MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WS.stl", out mesh, out _, false);
                }
                else if (Index < 5)
                {
                    // Indices 3 and 4 take the contour from WSsbHole.stl. For an Index of 5 or
                    // more, mesh stays null, so B01 and X01 are written with no points.
                    MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WSsbHole.stl", out mesh, out _, true);
                }
                Fstr = "";
                // B01 samples the mesh: i runs to Math.Round((Length-1)/2), and only even i are
                // written, each using the facet's second vertex. Example: Length 11 (10 facets)
                // gives bound 5, so facets 2 and 4 are written. Length 6 gives 2.5, which
                // Math.Round rounds to even 2, so only facet 2 is written.
                curvesfile.WriteLine("START_B01");
                if (!(mesh == null))
                {
                    for (int i = 1; i <= Math.Round(((double)(mesh.Length - 1)) / 2.0d); i++)
                    {
                        if (i % 2 == 0)
                        {
                            Astr = MW_DataGen.MWN(mesh[i].Point2X) + " " + MW_DataGen.MWN(mesh[i].Point2Y) + " " + MW_DataGen.MWN(mesh[i].Point2Z);
                            curvesfile.WriteLine(Astr);
                            // Fstr keeps the first point written, so the contour can be closed at
                            // the end.
                            if (string.IsNullOrEmpty(Fstr))
                                Fstr = Astr;
                        }
                    }
                    // Repeats the first point at the end unless the last computed point already
                    // equals it, which closes the loop.
                    if (Astr != Fstr)
                        curvesfile.WriteLine(Fstr);
                }
                curvesfile.WriteLine("END_B01");

                Fstr = "";
                // X01 is filled from the same mesh with the same sampling as B01, so both blocks
                // hold identical points. The partdef gives them different offsets and hole flags.
                curvesfile.WriteLine("START_X01");
                if (!(mesh == null))
                {
                    for (int i = 1; i <= Math.Round(((double)(mesh.Length - 1)) / 2.0d); i++)
                    {
                        if (i % 2 == 0)
                        {
                            Astr = MW_DataGen.MWN(mesh[i].Point2X) + " " + MW_DataGen.MWN(mesh[i].Point2Y) + " " + MW_DataGen.MWN(mesh[i].Point2Z);
                            curvesfile.WriteLine(Astr);
                            if (string.IsNullOrEmpty(Fstr))
                                Fstr = Astr;
                        }
                    }
                    if (Astr != Fstr)
                        curvesfile.WriteLine(Fstr);
                }
                curvesfile.WriteLine("END_X01");
                curvesfile.Close();
            }
            // The partdef names the curve file written above, so that file is complete before this
            // XML is created. FileShare.Write lets other writers open the file while it is open
            // here.
            using (XMLStreamWriter partdef = IOStreamHelper.CreateXMLWriter(File.Open(MW_DataGen.GetInDir_MW() + MW_Shell.GetPartDefFileName((short)(Index * -1), 0, 0), FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
                partdef.WriteLine("<?xml version=\"1.0\"?>");
                partdef.WriteLine("<partdef xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                partdef.WriteLine("<part>");
                // Output options: the post-processor name from EngineSets, with NC output, one
                // file, simulation and slot 1.
                partdef.WriteLine("<out_mode format=\"" + EngineSets.GetPostProcessName() + "\" nc=\"true\" onefile=\"true\" sim=\"true\" slot=\"1\" />");
                partdef.WriteLine("<curve>" + MW_DataGen.GetInDir_MW() + MW_Shell.GetCurveFileName((short)(Index * -1), 0, 0) + "</curve>");
                partdef.WriteLine("<calc_restricted_stock>");
                // Stock-calculation tolerance for this trimming step. GenCurveInFile writes 0.03
                // and 0.15 in its own stock blocks.
                partdef.WriteLine("<tolerance>0.08</tolerance>");
                // The origin stock is Mat_0 for Index 1 and 3, and Mat_1 for every other Index,
                // including 2, 4 and values of 5 or more.
                if (Index == 1 || Index == 3)
                    partdef.WriteLine("<origin_stock>" + MW_DataGen.GetInDir_MW() + "Mat_0.stl</origin_stock>");
                else
                    partdef.WriteLine("<origin_stock>" + MW_DataGen.GetInDir_MW() + "Mat_1.stl</origin_stock>");
                partdef.WriteLine("<project_direction name=\"I\"/>");
                if (Index < 3)
                {
                    // Example: Index 1 trims into RestBlank0.stl and Index 2 into RestBlank1.stl.
                    // This is the same name pattern as the RestBlank{X_Angle} entry that
                    // GenCurveInFile writes.
                    partdef.WriteLine("<trimmed_stock>" + MW_DataGen.GetInDir_MW() + "RestBlank" + (Index - 1).ToString() + ".stl</trimmed_stock>");
                    partdef.WriteLine("<containment>");
                    partdef.WriteLine("<name>B01</name>");
                    // Caldefen discs get a wider outer containment offset (60 instead of 30).
                    if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID(-1, true)) == 1)
                    {
                        partdef.WriteLine("<offset>60</offset>");
                    }
                    else partdef.WriteLine("<offset>30</offset>");
                    // B01 is the outer containment (hole false). X01 below is the inner one, with
                    // hole true and a 0.3 offset.
                    partdef.WriteLine("<hole>false</hole>");
                    partdef.WriteLine("</containment>");
                    partdef.WriteLine("<containment>");
                    partdef.WriteLine("<name>X01</name>");
                    partdef.WriteLine("<offset>0.3</offset>");
                    partdef.WriteLine("<hole>true</hole>");
                    partdef.WriteLine("</containment>");
                }
                else if (Index < 5)
                {
                    // Index 3 uses SB3_Top0.stl and Index 4 uses SB3_Top1.stl. A single B01
                    // containment with a negative offset follows.
                    partdef.WriteLine("<trimmed_stock>" + MW_DataGen.GetInDir_MW() + "SB3_Top" + (Index - 3).ToString() + ".stl</trimmed_stock>");
                    partdef.WriteLine("<containment>");
                    partdef.WriteLine("<name>B01</name>");
                    partdef.WriteLine("<offset>-0.2</offset>");
                    partdef.WriteLine("<hole>false</hole>");
                    partdef.WriteLine("</containment>");
                }
                // For Index 5 and above, the stock block has an origin and a direction but neither
                // trimmed stock nor containment.
                partdef.WriteLine("</calc_restricted_stock>");
                partdef.WriteLine("</part>");
                partdef.WriteLine("</partdef>");
                partdef.Close();
            }
        }

        /// <summary>
        /// Writes the curve file and partdef for machining step b of work WNr. It first derives
        /// flags from the function name and type, then writes insertion directions from
        /// GetNumInsertVectors, type-specific blocks (OBH, D01, C-clamp), the LC, B01 and BC01
        /// contours, the per-vector C curves and the sinter blocks. Last, it writes the partdef
        /// that references that curve file. FirstGo may be reset here and
        /// Mill.mGS.BindexBlankManipulation may be set, so the caller sees both changes.
        /// </summary>
        public static void GenCurveInFile(short WNr, ref Work W, ref short b, ref FB fB, ref MW_DataGen.BarMarker[] RMBar, ref Tool Tool, ref byte FirstGo, ref short Run, ref short CountRuns, string dirCNCFolder)
        {
            int N;
            P3D P0 = default, P1 = default;
            P3D GrindBarNode = default;
            string Astr = null;
            string Fstr = null;
            string[] List = null;
            P3D[] P = null;
            tdFe[] mesh = null;
            float[] STLExtension = null;
            InsertT[] ES = null;
            float ff = 0;
            byte RestBlankStockDef = 0;
            byte SBHoleCalculationError = 0;
            byte TestBlankCalculationError = 0;

            TestBlankCalculationError = 0;
            // IndexOf(...) > 0 matches _IVOS2 only after the first character, whereas the + 1 > 0
            // tests below match anywhere. On step IVOS.GetIVOCircelFirstStep2 this forces FirstGo
            // to 1 and sets TestBlankCalculationError, which later keeps the colored simulation
            // block out of the partdef.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().IndexOf("_IVOS2") > 0)
            {
                if (b == IVOS.GetIVOCircelFirstStep2())
                {
                    TestBlankCalculationError = 1;
                    FirstGo = 1;
                }
            }

            if (dirCNCFolder == "")
                dirCNCFolder = GlobalV.Mp.GetCNCFolder();

            // Later assignments override earlier ones, so Caldefen or IOP (4) wins over prostheses
            // (2). The factor multiplies the 0.06 simulation tolerance. Example: 4 gives 0.24 and
            // 1.5 gives 0.09.
            float scaleFactorBasedOnMaterial = 1; //quality factor depending on material

            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                scaleFactorBasedOnMaterial = 2;

            // Material ID 23 and IDs 338 to 341 are tested as one group in three places in this
            // method: here, for the PCT.stl origin stock, and for the WBP/PCC meshes.
            if (Nesting.GetMaterialID() == 23 || (Nesting.GetMaterialID() >= 338 && Nesting.GetMaterialID() <= 341))
                scaleFactorBasedOnMaterial = 1.5f;

            if (Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID()) == 1)
                scaleFactorBasedOnMaterial = 2;

            if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID()) == 1)
                scaleFactorBasedOnMaterial = 4;

            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1)
                scaleFactorBasedOnMaterial = 4;

            // Logs the step to the CNC folder before any file is opened.
            Main.DCCP(dirCNCFolder, "CurvesC" + b.ToString());

            // X_Typ selects most branches below. Types 27 and 28 skip the insertion-direction
            // blocks and the per-vector C curves, and get the fixed I1/I2 and C1/C2 geometry
            // instead.
            short curveType = Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ));
            string gridFunctionName = fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();

            byte cutFaceBunghole = 0;

            // cutFaceBunghole is used only when choosing the coping. When it is set, no earlier
            // coping rule applies and Wo.stl exists, Wo.stl replaces W.stl. It is set by names
            // containing CAV, _BNG_ or _GES_, or by types 4 and 5.
            if (gridFunctionName.IndexOf("CAV") + 1 > 0)
                cutFaceBunghole = 1;
            if (gridFunctionName.IndexOf("_BNG_") + 1 > 0)
                cutFaceBunghole = 1;
            if (gridFunctionName.IndexOf("_GES_") + 1 > 0)
                cutFaceBunghole = 1;
            if (curveType == 4)         //Bohrungen
                cutFaceBunghole = 1;
            if (curveType == 5)
                cutFaceBunghole = 1;    //shear pin bungholes

            byte addSinteredPath;
            // addSinteredPath enables the W block from WSsb.stl, which is written only when sinter
            // bars are on. It also enables the SinSteg_Top partdef entry, which additionally needs
            // Nest_SB_Typ 3.
            if (gridFunctionName.IndexOf("SinSteg") + 1 > 0)
                addSinteredPath = 1;
            else
                addSinteredPath = 0;

            // The partdef below refers to this file through the same GetCurveFileName(b, Run,
            // CountRuns) name.
            using (StreamWriter curvesfile = IOStreamHelper.CreateWriter(MW_DataGen.GetInDir_MW() + MW_Shell.GetCurveFileName(b, Run, CountRuns), FileShare.None))
            {
                string FN = "HESV";
                // P0 and P1 receive the base direction from HESV.stl. Later blocks also reuse them
                // as scratch points.
                GetVector(ref FN, ref P0, ref P1);
                if ((curveType != 27) && (curveType != 28))
                    SaveInsertionDirection(curvesfile, "I", ref P0, ref P1);

                //get grinding contours
                N = 0;
                // Fills ES and ff. MaxInsertVec is 0 when no case in GetNumInsertVectors applies.
                // In that case ES may still be null, and every ES loop below is skipped.
                short MaxInsertVec = Convert.ToInt16(GetNumInsertVectors(ref W, curveType, ref fB, ref ES, ref RMBar, ref ff, dirCNCFolder));

                for (N = 1; N <= MaxInsertVec; N++)
                {
                    // An entry with an empty FN_Vector reuses the last direction in P0/P1, which
                    // starts as the HESV direction. GetVector also rewrites FN_Vector in ES to its
                    // full path.
                    if (!string.IsNullOrEmpty(ES[N].FN_Vector))
                        GetVector(ref ES[N].FN_Vector, ref P0, ref P1);

                    Main.DCCP(dirCNCFolder, "InsD" + N.ToString() + ": " + ES[N].FN_Vector);

                    if ((curveType != 27) && (curveType != 28))
                    {
                        // These blocks are written as I1, I2 and so on. Unlike I, each is subject
                        // to the tilt limit in SaveInsertionDirection, whatever the axis setting.
                        SaveInsertionDirection(curvesfile, "I" + N.ToString(), ref P0, ref P1);
                    }
                }

                //Bohrstifte umschliessen
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()) == true)
                {
                    if (curveType == 2)
                    {
                        // OBH blocks are written only for type-2 steps that machine fittings but
                        // not the remaining surface.
                        if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1
                            && Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0)
                        {

                            GetCaviPoints(WNr, ref W, ref P);


                            // One OBH{ndx} block per fit holds a single value: the negated Z of
                            // that fit's point plus 0.1, or, for flip-side materials, the Z minus
                            // 0.1. Example: Z = -5 gives 5.1, or -5.1 when flipped.
                            for (int ndx = 1; ndx < P.Length; ndx++)
                            {
                                curvesfile.WriteLine("START_OBH" + ndx.ToString());
                                if (Material.MaterialFlipSide(Nesting.GetMaterialID()) == 0)
                                    curvesfile.WriteLine(MW_DataGen.MWN((P[ndx].Z * -1) + 0.1f));
                                else
                                    curvesfile.WriteLine(MW_DataGen.MWN((P[ndx].Z * 1) - 0.1f));
                                curvesfile.WriteLine("END_OBH" + ndx.ToString());
                            }
                        }
                    }
                }

                //Merge Cutaways to Info-Surface
                if (curveType == 23 | curveType == 25 | gridFunctionName.IndexOf("_PincutGrind_0") + 1 > 0)
                {
                    MW_DataGen.GetSTLExtension(MW_DataGen.GetInDir_MW() + "WV.stl", out STLExtension);

                    // GetGrindBarNode also sets RestBlankStockDef, which selects the side: 0 or 2
                    // offsets down from STLExtension[4], and 4 offsets up from STLExtension[2].
                    W.GetGrindBarNode(ref GrindBarNode.X, ref GrindBarNode.Y, ref GrindBarNode.Z, ref RestBlankStockDef);

                    // PreviewColor is used as an X distance: 8 by default, 38 for _PincutGrind_0,
                    // and 20 for MaterialIsPreFabAb materials with _PincutGrind_0. Example:
                    // STLExtension[4] = 50 on side 2 puts the line at X = 42.
                    float PreviewColor = 8;
                    if (gridFunctionName.IndexOf("_PincutGrind_0") + 1 > 0)
                    {
                        PreviewColor = 38;
                        if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
                            PreviewColor = 20;
                    }

                    // For any other RestBlankStockDef value, X and Y keep what the
                    // insertion-vector step left in P0 and P1.
                    if (RestBlankStockDef == 2 | RestBlankStockDef == 0)
                    {
                        P0.X = STLExtension[4] - PreviewColor;
                        P1.X = P0.X;
                        P0.Y = STLExtension[1] + 3;
                        P1.Y = STLExtension[3] - 3;
                    }
                    else if (RestBlankStockDef == 4)
                    {
                        P0.X = STLExtension[2] + PreviewColor;
                        P1.X = P0.X;
                        P0.Y = STLExtension[1] + 3;
                        P1.Y = STLExtension[3] - 3;
                    }
                    // CalcZLimitationsGrinding writes into P0.Z, which is negated before use. For
                    // _PincutGrind_0 it is then replaced by Mill.mGS.GrindBarPinCutZ.
                    Material.CalcZLimitationsGrinding(ref W, ref fB, ref Tool, Nesting.GetHeight(), ref P0.Z, 0);
                    P0.Z *= -1f;
                    P1.Z = P0.Z;

                    if (gridFunctionName.IndexOf("_PincutGrind_0") + 1 > 0)
                    {
                        P0.Z = Mill.mGS.GrindBarPinCutZ;
                        P1.Z = P0.Z;
                    }

                    curvesfile.WriteLine("START_D01");
                    curvesfile.WriteLine(MW_DataGen.MWN(P0.X) + " " + MW_DataGen.MWN(P0.Y) + " " +
                    MW_DataGen.MWN(P0.Z));
                    curvesfile.WriteLine(MW_DataGen.MWN(P1.X) + " " + MW_DataGen.MWN(P1.Y) + " " +
                    MW_DataGen.MWN(P1.Z));
                    curvesfile.WriteLine("END_D01");
                }

                //Reinsert C-Clamp Curves
                if ((curveType == 27) | (curveType == 28))
                {
                    // C-clamp steps first get two unit directions in the XY plane, (-0.5, 0.866,
                    // 0) and (0.5, 0.866, 0), each 30 degrees to one side of +Y.
                    MeldeRix.Point3d<double>[] P3d = new MeldeRix.Point3d<double>[2];
                    for (int ndx = 0; ndx < 2; ndx++)
                    {
                        P3d[ndx] = new MeldeRix.Point3d<double>(0, 0.8660254038, 0);
                        if (ndx == 0)
                            P3d[ndx].X = -0.5;
                        else
                            P3d[ndx].X = 0.5;
                    }
                    for (int ndx = 1; ndx < 3; ndx++)
                    {
                        if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.CClampMachiningDirection)) == 0 ||
                        (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.CClampMachiningDirection)) == ndx))
                        {
                            curvesfile.WriteLine("START_I" + ndx.ToString());
                            curvesfile.WriteLine(P3d[ndx - 1].X.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            curvesfile.WriteLine("0 0 0");
                            curvesfile.WriteLine("END_I" + ndx.ToString());
                        }
                    }

                    // P3d is refilled with the start point of each C curve. The second point's X
                    // is negated, so C2 is C1 mirrored in X.
                    for (int ndx = 0; ndx < 2; ndx++)
                    {
                        P3d[ndx] = new MeldeRix.Point3d<double>(-28.190779, 10.260604, -10);
                        if (ndx == 1)
                            P3d[ndx].X *= -1;
                    }
                    for (int ndx = 1; ndx < 3; ndx++)
                    {
                        if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.CClampMachiningDirection)) == 0 ||
                            (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.CClampMachiningDirection)) == ndx))
                        {
                            // Each C block is a closed loop of five points: the start at Z -10,
                            // (1, 49, -10), (1, 49, 10), the start raised to Z 10, and the start
                            // again. For C2 every X is negated. P3d[ndx-1] is overwritten in place
                            // for each point.
                            curvesfile.WriteLine("START_C" + ndx.ToString());
                            curvesfile.WriteLine(P3d[ndx - 1].X.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " " + P3d[ndx - 1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                " " + P3d[ndx - 1].Z.ToString(System.Globalization.CultureInfo.InvariantCulture));

                            P3d[ndx - 1].X = 1;
                            P3d[ndx - 1].Y = 49;
                            P3d[ndx - 1].Z = -10;
                            if (ndx == 2)
                                P3d[ndx - 1].X *= -1;
                            curvesfile.WriteLine(P3d[ndx - 1].X.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Z.ToString(System.Globalization.CultureInfo.InvariantCulture));

                            P3d[ndx - 1].X = 1;
                            P3d[ndx - 1].Y = 49;
                            P3d[ndx - 1].Z = 10;
                            if (ndx == 2)
                                P3d[ndx - 1].X *= -1;
                            curvesfile.WriteLine(P3d[ndx - 1].X.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Z.ToString(System.Globalization.CultureInfo.InvariantCulture));

                            P3d[ndx - 1].X = -28.190779;
                            P3d[ndx - 1].Y = 10.260604;
                            P3d[ndx - 1].Z = 10;
                            if (ndx == 2)
                                P3d[ndx - 1].X *= -1;
                            curvesfile.WriteLine(P3d[ndx - 1].X.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + P3d[ndx - 1].Z.ToString(System.Globalization.CultureInfo.InvariantCulture));

                            P3d[ndx - 1].X = -28.190779;
                            P3d[ndx - 1].Y = 10.260604;
                            P3d[ndx - 1].Z = -10;
                            if (ndx == 2)
                                P3d[ndx - 1].X *= -1;
                            curvesfile.WriteLine(P3d[ndx - 1].X.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + " " + P3d[ndx - 1].Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            curvesfile.WriteLine("END_C" + ndx.ToString());
                        }
                    }
                }

                
                // LC is always written, even for C-clamp steps.
                Fstr = "";
                curvesfile.WriteLine("START_LC");
                //Type of WV_IV0 für IVOS rough
                if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID()) == 1 && curveType == 0) // Roughing
                {
                    for (int i = 0; i <= 360; i++)
                    {
                        int r = (int)Caldefen.GetCaldefenRoughCircleRade() + 1;
                        var x = (float)((r) * Math.Sin(i * Calc.Pi() / 180));
                        var y = (float)((r) * Math.Cos(i * Calc.Pi() / 180));
                        Astr = MW_DataGen.MWN(x) + " " + MW_DataGen.MWN(y) + " " + MW_DataGen.MWN(0);
                        curvesfile.WriteLine(Astr);
                    }
                }
                else
                {
                    // Otherwise LC uses facet midpoints, the average of vertices 1 and 2, not the
                    // second vertex used by B01. The points come from the closed collision blank
                    // for C-clamp roughing, and from WS.stl in every other case.
                    if (curveType == 0 && float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float _))
                    {
                        MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "blank_collcheck_closed.stl", out mesh, out _, false);
                        for (int i = 1; i <= Math.Round(((double)(mesh.Length - 1)) / 2.0d); i++)
                        {
                            if (i % 2 == 0)
                            {
                                Astr = MW_DataGen.MWN((mesh[i].Point1X + mesh[i].Point2X) / 2) + " " + MW_DataGen.MWN((mesh[i].Point1Y + mesh[i].Point2Y) / 2) + " " + MW_DataGen.MWN((mesh[i].Point1Z + mesh[i].Point2Z) / 2);
                                curvesfile.WriteLine(Astr);
                                if (string.IsNullOrEmpty(Fstr))
                                    Fstr = Astr;
                            }
                        }
                        if (Astr != Fstr)
                            curvesfile.WriteLine(Fstr);
                    }
                    else
                    {
                        MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WS.stl", out mesh, out _, false);
                        for (int i = 1; i <= Math.Round(((double)(mesh.Length - 1)) / 2.0d); i++)
                        {
                            if (i % 2 == 0)
                            {
                                Astr = MW_DataGen.MWN((mesh[i].Point1X + mesh[i].Point2X) / 2) + " " + MW_DataGen.MWN((mesh[i].Point1Y + mesh[i].Point2Y) / 2) + " " + MW_DataGen.MWN((mesh[i].Point1Z + mesh[i].Point2Z) / 2);
                                curvesfile.WriteLine(Astr);
                                if (string.IsNullOrEmpty(Fstr))
                                    Fstr = Astr;
                            }
                        }
                        if (Astr != Fstr)
                            curvesfile.WriteLine(Fstr);
                    }
                }
                curvesfile.WriteLine("END_LC");

                // Logs the mesh that GetWVname picks for B01 with ForCollCheck 0. The same call is
                // repeated below to read it.
                Main.DCCP(dirCNCFolder, "WV_B0: " + MW_DataGen.GetInDir_MW() + GetWVname(ref W, ref fB, ref Tool, 0, Run));

                Fstr = "";
                curvesfile.WriteLine("START_B01");
                //Type of WV_IV0 für IVOS rough
                if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID()) == 1 && curveType == 0) // Roughing
                {
                    // For these discs, B01 is the same circle as LC with a radius one unit
                    // smaller: r = (int)GetCaldefenRoughCircleRade().
                    for (int i = 0; i <= 360; i++)
                    {
                        int r = (int)Caldefen.GetCaldefenRoughCircleRade();
                        var x = (float)((r) * Math.Sin(i * Calc.Pi() / 180));
                        var y = (float)((r) * Math.Cos(i * Calc.Pi() / 180));
                        Astr = MW_DataGen.MWN(x) + " " + MW_DataGen.MWN(y) + " " + MW_DataGen.MWN(0);
                        curvesfile.WriteLine(Astr);
                    }
                }
                else
                {
                    // Otherwise B01 follows the mesh named by GetWVname, which depends on type,
                    // function name, material and tool diameter. That call can set
                    // Mill.mGS.WVrExpandedUsedSide, and it runs twice for this step.
                    MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + GetWVname(ref W, ref fB, ref Tool, 0, Run), out mesh, out _, false);


                    for (int i = 1; i <= Math.Round(((double)(mesh.Length - 1)) / 2.0d); i++)
                    {
                        if (i % 2 == 0)
                        {
                            Astr = MW_DataGen.MWN(mesh[i].Point2X) + " " + MW_DataGen.MWN(mesh[i].Point2Y) + " " + MW_DataGen.MWN(mesh[i].Point2Z);
                            curvesfile.WriteLine(Astr);
                            if (string.IsNullOrEmpty(Fstr))
                                Fstr = Astr;
                        }
                    }
                    if (Astr != Fstr)
                        curvesfile.WriteLine(Fstr);
                }
                Fstr = "";

                curvesfile.WriteLine("END_B01");

                //BC01
                if (curveType == 0)     //Strategie = Schruppen
                {
                    // BC01 is written only for roughing when MinCClampPointX parses. The partdef,
                    // however, names BC01 as the containment whenever MinCClampPointX parses on a
                    // first run, not only for type 0.
                    if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float _))
                    {
                        curvesfile.WriteLine("START_BC01");
                        MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "blank_collcheck_closed.stl", out mesh, out _, false);


                        for (int i = 1; i <= Math.Round(((double)(mesh.Length - 1) / 2.0d)); i++)
                        {
                            if (i % 2 == 0)
                            {
                                Astr = MW_DataGen.MWN(mesh[i].Point2X) + " " + MW_DataGen.MWN(mesh[i].Point2Y) + " " + MW_DataGen.MWN(mesh[i].Point2Z);
                                curvesfile.WriteLine(Astr);
                                if (string.IsNullOrEmpty(Fstr))
                                    Fstr = Astr;
                            }
                        }
                        if (Astr != Fstr)
                            curvesfile.WriteLine(Fstr);
                        curvesfile.WriteLine("END_BC01");
                    }
                }

                //Linie für Schleifbar
                if (curveType == 9)
                {
                    // Type 9 passes the open file to MW_Grind.GenerateGrindingPath, which writes
                    // its path blocks into it.
                    MW_Grind.GenerateGrindingPath(curvesfile, ref W, ref fB, ref Tool);
                }

                // One C{i} block is written per insertion vector, with i matching the I{i}
                // direction above, unless InternMulticurve splits the mesh into numbered blocks of
                // its own.
                for (int i = 1; i <= MaxInsertVec; i++)
                {
                    string NameC = MW_DataGen.GetInDir_MW() + ES[i].FN_Curve;
                    if (File.Exists(NameC) && curveType != 27 && curveType != 28)
                    {
                        Main.DCCP(dirCNCFolder, "WV_C" + i.ToString() + ": " + NameC);
                        MW_DataGen.ReadSTL(NameC, out mesh, out _, false);
                        int j;
                        short mc;
                        mc = 0; j = 0;
                        Fstr = "";
                        if (ES[i].InternMulticurve == 0)
                            curvesfile.WriteLine("START_C" + i.ToString());

                        // Only the first Math.Round((Length - 1) * ff) facets are read, so an ff
                        // of 0.5 halves them. Vertex 1 of facet 1 and of each even facet is
                        // written. Example: 20 facets with ff 0.5 give ndx 1 to 10, writing facets
                        // 1, 2, 4, 6, 8 and 10.
                        for (int ndx = 1; ndx <= Math.Round((mesh.Length - 1) * ff); ndx++)
                        {
                            if (ES[i].InternMulticurve == 1)
                            {
                                // When a facet's Color differs from mc (which starts at 0), the
                                // previous block is closed if one was started (ndx > 1) and the
                                // next START_C{j} is opened.
                                if (mesh[ndx].Color != mc)
                                {
                                    if (ndx > 1)
                                    {
                                        if (Astr != Fstr)
                                            curvesfile.WriteLine(Fstr);
                                        curvesfile.WriteLine("END_C" + j.ToString());
                                    }
                                    j++;
                                    curvesfile.WriteLine("START_C" + j.ToString());
                                    mc = mesh[ndx].Color;
                                    Fstr = "";
                                }
                            }
                            Astr = MW_DataGen.MWN(mesh[ndx].Point1X) + " " + MW_DataGen.MWN(mesh[ndx].Point1Y) + " " + MW_DataGen.MWN(mesh[ndx].Point1Z);
                            if (string.IsNullOrEmpty(Fstr))
                                Fstr = Astr;
                            if (ndx % 2 == 0 || ndx == 1)
                                curvesfile.WriteLine(Astr);
                            // The last split block is closed only when the loop reaches the final
                            // facet, which happens only with an ff of 1.
                            if (ES[i].InternMulticurve == 1 && ndx == mesh.Length - 1)
                            {
                                if (Astr != Fstr)
                                    curvesfile.WriteLine(Fstr);
                                curvesfile.WriteLine("END_C" + j.ToString());
                                mc = mesh[ndx].Color;
                            }
                            // Example with EndWhenCChange and colors 1,1,1,2,2: facets 1 and 2 are
                            // written, and the break at facet 3 (next color 2) ends the loop. Astr
                            // still holds facet 3's point, so the first point is repeated to close
                            // the curve.
                            if (ES[i].EndWhenCChange == 1 && ndx < mesh.Length - 1)
                            {
                                if (mesh[ndx + 1].Color != mesh[ndx].Color)
                                    break;
                            }
                        }

                        if (ES[i].InternMulticurve == 0)
                        {
                            if (Astr != Fstr)
                                curvesfile.WriteLine(Fstr);
                            curvesfile.WriteLine("END_C" + i.ToString());
                        }
                    }
                }

                //Sinteranlauf
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                {
                    if (addSinteredPath == 1)
                    {
                        Main.DCCP(dirCNCFolder, "WV_B0: " + MW_DataGen.GetInDir_MW() + "WSsb.stl");
                        MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WSsb.stl", out mesh, out _, false);
                        Fstr = "";
                        curvesfile.WriteLine("START_W");
                        for (int ndx = 1; ndx <= Math.Round(((double)(mesh.Length - 1) / 2.0d)); ndx++)
                        {
                            if (ndx % 2 == 0)
                            {
                                Astr = MW_DataGen.MWN(mesh[ndx].Point2X) + " " + MW_DataGen.MWN(mesh[ndx].Point2Y) + " " + MW_DataGen.MWN(mesh[ndx].Point2Z);
                                curvesfile.WriteLine(Astr);
                                if (string.IsNullOrEmpty(Fstr))
                                    Fstr = Astr;
                            }
                        }
                        if (Astr != Fstr)
                            curvesfile.WriteLine(Fstr);
                        curvesfile.WriteLine("END_W");
                    }
                    // Type 25 takes the hole contour from WVsbHole.stl, and every other type from
                    // WSsbHole.stl.
                    if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                    {
                        if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 25)
                        {
                            MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WVsbHole.stl", out mesh, out _, false);
                        }
                        else
                        {
                            MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "WSsbHole.stl", out mesh, out _, true);
                        }
                        // A missing mesh, or one with fewer than 16 slots, skips SH and sets
                        // SBHoleCalculationError. The error also removes blank_collcheckSB from
                        // the partdef.
                        if (mesh == null || mesh.Length < 16)
                        {
                            SBHoleCalculationError = 1;
                        }
                        else
                        {
                            SBHoleCalculationError = 0;
                            Fstr = "";
                            curvesfile.WriteLine("START_SH");
                            for (int ndx = 1; ndx <= Math.Round(((double)(mesh.Length - 1) / 2.0d)); ndx++)
                            {
                                if (ndx % 2 == 0)
                                {
                                    Astr = MW_DataGen.MWN(mesh[ndx].Point2X) + " " + MW_DataGen.MWN(mesh[ndx].Point2Y) + " " + MW_DataGen.MWN(mesh[ndx].Point2Z);
                                    curvesfile.WriteLine(Astr);
                                    if (string.IsNullOrEmpty(Fstr))
                                        Fstr = Astr;
                                }
                            }
                            if (Astr != Fstr)
                                curvesfile.WriteLine(Fstr);
                            curvesfile.WriteLine("END_SH");
                        }
                    }



                }
                curvesfile.Close();
            }

            Main.DCCP(dirCNCFolder, "Curves Done");

            Main.DCCP(dirCNCFolder, "Create PartDef");

            // The partdef lists, under GetMWDir()+Input{WNr}, the part meshes, the curve
            // reference, coping, wing, blank and stock blocks, a simulation block, then collision,
            // restblank and feature meshes.
            using (XMLStreamWriter partdef = IOStreamHelper.CreateXMLWriter(File.Open(MW_DataGen.GetInDir_MW() + MW_Shell.GetPartDefFileName(b, Run, CountRuns), FileMode.Create, FileAccess.Write, FileShare.Write)))
            {

                partdef.WriteLine("<?xml version=\"1.0\"?>");
                partdef.WriteLine("<partdef xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                partdef.WriteLine("<part>");

                // One pins entry is written per bar marker with WI_BarTransMatrix above 0, named
                // Steg{N}.stl after its 1-based marker index.
                for (N = 1; N < RMBar.Length; N++)
                {
                    if (RMBar[N].WI_BarTransMatrix > 0)
                    {
                        partdef.WriteLine("<pins cut=\"0\">" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Steg" + N.ToString() + ".stl</pins>");
                    }
                }
                // Prefab materials add Wsr.stl and a Bbgr mesh: BbgrR.stl for types 0 and 17, and
                // Bbgr.stl otherwise.
                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
                {
                    partdef.WriteLine("<Wsr>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wsr.stl</Wsr>");
                    if ((curveType == 0) || (curveType == 17))
                        partdef.WriteLine("<Bbgr>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BbgrR.stl</Bbgr>");
                    else
                        partdef.WriteLine("<Bbgr>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Bbgr.stl</Bbgr>");
                }
                partdef.WriteLine("<UBG>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "UBG.stl</UBG>");
                partdef.WriteLine("<out_mode format=\"" + EngineSets.GetPostProcessName() + "\" nc=\"true\" onefile=\"true\" sim=\"true\" slot=\"1\" />");
                partdef.WriteLine("<name>W</name>");
                partdef.WriteLine("<curve>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + MW_Shell.GetCurveFileName(b, Run, CountRuns) + "</curve>");
                // Coping choice is first-match in this order: protetic PSM, protetic side 1,
                // Valtara PDSFF, IOP, Wo when a bunghole cut applies, and otherwise W.
                if ((Material.MaterialIsProteticDisk(Nesting.GetMaterialID()) == 1) && gridFunctionName.IndexOf("PSM") + 1 != 0)
                    partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "W_S.stl</coping>");
                else if ((Material.MaterialIsProteticDisk(Nesting.GetMaterialID()) == 1) && Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                    if (File.Exists(MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wzs.stl"))
                        partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wzs.stl</coping>");
                    else
                        partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "W.stl</coping>");
                else if ((Material.MaterialIsProteticValtara(Nesting.GetMaterialID()) == 1) && (gridFunctionName.IndexOf("_PDSFF_") + 1 != 0))
                    partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wzs.stl</coping>");
                else if (Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1)
                {
                    if (Mill.mGS.ProtDiskJobCount == 1)
                        partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "W.stl</coping>");
                    else
                        partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOMB.stl</coping>");
                }
                else if (File.Exists(MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wo.stl") && cutFaceBunghole == 1)
                    partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wo.stl</coping>");
                else
                    partdef.WriteLine("<coping>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "W.stl</coping>");
                // Material IDs 202 and 204 add a target coping and an oversize coping mesh.
                if (Nesting.GetMaterialID() == 202 || Nesting.GetMaterialID() == 204)
                {
                    partdef.WriteLine("<coping_target>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOT0.stl</coping_target>");
                    partdef.WriteLine("<coping_oversize>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOT1.stl</coping_oversize>");
                }
                if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID()) == 1)
                {
                    partdef.WriteLine("<IVCS0>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "IVCS0.stl</IVCS0>");
                    partdef.WriteLine("<IVCS1>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "IVCS1.stl</IVCS1>");
                }
                if (Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1)
                {
                    partdef.WriteLine("<STL_IOB0>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOB0.stl</STL_IOB0>");
                    partdef.WriteLine("<STL_IOB1>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOB1.stl</STL_IOB1>");
                    partdef.WriteLine("<STL_IOT0>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOT0.stl</STL_IOT0>");
                    partdef.WriteLine("<STL_IOBKA>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOBKA.stl</STL_IOBKA>");
                }
                // SinSteg is always listed. SinSteg_Top is listed only for sinter-bar functions
                // with Nest_SB_Typ 3 and is named by X_Angle, for example SB3_Top1.stl for X_Angle
                // 1.
                partdef.WriteLine("<SinSteg>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "SB.stl</SinSteg>");
                if (addSinteredPath == 1 && (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3))
                    partdef.WriteLine("<SinSteg_Top>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "SB3_Top" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString() + ".stl</SinSteg_Top>");

                if (W.DropCount() > 0)
                    partdef.WriteLine("<drops>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Drops.stl</drops>");

                // A null or unparsable attachment count leaves geschiebe at 0, so the Geschiebe
                // mesh is omitted.
                double geschiebe = 0;
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments) == null)
                    geschiebe = 0;
                else
                    double.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString(), out geschiebe);
                if (geschiebe > 0)
                    partdef.WriteLine("<Geschiebe>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wsplit_6.stl</Geschiebe>");

                // The wing is BlankML2.stl for MaterialIsProteticDisk materials on X_Angle 1.
                // Otherwise it is chosen by type, with N being X_Angle swapped between 0 and 1 for
                // flip-side materials. Example: X_Angle 0, flip side and type 0 give WSR1.stl.
                if ((Material.MaterialIsProteticDisk(Nesting.GetMaterialID()) == 1) && Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                    partdef.WriteLine("<wing>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BlankML2.stl</wing>");
                else
                {
                    N = (int)Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle));
                    if (Material.MaterialFlipSide(Nesting.GetMaterialID()) == 1)
                        N = Math.Abs(N - 1);

                    if (curveType == 6 || curveType == 7 || curveType == 8)
                        partdef.WriteLine("<wing>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WSsrm.stl</wing>");
                    else if (curveType == 0 || curveType == 25)
                        partdef.WriteLine("<wing>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WSR" + N.ToString() + ".stl</wing>");
                    else if (curveType == 24)
                        partdef.WriteLine("<wing>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "UBG.stl</wing>");
                    else if (gridFunctionName.IndexOf("_GES_") + 1 != 0)
                        partdef.WriteLine("<wing>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WS_GES_" + N.ToString() + ".stl</wing>");
                    else
                        partdef.WriteLine("<wing>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WS" + N.ToString() + ".stl</wing>");
                }
                // RestBlankStockDef is reused here as the stock mode for simulate_to_stl: 3 on a
                // first run (FirstGo 1) and 2 otherwise.
                RestBlankStockDef = 0;
                // A first run of a prefab material uses WorkBlank.stl as the blank and writes no
                // restricted-stock block.
                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1 && FirstGo == 1)
                {
                    partdef.WriteLine("<blank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WorkBlank.stl</blank>");
                    RestBlankStockDef = 3;
                }
                else if (FirstGo == 1)
                {
                    if (Caldefen.IsCaldefenDisk(0) == 1)
                        partdef.WriteLine("<blank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BlankC.stl</blank>");
                    else
                        partdef.WriteLine("<blank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Blank.stl</blank>");
                    RestBlankStockDef = 3;
                    // On other first runs, the restricted stock trims RT.stl from an origin stock
                    // chosen by material, inside a B01 or BC01 containment.
                    partdef.WriteLine("<calc_restricted_stock>");
                    partdef.WriteLine("<tolerance>0.03</tolerance>");
                    if (Nesting.GetMaterialID() == 23 || (Nesting.GetMaterialID() >= 338 && Nesting.GetMaterialID() <= 341))
                        partdef.WriteLine("<origin_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "PCT.stl</origin_stock>");
                    else if (Caldefen.IsCaldefenDisk(0) == 1)
                        partdef.WriteLine("<origin_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BlankC.stl</origin_stock>");
                    else if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1 && Mill.mGS.ProtDiskJobCount == 2)
                        partdef.WriteLine("<origin_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "blank_caldefen_oversize.stl</origin_stock>");
                    else
                        partdef.WriteLine("<origin_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "blank.stl</origin_stock>");

                    partdef.WriteLine("<trimmed_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "RT.stl</trimmed_stock>");
                    partdef.WriteLine("<project_direction name=\"I\"/>");
                    partdef.WriteLine("<containment>");
                    if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float _))
                        partdef.WriteLine("<name>BC01</name>");
                    else
                        partdef.WriteLine("<name>B01</name>");

                    // Containment offset: 1 for MaterialIsIOP materials on job count 2, 0.8 for
                    // types 9, 23 and 2, and -1 otherwise.
                    if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1 && Mill.mGS.ProtDiskJobCount == 2)
                        partdef.WriteLine("<offset>1</offset>");
                    else if (curveType == 9 || curveType == 23 || curveType == 2)
                        partdef.WriteLine("<offset>0.8</offset>");
                    else
                        partdef.WriteLine("<offset>-1</offset>");
                    partdef.WriteLine("<hole>false</hole>");
                    partdef.WriteLine("</containment>");
                    partdef.WriteLine("</calc_restricted_stock>");
                    // Records the first b that wrote a full first-run blank. Later calls keep that
                    // value because the field is no longer 0.
                    if (Mill.mGS.BindexBlankManipulation == 0)
                        Mill.mGS.BindexBlankManipulation = b;
                }
                else
                {
                    // Later runs use FT.stl as the blank, except tilted work on roughing type 0,
                    // which uses Blank.stl again.
                    if (Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 0)
                    {
                        partdef.WriteLine("<blank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Blank.stl</blank>");
                    }
                    else
                    {
                        partdef.WriteLine("<blank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</blank>");
                    }
                    RestBlankStockDef = 2;
                }
                // On the step equal to BindexRegenerateRestblank, two stock blocks are added. The
                // first trims RestBlankS.stl from FT.stl between B01 offsets 28 (outer) and -0.8
                // (hole); the second trims FT.stl within B01 at -1.5. Later steps then reference
                // RestBlankS.stl as their RestBlank.
                if (b == Mill.mGS.BindexRegenerateRestblank)
                {
                    partdef.WriteLine("<calc_restricted_stock>");
                    partdef.WriteLine("<tolerance>0.15</tolerance>");
                    partdef.WriteLine("<origin_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</origin_stock>");
                    partdef.WriteLine("<trimmed_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "RestBlankS.stl</trimmed_stock>");
                    partdef.WriteLine("<project_direction name=\"I\"/>");
                    partdef.WriteLine("<containment>");
                    partdef.WriteLine("<name>B01</name>");
                    partdef.WriteLine("<offset>28</offset>");
                    partdef.WriteLine("<hole>false</hole>");
                    partdef.WriteLine("</containment>");
                    partdef.WriteLine("<containment>");
                    partdef.WriteLine("<name>B01</name>");
                    partdef.WriteLine("<offset>-0.8</offset>");
                    partdef.WriteLine("<hole>true</hole>");
                    partdef.WriteLine("</containment>");
                    partdef.WriteLine("</calc_restricted_stock>");
                    partdef.WriteLine("<calc_restricted_stock>");
                    partdef.WriteLine("<tolerance>0.15</tolerance>");
                    partdef.WriteLine("<origin_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</origin_stock>");
                    partdef.WriteLine("<trimmed_stock>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</trimmed_stock>");
                    partdef.WriteLine("<project_direction name=\"I\"/>");
                    partdef.WriteLine("<containment>");
                    partdef.WriteLine("<name>B01</name>");
                    partdef.WriteLine("<offset>-1.5</offset>");
                    partdef.WriteLine("<hole>false</hole>");
                    partdef.WriteLine("</containment>");
                    partdef.WriteLine("</calc_restricted_stock>");
                }
                // Every branch above sets RestBlankStockDef to 2 or 3, so a simulate_to_stl block
                // follows.
                if (RestBlankStockDef > 0)
                {
                    // The colored deviation simulation is used for types above 0 other than 9 when
                    // the strategy is not disc grinding, or for disc grinding from step 4 on. It
                    // is never used while TestBlankCalculationError is set; otherwise a plain
                    // simulate_to_stl is written.
                    if ((curveType > 0 && curveType != 9
                        && (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1)) != ParameterAddresses.CAMStrategyType.DiscGrinding)
                        || (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1)) == ParameterAddresses.CAMStrategyType.DiscGrinding && b > 3))
                        && TestBlankCalculationError == 0)
                    {
                        Main.DCCP(dirCNCFolder, "Generate ColorfulSTL for W" + WNr.ToString() + "B" + b.ToString());
                        partdef.WriteLine("");
                        partdef.WriteLine("<simulate_to_stl>");
                        partdef.WriteLine("   <use_color>true</use_color>");
                        partdef.WriteLine("   <color_mesh_tolerance>0</color_mesh_tolerance>");
                        partdef.WriteLine("   <color_mesh_positive_deviation>1.0</color_mesh_positive_deviation>");
                        partdef.WriteLine("   <color_mesh_negative_deviation>-0.1</color_mesh_negative_deviation>");
                        // Eleven color-table rows run from factor 1 down to 0 in 0.1 steps, each a
                        // grey with r, g and b equal to the factor.
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(1) + "\" r=\"" + MWtemplate.SetDecPunkt(1) + "\" g=\"" + MWtemplate.SetDecPunkt(1) + "\" b=\"" + MWtemplate.SetDecPunkt(1) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.9) + "\" r=\"" + MWtemplate.SetDecPunkt(0.9) + "\" g=\"" + MWtemplate.SetDecPunkt(0.9) + "\" b=\"" + MWtemplate.SetDecPunkt(0.9) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.8) + "\" r=\"" + MWtemplate.SetDecPunkt(0.8) + "\" g=\"" + MWtemplate.SetDecPunkt(0.8) + "\" b=\"" + MWtemplate.SetDecPunkt(0.8) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.7) + "\" r=\"" + MWtemplate.SetDecPunkt(0.7) + "\" g=\"" + MWtemplate.SetDecPunkt(0.7) + "\" b=\"" + MWtemplate.SetDecPunkt(0.7) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.6) + "\" r=\"" + MWtemplate.SetDecPunkt(0.6) + "\" g=\"" + MWtemplate.SetDecPunkt(0.6) + "\" b=\"" + MWtemplate.SetDecPunkt(0.6) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.5) + "\" r=\"" + MWtemplate.SetDecPunkt(0.5) + "\" g=\"" + MWtemplate.SetDecPunkt(0.5) + "\" b=\"" + MWtemplate.SetDecPunkt(0.5) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.4) + "\" r=\"" + MWtemplate.SetDecPunkt(0.4) + "\" g=\"" + MWtemplate.SetDecPunkt(0.4) + "\" b=\"" + MWtemplate.SetDecPunkt(0.4) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.3) + "\" r=\"" + MWtemplate.SetDecPunkt(0.3) + "\" g=\"" + MWtemplate.SetDecPunkt(0.3) + "\" b=\"" + MWtemplate.SetDecPunkt(0.3) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.2) + "\" r=\"" + MWtemplate.SetDecPunkt(0.2) + "\" g=\"" + MWtemplate.SetDecPunkt(0.2) + "\" b=\"" + MWtemplate.SetDecPunkt(0.2) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0.1) + "\" r=\"" + MWtemplate.SetDecPunkt(0.1) + "\" g=\"" + MWtemplate.SetDecPunkt(0.1) + "\" b=\"" + MWtemplate.SetDecPunkt(0.1) + "\"/>");
                        partdef.WriteLine("   <color_table deviation_factor=\"" + MWtemplate.SetDecPunkt(0) + "\" r=\"" + MWtemplate.SetDecPunkt(0) + "\" g=\"" + MWtemplate.SetDecPunkt(0) + "\" b=\"" + MWtemplate.SetDecPunkt(0) + "\"/>");
                        // These materials take RT.stl as input when FirstGo is 1 and Run is 1, and
                        // FirstGo is reset. Otherwise the input is FT.stl.
                        if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1 || (Nesting.GetMaterialID() >= 338 && Nesting.GetMaterialID() <= 441))
                        {
                            if (FirstGo == 1 && Run == 1)
                            {
                                partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "RT.stl</input_stl_file>");
                                FirstGo = 0;
                            }
                            else
                            {
                                partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</input_stl_file>");
                            }
                        }
                        else
                        {
                            partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</input_stl_file>");
                        }
                        // Deviation is measured against STL_IOMB.stl for MaterialIsIOP materials
                        // on job count 2, and against W.stl otherwise.
                        if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1 && Mill.mGS.ProtDiskJobCount == 2)
                        {
                            partdef.WriteLine("   <input_stl_file_for_deviation_analysis>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "STL_IOMB.stl</input_stl_file_for_deviation_analysis>");
                        }
                        else
                        {
                            partdef.WriteLine("   <input_stl_file_for_deviation_analysis>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "W.stl</input_stl_file_for_deviation_analysis>");
                        }
                        partdef.WriteLine("   <stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</stl_file>");
                        // The tolerance is 0.06 times the material scale factor; for example, a
                        // factor of 2 gives 0.12.
                        partdef.WriteLine("   <tolerance>" + MWtemplate.SetDecPunkt(0.06 * scaleFactorBasedOnMaterial) + "</tolerance>");
                        partdef.WriteLine("</simulate_to_stl>");
                    }
                    else
                    {
                        partdef.WriteLine("");
                        partdef.WriteLine("<simulate_to_stl>");
                        // Mode 2 simulates from FT.stl into FT.stl. Mode 3 on a first run
                        // simulates from RT.stl into FT.stl.
                        if (RestBlankStockDef == 1)
                        {
                            partdef.WriteLine("   <stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</stl_file>");
                            if (Caldefen.IsCaldefenDisk(0) == 1)
                                partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BlankC.stl</input_stl_file>");
                            else
                                partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Blank.stl</input_stl_file>");
                        }
                        else if (RestBlankStockDef == 2)
                        {
                            partdef.WriteLine("   <stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</stl_file>");
                            partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</input_stl_file>");
                        }
                        else if (RestBlankStockDef == 3)
                        {
                            if (FirstGo == 1)
                            {
                                partdef.WriteLine("   <stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</stl_file>");
                                partdef.WriteLine("   <input_stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "RT.stl</input_stl_file>");
                                // Type 11 keeps FirstGo at 1, so the next step is still treated as
                                // a first run.
                                if (curveType != 11)
                                    FirstGo = 0;
                            }
                            else
                            {
                                partdef.WriteLine("   <stl_file>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "FT.stl</stl_file>");
                            }
                        }
                        partdef.WriteLine("   <tolerance>" + MWtemplate.SetDecPunkt(0.06 * scaleFactorBasedOnMaterial) + "</tolerance>");
                        partdef.WriteLine("</simulate_to_stl>");
                        partdef.WriteLine("");
                    }
                }

                // Lists the SV meshes for the blank as sv1, sv2 and so on; slot 0 of List is
                // skipped.
                MW_DataGen.GetSVList(ref List, 0, Nesting.GetBlank());
                for (int i = 1; i < List.Length; i++)
                    partdef.WriteLine("<sv" + i.ToString() + ">" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + List[i] + "</sv" + i.ToString() + ">");
                // blank_collcheck uses GetWVname with ForCollCheck 1. This gives WS.stl or one of
                // its variants, or WVRough{Run}.stl for type 17.
                partdef.WriteLine("<blank_collcheck>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + GetWVname(ref W, ref fB, ref Tool, 1, Run) + "</blank_collcheck>");

                if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float _))
                {
                    partdef.WriteLine("<blank_collcheck_closed>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "blank_collcheck_closed.stl</blank_collcheck_closed>");
                    partdef.WriteLine("<blank_collcheck_open>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "blank_collcheck_open.stl</blank_collcheck_open>");
                }

                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3 && SBHoleCalculationError == 0)
                {
                    partdef.WriteLine("<blank_collcheckSB>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WSsbHole.stl</blank_collcheckSB>");
                }

                // Up to and including the regenerate step, or when no regenerate step is set, the
                // restblank is RestBlank{X_Angle}.stl. After that step it is RestBlankS.stl, which
                // the regenerate step's stock block trims.
                if (b <= Mill.mGS.BindexRegenerateRestblank || Mill.mGS.BindexRegenerateRestblank == 0)
                {
                    partdef.WriteLine("<RestBlank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "RestBlank" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString() + ".stl</RestBlank>");
                }
                else
                {
                    partdef.WriteLine("<RestBlank>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "RestBlankS.stl</RestBlank>");
                }

                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                    partdef.WriteLine("<WV_SB>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WVsb.stl</WV_SB>");

                // NumFits comes from C_NumFits, with null or empty treated as 0. A failed parse
                // also gives 0.
                double.TryParse((W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) == null
                    || W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()==""?0: W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)).ToString(),out double NumFits);
                for (int i = 1; i <= NumFits; i++)

                {
                    // Each fit adds PLBG and PDL entries that both point at CavD{i}.stl. With a
                    // protective belt, it also adds one PSG entry per fit.
                    partdef.WriteLine("<PLBG>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "CavD" + i.ToString() + ".stl</PLBG>");
                    partdef.WriteLine("<PDL>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "CavD" + i.ToString() + ".stl</PDL>");
                    if (Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID()) == 1)
                        partdef.WriteLine("<PSG>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "PLSG.stl</PSG>");
                }
                // Drillings add both BDbg meshes with swapped indices: BD0 is BDbg1.stl and BD1 is
                // BDbg0.stl.
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
                {
                    partdef.WriteLine("<BD0>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BDbg1.stl</BD0>");
                    partdef.WriteLine("<BD1>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "BDbg0.stl</BD1>");
                }
                double modelF = 0;
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) == null)
                    modelF = 0;
                else
                    double.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString(), out modelF);
                if (modelF > 0)
                {
                    partdef.WriteLine("<MP0>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "MP0.stl</MP0>");
                    partdef.WriteLine("<MP1>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "MP1.stl</MP1>");
                }

                // The user label is added only on side X_Angle 0, with a non-empty user mark and a
                // positive engraving depth.
                if (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID()), ParameterAddresses.HK.Set.MS.EngravingDepth) > 0
                    && W.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark).ToString() != ""
                    && Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    partdef.WriteLine("<ULL>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "UserLabel.stl</ULL>");

                if (Nesting.GetMaterialID() == 23 || (Nesting.GetMaterialID() >= 338 && Nesting.GetMaterialID() <= 341))
                {
                    partdef.WriteLine("<WBP>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "WBP.stl</WBP>");
                    partdef.WriteLine("<PCC>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "PC_Col.stl</PCC>");
                }

                // R24_ functions, recognized by their first four characters, add a
                // SUH_{X_Angle}.stl mesh.
                if (gridFunctionName != "" && gridFunctionName.Substring(0, 4) == "R24_")
                    partdef.WriteLine("<SUH>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "SUH_" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString() + ".stl</SUH>");

                // Type 2 with 5-axis surfaces, on a material that allows 5-axis simulation, gives
                // W.stl as the 3-axis mesh and Wsplit_3.stl as the undercut mesh.
                if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 2 && Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_HasAx5sf)) > 0 && Material.MatAllow5AxSim(Nesting.GetMaterialID()) == 1)
                {
                    partdef.WriteLine("<mesh_3ax>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "W.stl</mesh_3ax>");
                    partdef.WriteLine("<mesh_undercut>" + MW_DataGen.GetMWDir() + "Input" + WNr.ToString() + Path.DirectorySeparatorChar + "Wsplit_3.stl</mesh_undercut>");
                }
                // The part closes with machine_angle interpolation and a 0.5 maximum angle.
                partdef.WriteLine("<interpolation_type>machine_angle</interpolation_type>");
                partdef.WriteLine("<max_angle>0.5</max_angle>");
                partdef.WriteLine("</part>");
                partdef.WriteLine("</partdef>");
                partdef.Close();
            }

            Main.DCCP(dirCNCFolder, "PartDef Done");
        }

        /// <summary>
        /// Reads a direction as two points: vertex 1 of facets 1 and 5 of an STL, so the mesh needs
        /// at least six slots. A bare name gets GetInDir_MW() prefixed and .stl appended, and the
        /// resolved path is written back through FileName. Example: HESV becomes
        /// GetInDir_MW()+HESV.stl.
        /// </summary>
        public static void GetVector(ref string FileName, ref P3D P1, ref P3D P2)
        {
            // A name that contains the directory separator is taken as a full path and left
            // without the prefix.
            if (FileName.IndexOf(Path.DirectorySeparatorChar) + 1 == 0)
            {
                FileName = MW_DataGen.GetInDir_MW() + FileName;
            }
            if (FileName.Substring(FileName.Length - 4, 4) != ".stl")
            {
                FileName = FileName + ".stl";
            }
            MW_DataGen.ReadSTL(FileName, out tdFe[] mesh, out _, false);

            tdFe Face1 = mesh[1];
            tdFe Face5 = mesh[5];
            P1.X = Face1.Point1X;
            P1.Y = Face1.Point1Y;
            P1.Z = Face1.Point1Z;
            P2.X = Face5.Point1X;
            P2.Y = Face5.Point1Y;
            P2.Z = Face5.Point1Z;
        }

        /// <summary>
        /// Returns vertex 3 of facet 1 of GetInDir_MW()+Filename+.stl in P1.
        /// </summary>
        public static void GetDrillPos(string Filename, ref P3D P1)
        {
            tdFe[] STLmesh = null;
            MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + Filename + ".stl", out STLmesh, out _, false);
            P1.X = STLmesh[1].Point3X;
            P1.Y = STLmesh[1].Point3Y;
            P1.Z = STLmesh[1].Point3Z;
        }

        /// <summary>
        /// Builds a 1-based XY point list from vertex 1 of each even facet, leaving Z at 0.
        /// Example: 10 facets give P.Length 6, with points from facets 2, 4, 6, 8 and 10.
        /// </summary>
        public static void GetPoints(string Dateiname, ref P3D[] P)
        {
            tdFe[] STLmesh = null;
            int Size2 = 0;
            MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + Dateiname + ".stl", out STLmesh, out _, false);
            Size2 = STLmesh.Length - 1;
            P = new P3D[(int)Math.Round(Size2 / 2.0d + 1.0d)];
            for (short x = 1; x < P.Length; x++)
            {
                P[x].X = STLmesh[x * 2].Point1X;
                P[x].Y = STLmesh[x * 2].Point1Y;
            }
        }

        private static void SaveInsertionDirection(StreamWriter writer, string InName, ref P3D P1, ref P3D P2)
        {
            P3D P3;
            P3 = default;

            P3D P4;
            P4 = default;

            float Winkel = 0;
            P3D P5;
            P5 = default;

            byte myMax = Convert.ToByte(EngineSets.GetParaAx4Ax());

            float MA = EngineSets.MaxAngle();

            if (myMax > 0)
            {
                // Mode 1 zeroes X on both points, which flattens the line into the YZ plane. Mode
                // 2 zeroes Y, which flattens it into the XZ plane.
                if (myMax == 1)
                {
                    P1.X = 0;
                    P2.X = 0;
                }

                // Axe C.
                else if (myMax == 2)
                {
                    P1.Y = 0;
                    P2.Y = 0;
                }

                if ((InName != "I")) // The first insertion direction will not be modified.
                {
                    // Builds the vector.
                    P3.X = P2.X - P1.X;
                    P3.Y = P2.Y - P1.Y;
                    P3.Z = P2.Z - P1.Z;

                    // The direction is normalized and flipped to point upward, so its angle to +Z
                    // (P4) is at most 90 degrees.
                    MW_DataGen.NormaliseVector(ref P3);

                    if ((P3.Z < 0))
                    {
                        P3.X *= -1;
                        P3.Y *= -1;
                        P3.Z *= -1;
                    }

                    P4.Z = 1;

                    // The result of CalcVectorAngle is multiplied by 180/pi to get degrees before
                    // it is compared with MaxAngle.
                    DrillDetailAx5.CalcVectorAngle(ref P3, ref P4, ref Winkel);
                    Winkel *= (float)(180 / Calc.Pi());

                    // Reduces the tilt by scaling the offset from the Z unit vector by 0.95 * MA /
                    // Winkel. Example: 30 degrees with MA 20 gives a factor of 0.633, and (0.5, 0,
                    // 0.866) becomes (0.317, 0, 0.915), about 19.1 degrees. The result is not
                    // renormalized; P1 moves to the origin and P2 becomes ten times the result.
                    if (Winkel > MA)
                    {
                        var correctionFactor = MA / Winkel;

                        correctionFactor = (float)(correctionFactor * 0.95);
                        P5.X = P3.X - P4.X;
                        P5.Y = P3.Y - P4.Y;
                        P5.Z = P3.Z - P4.Z;

                        P5.X *= correctionFactor;
                        P5.Y *= correctionFactor;
                        P5.Z *= correctionFactor;

                        P3.X = P4.X + P5.X;
                        P3.Y = P4.Y + P5.Y;
                        P3.Z = P4.Z + P5.Z;

                        P1.X = 0;
                        P1.Y = 0;
                        P1.Z = 0;

                        P2.X = P3.X * 10;
                        P2.Y = P3.Y * 10;
                        P2.Z = P3.Z * 10;
                    }
                }
            }
            else // 3 axis.
            {
                // Builds the vector.
                P3.X = P2.X - P1.X;
                P3.Y = P2.Y - P1.Y;
                P3.Z = P2.Z - P1.Z;

                // In 3-axis mode, the direction is normalized, flipped upward, then raised in Z by
                // 0.1 steps with renormalization until the angle drops below MaxAngle - 1.
                // Example: MA 20 stops at the first angle under 19 degrees. P2 is then rebuilt as
                // P1 plus the unit direction.
                MW_DataGen.NormaliseVector(ref P3);

                if (P3.Z < 0)
                    InvertVector(ref P3);

                // Computes the angle.
                P4.X = 0;
                P4.Y = 0;
                P4.Z = 1;

                // If CalcVecAngleGrad reports failure (0), the direction is written without the
                // tilt adjustment.
                if (CalcVecAngleGrad(ref P3, ref P4, ref Winkel) == 1)
                {
                    while (Winkel >= MA - 1)
                    {
                        P3.Z += 0.1f;
                        MW_DataGen.NormaliseVector(ref P3);
                        CalcVecAngleGrad(ref P3, ref P4, ref Winkel);
                    }
                }

                // Adjust the second point.
                P2.X = P1.X + P3.X;
                P2.Y = P1.Y + P3.Y;
                P2.Z = P1.Z + P3.Z;
            }

            // Saves the line.
            writer.WriteLine("START_" + InName);
            // The higher-Z point is written first (P2 on a tie), so the block lists the line from
            // the top down whatever order the caller used.
            if (P1.Z > P2.Z)
            {
                writer.WriteLine((MW_DataGen.MWN(P1.X) + (" " + (MW_DataGen.MWN(P1.Y) + (" " + MW_DataGen.MWN(P1.Z))))));
                writer.WriteLine((MW_DataGen.MWN(P2.X) + (" " + (MW_DataGen.MWN(P2.Y) + (" " + MW_DataGen.MWN(P2.Z))))));
            }
            else
            {
                writer.WriteLine((MW_DataGen.MWN(P2.X) + (" " + (MW_DataGen.MWN(P2.Y) + (" " + MW_DataGen.MWN(P2.Z))))));
                writer.WriteLine((MW_DataGen.MWN(P1.X) + (" " + (MW_DataGen.MWN(P1.Y) + (" " + MW_DataGen.MWN(P1.Z))))));
            }

            writer.WriteLine("END_" + InName);
        }

        /// <summary>
        /// Negates all three components in place.
        /// </summary>
        private static void InvertVector(ref P3D V)
        {
            V.X = V.X * -1.0f;
            V.Y = V.Y * -1.0f;
            V.Z = V.Z * -1.0f;
        }

        /// <summary>
        /// Puts in Angle the angle in degrees between V1 and V2, folded into 0..90 so opposite
        /// directions read as parallel. Returns 1 on success and 0 when an exception was traced.
        /// Example: (1, 0, 1) and (0, 0, 1) give szam 0.7071 and 45 degrees. A zero-length vector
        /// makes szam NaN, so Angle is NaN while 1 is still returned.
        /// </summary>
        public static byte CalcVecAngleGrad(ref P3D V1, ref P3D V2, ref float Angle)
        {
            byte r = 0;
            try
            {
                // Dot product of V1 and V2. Dividing it by both lengths gives szam, the cosine of
                // the angle.
                var Z = V1.X * V2.X + V1.Y * V2.Y + V1.Z * V2.Z;
                var N = (float)Math.Pow(Math.Pow(V1.X, 2) + Math.Pow(V1.Y, 2) + Math.Pow(V1.Z, 2), 0.5);
                var N2 = (float)Math.Pow(Math.Pow(V2.X, 2) + Math.Pow(V2.Y, 2) + Math.Pow(V2.Z, 2), 0.5);
                var szam = Z / (N * N2);
                if (szam >= 1)
                {
                    Angle = 0;
                }
                else
                {
                    // This is acos(szam) written with atan: atan(-x/sqrt(1-x²)) + 2·atan(1). szam
                    // >= 1 is handled above because the square root would then be 0 or NaN.
                    Angle = (float)(Math.Atan(-szam / Math.Sqrt(-szam * szam + 1)) + 2 * Math.Atan(1));
                }

                Angle = (float)Math.Abs(Angle * 180 / Calc.Pi());

                // Folding example: 135 degrees becomes 45.
                if (Angle > 90)
                {
                    Angle = Math.Abs(Angle - 180);
                }
                r = 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return r;
        }

        /// <summary>
        /// Writes a vertical line through P, from 20 above it to 20 below it in Z.
        /// </summary>
        private static void SavePoints(StreamWriter writer, string InName, ref P3D P)
        {
            writer.WriteLine("START_" + InName);
            writer.WriteLine((MW_DataGen.MWN(P.X) + (" " + (MW_DataGen.MWN(P.Y) + (" " + MW_DataGen.MWN(P.Z + 20))))));
            writer.WriteLine((MW_DataGen.MWN(P.X) + (" " + (MW_DataGen.MWN(P.Y) + (" " + MW_DataGen.MWN(P.Z - 20))))));
            writer.WriteLine("END_" + InName);
        }

        /// <summary>
        /// Builds the 1-based ES table of insertion vectors and curves for a step and returns its
        /// count as an object, which callers convert. The first matching case wins: R20_PDS_180,
        /// _GES_ attachments, drilling types 4/5/10, label type 20, model fits, bar-removal types
        /// 6/7/8, then cavity fits. ff is reset to 1 and lowered to 0.5 for bar removal and for IOP
        /// cavity curves. When no case applies, 0 is returned and ES is left as passed.
        /// </summary>
        public static object GetNumInsertVectors(ref Work W, short FBtyp, ref FB fB, ref InsertT[] ES, ref MW_DataGen.BarMarker[] RMsteg, ref float ff, string dirCNCFolder = "")
        {
            object r = 0;
            byte Mindx;
            byte[] MindxA = null;
            Mindx = 0;

            if (dirCNCFolder == "")
                dirCNCFolder = GlobalV.Mp.GetCNCFolder();

            byte N;
            // N is the side from X_Angle, swapped between 0 and 1 for flip-side materials. Only
            // GetNumDrillings uses it.
            N = Convert.ToByte(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle));
            if (Material.MaterialFlipSide(Nesting.GetMaterialID()) == 1)
                N = (byte)Math.Abs(N - 1);
            ff = 1;

            if ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName)).ToString().IndexOf("R20_PDS_180") + 1 > 0)
            {
                r = 1;
                ES = new InsertT[2];
                ES[1].FN_Vector = "HESV.stl";
                ES[1].FN_Curve = "WV.stl";
            }
            else if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().IndexOf("_GES_") + 1 > 0)
            {
                // The attachment count is returned as the raw parameter object. The table gets one
                // GSV{i}/GSC{i} pair per attachment.
                r = W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments);
                ES = new InsertT[Convert.ToInt32(r) + 1];
                short i;
                for (i = 1; i < ES.Length; i++)
                {
                    ES[i].FN_Vector = "GSV" + i + ".stl";
                    ES[i].FN_Curve = "GSC" + i + ".stl";
                }
            }

            else if (FBtyp == 4 || FBtyp == 5 || FBtyp == 10)
            {
                // GetNumDrillings returns the count and fills MindxA with a mesh index per
                // drilling. Entry i uses BD{MindxA[i]}.stl and BV{MindxA[i]}.stl and stops at the
                // first color change.
                r = MW_DataGen.GetNumDrillings(ref W, N, ref MindxA, dirCNCFolder);
                ES = new InsertT[Convert.ToInt32(r) + 1];
                short i;
                for (i = 1; i <= Convert.ToDouble(r); i++)
                {
                    Mindx = MindxA[i];
                    ES[i].FN_Curve = "BD" + Mindx + ".stl";
                    ES[i].FN_Vector = "BV" + Mindx + ".stl";
                    ES[i].EndWhenCChange = 1;
                }
            }
            else if (FBtyp == 20)
            {
                // Type 20 has one curve that is split by color into several C blocks. It has no
                // direction file, so it reuses the base direction.
                r = 1;
                ES = new InsertT[Convert.ToInt32(r) + 1];
                short i = 1;
                ES[i].FN_Vector = "";
                ES[i].FN_Curve = "UserLabel_MP.stl";
                ES[i].InternMulticurve = 1;
            }

            else if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) != Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) && ((FP.CheckTypForModellPassung(Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType))) == 1) && FBtyp < 3))
            {
                // The model-fit case applies only when the ModelFitting and RemainingSurface flags
                // differ, the indication type passes CheckTypForModellPassung, and the type is
                // below 3. Its curves, MPS{X_Angle}C{i}.stl, use no direction file.
                r = W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits);
                ES = new InsertT[Convert.ToInt32(r) + 1];
                for (short i = 1; i < ES.Length; i++)
                {
                    ES[i].FN_Vector = "";
                    ES[i].FN_Curve = "MPS" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString() + "C" + i + ".stl";
                }
            }

            else if (!(Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1 && FBtyp == 9))
            {
                // This block is skipped entirely for type 9 on side X_Angle 1.
                if (FBtyp == 6 || FBtyp == 7 || FBtyp == 8)
                {
                    // Bar removal adds one StegNB_C{i}.stl curve for each marker whose RemoveIndex
                    // is 2 (types 6 and 7) or 1 (type 8), with only the first half of each mesh
                    // read. Table slots are consecutive while curve names follow the marker index.
                    // Example: if markers 2 and 5 match, ES[1] is StegNB_C2.stl and ES[2] is
                    // StegNB_C5.stl.
                    ff = 0.5f;
                    r = 0;
                    ES = new InsertT[1];
                    short i;
                    for (i = 1; i < RMsteg.Length; i++)
                    {
                        if (((FBtyp == 6 || FBtyp == 7) && RMsteg[i].RemoveIndex == 2) || (FBtyp == 8 && RMsteg[i].RemoveIndex == 1))
                        {
                            r = Convert.ToDouble(r) + 1;
                            Array.Resize<InsertT>(ref ES, ES.Length + 1);
                            ES[ES.Length - 1].FN_Vector = "";
                            ES[ES.Length - 1].FN_Curve = "StegNB_C" + i.ToString() + ".stl";
                        }
                    }
                }
                else if ((FBtyp != 9) && Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) != Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)))
                {
                    // Cavity fits apply when the RemainingSurface and Fitting flags differ and the
                    // type is not 9. Each uses direction CavI{i}.stl with curve CavD{i}.stl, or
                    // CavC{i}.stl at half length for MaterialIsIOP materials.
                    r = W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits);
                    ES = new InsertT[Convert.ToInt32(r) + 1];
                    for (int i = 1; i < ES.Length; i++)
                    {
                        ES[i].FN_Vector = "CavI" + i.ToString() + ".stl";

                        if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1)
                        {
                            ff = 0.5f;
                            ES[i].FN_Curve = "CavC" + i.ToString() + ".stl";
                        }
                        else
                        {
                            ES[i].FN_Curve = "CavD" + i.ToString() + ".stl";
                        }
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Names the STL whose contour a step follows (ForCollCheck 0) or its collision-check mesh
        /// (ForCollCheck 1). Sinter-bar-only functions with sinter bars on give WS.stl or WVsb.stl.
        /// Type 17 gives WVRough{Run}.stl for both uses. Collision checks, the listed types and
        /// R30_PC_ names give WS.stl or a variant. Other steps pick a WV, WVsl, WVRoughE, Prefab or
        /// WV_S mesh.
        /// </summary>
        public static string GetWVname(ref Work W, ref FB fB, ref Tool Tool, byte ForCollCheck, short Run)
        {
            string result = null;
            var FBName = fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();

            if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0 &&
                Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0 &&
                Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_SinBar)) == 1 &&
                Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                if (FBName.IndexOf("_HSC") + 1 > 0)  //Z1 HSC Distanziertes Bearbeiten der Sinterbrücken	
                {
                    if (ForCollCheck == 1)
                        result = "WS.stl";
                    else
                        result = "WVsb.stl";
                }
                else
                {
                    if (ForCollCheck == 1)
                        result = "WS.stl";
                    else
                        result = "WVsb.stl";
                }
            }
            else if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 17)
                result = "WVRough" + Run.ToString() + ".stl";

            else if (ForCollCheck == 1 || (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 0
                || Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 6
                || Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 7
                || Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 8
                || new string(FBName.Take(7).ToArray()) == "R30_PC_"    //Pre-Contact
                || Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 24
                || Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 25
                || Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 26))
            {
                // Later assignments override earlier ones. IsCaldefenDisk gives WS_IV.stl, and an
                // _HSC name then switches to WSsb.stl when sinter bars are on, or to WVRough.stl
                // for prefab materials, with the prefab choice winning.
                result = "WS.stl";

                if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID()) == 1)
                {
                    result = "WS_IV.stl";
                }

                if (FBName.IndexOf("_HSC") + 1 > 0)     //Z1 adapter call
                {
                    if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                    {
                        result = "WSsb.stl";
                    }
                    if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
                    {
                        result = "WVRough.stl";
                    }
                }
            }
            else
            {
                // For grinding materials that are not grinding wheels, type 9 uses WV.stl. With no
                // dummy path, a tool diameter over 1.5 and the first side unfinished, the step
                // uses WVRoughE.stl; otherwise it uses WVsl.stl.
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()) == true && Material.MaterialIsGrindingWheel(Nesting.GetMaterialID()) == 0)   //Z1 russian___
                {
                    // mx is the absolute X_Dummypath value when that parses as a number, and 0
                    // otherwise.
                    byte mx = 0;
                    if (double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Dummypath).ToString(), out _))
                        mx = (byte)Math.Abs(Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Dummypath)));
                    if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 9)   //grindbar
                    {
                        result = "WV.stl";
                    }
                    else if ((mx == 0) && (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) > 1.5) && (Mill.mGS.FirstSideFinished == 0))
                    {
                        result = "WVRoughE.stl";
                        // Marks side X_Angle as having used WVRoughE.stl. This shared flag
                        // outlives the call.
                        Mill.mGS.WVrExpandedUsedSide[Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle))] = 1;
                    }
                    else
                        result = "WVsl.stl";
                }
                else if (Material.MaterialIsBlockMill(Nesting.GetMaterialID()) == 1 && Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 23)
                {
                    result = "WVsl.stl";
                }
                else
                {
                    result = "WV.stl";
                }
                // PrefabKonus overrides the choice with WV{X_Angle}Prefab.stl, for example
                // WV1Prefab.stl on side 1.
                if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "PrefabKonus")       //Zirkon prefab cons
                {
                    result = "WV" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString() + "Prefab.stl";
                }
                //Russian___ stl too small for minitool
                if (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 1.5 && result == "WV.stl" && File.Exists(MW_DataGen.GetInDir_MW() + "WVsl.stl"))
                    result = "WVsl.stl";

                // MaterialIsProteticDisk materials with a PSM function get WV_S.stl last. This
                // overrides every earlier choice in this branch, including the small-tool switch
                // to WVsl.stl.
                if ((Material.MaterialIsProteticDisk(Nesting.GetMaterialID()) == 1) && fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().IndexOf("PSM") + 1 != 0)
                    result = "WV_S.stl";
            }
            return result;
        }
    }
}
