/*
 * Finds cavities on the height grid of a prepared tooth and writes mesh files for each one.
 * CheckForPreplines scans grid points with ray stars. For each point, CheckPointForPL tests the
 * surroundings, picks one outline point per ray (FindShortLines, FindRest) and filters the outline
 * by size and centering. It then enters the enclosed area into the byte grid PLG, so later scans
 * skip it. If fewer than two outlines are found, the scan is repeated in single-crown mode around
 * the center of the valued area; external curve data replaces the scan entirely. Each outline then
 * goes through ColPL, which builds a triangle fan and requests a local alignment; accepted
 * outlines are saved and recorded in _cavityIndexForPrepline for PreplineIndexForCavity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Mill;
using MeldeRix;
using ObdaRa;

namespace DentalCAM.ViewModels.Module
{
    public static class Preplines
    {
        /// <summary>
        /// Maps each prepline number to the cavity number it became, or to -1 when ColPL returned
        /// null. Slot 0 belongs to the empty first prepline and stays 0. Every CheckForPreplines
        /// call rebuilds this array, so its values mean something only after that call.
        /// </summary>
        private static int[] _cavityIndexForPrepline = new int[1];
        /// <summary>
        /// Reverse lookup through Array.IndexOf: returns the first prepline number mapped to
        /// cavityIndex, or -1 if none is. Cavity numbers start at 1; asking for 0 returns 0,
        /// because slot 0 always holds 0.
        /// </summary>
        public static Int32 PreplineIndexForCavity(Int32 cavityIndex)
        {
            return Array.IndexOf(_cavityIndexForPrepline, cavityIndex);
        }

        /// <summary>
        /// Spacing in mm between scanned grid points in CheckForPreplines. It also scales the first
        /// radius of the PS2 rays (StartR * SearchGrid).
        /// </summary>
        const double SearchGrid = 0.2;
        /// <summary>
        /// Height in mm that a ray must rise above the center point for IsCavity to count it as a
        /// wall.
        /// </summary>
        const float Tmin = 1.2f;
        /// <summary>
        /// Share of rays that FindShortLines marks as short in multi-cavity mode. With 50 rays,
        /// Round(32.5, AwayFromZero) gives 33.
        /// </summary>
        const double NumShortLines = 0.65;
        /// <summary>
        /// CalcCaviDrillDepth samples the grid within CaviHelxDiameter / 2 + GS of the cavity
        /// center.
        /// </summary>
        const float CaviHelxDiameter = 2.9f;

        /// <summary>
        /// A probe star of rays around a center cell. Index 0 of the star array and of each V array
        /// is unused, so rays and points are counted from 1.
        /// </summary>
        public struct PruefStern
        {
            /// <summary>
            /// Cell offsets from the center along one ray, nearest first. CreateStern sets only dX
            /// and dY; DefineSternOnPoint fills Z.
            /// </summary>
            public Point[] V;
            /// <summary>
            /// Number of consecutive points, starting at V[1], that lie inside the grid and have a
            /// value. Points after them are ignored.
            /// </summary>
            public short DefineLen;
            /// <summary>
            /// Index into V of the chosen point on this ray, or 0 while none is chosen.
            /// FindShortLines relies on the 0 to tell which rays are still free.
            /// </summary>
            public short FoundPoint;
            public Byte Style;           // 0 = normal
                                         // 1 = small line
                                         // 2 = to much under cut
                                         // 3 = main stern for preline connection
        }

        /// <summary>
        /// One point on a ray: an offset in grid cells plus the height sampled there.
        /// </summary>
        public struct Point
        {
            public int dX;
            public int dY;
            public float Z;
        }

        // can contain a prepline or a cavity
        private struct Prepline
        {
            public PrepPoint[] PP;    // the point located on the prepline,
                                      // without the middle of the cavity
            public int Xmin;
            /// <summary>
            /// Together with Xmin, these are the grid-cell bounding box of PP[1..]. CheckPointForPL
            /// fills them for the size and centering tests, and EnterPrepline takes its fan center
            /// from them.
            /// </summary>
            public int Xmax;
            public int Ymin;
            public int Ymax;
        }

        /// <summary>
        /// Absolute grid cell and height of one chosen outline point.
        /// </summary>
        private struct PrepPoint
        {
            public int X;
            public int Y;
            public float Z;
        }

        /// <summary>
        /// Checks whether the defined area of the grid is small enough for a single crown and returns its center
        /// </summary>
        public static Byte IsSingleCrown(ref OffsetArray<GridValue> GD, ref int Xm, ref int Ym, Blank blank = null)
        {
            // The loops find the grid-cell bounding box of all cells that have a value on side 0.
            // X runs upward, so the first valued column becomes Xmin, while Ymin keeps the
            // smallest valued Y seen.
            int Xmin = 0;
            int Xmax = 0;
            int Ymin = 0;
            int Ymax = 0;

            for (int X = GD.GetLowerBound(0); X <= GD.GetUpperBound(0); X++)
            {
                for (int Y = GD.GetLowerBound(1); Y <= GD.GetUpperBound(1); Y++)
                {
                    if (GD[X, Y].Side[0].HasValue == 1 && Xmin == 0)
                        Xmin = X;
                    if (GD[X, Y].Side[0].HasValue == 1 && X > Xmax)
                        Xmax = X;
                    if (GD[X, Y].Side[0].HasValue == 1)
                    {
                        if (Ymin == 0 || Ymin > Y)
                            Ymin = Y;
                    }
                    if (GD[X, Y].Side[0].HasValue == 1 && Y > Ymax)
                        Ymax = Y;
                }
            }

            // Converts the spans from cells to mm. The area counts as a single crown when both
            // spans are under 13 mm; for example, 100 cells at 0.1 mm is 10 mm.
            float xSize = (Xmax - Xmin) * MW_DataGen.GetMW_GS(blank);
            float ySize = (Ymax - Ymin) * MW_DataGen.GetMW_GS(blank);
            Byte RV = 0;
            if (xSize < 13 && ySize < 13)
                RV = 1;

            // Center of the box, with Math.Round rounding half to even: Xmin 10 and Xmax 91 give
            // Round(50.5) = 50. Xm and Ym are written whatever is returned, and CheckForPreplines
            // uses only them.
            Xm = (Int32)Math.Round((Xmin + Xmax) / 2.0);
            Ym = (Int32)Math.Round((Ymin + Ymax) / 2.0);
            return RV;
        }

        /// <summary>
        /// Checks the geometry of the prepared tooth regarding to preline segments and defines corresponding cavity data
        /// </summary>
        /// <param name="W"></param>
        /// <param name="D"></param>
        /// <param name="dZ"></param>
        /// <param name="GD"></param>
        /// <param name="blank">The blank to use. Can be null, which means that the current blank is used.</param>
        public static void CheckForPreplines(Work W, tdFe[] D, Wimport.STLAdditionalInfo[] dZ, OffsetArray<GridValue> GD, Blank blank = null)
        {
            int Xm = 0;
            int Ym = 0;
            PruefStern[] PS1 = null;
            PruefStern[] PS2 = null;
            P3D CavCenter = new P3D();
            Byte isSingleCrown = 0;
            P3D LocDir = new P3D();
            // CheckLoc is passed as the grid side to CheckPointForPL, so the scan reads Side[1].
            // It is also written out with each insertion direction.
            Byte CheckLoc = 1;

            if (blank == null) blank = Nesting.GetBlank();
            string DDir = blank.GetWFolname(W);
            var indicationType = Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));
            // Grid size in mm per cell. grid turns SearchGrid into a step in cells; for example,
            // gs 0.05 gives a step of 4 cells.
            var gs = MW_DataGen.GetMW_GS(blank);
            // in 0.2mm steps -- maximal resolution of the grindingmachine is 0.02857 mm 7/16
            Int16 grid = (Int16)Math.Round(SearchGrid / gs);

            Prepline[] PL;
            int GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound;
            OffsetArray<byte> PLG;
            // Runs at most two passes. The first scans the whole grid for several cavities. If it
            // keeps fewer than two and the indication is not SmallBridge, the loop repeats with
            // isSingleCrown = 1 and probes only the center. The second pass starts from a fresh PL
            // and PLG, so a single outline found in the first pass is discarded.
            while (true)
            {
                // the first preplines element will be empty
                // during filling, it will be used to store a prepline
                // before entering into the preplines array
                PL = new Prepline[1];
                // The bounds are read once per pass and handed down, so the probes check ranges
                // without querying GD again.
                GD0LowerBound = GD.GetLowerBound(0);
                GD0UpperBound = GD.GetUpperBound(0);
                GD1LowerBound = GD.GetLowerBound(1);
                GD1UpperBound = GD.GetUpperBound(1);
                PLG = new OffsetArray<byte>(GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound);
                // Array PLG is used to store the preplinepoints from the PL Array
                // one byte provides memory for up to 254 preplines

                if (ExternCurveData.ECD_Read() == 0)
                {
                    if (isSingleCrown == 0)
                    {
                        // Radii from 8 mm down to 1.5 mm in 0.25 mm steps, 27 values, largest
                        // first. Cells of an entered prepline are set in PLG and fail CheckPoint,
                        // so a smaller radius cannot find the same area again.
                        for (float StartR = 8; StartR >= 1.5; StartR = StartR - 0.25f)
                        {
                            float LMAX = StartR + 2;
                            float StartRG = (Single)(StartR * SearchGrid);
                            // PS1 gets one point per ray at StartR, because FirstRadius equals
                            // Lmax. PS2 rays run from StartR * SearchGrid to StartR + 2 mm; for
                            // StartR 2 that is 0.4 to 4 mm.
                            CreateStern(gs, ref PS1, 20, StartR, StartR);
                            CreateStern(gs, ref PS2, 50, LMAX, StartRG);
                            // The second branch repeats the same scan for a negative step.
                            if (grid >= 0)
                            {
                                for (int Xx = GD0LowerBound; Xx <= GD0UpperBound; Xx += grid)
                                    for (int Yx = GD1LowerBound; Yx <= GD1UpperBound; Yx += grid)
                                        CheckPointForPL(ref GD, ref gs, ref PLG, ref CheckLoc, ref Xx, ref Yx, ref PS1, ref PS2, ref PL, 0, GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound, null);
                            }
                            else
                            {
                                for (int Xx = GD0LowerBound; Xx >= GD0UpperBound; Xx += grid)
                                    for (int Yx = GD1LowerBound; Yx >= GD1UpperBound; Yx += grid)
                                        CheckPointForPL(ref GD, ref gs, ref PLG, ref CheckLoc, ref Xx, ref Yx, ref PS1, ref PS2, ref PL, 0, GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound, null);
                            }
                        }
                    }
                    else
                    {
                        // Single-crown mode tests only the center of the valued area. It uses 10
                        // rays whose first point lies 1 mm out, and 50 rays running from 1 to 12
                        // mm.
                        IsSingleCrown(ref GD, ref Xm, ref Ym, blank);
                        CreateStern(gs, ref PS1, 10, 12, 1);
                        CreateStern(gs, ref PS2, 50, 12, 1);
                        CheckPointForPL(ref GD, ref gs, ref PLG, ref CheckLoc, ref Xm, ref Ym, ref PS1, ref PS2, ref PL, 1, GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound, blank);
                    }
                }
                else
                {
                    // create a cavity for each curve
                    PL = new Prepline[Convert.ToInt32(ExternCurveData.ECD_NumCav()) + 1];

                    if (ExternCurveData.ECD_NumCav() == 1)
                    {
                        isSingleCrown = 1;
                    }
                    else
                    {
                        isSingleCrown = 0;
                    }
                    break;
                }

                // PL slot 0 is the empty one, so an upper bound of 2 means at least two preplines
                // were kept.
                if (PL.GetUpperBound(0) >= 2 || indicationType == (byte)IndicationType.SmallBridge)
                {
                    isSingleCrown = 0;
                    break;
                }
                if (isSingleCrown != 0)
                {
                    break;
                }
                isSingleCrown = 1;
            }

            W.SetParameter(ParameterAddresses.WorkConstants.C_IsIndividualCrown, isSingleCrown, true);
            // Sized to PL, so each prepline number has a slot. Slots of preplines that throw in
            // ColPL stay 0.
            _cavityIndexForPrepline = new int[PL.Length];

            try
            {
                tdFe[] DF;
                ColoredMeshf T;
                int CavNr;
                // Only the mesh T is passed on to ColPL.
                MW_DataGen.ReadSTL(blank.GetWFolname(W) + "W.stl", out DF, out T);
                CavNr = 1;
                // Preplines are numbered from 1. Cavity numbers count only accepted preplines, so
                // if prepline 2 is rejected, prepline 3 becomes cavity 2. The CavD, CavI and CavC
                // files are named by cavity number.
                for (int PLNr = 1; PLNr < PL.Length; PLNr++)
                {
                    // An exception for one prepline is printed and that prepline is skipped; CavNr
                    // does not advance for it.
                    try
                    {
                        var R = ColPL(W, D, ref dZ, DDir, ref GD, ref PLG, 1, PLNr, CavNr,
                            ref LocDir, 1, ref CavCenter, T, blank);
                        if (R != null)
                        {
                            MW_DataGen.SaveFieldInFile(R, DDir + "CavD" + Convert.ToString(CavNr) + ".stl");
                            MW_DataGen.SaveInsertionDirection(DDir + "CavI" + Convert.ToString(CavNr) + ".stl", ref LocDir, ref CavCenter, CheckLoc);
                            GetCac(DDir, CavNr, CavCenter.X, CavCenter.Y, ref GD, MW_DataGen.GetMW_GS(blank));
                            _cavityIndexForPrepline[PLNr] = CavNr;
                            CavNr++;
                        }
                        else
                        {
                            _cavityIndexForPrepline[PLNr] = -1;
                        }
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine(ee.StackTrace);
                    }
                }
                // Number of accepted cavities. If reading W.stl throws, the outer catch runs and
                // this parameter is not written.
                W.SetParameter(ParameterAddresses.WorkConstants.C_NumFits, CavNr - 1, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Makes up fict. position where the cavities are actually drilled
        /// </summary>
        public static void GetCac(string DDir, int cavityIndex, float X, float Y, ref OffsetArray<GridValue> GD, float GS)
        {
            float HelixZ = 0;
            tdFe[] CavD3 = new tdFe[3];
            ToolCalc.ToolArea HelixA = new ToolCalc.ToolArea();
            // A tool of diameter 2.8 with shaft 2.8 and Typ 1. Its 3D area gives the height at
            // which it meets the grid at the cavity center.
            Tool Hk = new Tool();
            Hk.SetParameter(ParameterAddresses.HK.T.D, 2.8);
            Hk.SetParameter(ParameterAddresses.HK.T.DShaft, 2.8);
            Hk.SetParameter(ParameterAddresses.HK.T.LCuttingEdge, 20);
            Hk.SetParameter(ParameterAddresses.HK.T.lS, 20);
            Hk.SetParameter(ParameterAddresses.HK.T.LCollet, 30);
            Hk.SetParameter(ParameterAddresses.HK.T.Typ, 1);
            ToolCalc.GetToolArea3D(ref Hk, 0, GS, ref HelixA);
            // X and Y are in mm and are divided by GS to get the grid cell. The contact height is
            // negated before use.
            ToolCalc.GetToolContactWork(ref GD, Convert.ToInt32(Math.Round((X / GS))), Convert.ToInt32(Math.Round(Y / GS)), 1, ref HelixA, ref HelixZ, 0);
            HelixZ *= -1;
            // Fills only slots 1 and 2; slot 0 keeps its default values. Both triangles start with
            // all three corners at (X, Y, HelixZ).
            for (int k = 1; k <= 2; k++)
            {
                CavD3[k].Point1X = X;
                CavD3[k].Point1Y = Y;
                CavD3[k].Point1Z = HelixZ;
                CavD3[k].Point2X = X;
                CavD3[k].Point2Y = Y;
                CavD3[k].Point2Z = HelixZ;
                CavD3[k].Point3X = X;
                CavD3[k].Point3Y = Y;
                CavD3[k].Point3Z = HelixZ;
                CavD3[k].Color = (Int16)cavityIndex;
                CavD3[k].NormalZ = -1;
            }
            // Triangle 1 opens 2 units toward -X, with corners at Y-1 and Y+1; triangle 2 mirrors
            // it toward +X. Both lie in the plane Z = HelixZ. For X=10 and Y=5 the outer corners
            // are (8,4), (8,6), (12,4) and (12,6).
            CavD3[1].Point2X = CavD3[1].Point2X - 2;
            CavD3[1].Point2Y = CavD3[1].Point2Y - 1;
            CavD3[1].Point3X = CavD3[1].Point3X - 2;
            CavD3[1].Point3Y = CavD3[1].Point3Y + 1;
            CavD3[2].Point2X = CavD3[2].Point2X + 2;
            CavD3[2].Point2Y = CavD3[2].Point2Y - 1;
            CavD3[2].Point3X = CavD3[2].Point3X + 2;
            CavD3[2].Point3Y = CavD3[2].Point3Y + 1;

            MW_DataGen.SaveFieldInFile(ref CavD3, DDir + "CavC" + cavityIndex + ".stl");

        }

        /// <summary>
        /// Returns 1 only if the center and the first point, V[1], of every ray pass CheckPoint.
        /// Deeper points on the rays are not checked here, and Side is only read.
        /// </summary>
        private static Byte CheckPruefStempel(ref OffsetArray<GridValue> GD, ref Byte Side, ref OffsetArray<Byte> PLG, int X, int Y, ref PruefStern[] PruefStern)
        {
            Byte RV = 0;
            if (CheckPoint(ref GD, ref PLG, Side, X, Y) == 0) return RV;

            for (int SternNr = 1; SternNr < PruefStern.GetLength(0); SternNr++)
            {
                if (CheckPoint(ref GD, ref PLG, Side, X + PruefStern[SternNr].V[1].dX, Y + PruefStern[SternNr].V[1].dY) == 0)
                    return RV;
            }

            RV = 1;
            return RV;
        }

        /// <summary>
        /// Returns 1 when the cell lies inside GD, has a value on Side, and is not yet claimed in
        /// PLG by an entered prepline.
        /// </summary>
        private static Byte CheckPoint(ref OffsetArray<GridValue> GD, ref OffsetArray<Byte> PLG, Byte Side, int X, int Y)
        {
            Byte RV = 0;
            if (ToolCalc.InRange(ref GD, X, Y) == 0)
                return RV;
            if (GD[X, Y].Side[Side].HasValue == 0)
                return RV;
            if (PLG[X, Y] > 0)
                return RV;

            RV = 1;
            return RV;
        }

        /// <summary>
        /// Creates stars in grid
        /// </summary>
        public static void CreateStern(float GS, ref PruefStern[] RV, Int16 NumDirections, float Lmax, float FirstRadius)
        {
            // Create the test star
            RV = new PruefStern[NumDirections + 1];
            // Ray n points at angle 2π·n/N, taking dX from the sine and dY from the cosine. Ray N
            // therefore points along +Y, and for N = 4, ray 1 points along +X.
            for (Int16 RichtungsNr = 1; RichtungsNr <= NumDirections; RichtungsNr++)
            {
                RV[RichtungsNr].V = new Point[1];
                float RichtungRad = (Single)(2 * Calc.Pi() * RichtungsNr / NumDirections);
                // Radii run from FirstRadius to Lmax in steps of GS mm, each turned into a cell
                // offset by dividing by GS and rounding. For GS 0.1 and R 1.0, ray N gets the
                // offset (0, 10). A negative GS makes the loop count down. Points are appended one
                // by one, so V[0] stays an empty slot.
                for (float R = FirstRadius; GS >= 0 ? R <= Lmax : R >= Lmax; R += GS)
                {
                    Int32 XrAbs = (Int32)(Math.Round((Double)(R * Math.Sin(RichtungRad) / GS), 0));
                    Int32 YrAbs = (Int32)(Math.Round((Double)(R * Math.Cos(RichtungRad) / GS), 0));
                    Array.Resize(ref RV[RichtungsNr].V, RV[RichtungsNr].V.Length + 1);
                    RV[RichtungsNr].V[RV[RichtungsNr].V.Length - 1].dX = XrAbs;
                    RV[RichtungsNr].V[RV[RichtungsNr].V.Length - 1].dY = YrAbs;
                }

            }
        }

        /// <summary>
        /// Returns 1 only if every ray has a point above Zcenter + Tmin within its defined length.
        /// For a center Z of -5, each ray needs a point above -3.8. A single ray without such a
        /// rise makes the result 0.
        /// </summary>
        private static Byte IsCavity(ref PruefStern[] PS2, float Zcenter)
        {
            Byte RV = 0;

            for (Int16 PSNr = 1; PSNr < PS2.GetLength(0); PSNr++)
            {
                Int16 P;
                for (P = 1; P <= PS2[PSNr].DefineLen; P++)
                {
                    if (PS2[PSNr].V[P].Z > Zcenter + Tmin)
                        break;
                }
                if (P > PS2[PSNr].DefineLen)
                    return RV;
            }
            RV = 1;
            return RV;
        }

        /// <summary>
        /// Spreads chosen points to rays still at Style 0 from a neighbouring ray that already has
        /// a style; neighbours wrap from the first ray to the last. A Style 1 neighbour is
        /// preferred, and among equals the upper neighbour wins. After each update the scan
        /// restarts at ray 1. Every update turns a Style 0 ray into Style 3, so the loop ends after
        /// at most one update per ray.
        /// </summary>
        private static void FindRest(ref PruefStern[] PS2, int Xm, int Ym)
        {
            Byte[] StemUsed = new Byte[PS2.GetLength(0)];
            Byte Iter;
            do
            {
                Iter = 0;
                for (Int16 IterPS2 = 1; IterPS2 < PS2.GetLength(0); IterPS2++)
                {
                    Int16 PS2UGNR;
                    if (IterPS2 == 1)
                    {
                        PS2UGNR = (Int16)PS2.GetUpperBound(0);
                    }
                    else
                    {
                        PS2UGNR = (Int16)(IterPS2 - 1);
                    }

                    Int16 PS2OGNR;
                    if (IterPS2 == PS2.GetUpperBound(0))
                    {
                        PS2OGNR = 1;
                    }
                    else
                    {
                        PS2OGNR = (Int16)(IterPS2 + 1);
                    }
                    Int16 UsedNr = 0;
                    // The upper neighbour is checked second, so it overrides the lower one when
                    // both qualify.
                    if (PS2[PS2UGNR].Style == 1)
                        UsedNr = PS2UGNR;
                    if (PS2[PS2OGNR].Style == 1)
                        UsedNr = PS2OGNR;
                    if (UsedNr == 0)
                    {
                        if (PS2[PS2UGNR].Style > 0)
                            UsedNr = PS2UGNR;
                        if (PS2[PS2OGNR].Style > 0)
                            UsedNr = PS2OGNR;
                    }
                    // Only rays without a style take a point. The break restarts the do-loop, so
                    // the newly styled ray can feed its own neighbours.
                    if (PS2[IterPS2].Style == 0 && UsedNr != 0)
                    {
                        Iter = 1;
                        FindPointOnBeam(ref PS2[UsedNr], ref PS2[IterPS2], Xm, Ym);
                        StemUsed[IterPS2] = PS2[IterPS2].Style;
                        if (PS2[IterPS2].Style == 2)
                        {
                            CalcMonitor.PrintPoint(1, Xm + PS2[IterPS2].V[PS2[IterPS2].FoundPoint].dX, Ym + PS2[IterPS2].V[PS2[IterPS2].FoundPoint].dY, 0, 0, 0, 3);
                        }
                        else
                        {
                            CalcMonitor.PrintPoint(1, Xm + PS2[IterPS2].V[PS2[IterPS2].FoundPoint].dX, Ym + PS2[IterPS2].V[PS2[IterPS2].FoundPoint].dY, 255, 0, 0, 3);
                        }
                        break;
                    }
                }

            } while (Iter != 0);
        }

        /// <summary>
        /// Picks the point on Su nearest to the chosen point of sD, then moves to the highest point
        /// from 15 before to 5 after it, clamped to the defined length by GetHighPoint. For a
        /// nearest point of 4, the search covers points 1 to 9.
        /// </summary>
        private static void FindPointOnBeam(ref PruefStern sD, ref PruefStern Su, int Xm, int Ym)
        {
            GetNeighbour(ref sD, ref Su, Xm, Ym);
            GetHighPoint(ref Su, (Int16)(Su.FoundPoint - 15), (Int16)(Su.FoundPoint + 5));
            Su.Style = 3;      // main star for locating solution
        }

        /// <summary>
        /// Both rays are measured from the same center (Xm, Ym). CalcDist picks the nearest of Pu's
        /// defined points, and on equal distance the lower index is kept.
        /// </summary>
        private static void GetNeighbour(ref PruefStern sD, ref PruefStern Pu, int Xm, int Ym)
        {
            int DistanceRv = 0;
            Int16 RV = 0;
            int iX = Xm + sD.V[sD.FoundPoint].dX;
            int iY = Ym + sD.V[sD.FoundPoint].dY;

            for (Int16 UN = 1; UN <= Pu.DefineLen; UN++)
            {
                int ujX = Xm + Pu.V[UN].dX;
                int ujY = Ym + Pu.V[UN].dY;
                int CurrentDis = CalcDist(ref iX, ref iY, ref ujX, ref ujY);

                if (RV == 0 || DistanceRv > CurrentDis)
                {
                    RV = UN;
                    DistanceRv = CurrentDis;
                }
            }
            Pu.FoundPoint = RV;
        }

        private static void CheckPointForPL(ref OffsetArray<GridValue> GD, ref float GS, ref OffsetArray<Byte> PLG, ref Byte Side, ref int X, ref int Y, ref PruefStern[] PS1, ref PruefStern[] PS2, ref Prepline[] preplines, Byte SingleCrown, int GD0LowerBound, int GD0UpperBound, int GD1LowerBound, int GD1UpperBound, Blank blank = null)
        {
            VisuAx4.Visu = 0;
            // The cheap PS1 test runs first, on the center and one point per ray; the full PS2
            // walk follows only when it passes.
            if (CheckPruefStempel(ref GD, ref Side, ref PLG, X, Y, ref PS1) == 0)
            {
                return;
            }

            CalcMonitor.PrintPoint(Side, X, Y, 255, 255, 255, 3);
            VisuAx4.Visu = 0;

            if (DefineSternOnPoint(ref GD, Side, X, Y, ref PS2, GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound) == 0)
            {
                return;
            }

            // In single-crown mode, the wall test is skipped unless the material of the blank (the
            // current blank when null) uses the grinding strategy. In multi-cavity mode it always
            // applies.
            if (SingleCrown == 0 || Material.MaterialUseGrindingStrategy(blank == null ? Nesting.GetMaterialID(-1, true) : blank.GetMaterialID(-1, true)))
            {
                if (IsCavity(ref PS2, GD[X, Y].Side[Side].Z) == 0)
                {
                    return;
                }
            }

            CalcMonitor.PrintPoint(Side, X, Y, 255, 255, 255, 3);
            VisuAx4.Visu = 0;
            // FindShortLines styles at least one ray, and FindRest spreads styles around the ring
            // from there. Afterwards every ray has a chosen point for the loop below.
            FindShortLines(ref PS2, SingleCrown);
            CalcMonitor.ShowGrid(ref GD, -10, 10);
            PrintStern(ref PS2, ref X, ref Y);
            VisuAx4.Visu = 0;
            FindRest(ref PS2, X, Y);
            PrintStern(ref PS2, ref X, ref Y);
            // The candidate is appended as the last prepline. Each rejection below removes it
            // again by shrinking preplines to its old length.
            Array.Resize(ref preplines, preplines.GetLength(0) + 1);
            preplines[preplines.GetUpperBound(0)].PP = new PrepPoint[PS2.GetLength(0)];

            // PP[n] is ray n's chosen point in absolute cells, together with its grid height. The
            // bounding box starts from ray 1's point.
            for (int SternNr = 1; SternNr < PS2.GetLength(0); SternNr++)
            {
                preplines[preplines.GetUpperBound(0)].PP[SternNr].X = X + PS2[SternNr].V[PS2[SternNr].FoundPoint].dX;
                preplines[preplines.GetUpperBound(0)].PP[SternNr].Y = Y + PS2[SternNr].V[PS2[SternNr].FoundPoint].dY;
                preplines[preplines.GetUpperBound(0)].PP[SternNr].Z = GD[preplines[preplines.GetUpperBound(0)].PP[SternNr].X, preplines[preplines.GetUpperBound(0)].PP[SternNr].Y].Side[Side].Z;

                if (SternNr == 1)
                {
                    preplines[preplines.GetUpperBound(0)].Xmax = preplines[preplines.GetUpperBound(0)].PP[SternNr].X;
                    preplines[preplines.GetUpperBound(0)].Xmin = preplines[preplines.GetUpperBound(0)].PP[SternNr].X;
                    preplines[preplines.GetUpperBound(0)].Ymax = preplines[preplines.GetUpperBound(0)].PP[SternNr].Y;
                    preplines[preplines.GetUpperBound(0)].Ymin = preplines[preplines.GetUpperBound(0)].PP[SternNr].Y;
                }
                else
                {
                    if (preplines[preplines.GetUpperBound(0)].PP[SternNr].X > preplines[preplines.GetUpperBound(0)].Xmax)
                        preplines[preplines.GetUpperBound(0)].Xmax = preplines[preplines.GetUpperBound(0)].PP[SternNr].X;
                    if (preplines[preplines.GetUpperBound(0)].PP[SternNr].X < preplines[preplines.GetUpperBound(0)].Xmin)
                        preplines[preplines.GetUpperBound(0)].Xmin = preplines[preplines.GetUpperBound(0)].PP[SternNr].X;
                    if (preplines[preplines.GetUpperBound(0)].PP[SternNr].Y > preplines[preplines.GetUpperBound(0)].Ymax)
                        preplines[preplines.GetUpperBound(0)].Ymax = preplines[preplines.GetUpperBound(0)].PP[SternNr].Y;
                    if (preplines[preplines.GetUpperBound(0)].PP[SternNr].Y < preplines[preplines.GetUpperBound(0)].Ymin)
                        preplines[preplines.GetUpperBound(0)].Ymin = preplines[preplines.GetUpperBound(0)].PP[SternNr].Y;
                }
            }

            // the diameter of the hole shuld not be too small or big
            float xdist = (preplines[preplines.GetUpperBound(0)].Xmax - preplines[preplines.GetUpperBound(0)].Xmin) * GS;
            // The spans are in mm and must lie between 3 and 18 in both x and y. For example, 25
            // cells at 0.1 mm is 2.5 mm and is rejected.
            if (xdist < 3)
            {
                Array.Resize(ref preplines, preplines.GetUpperBound(0));
                return;
            }
            if (xdist > 18)
            {
                Array.Resize(ref preplines, preplines.GetUpperBound(0));
                return;
            }
            float ydist = (preplines[preplines.GetUpperBound(0)].Ymax - preplines[preplines.GetUpperBound(0)].Ymin) * GS;
            if (ydist < 3)
            {
                Array.Resize(ref preplines, preplines.GetUpperBound(0));
                return;
            }
            if (ydist > 18)
            {
                Array.Resize(ref preplines, preplines.GetUpperBound(0));
                return;
            }

            int distP;
            int distN;

            // the point should lie roughly in the middle in x-direction
            distP = preplines[preplines.GetUpperBound(0)].Xmax - X;
            distN = X - preplines[preplines.GetUpperBound(0)].Xmin;
            // Ratio of the larger to the smaller distance from the scan point to the box edges.
            // Xmax-X = 30 and X-Xmin = 18 give 1.67, which is rejected in multi-cavity mode. A
            // zero distance gives infinity and is also rejected; single-crown mode keeps any
            // ratio.
            if (distP > distN)
            {
                xdist = (float)Math.Abs((double)distP / distN);
            }
            else
            {
                xdist = (float)Math.Abs((double)distN / distP);
            }
            if (xdist > 1.5 && SingleCrown == 0)
            {
                Array.Resize(ref preplines, preplines.GetUpperBound(0));
                return;
            }



            // the point should lie roughly in the middle in y-direction
            distP = preplines[preplines.GetUpperBound(0)].Ymax - Y;
            distN = Y - preplines[preplines.GetUpperBound(0)].Ymin;
            // Same ratio for y, reusing xdist.
            if (distP > distN)
            {
                xdist = (float)Math.Abs((double)distP / distN);
            }
            else
            {
                xdist = (float)Math.Abs((double)distN / distP);
            }
            if (xdist > 1.5 && SingleCrown == 0)
            {
                Array.Resize(ref preplines, preplines.GetUpperBound(0));
                return;
            }


            PrintStern(ref PS2, ref X, ref Y);
            CalcMonitor.PrintPoint(Side, X, Y, 255, 255, 255, 3);
            VisuAx4.Visu = 0;
            PrintStern(ref PS2, ref X, ref Y);
            VisuAx4.Visu = 0;

            ShowPL(ref PS2, ref X, ref Y);
            // The prepline number is its index in preplines. It is the byte written into PLG,
            // which ColPL later matches against preplineIndex.
            Int16 PLNr = (Int16)preplines.GetUpperBound(0);
            EnterPrepline(ref preplines[preplines.GetUpperBound(0)], ref PLNr, ref PLG);
        }

        /// <summary>
        /// Shows the center and each ray's chosen point through CalcMonitor.PrintPoint, coloured by
        /// Style. Rays with Style 0 are not drawn.
        /// </summary>
        private static void PrintStern(ref PruefStern[] PS2, ref int Xm, ref int Ym)
        {
            CalcMonitor.PrintPoint(1, Xm, Ym, 255, 0, 0, 6);
            for (Int16 PSNr = 1; PSNr < PS2.GetLength(0); PSNr++)
            {
                if (PS2[PSNr].Style == 1)
                    CalcMonitor.PrintPoint(1, Xm + PS2[PSNr].V[PS2[PSNr].FoundPoint].dX, Ym + PS2[PSNr].V[PS2[PSNr].FoundPoint].dY, 0, 255, 0, 3);
                else if (PS2[PSNr].Style == 2)
                    CalcMonitor.PrintPoint(1, Xm + PS2[PSNr].V[PS2[PSNr].FoundPoint].dX, Ym + PS2[PSNr].V[PS2[PSNr].FoundPoint].dY, 255, 255, 255, 3);
                else if (PS2[PSNr].Style != 0)
                    CalcMonitor.PrintPoint(1, Xm + PS2[PSNr].V[PS2[PSNr].FoundPoint].dX, Ym + PS2[PSNr].V[PS2[PSNr].FoundPoint].dY, 0, 0, 0, 3);
            }
        }

        /// <summary>
        /// Display found prepline in output window
        /// </summary>
        private static void ShowPL(ref PruefStern[] PS2, ref int Xm, ref int Ym)
        {
            // Shows the scan point, then every ray's chosen point, through PLmonitor.
            PLmonitor.ShowPoint(Xm, Ym, 255, 0, 0, 6);
            for (Int16 PSNr = 1; PSNr < PS2.GetLength(0); PSNr++)
            {
                PLmonitor.ShowPoint(Xm + PS2[PSNr].V[PS2[PSNr].FoundPoint].dX, Ym + PS2[PSNr].V[PS2[PSNr].FoundPoint].dY, 255, 255, 255, 2);
            }
        }


        /// <summary>
        /// Claims the area inside the outline by rasterising a fan of triangles into PLG with PLNr.
        /// Each triangle joins the box center to two consecutive outline points, and point 1 pairs
        /// with the last one. The center is rounded half to even.
        /// </summary>
        private static void EnterPrepline(ref Prepline Prepline, ref Int16 PLNr, ref OffsetArray<Byte> PLG)
        {
            Int16 Vorcessor;
            int CenterX = (Int32)Math.Round((Prepline.Xmax + Prepline.Xmin) / 2.0);
            int CenterY = (Int32)Math.Round((Prepline.Ymax + Prepline.Ymin) / 2.0);
            for (Int16 PunktNr = 1; PunktNr < Prepline.PP.GetLength(0); PunktNr++)
            {
                if (PunktNr == 1)
                {
                    Vorcessor = (Int16)Prepline.PP.GetUpperBound(0);
                }
                else
                {
                    Vorcessor = (Int16)(PunktNr - 1);
                }

                SetSegmentInGrid(ref CenterX, ref CenterY, ref Prepline.PP[PunktNr].X, ref Prepline.PP[PunktNr].Y, ref Prepline.PP[Vorcessor].X, ref Prepline.PP[Vorcessor].Y, ref PLNr, ref PLG);
            }
        }

        /// <summary>
        /// Euclidean distance in cells, rounded: (0,0) to (3,4) gives 5, and (0,0) to (1,1) gives
        /// 1.
        /// </summary>
        private static int CalcDist(ref int X1, ref int Y1, ref int X2, ref int Y2)
        {
            int RV = (Int32)Math.Round(System.Math.Pow(Math.Pow((System.Double)(X1 - X2), 2.0) + Math.Pow((System.Double)(Y1 - Y2), 2.0), 0.5));
            return RV;
        }

        /// <summary>
        /// Walks every ray outward from (Xm, Ym), storing grid heights in Z until the first cell
        /// that is out of bounds or has no value. Each ray's FoundPoint and Style are reset first,
        /// which FindShortLines depends on. Returns 0 as soon as a ray has fewer than 2 points, so
        /// later rays keep data from the previous call.
        /// </summary>
        public static Byte DefineSternOnPoint(ref OffsetArray<GridValue> GD, Byte Side, int Xm, int Ym, ref PruefStern[] PS, int GD0LowerBound, int GD0UpperBound, int GD1LowerBound, int GD1UpperBound)
        {
            Byte RV = 0;
            Int16 PunktNr = 0;

            for (Int16 SternNr = 1; SternNr < PS.GetLength(0); SternNr++)
            {
                PS[SternNr].FoundPoint = 0;
                PS[SternNr].Style = 0;

                for (PunktNr = 1; PunktNr < PS[SternNr].V.GetLength(0); PunktNr++)
                {
                    int XPA;
                    int YPA;
                    XPA = Xm + PS[SternNr].V[PunktNr].dX;
                    YPA = Ym + PS[SternNr].V[PunktNr].dY;
                    if (ToolCalc.InRange(ref GD, XPA, YPA, GD0LowerBound, GD0UpperBound, GD1LowerBound, GD1UpperBound) == 0 || GD[XPA, YPA].Side[Side].HasValue == 0)
                    {
                        break;
                    }
                    PS[SternNr].V[PunktNr].Z = GD[XPA, YPA].Side[Side].Z;
                }
                // When every point is valid, PunktNr ends at V.Length, so DefineLen equals the
                // full point count.
                PS[SternNr].DefineLen = (Int16)(PunktNr - 1);
                if (PS[SternNr].DefineLen < 2)       // Stern must have a moderate length
                {
                    return RV;
                }
            }

            RV = 1;
            return RV;
        }

        /// <summary>
        /// Repeatedly picks the ray with the smallest DefineLen among rays with no chosen point,
        /// marks it Style 1 and chooses its highest point. That sets FoundPoint to at least 1, so
        /// the ray drops out of later rounds; ties go to the lowest index. Multi-cavity mode marks
        /// 33 of 50 rays. Single-crown mode marks all of them, leaving FindRest no Style 0 ray.
        /// </summary>
        private static void FindShortLines(ref PruefStern[] PS, Byte SingleCrown)
        {
            Int16 DefinesLen;
            Int16 ShortDefines = (Int16)Math.Round(PS.GetUpperBound(0) * NumShortLines, MidpointRounding.AwayFromZero); // share of short sterns

            if (SingleCrown == 0)
            {
                DefinesLen = ShortDefines;
            }
            else
            {
                DefinesLen = (Int16)PS.GetUpperBound(0);
            }
            for (Int16 Found = 1; Found <= DefinesLen; Found++)
            {
                Int16 LowNr = 0;
                for (Int16 SternNr = 1; SternNr <= PS.GetUpperBound(0); SternNr++)
                {
                    if (PS[SternNr].FoundPoint < 1)
                    {
                        if (LowNr == 0 || PS[SternNr].DefineLen < PS[LowNr].DefineLen)
                            LowNr = SternNr;
                    }
                }
                PS[LowNr].Style = 1;      // short stern
                GetHighPoint(ref PS[LowNr]);
            }
        }

        /// <summary>
        /// Returns the index of the highest Z from SearchStart to SearchEnd and keeps the first of
        /// equal heights. A start of 0 or less becomes 1; an end of 0, or one past DefineLen,
        /// becomes DefineLen.
        /// </summary>
        private static void GetHighPoint(ref PruefStern S, Int16 SearchStart = 0, Int16 SearchEnd = 0)
        {
            Int16 RV = 0;

            if (SearchStart <= 0) SearchStart = 1;
            if (SearchEnd == 0 || SearchEnd > S.DefineLen) SearchEnd = S.DefineLen;

            for (Int16 PointNr = SearchStart; PointNr <= SearchEnd; PointNr++)
            {
                if (RV == 0 || S.V[RV].Z < S.V[PointNr].Z)
                    RV = PointNr;
            }
            S.FoundPoint = RV;
        }

        /// <summary>
        /// Rasterises the triangle (X1,Y1), (X2,Y2), (X3,Y3) into a local grid covering its
        /// bounding box. FillG draws the edges, then each column is filled between its first and
        /// last mark. Every marked cell and its eight neighbours receive PLNr in PLG, widening the
        /// area by one cell.
        /// </summary>
        private static void SetSegmentInGrid(ref int X1, ref int Y1, ref int X2, ref int Y2, ref int X3, ref int Y3, ref Int16 PLNr, ref OffsetArray<Byte> PLG)
        {
            int XUg;
            int XOg;
            int YUg;
            int YOg;
            int X;
            int Y;
            int intermediate;

            XUg = X1;
            if (X2 < XUg) XUg = X2;
            if (X3 < XUg) XUg = X3;

            XOg = X1;
            if (X2 > XOg) XOg = X2;
            if (X3 > XOg) XOg = X3;

            YUg = Y1;
            if (Y2 < YUg) YUg = Y2;
            if (Y3 < YUg) YUg = Y3;

            YOg = Y1;
            if (Y2 > YOg) YOg = Y2;
            if (Y3 > YOg) YOg = Y3;

            OffsetArray<Byte> LG = new OffsetArray<Byte>(XUg, XOg, YUg, YOg);
            FillG(ref LG, ref X1, ref X2, ref Y1, ref Y2);
            FillG(ref LG, ref X2, ref X3, ref Y2, ref Y3);
            FillG(ref LG, ref X1, ref X3, ref Y1, ref Y3);

            // After the two loops, Y is the first mark in the column (or YOg+1) and intermediate
            // is the last (or YUg-1). The gap test therefore skips empty columns and columns whose
            // marks are already adjacent.
            for (X = XUg; X <= XOg; X++)
            {
                for (Y = YUg; Y <= YOg; Y++)
                {
                    if (LG[X, Y] == 1)
                        break;
                }

                for (intermediate = YOg; intermediate >= YUg; intermediate--)
                {
                    if (LG[X, intermediate] == 1)
                        break;
                }
                if (intermediate - Y > 1)
                {
                    FillV(ref LG, ref X, ref Y, ref intermediate);
                }
            }

            // Any exception thrown while writing ends the marking of this triangle and is
            // swallowed.
            try
            {
                for (X = XUg; X <= XOg; X++)
                {
                    for (Y = YUg; Y <= YOg; Y++)
                    {
                        if (LG[X, Y] == 1)
                        {
                            PLG[X, Y] = (Byte)PLNr;
                            PLG[X + 1, Y] = (Byte)PLNr;
                            PLG[X - 1, Y] = (Byte)PLNr;
                            PLG[X, Y + 1] = (Byte)PLNr;
                            PLG[X + 1, Y + 1] = (Byte)PLNr;
                            PLG[X - 1, Y + 1] = (Byte)PLNr;
                            PLG[X, Y - 1] = (Byte)PLNr;
                            PLG[X + 1, Y - 1] = (Byte)PLNr;
                            PLG[X - 1, Y - 1] = (Byte)PLNr;
                            CalcMonitor.PrintPoint(1, X, Y, 200, 200, 200, 2);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Marks column X from Y1 to Y2 inclusive, in either direction.
        /// </summary>
        private static void FillV(ref OffsetArray<byte> GD, ref int X, ref int Y1, ref int Y2)
        {
            int GridY;
            Int16 Delta;
            if (Y1 < Y2)
            {
                Delta = 1;
            }
            else
            {
                Delta = -1;
            }

            if (Y1 == Y2)
            {
                GD[X, Y1] = 1;
                return;
            }

            for (GridY = Y1; Delta >= 0 ? GridY <= Y2 : GridY >= Y2; GridY += Delta)
            {
                GD[X, GridY] = 1;
            }

        }

        /// <summary>
        /// Draws a segment one cell per X step, taking Y from the slope rounded half to even. (0,0)
        /// to (4,2) has M = 0.5 and marks Y = 0, 0, 1, 2, 2. A vertical edge marks only (X1,Y1),
        /// and a steep edge gets one cell per column.
        /// </summary>
        private static void FillG(ref OffsetArray<byte> GD, ref int X1, ref int X2, ref int Y1, ref int Y2)
        {
            int GridX;
            int GridY;
            Int16 Delta;

            if (X1 < X2)
            {
                Delta = 1;
            }
            else
            {
                Delta = -1;
            }
            if (X1 == X2)
            {
                GD[X1, Y1] = 1;
                return;
            }

            float M = (float)((Double)(Y2 - Y1) / (Double)(X2 - X1));
            for (GridX = X1; Delta >= 0 ? GridX <= X2 : GridX >= X2; GridX += Delta)
            {
                GridY = (Int32)Math.Round(Math.Round((Y1 + (GridX - X1) * M), 0));
                GD[GridX, GridY] = 1;
            }
        }

        /// <summary>
        /// Builds one cavity as a fan of triangles from outline points to the cavity center. The
        /// first list entry is an empty tdFe, so the triangles count from 1. Returns null when the
        /// local alignment fails.
        /// </summary>
        private static List<tdFe> ColPL(Work cW, tdFe[] W, ref Wimport.STLAdditionalInfo[] dZ, string DDir, ref OffsetArray<GridValue> GD, ref OffsetArray<Byte> PLG, Byte Side, int preplineIndex, int cavityIndex, ref P3D LocDir, Byte CheckLoc, ref P3D CavCenter, ColoredMeshf mesh, Blank blank = null)
        {
            List<tdFe> DF = new List<tdFe>();
            DF.Add(new tdFe());
            List<tdFe> RSP = DF;
            PathSets[] Pr = null;
            P3D[] ECpointsOuBS = null;
            Single[] PZs;
            int PrMinX = 0;
            int PrMaxX = 0;
            int PrMinY = 0;
            int PrMaxY = 0;
            int XPnt;
            int YPnt;
            Single PZoffUpper = 0;
            Single PZoffLower = 0;
            float GS = MW_DataGen.GetMW_GS(blank);
            Single Vorzeichen;
            // Heights on side 1 are negated, so PZs follow the same sign for either side.
            if (Side == 1)
            {
                Vorzeichen = -1;
            }
            else
            {
                Vorzeichen = 1;
            }
            // Without external data, cells whose PLG value equals preplineIndex get Marker 1 and
            // all other cells get 0. FBC.CPA is then given the grid and fills Pr, whose entries
            // from 1 are the outline points used below.
            if (ExternCurveData.ECD_Read() == 0)
            {
                int[,] BF = new int[5, 1];
                for (XPnt = GD.GetLowerBound(0); XPnt <= GD.GetUpperBound(0); XPnt++)
                {
                    for (YPnt = GD.GetLowerBound(1); YPnt <= GD.GetUpperBound(1); YPnt++)
                    {
                        if (PLG[XPnt, YPnt] == preplineIndex)
                        {
                            GD[XPnt, YPnt].Side[Side].Marker = 1;
                        }
                        else
                        {
                            GD[XPnt, YPnt].Side[Side].Marker = 0;
                        }
                    }
                }
                CalcMonitor.ShowGrid(ref GD, -1, 1);
                ToolCalc.ToolAreaSet[] WZ = null;
                ToolCalc.GetToolArea2D(3, 1, 1, ref WZ);
                FBC.CPA(ref GD, Side, ref Pr);

                // PZs[n] is the highest valued Z within the tool area WZ around outline point n,
                // times Vorzeichen. The same loop collects the cell bounding box and the Z range.
                PZs = new Single[Pr.GetLength(0)];
                for (Int32 PNr = 1; PNr < PZs.GetLength(0); PNr++)
                {
                    PZs[PNr] = GetZoffPrepline(ref GD, Side, ref WZ, Pr[PNr].X, Pr[PNr].Y) * Vorzeichen;
                    if (PNr == 1 || PrMinX > Pr[PNr].X)
                    {
                        PrMinX = Pr[PNr].X;
                    }
                    if (PNr == 1 || PrMaxX < Pr[PNr].X)
                    {
                        PrMaxX = Pr[PNr].X;
                    }
                    if (PNr == 1 || PrMinY > Pr[PNr].Y)
                    {
                        PrMinY = Pr[PNr].Y;
                    }
                    if (PNr == 1 || PrMaxY < Pr[PNr].Y)
                    {
                        PrMaxY = Pr[PNr].Y;
                    }
                    if (PNr == 1 || PZoffLower > PZs[PNr])
                    {
                        PZoffLower = PZs[PNr];
                    }
                    if (PNr == 1 || PZoffUpper < PZs[PNr])
                    {
                        PZoffUpper = PZs[PNr];
                    }
                }
                AddToBF(ref BF, PrMinX, PrMaxX, PrMinY, PrMaxY);
            }
            else
            {
                // get 2D-Curve from externally defined section
                ExternCurveData.ECD_SendPrepCurve(preplineIndex, ref ECpointsOuBS);

                PZs = new Single[ECpointsOuBS.GetLength(0)];
                for (Int32 PNr = 1; PNr < ECpointsOuBS.GetLength(0); PNr++)
                {
                    PZs[PNr] = ECpointsOuBS[PNr].Z;
                    if (PNr == 1 || PrMinX > ECpointsOuBS[PNr].X / GS)
                    {
                        PrMinX = (Int32)(Math.Round(ECpointsOuBS[PNr].X / GS));
                    }
                    if (PNr == 1 || PrMaxX < ECpointsOuBS[PNr].X / GS)
                    {
                        PrMaxX = (Int32)(Math.Round(ECpointsOuBS[PNr].X / GS));
                    }
                    if (PNr == 1 || PrMinY > ECpointsOuBS[PNr].Y / GS)
                    {
                        PrMinY = (Int32)(Math.Round(ECpointsOuBS[PNr].Y / GS));
                    }
                    if (PNr == 1 || PrMaxY < ECpointsOuBS[PNr].Y / GS)
                    {
                        PrMaxY = (Int32)(Math.Round(ECpointsOuBS[PNr].Y / GS));
                    }
                    if (PNr == 1 || PZoffLower > ECpointsOuBS[PNr].Z)
                    {
                        PZoffLower = ECpointsOuBS[PNr].Z;
                    }
                    if (PNr == 1 || PZoffUpper < ECpointsOuBS[PNr].Z)
                    {
                        PZoffUpper = ECpointsOuBS[PNr].Z;
                    }
                }

            }

            // Core for milling
            Single XC = (Single)((PrMinX + PrMaxX) / 2d * GS);
            Single YC = (Single)((PrMinY + PrMaxY) / 2d * GS);
            Single ZC = (PZoffLower + PZoffUpper) / 2f;

            // The drill depth is sampled at the center cell and stored in CavCenter.Z, separately
            // from ZC.
            Single CaviDrillDepth = CalcCaviDrillDepth((Int32)Math.Round((PrMinX + PrMaxX) / 2d), (Int32)Math.Round((PrMinY + PrMaxY) / 2d), ref GD, GS);
            CavCenter.X = XC;
            CavCenter.Y = YC;
            CavCenter.Z = CaviDrillDepth;

            if (ExternCurveData.ECD_Read() == 0)
            {
                // Takes only every third outline point. With an upper bound of 10, the triangles
                // join 3 to 10, 6 to 3 and 9 to 6, each with the center. Points between them are
                // not used.
                for (Int32 PNr = 3; PNr < Pr.GetLength(0); PNr += 3)
                {
                    Int32 PNrv;
                    if (PNr == 3)
                    {
                        PNrv = Pr.GetUpperBound(0);
                    }
                    else
                    {
                        PNrv = PNr - 3;
                    }

                    RSP.Add(new tdFe()
                    {
                        Color = (short)cavityIndex,
                        NormalZ = 1,
                        Point1X = Pr[PNr].X * GS,
                        Point1Y = Pr[PNr].Y * GS,
                        Point1Z = PZs[PNr],
                        Point2X = Pr[PNrv].X * GS,
                        Point2Y = Pr[PNrv].Y * GS,
                        Point2Z = PZs[PNrv],
                        Point3X = XC,
                        Point3Y = YC,
                        Point3Z = ZC
                    });
                }
            }
            else
            {
                // External curves use every point, and point 1 is joined to the last one.
                for (Int32 i = 1; i < ECpointsOuBS.GetLength(0); i++)
                {
                    Int32 PNrv;
                    if (i == 1)
                    {
                        PNrv = ECpointsOuBS.GetUpperBound(0);
                    }
                    else
                    {
                        PNrv = i - 1;
                    }

                    RSP.Add(new tdFe()
                    {
                        Color = (short)cavityIndex,
                        NormalZ = 1,
                        Point1X = ECpointsOuBS[i].X,
                        Point1Y = ECpointsOuBS[i].Y,
                        Point1Z = PZs[i],
                        Point2X = ECpointsOuBS[PNrv].X,
                        Point2Y = ECpointsOuBS[PNrv].Y,
                        Point2Z = PZs[PNrv],
                        Point3X = XC,
                        Point3Y = YC,
                        Point3Z = ZC
                    });
                }
            }

            // The alignment fills LocDir. On false, CheckForPreplines records -1 for this prepline
            // and writes no files.
            if (!MW_PassDiff.GetLocalAlignment(cW, W, dZ, preplineIndex, cavityIndex, RSP, ref LocDir, DDir, FP.CheckPassungsdiffergenz(Convert.ToInt16(cW.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType))), mesh, blank))
            {
                return null;
            }

            return RSP;

        }

        /// <summary>
        /// Takes the highest side-1 Z over the in-range cells of the footprint that
        /// ToolCalc.GetToolArea2D builds from CaviHelxDiameter / 2 + GS (1.5 for GS 0.05). The
        /// result is returned negated.
        /// </summary>
        public static Single CalcCaviDrillDepth(int X, int Y, ref OffsetArray<GridValue> GD, float GS)
        {
            Single RV = 0;
            ToolCalc.ToolAreaSet[] TAe = null;

            // fore special cut with shaft
            ToolCalc.GetToolArea2D(CaviHelxDiameter / 2f + GS, GS, 1, ref TAe);
            int Xp;
            int Yp;
            Byte first = 0;

            for (int l = 1; l < TAe.GetLength(0); l++)
            {
                Xp = X + TAe[l].dX;
                Yp = Y + TAe[l].dY;
                if (ToolCalc.InRange(ref GD, Xp, Yp) == 1)
                {
                    if (first == 0 || RV < GD[Xp, Yp].Side[1].Z)
                    {
                        RV = GD[Xp, Yp].Side[1].Z;
                    }
                    first = 1;
                }
            }

            // A highest Z of -3.2 gives 3.2. A result of 0 becomes 0.01, which also covers the
            // case where no cell was in range.
            RV *= -1;

            if (RV == 0)
            {
                RV = 0.01F;
            }

            return RV;
        }

        /// <summary>
        /// Highest valued Z over the cells of TAzVal around (X, Y). The start value of -20 is
        /// returned when no valued cell lies higher.
        /// </summary>
        private static Single GetZoffPrepline(ref OffsetArray<GridValue> GD, Byte Side, ref ToolCalc.ToolAreaSet[] TAzVal, int X, int Y)
        {
            Single RV = -20;
            for (Int16 KF = 1; KF < TAzVal.GetLength(0); KF++)
            {
                if (GD[X + TAzVal[KF].dX, Y + TAzVal[KF].dY].Side[Side].HasValue == 1)
                {
                    if (RV < GD[X + TAzVal[KF].dX, Y + TAzVal[KF].dY].Side[Side].Z)
                    {
                        RV = GD[X + TAzVal[KF].dX, Y + TAzVal[KF].dY].Side[Side].Z;
                    }
                }
            }
            return RV;
        }





        /// <summary>
        /// Grows W by one slot and returns the index of the new slot: a length of 5 becomes 6, and
        /// 5 is returned.
        /// </summary>
        public static Int32 AddToDFE(ref tdFe[] W)
        {
            Int32 nAdd = W.GetLength(0);
            Array.Resize(ref W, nAdd + 1);
            return nAdd;
        }

        /// <summary>
        /// Replaces BF with a new array one column wider; earlier values are not copied. Rows 1 to
        /// 4 of the last column receive minX, maxX, minY and maxY.
        /// </summary>
        private static void AddToBF(ref int[,] BF, int minX, int maxX, int minY, int maxY)
        {
            BF = new Int32[5, BF.GetLength(1) + 1];
            BF[1, BF.GetUpperBound(1)] = minX;
            BF[2, BF.GetUpperBound(1)] = maxX;
            BF[3, BF.GetUpperBound(1)] = minY;
            BF[4, BF.GetUpperBound(1)] = maxY;
        }
    }
}
