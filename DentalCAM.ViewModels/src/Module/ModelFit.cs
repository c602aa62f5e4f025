/*
 * Searches a grid of per-side Z values for side 0 cells whose next cell in y has no value, builds
 * a triangle fan lid over each such boundary that is large enough, and writes the lids of both
 * sides to MP0.stl and MP1.stl. FillHG seeds the marker grid HG, each unmarked boundary cell
 * starts a path from FBC.CPA, CheckPath accepts it and returns its centre, CheckForStars walks
 * rays from that centre and GenerateLid turns the ray ends into triangles. Every traced path is
 * marked in HG so no boundary is followed twice.
 */
using System;
using System.Windows.Media;

namespace DentalCAM.ViewModels.Module
{
    public static class ModelFit
    {

        public static void CheckForModelFit(ref Work W, ref Utils.OffsetArray<Mill.GridValue> GD)
        {
            Utils.OffsetArray<short> HG = null;
            PathSets[] P = null;

            int Xmax = 0;
            int Ymax = 0;

            Preplines.PruefStern[] R = null;

            // Cleared first so an early return leaves the count at 0.
            W.SetParameter(ParameterAddresses.WorkConstants.C_NumModelFits, 0, true);
            if (FP.CheckTypForModellPassung(Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType))) == 0) return;

            VisuAx4.Visu = 0;

            byte Side = 0;
            float GS = MW_DataGen.GetMW_GS();
            FillHG(ref HG, ref GD);


            short LIDNO = 0;
            Preplines.CreateStern(GS, ref R, 120, 8f, 0f);
            // Index 0 is a placeholder; GenerateLid appends after it, and paths and rays are
            // likewise used from index 1.
            tdFe[] D0 = new tdFe[1];
            tdFe[] D1 = new tdFe[1];

            for (int ix = GD.GetLowerBound(0); ix < GD.GetLength(0); ix++)
            {
                for (int iy = GD.GetLowerBound(1); iy < GD.GetLength(1) - 1; iy++)
                {
                    if (GD[ix, iy].Side[Side].HasValue == 1 && GD[ix, iy + 1].Side[Side].HasValue == 0)
                        if (HG[ix, iy] == 0)
                        {
                            //Werte nicht besetzt
                            CalcMonitor.PrintPoint(Side, ix, iy, 255, 0, 0, 2);
                            
                            FBC.CPA(ref GD, 0, ref P, 1, ix, iy, 0);

                            // On success Xmax and Ymax receive the centre of the path's bounding
                            // box, not maxima.
                            if (CheckPath(ref P, GS, ref Xmax, ref Ymax) == 1)
                            {
                                CalcMonitor.PrintPoint(Side, ix, iy, 0, 255, 0, 2);
                                // LIDNO is both the colour of this lid's triangles and the final
                                // stored count.
                                LIDNO++;
                                EnterPathInHG(ref HG, ref P);

                                // Rays are evaluated on side 0 only; the side 1 lid reuses their
                                // FoundPoint.
                                CheckForStars(ref GD, Side, Xmax, Ymax, ref R);
                                GenerateLid(ref GD, GS, Xmax, Ymax, ref R, 0, LIDNO, ref D0);
                                GenerateLid(ref GD, GS, Xmax, Ymax, ref R, 1, LIDNO, ref D1);
                            }
                            else
                            {
                                // Rejected paths are marked too, so their cells start no further
                                // trace.
                                EnterPathInHG(ref HG, ref P);
                            }
                        }
                }
            }

            MW_DataGen.SaveFieldInFile(ref D0, MW_DataGen.GetInDir_MW() + "MP0.stl", false);
            MW_DataGen.SaveFieldInFile(ref D1, MW_DataGen.GetInDir_MW() + "MP1.stl", false);

