/*
 * Builds and places the triangle meshes a nested work is made from, all exchanged as STL files in
 * InDir. GenSinterBarLimitations widens the traced work outline on the grid with a tool-area
 * stamp. It then writes a wall strip along the widened outline and a flat band joining the two
 * outlines. TransSTLs moves the work's STL files through TransformComplete with one translation,
 * one Z rotation and, for tilted work, one tilt; GetVZ supplies its Z offset. TrimWS projects
 * facets of the WS and WSR files along the HESV vector. TransformComplete returns on absent files,
 * so optional meshes may be missing.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Media3D;
using static DentalCAM.ViewModels.Module.Mill;
using static System.Net.Mime.MediaTypeNames;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {
        #region SinBar-Steg

        /// <summary>
        /// Changes GD in place: cells around the first traced outline get Marker 1 on side 0, and a
        /// second trace of the same grid yields the widened outline. Grid indices become model
        /// coordinates by multiplying by MW_GS. The two outlines are written as WV_SinSteg.stl and
        /// WS_SinSteg.stl; TransSTLs looks both files up by these exact names.
        /// </summary>
        private static void GenSinterBarLimitations(ref Work W, ref OffsetArray<GridValue> GD, float Zmat)
        {
            // Filled by FindClosestPoint for each inner outline point; both are indices into PS2.
            int H = 0;
            int I = 0;

            // Any nonzero value enables the bar here, while TransSTLs transforms and trims
            // WV_SinSteg.stl only when the same parameter equals exactly 1.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 0) return;

            FBC.MarkWorkVolume(ref GD, 0, 0, 1);

            PathSets[] PS1 = null;
            // PS1 is the outline traced before widening; like TAS, PS2 and DfE below, it is read
            // from index 1, leaving entry 0 unused.
            FBC.CPA(ref GD, 0, ref PS1);

            ToolCalc.ToolAreaSet[] TAS = null;
            // TAS receives grid cell offsets (dX, dY) of a 2D tool area sized by the sinter-bar
            // distance at grid step MW_GS.
            ToolCalc.GetToolArea2D(FP.GetSinBarDistance(), Convert.ToSingle(MW_GS), 1, ref TAS);

            for (int i = 1; i < PS1.Length; i++)
            {
                // Stamping every offset around every outline point marks a band around the
                // outline, so the region traced again below is wider than the first.
                for (int ii = 1; ii < TAS.Length; ii++)
                {
                    GD[PS1[i].X + TAS[ii].dX, PS1[i].Y + TAS[ii].dY].Side[0].Marker = 1;
                }
            }

            PathSets[] PS2 = null;
            // Traced after stamping, so PS2 follows the widened region rather than the original
            // outline.
            FBC.CPA(ref GD, 0, ref PS2);
            // Two facets per segment between consecutive PS2 points, stored from index 1: with
            // PS2.Length = 5 the loop runs i = 1..3, fills indices 1..6, and the array holds 7
            // entries.
            tdFe[] DfE = new tdFe[(PS2.Length - 1) * 2 - 1];
            float Z = Zmat;

            // Facet 2i-1 spans (P_i, Z), (P_i+1, Z) and (P_i+1, -Z); together with facet 2i it
            // forms one vertical quad from +Zmat down to -Zmat between the two points.
            for (int i = 1; i < PS2.Length - 1; i++)
            {
                DfE[i * 2 - 1].Point1X = Convert.ToSingle(PS2[i].X * MW_GS);
                DfE[i * 2 - 1].Point2X = Convert.ToSingle(PS2[i + 1].X * MW_GS);
                DfE[i * 2 - 1].Point3X = Convert.ToSingle(PS2[i + 1].X * MW_GS);
                DfE[i * 2 - 1].Point1Y = Convert.ToSingle(PS2[i].Y * MW_GS);
                DfE[i * 2 - 1].Point2Y = Convert.ToSingle(PS2[i + 1].Y * MW_GS);
                DfE[i * 2 - 1].Point3Y = Convert.ToSingle(PS2[i + 1].Y * MW_GS);
                DfE[i * 2 - 1].Point1Z = Z;
                DfE[i * 2 - 1].Point2Z = Z;
                DfE[i * 2 - 1].Point3Z = -1 * Z;
                // The second facet copies the first, drops its second vertex to -Z and moves its
                // third vertex below the first, so the pair covers the step from top to bottom.
                DfE[i * 2] = DfE[i * 2 - 1];
                DfE[i * 2].Point2Z = DfE[i * 2 - 1].Point3Z;
                DfE[i * 2].Point3X = DfE[i * 2 - 1].Point1X;
                DfE[i * 2].Point3Y = DfE[i * 2 - 1].Point1Y;
            }

            // Only the wall part is saved here; DfE is then replaced by a new array for the flat
            // band.
            SaveFieldInFile(ref DfE, InDir + "WV_SinSteg.stl", Convert.ToBoolean(0));

            // One flat triangle per inner point at indices 1..PS1.Length-2, so the last PS1 point
            // gets no triangle of its own.
            DfE = new tdFe[PS1.Length - 1];

            for (int i = 1; i < PS1.Length - 1; i++)
            {
                // The triangle runs from PS1[i] to PS2[H] and PS2[I], all at Z = 0, so the saved
                // file is a flat band joining the inner and widened outlines.
                FindClosestPoint(ref PS2, PS1[i].X, PS1[i].Y, ref H, ref I, ref GD);
                DfE[i].Point1X = Convert.ToSingle(PS1[i].X * MW_GS);
                DfE[i].Point1Y = Convert.ToSingle(PS1[i].Y * MW_GS);
                DfE[i].Point2X = Convert.ToSingle(PS2[H].X * MW_GS);
                DfE[i].Point2Y = Convert.ToSingle(PS2[H].Y * MW_GS);
                DfE[i].Point3X = Convert.ToSingle(PS2[I].X * MW_GS);
                DfE[i].Point3Y = Convert.ToSingle(PS2[I].Y * MW_GS);
                DfE[i].Point1Z = 0;
                DfE[i].Point2Z = 0;
                DfE[i].Point3Z = 0;
            }

            SaveFieldInFile(ref DfE, InDir + "WS_SinSteg.stl", Convert.ToBoolean(0));
        }
        #endregion

        #region GetVZ
        /// <summary>
        /// Returns the Z offset used to place every work mesh. It shifts the work by its height
        /// difference against the material, weighted by Imp_Zposition, then adds the material Z
        /// shift. Worked values, before the shift: height 20, work 22, ImpZPos 1 gives ZDiff -2 and
        /// VZ -1.5. ImpZPos 0.2 with the same heights gives -0.4. Height 20, work 17, ImpZPos 0.5
        /// gives ZDiff 3 and VZ -1.5.
        /// </summary>
        public static float GetVZ(ref Work W)
        {
            float VZ = 0;

            float MHeight = Nesting.GetHeight();
            float ZStepCAD = W.CalcZheight();
            float ImpZPos = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_Zposition));
            // A negative ZDiff means the computed work height exceeds the material height reported
            // by Nesting.
            float ZDiff = MHeight - ZStepCAD;

            if (ZDiff < 0)
            {
                // With the work taller than the material, positions beyond ±0.4 are treated as
                // fully up or down. They shift by half the excess plus 0.5, with the sign opposite
                // to ImpZPos. Positions in between scale linearly.
                if (ImpZPos > 0.4)
                {
                    VZ = Convert.ToSingle((Math.Abs(ZDiff) * -0.5) - 0.5);
                }
                else if (ImpZPos < -0.4)
                {
                    VZ = Convert.ToSingle((Math.Abs(ZDiff) * 0.5) + 0.5);
                }
                else
                {
                    VZ = Math.Abs(ZDiff) * ImpZPos * -1;
                }
            }
            else
            {
                // When the work fits, the shift is the spare height times ImpZPos, negated, with
                // no clamping.
                VZ = Math.Abs(ZDiff) * ImpZPos * -1;
            }

            // The material Z shift is added in every branch; TrimWS returns early whenever this
            // same shift is nonzero.
            VZ += Material.GetMaterialZShift(Nesting.GetMaterialID(-1), Nesting.GetHeight());

            return VZ;
        }
        #endregion

        #region TransSTLs
        /// <summary>
        /// Each TransformComplete call reads a file, applies the placement on top of its current
        /// content and writes it back. Every listed file thus moves by the same translation,
        /// rotation and tilt. Which files are handled depends on work parameters, material flags
        /// and the drilling vector setting.
        /// </summary>
        private static void TransSTLs(ref Work W, ref BarMarker[] RMBar, float Zmat, float ZWmin, float ZWmax)
        {
            float vA = 0;
            float vB = 0;
            BLO.LevelSet BLOLevelSet = default(BLO.LevelSet);
            float[,] RMbloA = null;
            float[,] RMbloB = null;

            float VX = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX));
            // Y translation and Z rotation are negated before use; VA later goes straight into
            // Math.Cos and Math.Sin, so it is taken as radians.
            float VY = (Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY))) * -1;
            float VA = (Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ))) * -1;

            float vZX = 0;
            float vZY = 0;
            float vZZ = 0;

            float BlankZ = 0;
            float BlankR = 0;

            float VZ = GetVZ(ref W);

            #region Transform W
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                W.GetMW_BLOresult(ref vA, ref vB);

                BLO.GetLevel(vA, vB, ref BLOLevelSet);

                // The raw angles from GetMW_BLOresult are replaced by ArcSin of the level's normal
                // components, NY for vA and NX for vB.
                vA = Calc.ArcSin(BLOLevelSet.NY);
                vB = Calc.ArcSin(BLOLevelSet.NX) * 1;

                Calc.GetRotationMatrix(vA, ref RMbloA);
                Calc.GetRotationMatrix(vB, ref RMbloB);
                // W.stl is tilted into a separate Wk.stl. vZX, vZY and vZZ receive the offsets
                // that TransformComplete adds after tilting every file passed BLO = 1.
                MW_Math.TiltSTL_BLO(InDir + @"W.stl", InDir + @"Wk.stl", vA, vB, 1, ref vZX, ref vZY, ref vZZ);
            }
            else
            {
                // The matrices and offsets are still filled with zero angles and zero values
                // because every TransformComplete call below takes them by ref.
                Calc.GetRotationMatrix(0, ref RMbloA);
                Calc.GetRotationMatrix(0, ref RMbloB);
                vZX = 0;
                vZY = 0;
                vZZ = 0;
            }

            // Only MType 1 makes Blank.stl be placed, and Blank.stl is passed BLO 0, so it is
            // never tilted.
            int MType = Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1), Convert.ToInt16(Nesting.GetBlankID()), ref BlankZ, ref BlankR);
            if (MType == 1)
            {
                TransformComplete(InDir + @"Blank.stl", VX, VY, VZ, VA, Convert.ToByte(0), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            // W.stl itself gets BLO 0 even on tilted work; the tilted copy is Wk.stl, which is not
            // transformed in this method.
            TransformComplete(InDir + @"W.stl", VX, VY, VZ, VA, Convert.ToByte(0), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, ZWmin, ZWmax);
            #endregion

            #region Transform Kapp and Gusshelper
            // Zero translation: HESV is only rotated and, when tilted, tilted. The PEVn, BVn,
            // BV0_n and BV1_n files below are likewise given 0, 0, 0.
            TransformComplete(InDir + @"HESV.stl", 0, 0, 0, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            #endregion

            #region Transform all rotationsdependant
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)) > 0)
            {
                TransformComplete(InDir + @"PEV.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"CaC.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);

                TransformComplete(InDir + @"PLBG.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"PLB.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"PLSG.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                // Fit files are numbered from 1 to C_NumFits inclusive, e.g. a count of 3 handles
                // PEV1.stl to PEV3.stl.
                for (int i = 1; i <= Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)); i++)
                {
                    TransformComplete(InDir + @"PEV" + i.ToString() + ".stl", 0, 0, 0, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                }
                TransformComplete(InDir + @"PLGND.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }
            #endregion

            #region Transform all scenedependant
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0)
            {
                TransformComplete(InDir + @"MP0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"MP1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            TransformComplete(InDir + @"WV.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            TransformComplete(InDir + @"WVColCheck.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            // WVRough is placed when the material has no plan blank or has a special blank; the
            // special-blank query is repeated here instead of reusing MType.
            if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1)) == 0 || Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1), Convert.ToInt16(Nesting.GetBlankID()), ref BlankZ, ref BlankR) == 1)
            {
                TransformComplete(InDir + @"WVRough.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            float ZScrapParameter = 0;
            // RestBlank keeps its Z: VZ is 0, BLO is 0 so there is no tilt, and ZScrapParameter,
            // which is 0, is passed as the Z tilt offset.
            TransformComplete(InDir + @"RestBlank.stl", VX, VY, 0, VA, Convert.ToByte(0), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref ZScrapParameter, 0, 0);

            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                TransformComplete(InDir + @"WV_SinSteg.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            TransformComplete(InDir + @"RT.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);

            // Trimming runs after WVRough, WVColCheck and WV_SinSteg have been placed above, so it
            // acts on their final positions. It is skipped for plan-blank and prefab materials,
            // and file names are passed without InDir.
            if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1)) == 0 && Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1)) == 0)
            {
                TrimWV(@"WVrough.stl");
                TrimWV(@"WVColCheck.stl");
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                {
                    TrimWV(@"WV_SinSteg.stl");
                }
            }

            TransformComplete(InDir + @"WS0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            TransformComplete(InDir + @"WS1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            TransformComplete(InDir + @"WSR0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            TransformComplete(InDir + @"WSR1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            TransformComplete(InDir + @"WS_SinSteg.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);

            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1)) || Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1), Convert.ToInt16(Nesting.GetBlankID()), ref BlankZ, ref BlankR) == 1)
            {
                TransformComplete(InDir + @"GPf.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"UBG0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"UBG1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"UBG.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"Webene.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1)) == 1)
            {
                TransformComplete(InDir + @"PreRough_1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"PreRough_0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"WV0Prefab.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"WV1Prefab.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            // Bar files Steg1..StegN and StegB1..StegBN are placed with N = RMBar.Length - 1, e.g.
            // RMBar.Length 4 gives three of each. This happens when the material uses no grind
            // bar, or passes both fixed-bar checks.
            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1)) == 0 || (Material.MaterialHasFixBar(Nesting.GetMaterialID(-1)) == 1 && Material.MaterialIsPritiCrown(Nesting.GetMaterialID(-1)) == 0))
            {
                for (int i = 1; i < RMBar.Length; i++)
                {
                    TransformComplete(InDir + @"Steg" + i.ToString() + ".stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                    TransformComplete(InDir + @"StegB" + i.ToString() + ".stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                }
            }

            TransformComplete(InDir + @"SRMred.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            TransformComplete(InDir + @"SRMrem.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);

            if (W.DropCount() > 0)
            {
                TransformComplete(InDir + @"Drops.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                TransformComplete(InDir + @"BD0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"BD1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);

                // Without the drilling vector file, BGzbg, BVn and BPfn are placed. With it, BV0_n
                // and BV1_n are placed instead. n runs from 1 to C_NumDrillings inclusive.
                if (!OEM.Instance.HaveBohrVektorDatei())
                {
                    TransformComplete(InDir + @"BGzbg.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                }

                for (int i = 1; i <= Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); i++)
                {
                    if (!OEM.Instance.HaveBohrVektorDatei())
                    {
                        TransformComplete(InDir + @"BV" + i.ToString() + ".stl", 0, 0, 0, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                        TransformComplete(InDir + @"BPf" + i.ToString() + ".stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                    }
                    else
                    {
                        TransformComplete(InDir + @"BV0_" + i.ToString() + ".stl", 0, 0, 0, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                        TransformComplete(InDir + @"BV1_" + i.ToString() + ".stl", 0, 0, 0, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                    }
                }
            }

            if (Material.MaterialHasFixBar(Nesting.GetMaterialID(-1)) == 1)
            {
                TransformComplete(InDir + @"Wsr.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"Bbgr.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"PreIH.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"WVStegRemove.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);

            }

            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_HasAx5sf)) > 0)
            {
                TransformComplete(InDir + @"KM0.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
                TransformComplete(InDir + @"KM1.stl", VX, VY, VZ, VA, Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            }

            // Angle 0 and BLO 0: the user label is only translated, never rotated or tilted.
            TransformComplete(InDir + @"UserLabel.stl", VX, VY, VZ, 0, Convert.ToByte(0), ref RMbloA, ref RMbloB, ref vZX, ref vZY, ref vZZ, 0, 0);
            #endregion
        }
        #endregion

        #region TrimWS
        /// <summary>
        /// Slides facets of WSR0, WSR1, WS0 and WS1 along the unit HESV direction so they land on a
        /// fixed Z plane, then rewrites each file in place. It does nothing when the material Z
        /// shift is nonzero, so the shift passed on to TrimDfE as BMZ is always 0.
        /// </summary>
        private static void TrimWS(ref Work W, float Zmat)
        {
            tdFe[] DfE = null;
            MeldeRix.ColoredMeshf mesh;

            P3D DV = new P3D();
            P3D V0M = new P3D();
            P3D V1M = new P3D();
            float VZ = Material.GetMaterialZShift(Nesting.GetMaterialID(-1), Nesting.GetHeight());
            float ZPadding = (Zmat + Material.GetMaterialZShift(Nesting.GetMaterialID(-1), Nesting.GetHeight()));
            float ZUnderneathPadding = (-1 * Zmat + Material.GetMaterialZShift(Nesting.GetMaterialID(-1), Nesting.GetHeight()));

            string BPath;
            float ImpIsTilt;
            // ImpIsTilt is 1 only when Imp_IsWorkTilted equals exactly 1. It reaches TrimDfE as
            // ZTRb, the distance from Z = 0 at which moved vertices end.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                ImpIsTilt = 1;
            }
            else
            {
                ImpIsTilt = 0;
            }

            if (VZ != 0)
            {
                return;
            }

            string WCurveName1 = "HESV";
            // DV becomes the unit vector pointing from V1M to V0M of the HESV curve; TrimDfE moves
            // vertices along it.
            MW_Curves.GetVector(ref WCurveName1, ref V0M, ref V1M);
            DV.X = V0M.X - V1M.X;
            DV.Y = V0M.Y - V1M.Y;
            DV.Z = V0M.Z - V1M.Z;

            double D = Math.Pow(Math.Pow(DV.X, 2) + Math.Pow(DV.Y, 2) + Math.Pow(DV.Z, 2), 0.5);
            DV.X = DV.X / (float)D;
            DV.Y = DV.Y / (float)D;
            DV.Z = DV.Z / (float)D;

            for (byte Side = 0; Side <= 1; Side++)
            {
                for (byte I = 0; I <= 1; I++)
                {
                    if (Side == 0)
                    {
                        BPath = @"WSR";
                    }
                    else
                    {
                        BPath = @"WS";
                    }

                    ReadSTL(InDir + BPath + I.ToString() + @".stl", out DfE, out mesh);

                    // Facet 0 is skipped, as in TransformComplete; the edited facets are written
                    // back under the same file name.
                    for (int i = 1; i < DfE.Length; i++)
                    {
                        TrimDfE(ref Side, I, Zmat, ref DV, ref DfE[i], ImpIsTilt, ZPadding, ZUnderneathPadding, VZ);
                    }

                    WriteSTL(InDir + BPath + I.ToString() + @".stl", tdFeUtils.ToMesh(DfE, Convert.ToBoolean(false)));
                }
            }
        }

        /// <summary>
        /// Projects one facet along HV onto a Z plane. For Side 0 the plane is Z = -(ZTRb + BMZ);
        /// for Side 1 it is Z = ZTRb + BMZ. With ZTRb 1 and BMZ 0, index-0 files end at Z = -1 and
        /// index-1 files at Z = +1. Untilted work puts both at Z = 0.
        /// </summary>
        private static void TrimDfE(ref byte R, byte Side, float Zmat, ref P3D HV, ref tdFe DfE, float ZTRb, float Z0, float Z1, float BMZ)
        {
            float d1;
            float d2;
            float d3;
            float Z1d;
            float Z2d;
            float Z3d;
            bool IsPoint = false;
            // For R 0 (the WSR files), only facets with a vertex above BMZ (Side 0) or below it
            // (Side 1) are moved, and any such facet is moved whatever its color. For R 1 IsPoint
            // stays false, so only facets with Color 0 are moved.
            if (R == 0)
            {
                if (Side == 0)
                {
                    if (DfE.Point1Z > BMZ || DfE.Point2Z > BMZ || DfE.Point3Z > BMZ)
                    {
                        IsPoint = true;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    if (DfE.Point1Z < BMZ || DfE.Point2Z < BMZ || DfE.Point3Z < BMZ)
                    {
                        IsPoint = true;
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // Z1d to Z3d hold each vertex's Z distance above the target plane; subtracting them
            // below lands all three vertices on that plane.
            if (DfE.Color == 0 || IsPoint == true)
            {
                if (Side == 0)
                {
                    Z1d = DfE.Point1Z + ZTRb + BMZ;
                    Z2d = DfE.Point2Z + ZTRb + BMZ;
                    Z3d = DfE.Point3Z + ZTRb + BMZ;
                }
                else
                {
                    Z1d = DfE.Point1Z - (ZTRb + BMZ);
                    Z2d = DfE.Point2Z - (ZTRb + BMZ);
                    Z3d = DfE.Point3Z - (ZTRb + BMZ);
                }
            }
            else
            {
                if (R != 0)
                {
                    return;
                }
                float TmpAll = 2 * Zmat - 15;
                Z1d = 0;
                Z2d = 0;
                Z3d = 0;
                if (Side == 0)
                {
                    d1 = Z0 - DfE.Point1Z;
                    if (d1 < TmpAll)
                    {
                        Z1d = TmpAll - d1;
                    }
                    d2 = Z0 - DfE.Point2Z;
                    if (d2 < TmpAll)
                    {
                        Z2d = TmpAll - d2;
                    }
                    d3 = Z0 - DfE.Point3Z;
                    if (d3 < TmpAll)
                    {
                        Z3d = TmpAll - d3;
                    }
                }
                else
                {
                    d1 = DfE.Point1Z + (Z1);
                    if (d1 < TmpAll)
                    {
                        Z1d = (TmpAll - d1) * -1;
                    }
                    d2 = DfE.Point2Z + Z1;
                    if (d2 < TmpAll)
                    {
                        Z2d = (TmpAll - d2) * -1;
                    }
                    d3 = DfE.Point3Z + Z1;
                    if (d3 < TmpAll)
                    {
                        Z3d = (TmpAll - d3) * -1;
                    }
                }
            }
            // Each vertex moves by -Zd / HV.Z times HV, which lowers its Z by exactly Zd and
            // shifts X and Y along the same direction. Example: Side 0, ZTRb 1, BMZ 0, vertex Z 3
            // gives Z1d 4. With HV = (0.6, 0, 0.8), Tmp is -5, the vertex moves by (-3, 0, -4) and
            // ends at Z = -1.
            float Tmp = Z1d / HV.Z * -1;
            float Tmp2 = Z2d / HV.Z * -1;
            float Tmp3 = Z3d / HV.Z * -1;

            DfE.Point1X = DfE.Point1X + Tmp * HV.X;
            DfE.Point1Y = DfE.Point1Y + Tmp * HV.Y;
            DfE.Point1Z = DfE.Point1Z + Tmp * HV.Z;
            DfE.Point2X = DfE.Point2X + Tmp2 * HV.X;
            DfE.Point2Y = DfE.Point2Y + Tmp2 * HV.Y;
            DfE.Point2Z = DfE.Point2Z + Tmp2 * HV.Z;
            DfE.Point3X = DfE.Point3X + Tmp3 * HV.X;
            DfE.Point3Y = DfE.Point3Y + Tmp3 * HV.Y;
            DfE.Point3Z = DfE.Point3Z + Tmp3 * HV.Z;
        }
        #endregion

        #region TransformComplete
        /// <summary>
        /// Places one STL file in place. Per facet, the optional tilt and tilt offsets come first,
        /// then the Z rotation by VA, the translation by VX, VY and VZ, and the rescale to the
        /// blank shape. A missing file is left alone, and a file that reads back empty is deleted
        /// after writing.
        /// </summary>
        private static void TransformComplete(string FN, float VX, float VY, float VZ, float VA, byte BLO, ref float[,] RMbloA, ref float[,] RMbloB, ref float vZX, ref float vZY, ref float vZZ, float Zmin = 0, float Zmax = 0)
        {
            tdFe[] DfE = null;
            float[,] RMb = new float[3, 3];
            tdFe DfE2 = default(tdFe);
            MeldeRix.ColoredMeshf mesh;

            if (!System.IO.File.Exists(FN))
            {
                return;
            }

            // Only entries [1,1], [1,2], [2,1] and [2,2] are set, giving a rotation by VA in the
            // XY plane; all other entries stay 0.
            RMb[1, 1] = (float)Math.Cos(VA);
            RMb[2, 1] = (float)(Math.Sin(VA) * -1);
            RMb[1, 2] = (float)Math.Sin(VA);
            RMb[2, 2] = (float)Math.Cos(VA);

            ReadSTL(FN, out DfE, out mesh);

            for (int i = 1; i < DfE.Length; i++)
            {
                // The color is saved before the transforms and written back afterwards, so
                // whatever they do to Color is undone.
                int tColor = DfE[i].Color;
                // Only BLO exactly 1 tilts; the tilted copy gets the vZ offsets and then replaces
                // the original before the shared placement.
                if (BLO == 1)
                {
                    Calc.TiltDfE(ref RMbloA, ref RMbloB, ref DfE[i], ref DfE2);
                    MW_Math.TransformDfE_mw(ref DfE2, vZX, vZY, vZZ);
                    DfE[i] = DfE2;
                }

                Calc.RotateDfE(ref DfE[i], ref RMb);
                MW_Math.TransformDfE_mw(ref DfE[i], VX, VY, VZ);
                Nesting.ReScalDfE(ref DfE[i], Nesting.GetBlank().GetShape());
                DfE[i].Color = Convert.ToInt16(tColor);

                // Only Point1Z of each facet widens the Zmin and Zmax range, which starts from the
                // values passed in, 0 by default.
                if (DfE[i].Point1Z > Zmax)
                {
                    Zmax = DfE[i].Point1Z;
                }

                if (DfE[i].Point1Z < Zmin)
                {
                    Zmin = DfE[i].Point1Z;
                }
            }

            // The placed facets overwrite the source file; when DfE has no entries the file just
            // written is deleted, so later File.Exists checks skip it.
            WriteSTL(FN, tdFeUtils.ToMesh(DfE, Convert.ToBoolean(false)));

            if (DfE.Length < 1)
            {
                Transfer.KillFile(FN);
            }
        }
        #endregion
    }
}
