/*
 * Searches for a tilt about X and Y that makes an STL mesh as low as possible along Z. BLOcheck
 * reads the mesh and snaps its vertices onto a 0.4-unit XY grid that keeps the highest and lowest
 * Z per cell. It passes the two points per occupied cell to CalcLevel for every angle pair from
 * -6° to 6° in 0.5° steps, and keeps the pair with the smallest height. Results return through ref
 * parameters: the untilted height, the best height, both angles in radians and a Z offset that
 * centres the tilted range on zero. GetLevel stands apart and turns two angles into a unit normal.
 */
using DentalCAM.Utils;
using MeldeRix;
using System;
using System.Windows.Media.Media3D;

namespace DentalCAM.ViewModels.Module
{
    public static class BLO
    {
        public static void BLOcheck(string FNstl, ref float Zblo0, ref float Zblo1, ref float rX, ref float rY, ref float VZ, short indicationType)
        {
            // Every loop over L below starts at index 1, so entry 0 is never read as geometry.
            tdFe[] L = null;
            float MinX;
            float MaxX;
            float MinZ;
            float MaxZ;
            float MinY;
            float MaxY;
            float nullZ = 0;
            float BESZ = 0;
            float GridSize;
            float MaxWinkel;
            float Schritt;
            ColoredMeshf M;
            MW_DataGen.ReadSTL(FNstl, out L, out M, false);

            MinX = 0;
            MaxX = 0;
            MinY = 0;
            MaxY = 0;
            MinZ = 0;
            MaxZ = 0;

            // The bounding box uses only each entry's first point. The i == 1 test seeds every
            // minimum and maximum, so the zero starts above never take part; with fewer than two
            // entries all six stay 0.
            for (int i = 1; i < L.GetLength(0); ++i)
            {
                if (i == 1 || L[i].Point1X < MinX)
                {
                    MinX = L[i].Point1X;
                }

                if (i == 1 || L[i].Point1Y < MinY)
                {
                    MinY = L[i].Point1Y;
                }

                if (i == 1 || L[i].Point1Z < MinZ)
                {
                    MinZ = L[i].Point1Z;
                }

                if (i == 1 || L[i].Point1X > MaxX)
                {
                    MaxX = L[i].Point1X;
                }

                if (i == 1 || L[i].Point1Y > MaxY)
                {
                    MaxY = L[i].Point1Y;
                }

                if (i == 1 || L[i].Point1Z > MaxZ)
                {
                    MaxZ = L[i].Point1Z;
                }
            }

            GridSize = 0.4f;
            MaxWinkel = 6;
            Schritt = 0.5f;

            int minXCounter;
            int maxXCounter;
            int minYCounter;
            int maxYCounter;

            // Grid counters get a 10-cell margin. Example: MinX -4 gives round(-10) - 10 = -20,
            // and MaxX 4 gives 10 + 10 = 20.
            minXCounter = (int)Math.Round((MinX / GridSize) - 10);
            maxXCounter = (int)Math.Round((MaxX / GridSize) + 10);
            minYCounter = (int)Math.Round((MinY / GridSize) - 10);
            maxYCounter = (int)Math.Round((MaxY / GridSize) + 10);

            int gridWidth;
            int gridHeight;

            // Example: counters -20 and 20 give a width of 20 + 20 + 1 = 41 cells.
            gridWidth = (maxXCounter + (minXCounter * -1)) + 1;
            gridHeight = (maxYCounter + (minYCounter * -1)) + 1;
            var G = new MiniGridValue[gridWidth, gridHeight];

            for (int i = 0; i < gridWidth; i++)
            {
                for (int k = 0; k < gridHeight; k++)
                {
                    G[i, k] = new MiniGridValue();
                }
            }

            // Untilted height, compared at the end against the best tilted height.
            Zblo0 = MaxZ - MinZ;
            for (int i = 1; i < L.GetLength(0); ++i)
            {
                int X;
                int Y;
                // Shifting by -minXCounter maps the lowest counter to cell 0. Example: minXCounter
                // -20 and x = -4 give round(-10) + 20 = cell 10.
                X = (int)Math.Round((L[i].Point1X / GridSize), 0) + (minXCounter * -1);
                Y = (int)Math.Round((L[i].Point1Y / GridSize), 0) + (minYCounter * -1);

                if (OnGrid(G, X, Y))
                {
                    // HasValue 0 marks an empty cell, and its first vertex sets both slots. After
                    // that, Z[0] keeps the highest Z and Z[1] the lowest.
                    if (G[X, Y].HasValue == 0)
                    {
                        G[X, Y].HasValue = 1;
                        G[X, Y].Z[0] = L[i].Point1Z;
                        G[X, Y].Z[1] = L[i].Point1Z;
                    }
                    else
                    {
                        if (G[X, Y].Z[0] < L[i].Point1Z)
                        {
                            G[X, Y].Z[0] = L[i].Point1Z;
                        }
                        if (G[X, Y].Z[1] > L[i].Point1Z)
                        {
                            G[X, Y].Z[1] = L[i].Point1Z;
                        }
                    }
                }
            }

            // MM starts with one default point at index 0, which CalcLevel skips. Each occupied
            // cell appends two points at the cell's X,Y: its top Z, then its bottom Z.
            var MM = new P3D[1];

            for (int i = G.GetLowerBound(0); i <= G.GetUpperBound(0); ++i)
            {
                for (int k = G.GetLowerBound(1); k <= G.GetUpperBound(1); ++k)
                {
                    if (G[i, k].HasValue == 1)
                    {
                        Array.Resize(ref MM, MM.GetLength(0) + 1);
                        // This converts the cell index back to a coordinate: (i + minXCounter) *
                        // GridSize. For example, cell 10 with minXCounter -20 gives -10 * 0.4 =
                        // -4.
                        MM[MM.GetUpperBound(0)].X = ((i - (minXCounter * -1)) * GridSize);
                        MM[MM.GetUpperBound(0)].Y = ((k - (minYCounter * -1)) * GridSize);
                        MM[MM.GetUpperBound(0)].Z = G[i, k].Z[0];

                        Array.Resize(ref MM, MM.GetLength(0) + 1);
                        MM[MM.GetUpperBound(0)].X = ((i - (minXCounter * -1)) * GridSize);
                        MM[MM.GetUpperBound(0)].Y = ((k - (minYCounter * -1)) * GridSize);
                        MM[MM.GetUpperBound(0)].Z = G[i, k].Z[1];
                    }
                }
            }

            // nochmals works as a first-pass flag. While it is "1" the first angle pair is always
            // stored, whatever Zblo1 held on entry; after that only lower heights replace it.
            string nochmals = "" + 1;
            // Each axis takes 25 angles (-6, -5.5, … 6), giving 625 pairs. A step of 0.5 is exact
            // in float, so the loop reaches 6 exactly.
            for (float winkelX = -MaxWinkel; winkelX <= MaxWinkel; winkelX += Schritt)
            {
                for (float winkelY = -MaxWinkel; winkelY <= MaxWinkel; winkelY += Schritt)
                {
                    // CalcLevel writes the lowest transformed Z into nullZ and the highest into
                    // BESZ.
                    BLO.CalcLevel(winkelX, winkelY, MM, ref nullZ, ref BESZ);

                    float Zblo;
                    Zblo = (BESZ - nullZ);

                    // The strict < means that on a tie the earlier angle pair is kept.
                    if ((Convert.ToDouble(nochmals) == 1 || Zblo < Zblo1))
                    {
                        rX = (float)(winkelX * (System.Math.PI / 180));
                        rY = (float)(winkelY * (System.Math.PI / 180));

                        Zblo1 = Zblo;
                        // The offset centres the tilted Z range on zero. Example: min -3 and max 5
                        // give VZ = -1, which moves the range to -4..4.
                        VZ = Convert.ToSingle(((nullZ + BESZ) / -2));
                        nochmals = "" + 0;
                    }
                }
            }

            //Test Schleife um zu sehen ob BLO vorteilhaft war.
            if ((Zblo0 - Zblo1) < 0.2||indicationType==4)
            {
                // When tilting saves less than 0.2 in height, or indicationType is 4, the result
                // falls back to no tilt. The best height becomes the untilted one, and the angles
                // and offset are zeroed.
                Zblo1 = Zblo0;
                rX = 0;
                rY = 0;
                VZ = 0;
            }
        }

