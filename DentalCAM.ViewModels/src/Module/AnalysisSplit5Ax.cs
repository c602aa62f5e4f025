/*
 * Divides the facets of an STL mesh into two STL files by testing each facet against a height grid
 * built from the same mesh. ReadInGD draws every non-vertical facet into an OffsetArray of cells,
 * GridStep wide. In that grid, SetGV keeps each cell's highest Z in Side[0] and its lowest Z in
 * Side[1]. FillG traces a facet's three edges and FillV fills each column between them.
 * SplitSTL_HS then maps each facet's first vertex to a cell, lets CheckDfE compare its Z with the
 * grid at the tool offsets around it, and writes group 1 to KM0.stl and group 2 to KM1.stl in the
 * MW input directory.
 */
using DentalCAM.Utils;
using MeldeRix;
using System;
using System.Collections.Generic;
using static System.Math;

namespace DentalCAM.ViewModels.Module
{
    public static class AnalysisSplit5Ax
    {
        /// <summary>
        /// Grid cell size in model units; SplitSTL_HS uses it both to build the grid and to map
        /// facet points to cells, so the two stay aligned.
        /// </summary>
        private const double GS = 0.05;

        public static void SplitSTL_HS(string FS)
        {
            OffsetArray<Mill.GridValue> GD = null;
            ToolCalc.ToolAreaSet[] TU = null;
            string[] SN = { MW_DataGen.GetInDir_MW() + "KM0.stl", MW_DataGen.GetInDir_MW() + "KM1.stl" };
            tdFe[] F = null;
            int[] AFN = { 0, 0 };

            string FileName = FS;
            ReadInGD(FileName, (float)GS, ref GD);
            // The first argument, GS times the square root of 2 (about 0.0707), is the diagonal of
            // one grid cell; CheckDfE visits the offsets returned in TU.
            ToolCalc.GetToolArea2D((float)(GS * Pow(2, 0.5)), (float)GS, 1, ref TU);

            MW_DataGen.ReadSTL(FileName, out F, out _, readRGB: false);

            List<List<tdFe>> FT = new List<List<tdFe>>();
            for (int S = 0; S < 2; S++) { FT.Add(new List<tdFe>()); }

            // Facets are taken from index 1, as in ReadInGD, and only Point1 picks the cell: with
            // GS 0.05, a point at (1.23, -0.41) maps to cell (25, -8).
            for (int i = 1; i < F.Length; i++)
            {
                int X = (int)Round(F[i].Point1X / GS);
                int Y = (int)Round(F[i].Point1Y / GS);
                short Split = CheckDfE(X, Y, F[i].Point1Z, ref GD, TU);
                // CheckDfE returns only 1 or 2, so Split - 1 indexes the two lists and counters.
                AFN[Split - 1]++;
                FT[Split - 1].Add(F[i]);
            }

            // List 0 goes to KM0.stl and list 1 to KM1.stl; an empty list is still passed to
            // WriteSTL.
            for (int S = 0; S < 2; S++)
            {
                MW_DataGen.WriteSTL(SN[S], tdFeUtils.ToMesh(FT[S], false));
            }
        }

        public static void ReadInGD(string FileName, float GridStep, ref OffsetArray<Mill.GridValue> GD)
        {
            float MaxX = 0, MinX = 0, MaxY = 0, MinY = 0;
            tdFe[] F = null;

            MW_DataGen.ReadSTL(FileName, out F, out _, readRGB: false);

            // The bounding box uses only Point1 of each facet, from index 1 on.
            for (int i = 1; i < F.Length; i++)
            {
                if (i == 1)
                {
                    MaxX = F[i].Point1X;
                    MaxY = F[i].Point1Y;
                    MinX = F[i].Point1X;
                    MinY = F[i].Point1Y;
                }
                else
                {
                    if (MaxX < F[i].Point1X) { MaxX = F[i].Point1X; }
                    if (MaxY < F[i].Point1Y) { MaxY = F[i].Point1Y; }
                    if (MinX > F[i].Point1X) { MinX = F[i].Point1X; }
                    if (MinY > F[i].Point1Y) { MinY = F[i].Point1Y; }
                }
            }

            // A 5.5 unit margin on each side leaves room for the other vertices and for the tool
            // offsets CheckDfE reads; e.g. MinX -10 becomes -15.5, which at step 0.05 is index
            // -310.
            MaxX += 5.5f; MinX -= 5.5f;
            MaxY += 5.5f; MinY -= 5.5f;
            GD = new OffsetArray<Mill.GridValue>((long)Round(MinX / GridStep), (long)Round(MaxX / GridStep), (long)Round(MinY / GridStep), (long)Round(MaxY / GridStep));

            // IsNoSteg 1 is passed for every facet, so a side first filled here gets NoBar 1 if
            // its NoBar was 0.
            for (int i = 1; i < F.Length; i++)
                SetDfeInGrid(ref F[i], ref GD, GridStep, 1);
        }