            W.SetParameter(ParameterAddresses.WorkConstants.C_NumModelFits, LIDNO, true);

        }

        /// <summary>
        /// HG gets GD's bounds, all zero, then the cells of the path FBC.CPA returns for these
        /// arguments are marked.
        /// </summary>
        private static void FillHG(ref Utils.OffsetArray<short> HG, ref Utils.OffsetArray<Mill.GridValue> GD)
        {
            PathSets[] P = null;

            HG = new Utils.OffsetArray<short>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));

            FBC.MarkWorkVolume(ref GD, 0, 1, 0);

            CalcMonitor.ShowGrid(ref GD, 0f, 10f);

            FBC.CPA(ref GD, 0, ref P, 0, 0, 0, 0);
            EnterPathInHG(ref HG, ref P);

        }

        private static void EnterPathInHG(ref Utils.OffsetArray<short> HG, ref PathSets[] P)
        {
            for (int i = 1; i < P.Length; i++)
                HG[P[i].X, P[i].Y] = 1;
        }

        /// <summary>
        /// Returns 1 when the bounding box of P[1..], scaled by GS, exceeds 2.5 in both directions,
        /// and only then sets Xm, Ym to its rounded centre. With GS 0.1, X 10..40 and Y 5..36 give
        /// 3.0 by 3.1 and centre (25, 20), as Math.Round takes 20.5 to the even 20. A path with no
        /// point past index 0 is rejected.
        /// </summary>
        private static byte CheckPath(ref PathSets[] P, float GS, ref int Xm, ref int Ym)
        {
            byte CheckPath;
            int Xmin = 0;
            int Xmax = 0;
            int Ymin = 0;
            int Ymax = 0;
            for (int i = 1; i < P.Length; i++)
            {
                if (i == 1)
                {
                    Xmin = P[i].X; Xmax = P[i].X;
                    Ymin = P[i].Y; Ymax = P[i].Y;
                }
                else
                {
                    if (Xmin > P[i].X) Xmin = P[i].X;
                    if (Xmax < P[i].X) Xmax = P[i].X;
                    if (Ymin > P[i].Y) Ymin = P[i].Y;
                    if (Ymax < P[i].Y) Ymax = P[i].Y;

                }
            }
            float A = (Xmax - Xmin) * GS;
            float Bx = (Ymax - Ymin) * GS;

            if (A > 2.5 && Bx > 2.5)
            {
                CheckPath = 1;
                Xm = (int)Math.Round(((Xmin + Xmax) / 2.0));
                Ym = (int)Math.Round(((Ymin + Ymax) / 2.0));
            }
            else
                CheckPath = 0;

            return CheckPath;
        }

        /// <summary>
        /// For each ray, walks offsets 1 to V.Length - 2 from the centre until ToolCalc.InRange
        /// returns 0. The second cell with a value sets Zf and FoundPoint; later valued cells
        /// within 0.2 of Zf move DefineLen to their index, and the first beyond 0.2 sets it to
        /// index + 1 and ends the ray. Example: second cell at j = 3 with Z 5.1, j = 4 at 5.15, j =
        /// 5 at 5.6 gives FoundPoint 3, DefineLen 6. Fewer than two valued cells leave both 0.
        /// </summary>
        public static void CheckForStars(ref Utils.OffsetArray<Mill.GridValue> GD, byte Side, int Xm, int Ym, ref Preplines.PruefStern[] RV)
        {
            float Zf = 0; float Zc = 0;
            int px;
            int py;
            short APC;
            CalcMonitor.PrintPoint(Side, Xm, Ym, 255, 255, 255, 6);
            for (short i = 1; i < RV.Length; i++)
            {
                APC = 0;
                RV[i].DefineLen = 0;
                RV[i].FoundPoint = 0;
                for (short j = 1; j < RV[i].V.Length - 1; j++)
                {
                    px = Xm + RV[i].V[j].dX;
                    py = Ym + RV[i].V[j].dY;
                    if (ToolCalc.InRange(ref GD, px, py) == 0) break;
                    if (GD[px, py].Side[Side].HasValue == 1)
                    {
                        APC++;
                        if (APC == 2)
                        {
                            Zf = GD[px, py].Side[Side].Z;
                            RV[i].FoundPoint = j;
                            CalcMonitor.PrintPoint(Side, px, py, 0, 0, 255, 2);
                        }
                        else if (APC > 2)
                        {
                            Zc = GD[px, py].Side[Side].Z;
                            if (Math.Abs(Zf - Zc) > 0.2f)
                            {
                                CalcMonitor.PrintPoint(Side, px, py, 0, 255, 0, 2);
                                RV[i].DefineLen = (short)(j + 1);
                                break;

                            }
                            else
                            {
                                RV[i].DefineLen = (short)j;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one triangle per ray, coloured C: Point1 is the ray cell at DefineLen on side 0
        /// or FoundPoint on side 1, Point2 the centre, both scaled by GS; side 1 flips the normal
        /// and negates Z.
        /// </summary>
        private static void GenerateLid(ref Utils.OffsetArray<Mill.GridValue> GD, float GS, int Xm, int Ym, ref Preplines.PruefStern[] RV, byte Side, short C, ref tdFe[] D)
        {
            float Zmin = 0; float Zmax = 0;
            short pi;
            int n0;
            // The second loop finds ray i's triangle at D[i + RI], relying on the entries appended
            // above following RI consecutively.
            short RI = (short)(D.Length - 1);
            for (short i = 1; i < RV.Length; i++)
            {
                n0 = Preplines.AddToDFE(ref D);
                D[n0].Color = C;
                float PZ;
                if (Side == 0)
                {
                    D[n0].NormalZ = 1;
                    pi = RV[i].DefineLen;
                    PZ = 1;
                }
                else
                {
                    D[n0].NormalZ = -1;
                    pi = RV[i].FoundPoint;
                    PZ = -1;
                }
                D[n0].Point1X = (Xm + RV[i].V[pi].dX) * GS;
                D[n0].Point1Y = (Ym + RV[i].V[pi].dY) * GS;
                D[n0].Point1Z = GD[(Xm + RV[i].V[pi].dX), (Ym + RV[i].V[pi].dY)].Side[Side].Z * PZ;

                D[n0].Point2X = Xm * GS;
                D[n0].Point2Y = Ym * GS;
                D[n0].Point2Z = 0;
                if (i == 1)
                {
                    Zmin = D[n0].Point1Z;
                    Zmax = D[n0].Point1Z;
                }
                else
                {
                    if (Zmin > D[n0].Point1Z) Zmin = D[n0].Point1Z;
                    if (Zmax < D[n0].Point1Z) Zmax = D[n0].Point1Z;
                }
            }
            // Centre height is midway between the lowest and highest Point1Z, so it needs all rays
            // first.
            float ZH = (Zmin + Zmax) / 2;
            // Point3 is the previous ray's Point1, ray 1 wrapping to the last, which closes the
            // fan: with rays 1..4, triangle 1 takes ray 4 and triangle 2 takes ray 1.
            for (short i = 1; i < RV.Length; i++)
            {
                short i0 = (short)(i - 1);
                if (i0 == 0) i0 = (short)(RV.Length - 1);
                D[i + RI].Point3X = D[i0 + RI].Point1X;
                D[i + RI].Point3Y = D[i0 + RI].Point1Y;
                D[i + RI].Point3Z = D[i0 + RI].Point1Z;
                D[i + RI].Point2Z = ZH;
            }
        }
    }
}