        /// <summary>
        /// Per-cell record: HasValue is 0 or 1, Z[0] holds the highest Z seen and Z[1] the lowest.
        /// </summary>
        private class MiniGridValue
        {
            public byte HasValue;
            public float[] Z;

            public MiniGridValue()
            {
                Z = new float[2];
            }
        }
        /// <summary>
        /// Builds a rotation matrix from degrees converted to radians, transforms each point from
        /// index 1 up, and tracks the lowest Z in Z0 and the highest in Z1. The i == 1 test resets
        /// both to the first point; if M holds only index 0, Z0 and Z1 keep their incoming values.
        /// </summary>
        private static void CalcLevel(float rotateX, float rotateY, P3D[] M, ref float Z0, ref float Z1)
        {
            float[,] A = null;
            World3D.Instance.GetTransMatrix(0f, 0f, 0f, (float)((rotateX * (System.Math.PI / 180))), (float)((rotateY * (System.Math.PI / 180))), 0f, ref A, 0);

            for (int i = 1; i < M.GetLength(0); ++i)
            {
                P3D buffP = M[i];
                World3D.Instance.TransformPoint(ref buffP.X, ref buffP.Y, ref buffP.Z, ref A, 0f, 0f, 0f);
                if (i == 1 || buffP.Z < Z0)
                {
                    Z0 = buffP.Z;
                }
                if (i == 1 || buffP.Z > Z1)
                {
                    Z1 = buffP.Z;
                }
            }
        }
        /// <summary>
        /// Returns true when X is below the grid width and Y below its height. BLOcheck's indices
        /// are already shifted by the 10-cell margin.
        /// </summary>
        private static bool OnGrid(MiniGridValue[,] G, int X, int Y)
        {
            bool ret = false;
            if (X < G.GetLength(0) && Y < G.GetLength(1))
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// NX, NY and NZ are the normal's components, and NB holds the vector's length before
        /// normalisation.
        /// </summary>
        public struct LevelSet
        {
            public float NX;
            public float NY;
            public float NZ;
            public float NB;
        }

        /// <summary>
        /// a is the tilt from the Z axis and b an azimuth, both in degrees, with b negated. The
        /// vector (sin a·sin(-b), sin a·cos(-b), cos a) already has length 1, so NB is 1 within
        /// rounding. Example: a = 90 and b = 0 give (0, 1, ~0).
        /// </summary>
        public static void GetLevel(float a, float b, ref LevelSet E)
        {
            double ALFA = a * (System.Math.PI / 180);
            double BETA = (-1 * b) * (System.Math.PI / 180);

            float D = (float)(Math.Sin((ALFA)));

            E.NX = (float)(D * Math.Sin((BETA)));
            E.NY = (float)(D * Math.Cos((BETA)));
            E.NZ = (float)(Math.Cos((ALFA)));


            E.NB = (float)Math.Pow(Math.Pow(E.NX, 2) + Math.Pow(E.NY, 2) + Math.Pow(E.NZ, 2), 0.5);

            E.NX = E.NX / E.NB;
            E.NY = E.NY / E.NB;
            E.NZ = E.NZ / E.NB;
        }
    }
}
