/*
 * Builds a binary NC grinding program for one workpiece side from STL data. GrindWV reads tool and
 * feature parameters and has ImpSTL build a height grid from the workpiece and bar meshes. It then
 * widens the marked work area by a strip of offsets, rebuilds the path points and finds a working
 * Z for each point. AddNCsentence writes the sentences: a rapid move, spindle and feed records,
 * the path itself and a final retract to RZE. GoToPoint and Bohre add the 24-point circle from
 * CalcHelix to their steps and share the index HC by ref, so the circle continues across segments.
 */
using System;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.ViewModels.Module
{
    public static class FB_Grind
    {
        /// <summary>
        /// Points per circle; path spacing and infeed are both divided by it, so one full turn
        /// advances one spacing or one infeed.
        /// </summary>
        private const short CircleResolution = 24;

        /// <summary>
        /// Returns grinding radius R  
        /// </summary>
        /// R = 0.22
        /// R = 0.22 + 1mm(2. grind)
        public static float GetGrindCircleRadius(byte InclToolRadius)
        {
            var R = 0.22f;
            if (InclToolRadius == 1)
            {
                R = R + 1;
            }

            return R;
        }

        public static void GrindWV(FB fB, Tool Tool, ref float RZE, ref short WNr, ref MW_DataGen.BarMarker[] RMsteg)
        {
            DentalCAM.Utils.OffsetArray<Mill.GridValue> GD = null;
            PathSets[] Os = null;
            ToolCalc.ToolAreaSet[] H = null;
            ToolCalc.ToolArea F = default(ToolCalc.ToolArea);
            float dZWI;
            P3D[] h = null;
            OutPut.NCdataSet N = new OutPut.NCdataSet();
            var DFE = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));

            // extra space for tool
            if (DFE < 1.8f)
            {
                // Clearance width from the tool diameter, e.g. 1.0 gives 1.4 and 2.0 gives 2.6.
                dZWI = DFE + 0.4f;
            }
            else
            {
                dZWI = DFE + 0.6f;
            }

            var XAngle = Convert.ToByte(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle));
            var XCirclePathSpacing = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            var XContourOffset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset));
            var XDeliver = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            // X2 becomes the Z for points without contact: material shift, mirrored on side 1,
            // then lowered by the edge overlap; shift 2.0 and overlap 0.3 give 1.7 on side 0 and
            // -2.3 on side 1.
            var X2 = Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            if (XAngle == 1)
            {
                X2 = X2 * -1;
            }

            X2 = X2 + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1;
            const byte FilterMat = 1;
            // Lateral distance per sentence, e.g. spacing 0.48 gives 0.02.
            var VSpP = XCirclePathSpacing / CircleResolution;

            // Import STL-Data
            ImpSTL(MW_DataGen.GetMWDir() + "Input" + WNr, ref GD, ref RMsteg);

            // Calculates the strip areas
            ToolCalc.GetToolArea2D(dZWI / 2 + XContourOffset, MW_DataGen.GetMW_GS(), 1, ref H);

            // Create working areas
            FBC.MarkWorkVolume(ref GD);
            FBC.CPA(ref GD, 0, ref Os, 0, 0, 0, 0);
            for (var i = 1; i < Os.Length; i++)
            {
                for (var ii = 1; ii < H.Length; ii++)
                {
                    // Every path point is stamped with every strip offset, index 0 skipped as in
                    // all arrays here, so the marked area grows by the strip radius; the next
                    // FBC.CPA call refills Os from this wider marking.
                    GD[Os[i].X + H[ii].dX, Os[i].Y + H[ii].dY].Side[0].Marker = 1;
                }
            }

            FBC.CPA(ref GD, 0, ref Os, 0, 0, 0, 0);

            // Reduce work area by tool radius
            var ToolCor = new Tool();
            // The contact tool is three grid cells narrower than the clearance width, e.g. 1.4 - 3
            // × 0.1 = 1.1; the other geometry is copied from the real tool.
            ToolCor.SetParameter(ParameterAddresses.HK.T.D, dZWI - 3 * MW_DataGen.GetMW_GS());
            ToolCor.SetParameter(ParameterAddresses.HK.T.DShaft, Tool.GetParameter(ParameterAddresses.HK.T.DShaft));
            ToolCor.SetParameter(ParameterAddresses.HK.T.lS, Tool.GetParameter(ParameterAddresses.HK.T.lS));
            ToolCor.SetParameter(ParameterAddresses.HK.T.LCollet, Tool.GetParameter(ParameterAddresses.HK.T.LCollet));
            ToolCor.SetParameter(ParameterAddresses.HK.T.Typ, Tool.GetParameter(ParameterAddresses.HK.T.Typ));
            ToolCor.SetParameter(ParameterAddresses.HK.T.CornerRadius, Tool.GetParameter(ParameterAddresses.HK.T.CornerRadius));
            ToolCalc.GetToolArea3D(ref ToolCor, 0, MW_DataGen.GetMW_GS(), ref F);

            // Calculate work level for each mill path
            for (var i = 1; i < Os.Length; i++)
            {
                // Reset first so that only points whose contact query returns 0 carry FilterMat;
                // GoToPoint later moves to those points in one straight step without the circle.
                Os[i].m_ToolZ_Mat = 0;
                var Err = ToolCalc.GetToolContactWork(ref GD, Os[i].X, Os[i].Y, XAngle, ref F, ref Os[i].m_ToolZ_Work, RZE);
                if (Err == 0)
                {
                    // no work-area within zone
                    Os[i].m_ToolZ_Work = X2;
                    Os[i].m_ToolZ_Mat = FilterMat;
                }
            }

            // calculate N-Code
            using (var Writer = new System.IO.BinaryWriter(System.IO.File.Open(MW_DataGen.GetMWDir() + "Input" + WNr + "\\Grind" + XAngle + ".nc", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Write)))
            {
                CalcHelix(ref h);
                // AddNCsentence only overwrites Style and MP[1..3], so this value (0 or 180000)
                // and whatever MP[0] last held repeat in every later sentence.
                N.MP[4] = 180000 * XAngle;
                // Grid indices are turned into lengths by the grid size.
                var X = Os[1].X * MW_DataGen.GetMW_GS();
                var Y = Os[1].Y * MW_DataGen.GetMW_GS();

                // Rapid traverse
                AddNCsentence(Writer, XAngle, ref N, ref OutPut.CNC.GA, X, Y, RZE);

                // Spindle speed
                N.Style = OutPut.CNC.RV;
                // Written as a full record, so MP[1..3] still carry the rapid move's coordinates.
                N.MP[0] = Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SpindleSpeed));
                Writer.Write(N.Style);

                for (var i = 0; i < N.MP.Length; i++)
                {
                    Writer.Write(N.MP[i]);
                }

                // Advance speed
                N.Style = OutPut.CNC.VS;
                N.MP[0] = Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS)) * 1000;
                Writer.Write(N.Style);

                for (var i = 0; i < N.MP.Length; i++)
                {
                    Writer.Write(N.MP[i]);
                }

                // Write paths .....
                var ZAct = RZE;
                short HC = 1;
                // i2 is raised before use, so the first target is Os[2]; the clamp makes the last
                // index the end condition, and with Os.Length 2 it yields 1 and Os[1] is visited
                // once.
                var i2 = 1;
                do
                {
                    i2++;
                    if (i2 > Os.Length - 1)
                    {
                        i2 = Os.Length - 1;
                    }

                    var z = Os[i2].m_ToolZ_Work;
                    var Mat = Os[i2].m_ToolZ_Mat;
                    // A lower level on a contact point is reached by a helical descent, a higher
                    // one by a straight lift; an equal level, or a lower one on a FilterMat point,
                    // gets no vertical step and GoToPoint runs straight at the new Z.
                    if (z < ZAct && Mat == 0)
                    {
                        Bohre(X, Y, ZAct, z, XDeliver / CircleResolution, ref h, ref HC, Writer, ref N, XAngle);
                    }
                    else if (z > ZAct)
                    {
                        AddNCsentence(Writer, XAngle, ref N, ref OutPut.CNC.PA, X, Y, z);
                    }

                    GoToPoint(ref X, ref Y, z, Os[i2].X * MW_DataGen.GetMW_GS(), Os[i2].Y * MW_DataGen.GetMW_GS(), VSpP, ref h, ref HC, Writer, ref N, XAngle, (byte)Os[i2].m_ToolZ_Mat);
                    // Set to the exact target, which also covers moves GoToPoint skipped as too
                    // short, so the next segment starts from there.
                    X = Os[i2].X * MW_DataGen.GetMW_GS();
                    Y = Os[i2].Y * MW_DataGen.GetMW_GS();
                    ZAct = z;
                } while (i2 != Os.Length - 1);

                AddNCsentence(Writer, XAngle, ref N, ref OutPut.CNC.PA, X, Y, RZE);
            }
        }

        private static void GoToPoint(ref float X, ref float Y, float Z, float Xe, float Ye, float VSpP, ref P3D[] H, ref short HC, System.IO.BinaryWriter BW, ref OutPut.NCdataSet DS, byte Side, byte SkipRot)
        {
            var HCX = default(P3D);
            var X0 = X;
            var Y0 = Y;
            HCX.X = Xe - X0;
            HCX.Y = Ye - Y0;
            // Straight-line length; a segment shorter than one lateral step writes nothing and
            // leaves X and Y unchanged.
            var L = Convert.ToSingle(Math.Pow(Math.Pow(Xe - X, 2) + Math.Pow(Ye - Y, 2), 0.5));
            if (L < VSpP)
            {
                return;
            } // the path is too small

            if (SkipRot == 0)
            {
                // E.g. L = 0.1 with VSpP = 0.02 gives 5 sentences at 0.02 apart, turning the
                // circle 5 of its 24 positions.
                var N = (int)Math.Round(L / VSpP);
                for (var i = 1; i <= N; i++)
                {
                    X = X0 + HCX.X * i / N;
                    Y = Y0 + HCX.Y * i / N;
                    // X with helix-offset
                    AddNCsentence(BW, Side, ref DS, ref OutPut.CNC.PA, X + H[HC].X, Y + H[HC].Y, Z);

                    // helix-rot increase
                    HC = (short)(HC + 1);
                    // HC cycles through 1..24; H[0] is never used.
                    if (HC > H.Length - 1) HC = 1;
                }
            }
            else
            {
                // Without the circle the target is reached in one sentence.
                X = Xe;
                Y = Ye;
                AddNCsentence(BW, Side, ref DS, ref OutPut.CNC.PA, X, Y, Z);
            }
        }

        private static void Bohre(float X, float Y, float Z0, float Z1, float Zstep, ref P3D[] H, ref short HC, System.IO.BinaryWriter BW, ref OutPut.NCdataSet DS, byte Side)
        {
            // drill from workpiece upper level to target point level
            var Z = Z0;
            // Rounded step count, with the last step clamped: Z0 = 0, Z1 = -1.3, Zstep = 0.5 gives
            // round(2.6) = 3 steps at -0.5, -1.0 and -1.3.
            var Zs = (int)Math.Round((Z0 - Z1) / Zstep);
            for (var i = 1; i <= Zs; i++)
            {
                // PP-Level decrease
                Z = Z - Zstep;
                if (Z < Z1)
                {
                    Z = Z1;
                }

                // X with helix-offset
                AddNCsentence(BW, Side, ref DS, ref OutPut.CNC.PA, X + H[HC].X, Y + H[HC].Y, Z);

                // helix-rot increase
                HC = (short)(HC + 1);
                if (HC > H.Length - 1) HC = 1;
            }
        }

        public static void AddNCsentence(System.IO.BinaryWriter BW, byte Side, ref OutPut.NCdataSet DS, ref byte Style, float X, float Y, float Z)
        {
            DS.Style = Style;
            // Coordinates go out in thousandths as integers, e.g. X = 12.3456 becomes 12346 before
            // the axis sign; Z is always negated.
            DS.MP[1] = (int)(Math.Round(X * 1000.0f, 0) * EngineSets.AxDir(1));
            DS.MP[2] = (int)(Math.Round(Y * 1000.0f, 0) * EngineSets.AxDir(2));
            DS.MP[3] = (int)(Math.Round(Z * 1000.0f, 0) * -1);
            // Side 1 mirrors one axis, Y or X depending on the parallel-axis setting.
            if (Side == 1)
            {
                if (EngineSets.GetParalellAxisTurn(0) == 1)
                {
                    DS.MP[2] = DS.MP[2] * -1;
                }
                else
                {
                    DS.MP[1] = DS.MP[1] * -1;
                }
            }

            // Record layout: Style followed by every MP entry, including those this method leaves
            // unchanged.
            BW.Write(DS.Style);
            for (var i = 0; i < DS.MP.Length; i++)
            {
                BW.Write(DS.MP[i]);
            }
        }

        private static void CalcHelix(ref P3D[] H)
        {
            // Calculates a circle around 0.0
            var R = GetGrindCircleRadius(0);
            double PHI = 0;
            // 24 steps of 15 degrees; the first point is (0.22, 0) and H ends with 25 entries.
            var PHIStep = Calc.Pi() * 2 / CircleResolution;
            // Entry 0 stays at its default so the points start at index 1.
            H = new P3D[1];
            for (var i = 1; i <= CircleResolution; i++)
            {
                Array.Resize(ref H, H.Length + 1);
                H[H.Length - 1].X = 0 + (float)(R * Math.Cos(PHI));
                H[H.Length - 1].Y = 0 + (float)(R * Math.Sin(PHI));
                H[H.Length - 1].Z = 0;
                PHI = PHI + PHIStep;
            }
        }

        private static void ImpSTL(string Folder, ref DentalCAM.Utils.OffsetArray<Mill.GridValue> GD, ref MW_DataGen.BarMarker[] RMsteg)
        {
            // Import workpiece
            tdFe[] TDFE = null;
            MeldeRix.ColoredMeshf Mesh;
            var ModH = 0f;
            float MaxZ = default(float), MaxX = default(float), MaxY = default(float);
            var MinX = 0f;
            var MinY = 0f;
            float MinZ = default(float);
            MW_DataGen.ReadSTL(Folder + "\\W.stl", out TDFE, out Mesh, false);
            // Triangle 1 seeds all six bounds, then every corner of each triangle widens them.
            for (var i = 1; i < TDFE.Length; i++)
            {
                // from tdFe-Array to Maximum/Minimum-X,-Y
                if (TDFE[i].Point1X < MinX || i == 1) MinX = TDFE[i].Point1X;
                if (TDFE[i].Point1Y < MinY || i == 1) MinY = TDFE[i].Point1Y;
                if (TDFE[i].Point1Z < MinZ || i == 1) MinZ = TDFE[i].Point1Z;
                if (TDFE[i].Point1X > MaxX || i == 1) MaxX = TDFE[i].Point1X;
                if (TDFE[i].Point1Y > MaxY || i == 1) MaxY = TDFE[i].Point1Y;
                if (TDFE[i].Point1Z > MaxZ || i == 1) MaxZ = TDFE[i].Point1Z;
                if (TDFE[i].Point2X < MinX || i == 1) MinX = TDFE[i].Point2X;
                if (TDFE[i].Point2Y < MinY || i == 1) MinY = TDFE[i].Point2Y;
                if (TDFE[i].Point2Z < MinZ || i == 1) MinZ = TDFE[i].Point2Z;
                if (TDFE[i].Point2X > MaxX || i == 1) MaxX = TDFE[i].Point2X;
                if (TDFE[i].Point2Y > MaxY || i == 1) MaxY = TDFE[i].Point2Y;
                if (TDFE[i].Point2Z > MaxZ || i == 1) MaxZ = TDFE[i].Point2Z;
                if (TDFE[i].Point3X < MinX || i == 1) MinX = TDFE[i].Point3X;
                if (TDFE[i].Point3Y < MinY || i == 1) MinY = TDFE[i].Point3Y;
                if (TDFE[i].Point3Z < MinZ || i == 1) MinZ = TDFE[i].Point3Z;
                if (TDFE[i].Point3X > MaxX || i == 1) MaxX = TDFE[i].Point3X;
                if (TDFE[i].Point3Y > MaxY || i == 1) MaxY = TDFE[i].Point3Y;
                if (TDFE[i].Point3Z > MaxZ || i == 1) MaxZ = TDFE[i].Point3Z;
            }

            // push a border
            var BO = 4f;
            // Only X and Y get the border; the Z range goes unpadded to ShowGrid.
            MinX = MinX - BO;
            MaxX = MaxX + BO;
            MinY = MinY - BO;
            MaxY = MaxY + BO;

            // Calculate grid bounds
            var DFE = MW_DataGen.GetMW_GS();
            // Bounds in grid cells, e.g. MinX = -10 with grid size 0.1 gives -140 after the
            // border.
            var LoBoX = (int)Math.Round(MinX / DFE);
            var UpBoX = (int)Math.Round(MaxX / DFE);
            var LoBoY = (int)Math.Round(MinY / DFE);
            var UpBoY = (int)Math.Round(MaxY / DFE);

            // Create and empty grid
            GD = new DentalCAM.Utils.OffsetArray<Mill.GridValue>(LoBoX, UpBoX, LoBoY, UpBoY);

            // Fill grid……
            for (var i = 1; i < TDFE.Length; i++)
            {
                // The workpiece is entered with 1 and the bar meshes below with 0.
                Mill.SetDfeInGrid(ref TDFE[i], ref GD, DFE, 1, 0);
            }

            // Import Steg(s)
            for (short i = 1; i < RMsteg.Length; i++)
            {
                // Bar files are numbered 1..RMsteg.Length-1; one that yields no data is skipped.
                MW_DataGen.ReadSTL(Folder + "\\Steg" + i + ".stl", out TDFE, out Mesh, true);
                if (TDFE != null)
                {
                    for (var ii = 1; ii < TDFE.Length; ii++)
                    {
                        Mill.SetDfeInGrid(ref TDFE[ii], ref GD, DFE, 0, 0);
                    }
                }
            }

            FBC.CalcNV(ref GD, 0, DFE);
            FBC.CalcNV(ref GD, 1, DFE);

            // GD-Viewer
            CalcMonitor.ShowGrid(ref GD, MinZ + ModH, MaxZ + ModH);

            // invert Z-orientation of bottom
            for (var i = GD.GetLowerBound(0); i <= GD.GetUpperBound(0); i++)
            {
                for (var ii = GD.GetLowerBound(1); ii <= GD.GetUpperBound(1); ii++)
                {
                    // Side 1 heights are negated wherever Side 0 does not have Style 2.
                    if (GD[i, ii].Side[0].Style != 2)
                    {
                        GD[i, ii].Side[1].Z = GD[i, ii].Side[1].Z * -1;
                    }
                }
            }
        }
    }
}