        /// <summary>
        /// Returns 1 as soon as, at any offset from TU[1] on, Z lies above that cell's top minus
        /// 0.5 or below its bottom plus 0.5; otherwise returns 2. E.g. top 4.0 and Z 3.7 gives 1,
        /// while top 4.0, bottom 0 and Z 2.0 moves on to the next offset.
        /// </summary>
        private static byte CheckDfE(int X, int Y, float Z, ref OffsetArray<Mill.GridValue> GD, ToolCalc.ToolAreaSet[] TU)
        {
            byte O = 2;
            // An exception is traced and the current O, 2, is returned, which sends the facet to
            // the second group.
            try
            {
                for (short i = 1; i < TU.Length; i++)
                {
                    // A point outside the grid, checked with zero margins, ends the test with
                    // result 2.
                    if (ToolCalc.InRange(ref GD, X, Y, 0, 0, 0, 0) == 0) { return O; }
                    if ((GD[X + TU[i].dX, Y + TU[i].dY].Side[0].Z - 0.5 < Z) || (GD[X + TU[i].dX, Y + TU[i].dY].Side[1].Z + 0.5 > Z))
                    {
                        O = 1;
                        return O;
                    }
                }
            }
            catch (Exception error) { ExceptionHandler.TraceException(error); }
            return O;
        }
        /// <summary>
        /// Draws one facet into GD. Its edges and interior are first drawn in a local array
        /// spanning the facet's cell box, and then each filled cell is merged into GD.
        /// </summary>
        private static void SetDfeInGrid(ref tdFe DfE, ref OffsetArray<Mill.GridValue> GD, float GridStep, byte IsNoSteg)
        {
            // Facets with NormalZ exactly 0 are vertical and add nothing.
            if (DfE.NormalZ == 0) { return; }

            byte Side;
            OffsetArray<Mill.GridValue> LocGD;
            int y1, y2;
            short LastPitch;
            int X1 = (int)Round(DfE.Point1X / GridStep), Y1 = (int)Round(DfE.Point1Y / GridStep),
                X2 = (int)Round(DfE.Point2X / GridStep), Y2 = (int)Round(DfE.Point2Y / GridStep),
                X3 = (int)Round(DfE.Point3X / GridStep), Y3 = (int)Round(DfE.Point3Y / GridStep);
          //Max, Min für X und Y
            int minX = X1, maxX = X1;
            if (X2 < minX) { minX = X2; }
            if (X3 < minX) { minX = X3; }
            if (X2 > maxX) { maxX = X2; }
            if (X3 > maxX) { maxX = X3; }
            int minY = Y1, maxY = Y1;
            if (Y2 < minY) { minY = Y2; }
            if (Y3 < minY) { minY = Y3; }
            if (Y2 > maxY) { maxY = Y2; }
            if (Y3 > maxY) { maxY = Y3; }
            // The facet's Z range clamps every interpolated value in FillG and FillV.
            float maxZ = DfE.Point1Z, minZ = DfE.Point1Z;
            if (DfE.Point2Z > maxZ) { maxZ = DfE.Point2Z; }
            if (DfE.Point3Z > maxZ) { maxZ = DfE.Point3Z; }
            if (DfE.Point2Z < minZ) { minZ = DfE.Point2Z; }
            if (DfE.Point3Z < minZ) { minZ = DfE.Point3Z; }

            LocGD = new OffsetArray<Mill.GridValue>(minX, maxX, minY, maxY);

            // Upward normals pick Side 0 and all others Side 1. LastPitch is 1 on both branches,
            // so the Z values reach FillG unchanged. Since SetGV writes both sides, the chosen
            // side only decides which HasValue flag is read below.
            if (DfE.NormalZ > 0)
            {
                Side = 0; LastPitch = 1;
            }
            else
            {
                Side = 1; LastPitch = 1;
            }
            // Each call draws one edge, with one cell per x column.
            FillG(ref LocGD, Side, X1, X2, Y1, Y2, DfE.Point1Z * LastPitch, DfE.Point2Z * LastPitch, IsNoSteg, maxZ * LastPitch, minZ * LastPitch);
            FillG(ref LocGD, Side, X2, X3, Y2, Y3, DfE.Point2Z * LastPitch, DfE.Point3Z * LastPitch, IsNoSteg, maxZ * LastPitch, minZ * LastPitch);
            FillG(ref LocGD, Side, X1, X3, Y1, Y3, DfE.Point1Z * LastPitch, DfE.Point3Z * LastPitch, IsNoSteg, maxZ * LastPitch, minZ * LastPitch);

            // Closes the gaps FillG leaves in each column by interpolating between the first and
            // last filled y. A column with no filled cell ends with y1 = maxY + 1 and y2 = minY -
            // 1, so the test below skips it, as it skips ends only one cell apart.
            for (int x = minX; x <= maxX; x++)
            {
                for (y1 = minY; y1 <= maxY; y1++)
                { if (LocGD[x, y1].Side[Side].HasValue == 1) { break; } }
                for (y2 = maxY; y2 >= minY; y2--)
                { if (LocGD[x, y2].Side[Side].HasValue == 1) { break; } }
                if (y2 - y1 > 1)
                {
                    FillV(ref LocGD, Side, x, y1, y2, LocGD[x, y1].Side[Side].Z, LocGD[x, y2].Side[Side].Z, IsNoSteg, maxZ*LastPitch, minZ*LastPitch);
                }
            }
          //Übertragen der Werte in GD
            try
            {
                // Any exception raised while writing to GD is traced, and the facet's remaining
                // cells are skipped.
                for (int x = minX; x <= maxX; x++)
                {
                    for (int y = minY; y <= maxY; y++)
                    {
                        if (LocGD[x, y].Side[Side].HasValue == 1)
                        {
                            SetGV(ref GD, x, y, Side, LocGD[x, y].Side[Side].Z, IsNoSteg);
                        }
                    }
                }
            }
            catch (Exception error) { ExceptionHandler.TraceException(error); }
        }
        /// <summary>
        /// Sets one cell per y from y1 to Y2 in column X, interpolating Z linearly and clamping it
        /// to [MinZ, MaxZ]. E.g. y1 2, Y2 5, z1 1 and Z2 4 give dZ 1 and the values 1, 2, 3 and 4.
        /// </summary>
        private static void FillV(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int y1, int Y2, float z1, float Z2, byte IsNoBar, float MaxZ, float MinZ)
        {
            short LastPitch;

            if (y1 < Y2)
                LastPitch = 1;
            else
                LastPitch = -1;

            // Equal ends write a single cell, which also avoids dividing by zero.
            if (y1 == Y2)
            {
                SetGV(ref GD, X, y1, Side, z1, IsNoBar);
                return;
            }
            float dZ = (Z2 - z1) / (Y2 - y1);

            for (int y = y1; (LastPitch >= 0) ? (y <= Y2) : (y >= Y2); y += LastPitch)
            {
                float value = z1 + (y - y1) * dZ;
                if (value > MaxZ) value = MaxZ;
                if (value < MinZ) value = MinZ;
                SetGV(ref GD, X, y, Side, value, IsNoBar);
            }
        }
        /// <summary>
        /// Traces the edge from (x1, y1) to (X2, Y2) with one cell per x, rounding y. E.g. from (0,
        /// 0) to (2, 4), dY is 2 and the cells are (0, 0), (1, 2) and (2, 4), leaving gaps in y
        /// that FillV later closes.
        /// </summary>
        private static void FillG(ref OffsetArray<Mill.GridValue> GD, byte Side, int x1, int X2, int y1, int Y2, float z1, float Z2, byte IsNoBar, float MaxZ, float MinZ)
        {
            short LastPitch;
            int y;

            if (x1 < X2)
                LastPitch = 1;
            else
                LastPitch = -1;

            // An edge inside a single column writes only its first end.
            if (x1 == X2)
            {
                SetGV(ref GD, x1, y1, Side, z1, IsNoBar);
                return;
            }
            float dZ = (Z2 - z1) / (X2 - x1);
            float dY = (float)(1.0 * (Y2 - y1) / (X2 - x1));
            for (int x = x1; (LastPitch >= 0) ? (x <= X2) : (x >= X2); x += LastPitch)
            {
                y = (int)Round(y1 + (x - x1) * dY, 0);
                float value = z1 + (x - x1) * dZ;
                if (value>MaxZ) value=MaxZ;
                if (value<MinZ) value=MinZ;
                SetGV(ref GD, x, y, Side, value, IsNoBar);
            }
        }
        /// <summary>
        /// The Side argument is overwritten, so each value goes to both sides: Side[0] keeps the
        /// highest Z and Side[1] the lowest. E.g. writes of 3, 5 and 1 leave Side[0] at 5 and
        /// Side[1] at 1. NoBar is set only when a side is first filled and its NoBar is still 0.
        /// </summary>
        private static void SetGV(ref OffsetArray<Mill.GridValue> GD, int X, int Y, byte Side, float Z, byte IsNoBar)
        {
            Side = 0;
            for (; Side <= 1; Side++)
            {
                if (GD[X, Y].Side[Side].HasValue == 0)
                {
                    GD[X, Y].Side[Side].HasValue = 1;
                    GD[X, Y].Side[Side].Z = Z;
                    if (GD[X, Y].Side[Side].NoBar==0) { GD[X, Y].Side[Side].NoBar = IsNoBar; }
                }
                else
                {
                    if ((GD[X, Y].Side[Side].Z < Z) && (Side == 0))
                    {
                        GD[X, Y].Side[Side].Z = Z;

                    }
                    else if ((GD[X, Y].Side[Side].Z > Z) && (Side == 1))
                    {
                        GD[X, Y].Side[Side].Z = Z;

                    }
                }
            }
        }
    }
}
