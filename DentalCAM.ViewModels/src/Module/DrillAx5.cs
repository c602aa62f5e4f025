/*
 * Finds drill positions on a work piece by scanning its mesh in many tilted orientations.
 * Ax5DrillCheck stops when drillings are already counted. It hands over to Lorviro when the OEM
 * has a drill vector file, uses external curve data when ECD_Read returns 1, and runs the mesh
 * scan otherwise. The scan imports the STL as points, tilts them, rasterises each tilt into a grid
 * and tests every cell against ring stencils. Each accepted cell becomes a DrillSet, and nearby
 * points are marked with 100 plus the drill index so that later tests avoid them. At the end every
 * candidate goes through DrillDetailAx5.DrillEvaluation, and the accepted count is stored on the
 * work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    internal static class DrillAx5
    {
        /// <summary>
        /// A drill candidate: tilt angles a and b, plus the grid cell index multiplied by 0.25 in X
        /// and Y; the three arrays hold two entries each.
        /// </summary>
        public class DrillSet
        {
            public byte Ok;

            public float a;

            public float b;

            public float X;

            public float Y;

            public P3D Vec;

            public float[] R_Lid;

            public float[] Z_Lid;

            public float Z_Mid;

            public float R_Min;

            public float[] Z_Min;

            public P3D BVP1;

            public P3D BVP2;

            public DrillSet()
            {
                R_Lid = new float[2];
                Z_Lid = new float[2];
                Z_Min = new float[2];
            }
        }

        private struct HGset
        {
            public int Z;

            public int PLindex;
        }

        private struct HGVal
        {
            public HGset[] Z;
        }

        private const double GS_K = 0.25;

        private const short StepA = 3;

        /// <summary>
        /// Set to 28 on every Ax5DrillCheck call; it bounds the tilt angles tried by GetBohrListe.
        /// </summary>
        private static float MaxAngle;

        public static void Ax5DrillCheck(ref Work W, string DDir, Blank blank = null)
        {
            DrillSet[] BL = null;
            // Falls back to the blank from Nesting when the caller passes none.
            if (blank == null)
            {
                blank = Nesting.GetBlank();
            }
            MaxAngle = 28f;
            // A positive C_NumDrillings means drillings already exist, so nothing is recomputed.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0.0)
            {
                return;
            }
            // A drill vector file takes precedence over both the external curve data and the mesh
            // scan.
            if (OEM.Instance.HaveBohrVektorDatei())
            {
                Lorviro.DrillVectorFile(ref W);
                return;
            }
            if (ExternCurveData.ECD_Read() == 1)
            {
                ExternCurveData.InitializeDrillings(W);
            }
            else
            {
                GetBohrListe(ref W, ref BL, DDir, blank);
            }
        }

        /// <summary>
        /// BL grows one entry per accepted cell across all tilts; BL[0] stays a placeholder, so
        /// candidates start at index 1.
        /// </summary>
        private static void GetBohrListe(ref Work W, ref DrillSet[] BL, string DDir, Blank blank)
        {
            OffsetArray<Ax4.Ax4Grid> G = null;
            List<Ax4.PointInSpace> PL = null;
            BL = new DrillSet[1];
            // The work file path is DDir followed by the work file name, imported with 0.25 as its
            // step argument.
            Ax4.ImportSTL(ref PL, 0.25f, DDir + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName)?.ToString()));
            Ax4.PointInSpace[] tiltedPoints = new Ax4.PointInSpace[PL.Count()];
            int i;
            // Points start at index 1, and every point begins with status 1, which CheckIfDrill
            // counts as occupied on the work ring.
            for (i = 1; i < PL.Count(); i++)
            {
                Ax4.PointInSpace pointInSpace = PL[i];
                pointInSpace.Status = 1;
                PL[i] = pointInSpace;
            }
            // A positive ReferencePoint is 1-based and is shifted down by one, while 0 stays 0.
            int shapeIndex = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
            if (shapeIndex > 0)
            {
                shapeIndex = shapeIndex - 1;
            }
            float Scal = 0;
            // All three outputs go into Scal, so it ends with whichever value
            // GetDefaultScalFactors writes last.
            Nesting.GetDefaultScalFactors(ref Scal, ref Scal, ref Scal, blank.GetShape(shapeIndex));
            ToolCalc.ToolAreaSet[] TAS_HKRing = null;
            ToolCalc.ToolAreaSet[] TAS_Hollow = null;
            ToolCalc.ToolAreaSet[] TAS_Work = null;
            ToolCalc.ToolAreaSet[] TAS_Mark = null;
            // Indication 11 uses a 1-unit hollow area, a work ring of 3.8 × Scal and areas of 5
            // and 7 × Scal. Other indications use a fixed 3×3 hollow stencil, a 1.6 × Scal work
            // ring and a 2 × Scal mark area.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 11.0)
            {
                ToolCalc.GetToolArea2D(1f, 0.25f, 1, ref TAS_Hollow);
                ToolCalc.GetRing(3.8f * Scal, 0.25f, ref TAS_Work);
                ToolCalc.GetToolArea2D(5f * Scal, 0.25f, 1, ref TAS_Mark);
                ToolCalc.GetToolArea2D(7f * Scal, 0.25f, 1, ref TAS_HKRing);
            }
            else
            {
                // Index 0 is unused, index 1 is the centre, and indexes 2 to 9 walk round the
                // eight neighbours, so a hollow cell needs its whole 3×3 block empty.
                TAS_Hollow = new ToolCalc.ToolAreaSet[10];
                TAS_Hollow[1].dX = 0;
                TAS_Hollow[2].dX = 0;
                TAS_Hollow[3].dX = 1;
                TAS_Hollow[4].dX = 1;
                TAS_Hollow[5].dX = 1;
                TAS_Hollow[6].dX = 0;
                TAS_Hollow[7].dX = -1;
                TAS_Hollow[8].dX = -1;
                TAS_Hollow[9].dX = -1;
                TAS_Hollow[1].dY = 0;
                TAS_Hollow[2].dY = 1;
                TAS_Hollow[3].dY = 1;
                TAS_Hollow[4].dY = 0;
                TAS_Hollow[5].dY = -1;
                TAS_Hollow[6].dY = -1;
                TAS_Hollow[7].dY = -1;
                TAS_Hollow[8].dY = 0;
                TAS_Hollow[9].dY = 1;
                ToolCalc.GetRing(1.6f * Scal, 0.25f, ref TAS_Work);
                ToolCalc.GetToolArea2D(2f * Scal, 0.25f, 1, ref TAS_Mark);
                ToolCalc.GetToolArea2D(7f * Scal, 0.25f, 1, ref TAS_HKRing);
            }
            // The untilted orientation is scanned first.
            float a = 0f;
            float b = 0f;
            TiltPL(a, b, PL, ref tiltedPoints);
            Ax4.PLtoGRID(ref tiltedPoints, ref G);
            VisuAx4.VisuGD(ref G);
            CheckForDrills(ref W, a, b, ref G, PL, ref tiltedPoints, ref TAS_Hollow, ref TAS_Work, ref TAS_Mark, ref TAS_HKRing, ref BL);
            i = 1;
            // Starting at -28 in steps of 3, a and b each take 19 values (-28, -25 … -1, 2 … 26),
            // giving 361 tilted scans after the untilted one.
            for (a = -1f * MaxAngle; a <= MaxAngle; a += 3f)
            {
                for (b = -1f * MaxAngle; b <= MaxAngle; b += 3f)
                {
                    if (a != 0f && b != 0f)
                    {
                        TiltPL(a, b, PL, ref tiltedPoints);
                        Ax4.PLtoGRID(ref tiltedPoints, ref G);
                        VisuAx4.VisuGD(ref G);
                        CheckForDrills(ref W, a, b, ref G, PL, ref tiltedPoints, ref TAS_Hollow, ref TAS_Work, ref TAS_Mark, ref TAS_HKRing, ref BL);
                        i++;
                    }
                }
            }
            short drillCount = 0;
            // Evaluates every candidate from every tilt; DrillEvaluation decides which of them
            // raise drillCount.
            for (i = 1; i < BL.Length; i++)
            {
                DrillDetailAx5.DrillEvaluation(ref W, ref BL[i], ref drillCount, DDir);
            }
            // Only drills DrillEvaluation accepts are counted in drillCount, so the stored count can
            // be lower than BL.Length - 1.
            W.SetParameter(ParameterAddresses.WorkConstants.C_NumDrillings, drillCount, true);
        }

        private static void CheckForDrills(ref Work W, float a, float b, ref OffsetArray<Ax4.Ax4Grid> G, List<Ax4.PointInSpace> PL, ref Ax4.PointInSpace[] PLR, ref ToolCalc.ToolAreaSet[] HollowRing, ref ToolCalc.ToolAreaSet[] WorkRing, ref ToolCalc.ToolAreaSet[] MarkRing, ref ToolCalc.ToolAreaSet[] SelRing, ref DrillSet[] BL)
        {
            // Skips three cells at each edge and stops three before GetLength in each axis.
            int length = G.GetLength(0);
            int length2 = G.GetLength(1);
            for (int i = G.GetLowerBound(0) + 3; i < length - 3; i++)
            {
                for (int j = G.GetLowerBound(1) + 3; j < length2 - 3; j++)
                {
                    VisuAx4.PrindPix(i, j, 200, 0, 0, 3);
                    if (!CheckIfDrill(ref G, i, j, ref HollowRing, ref WorkRing, ref MarkRing))
                    {
                        continue;
                    }
                    // After a hit, the marks AddDrill put on PLR are copied back into PL so that
                    // the next tilt starts from them. G is rebuilt from PLR so the rest of this
                    // scan already sees them.
                    AddDrill(ref W, a, b, i, j, ref BL, ref PLR, ref MarkRing, ref SelRing);
                    for (int k = 1; k < PL.Count; k++)
                    {
                        Ax4.PointInSpace pointInSpace = PL[k];
                        pointInSpace.Status = PLR[k].Status;
                        PL[k] = pointInSpace;
                    }
                    Ax4.PLtoGRID(ref PLR, ref G);
                    VisuAx4.VisuGD(ref G);
                    VisuAx4.PrindPix(i, j, 255, 0, 0, 12);
                }
            }
        }

        /// <summary>
        /// A cell qualifies when it is empty (status 0), the work ring around it never has a long
        /// gap without status 1, every hollow stencil cell is empty, and no mark-area cell carries
        /// a drill mark. Any stencil cell outside the grid rejects the cell.
        /// </summary>
        private static bool CheckIfDrill(ref OffsetArray<Ax4.Ax4Grid> G, int X, int Y, ref ToolCalc.ToolAreaSet[] HollowRing, ref ToolCalc.ToolAreaSet[] WorkRing, ref ToolCalc.ToolAreaSet[] MarkRing)
        {
            bool result = false;
            int i;
            int GXM = G.GetLength(0);
            int GXm = G.GetLowerBound(0);
            int GYM = G.GetLength(1);
            int GYm = G.GetLowerBound(1);
            if (X >= GXM || Y >= GYM)
            {
                return result;
            }
            try
            {
                if (G[X, Y].Status != 0)
                {
                    return result;
                }
                result = true;
                short pxC = 0;
                // pxC is the last ring index with status 1. For example, hits at 3 and 6 pass, but
                // hits at 3 and 7 fail because 7 - 3 > 3. A first hit at index 4 fails as well,
                // since pxC starts at 0.
                for (i = 1; i < WorkRing.Length; i++)
                {
                    if ((X + WorkRing[i].dX >= GXM) || (X + WorkRing[i].dX < GXm) || (Y + WorkRing[i].dY < GYm) || (Y + WorkRing[i].dY >= GYM))
                    {
                        return false;
                    }
                    if (G[X + WorkRing[i].dX, Y + WorkRing[i].dY].Status == 1)
                    {
                        if ((i - pxC) > 3)
                        {
                            result = false;
                            return result;
                        }
                        pxC = (short)i;
                    }
                }
                // Checks the gap after the last hit: up to three trailing non-hit ring cells are
                // allowed.
                if ((i - pxC - 1) > 3)
                {
                    result = false;
                    return result;
                }
                for (i = 1; i < HollowRing.Length; i++)
                {
                    if ((X + HollowRing[i].dX >= GXM) || (X + HollowRing[i].dX < GXm) || (Y + HollowRing[i].dY < GYm) || (Y + HollowRing[i].dY >= GYM))
                    {
                        return false;
                    }
                    if (G[X + HollowRing[i].dX, Y + HollowRing[i].dY].Status != 0)
                    {
                        result = false;
                        return result;
                    }
                }
                VisuAx4.PrindPix(X, Y, 0, 0, 255, 8);
                for (i = 1; i < MarkRing.Length; i++)
                {
                    // Statuses above 100 come only from AddDrill marks, so a cell close to an
                    // earlier drill is rejected.
                    if ((short)GetStatus(ref G, X + MarkRing[i].dX, Y + MarkRing[i].dY) > 100)
                    {
                        result = false;
                        return result;
                    }
                }
                VisuAx4.PrindPix(X, Y, 255, 0, 0, 6);
            }
            catch (Exception exception)
            {
                DentalCAM.Utils.ExceptionHandler.TraceException(exception);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns 0 when the read throws, so cells outside the grid count as unmarked.
        /// </summary>
        private static short GetStatus(ref OffsetArray<Ax4.Ax4Grid> G, int X, int Y)
        {
            short result = 0;
            try
            {
                result = G[X, Y].Status;
            }
            catch (Exception exception)
            {
                DentalCAM.Utils.ExceptionHandler.TraceException(exception);
            }
            return result;
        }

        /// <summary>
        /// Appends a DrillSet for cell (X, Y) and sets the mark stencil to 1 in a byte window from
        /// X-20 to X+20 and Y-20 to Y+20. Every tilted point that falls on a marked cell gets
        /// status 100 plus the new index.
        /// </summary>
        private static void AddDrill(ref Work W, float a, float b, int X, int Y, ref DrillSet[] BL, ref Ax4.PointInSpace[] PLR, ref ToolCalc.ToolAreaSet[] MarkRing, ref ToolCalc.ToolAreaSet[] SelRing)
        {
            Array.Resize(ref BL, BL.Length + 1);
            // copy is the index of the new entry in BL.
            short copy = (short)(BL.Length - 1);
            BL[copy] = new DrillSet
            {
                Ok = 1,
                a = a,
                b = b,
                X = (float)((double)X * 0.25),
                Y = (float)((double)Y * 0.25)
            };
            OffsetArray<byte> HG = new OffsetArray<byte>((int)Math.Round((double)X - 20.0), (int)Math.Round((double)X + 20.0), (int)Math.Round((double)Y - 20.0), (int)Math.Round((double)Y + 20.0));
            for (int i = 1; i < MarkRing.Length; i++)
            {
                HG[X + MarkRing[i].dX, Y + MarkRing[i].dY] = 1;
            }
            for (int j = 1; j < PLR.Length; j++)
            {
                if (MarkHG(ref HG, PLR[j].X, PLR[j].Y) == 1)
                {
                    // The byte cast keeps only values up to 255, so from index 156 onward the mark
                    // wraps to low values.
                    PLR[j].Status = (byte)(copy + 100);
                }
            }
        }

        private static byte MarkHG(ref OffsetArray<byte> HG, int X, int Y)
        {
            byte result = 0;
            // Points outside the window return 0 and stay untagged.
            if (X >= HG.GetLowerBound(0) && X < HG.GetLength(0) && Y >= HG.GetLowerBound(1) && Y < HG.GetLength(1))
            {
                result = HG[X, Y];
            }
            return result;
        }

        /// <summary>
        /// Converts b and then a from degrees to radians and fills the 2×2 block [1..2, 1..2] of
        /// each matrix. Calc.TiltPointInSpace applies both to every point from index 1, and the
        /// status is copied unchanged. PLR must have at least PL.Count entries.
        /// </summary>
        public static void TiltPL(float a, float b, List<Ax4.PointInSpace> PL, ref Ax4.PointInSpace[] PLR)
        {
            float[,] RX = new float[3, 3];
            float[,] RXZ = new float[3, 3];
            float bRadians = (float)((double)b * Calc.Pi() / 180.0);
            float aRadians = (float)((double)a * Calc.Pi() / 180.0);
            RX[1, 1] = (float)Math.Cos(bRadians);
            RX[2, 1] = (float)(Math.Sin(bRadians) * -1.0);
            RX[1, 2] = (float)Math.Sin(bRadians);
            RX[2, 2] = (float)Math.Cos(bRadians);
            RXZ[1, 1] = (float)Math.Cos(aRadians);
            RXZ[2, 1] = (float)(Math.Sin(aRadians) * -1.0);
            RXZ[1, 2] = (float)Math.Sin(aRadians);
            RXZ[2, 2] = (float)Math.Cos(aRadians);
            for (int i = 1; i < PL.Count; i = i + 1)
            {
                Calc.TiltPointInSpace(ref RX, ref RXZ, PL[i], ref PLR[i]);
                PLR[i].Status = PL[i].Status;
            }
        }
    }
}
