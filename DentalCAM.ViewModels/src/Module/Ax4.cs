/*
 * Builds integer point grids for 4-axis processing from model data. ImportSTL reads an STL into a
 * point list: each triangle's centroid and corners are divided by a grid size and rounded, and RPV
 * drops repeats by keeping the Z values already seen at each X/Y cell. PLtoGRID turns such a point
 * list, passed as an array, into a grid holding one point per cell. Later passes take priority by
 * Status, and a final pass clears isolated Status 2 cells. Rotation and RotationAsSingleValue
 * apply the 2x2 block at 1-based matrix indices to a point. Point lists leave index 0 as an unused
 * entry.
 */
using DentalCAM.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using static DentalCAM.ViewModels.Module.ToolCalc;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Modul Ax4: Hilfsmodul fr 4-Achsbearbeitung
    /// </summary>
    public static class Ax4
    {
        /// <summary>
        /// Used only to size the Z grid in ImportSTL, while point indices there use the GS
        /// argument; with a different GS, points can fall outside that grid and are then never
        /// de-duplicated.
        /// </summary>
        private const double GS_K = 0.2;

        /// <summary>
        /// rotiert einen Punkt um den Worldmittelpunkt
        /// </summary>
        public static void Rotation(ref float[,] RotationMatrix, int X, int Y, ref int Xr, ref int  Yr)
        {
            double x = X;
            double y = Y;
            // Row vector (x, y) times the matrix, rounded to even on ties: with m11=0, m21=-1,
            // m12=1, m22=0 the point (3,4) gives (-4,3), and 2.5 would round to 2.
            Xr = (int)Math.Round(x * RotationMatrix[1,1] + y * RotationMatrix[2,1], 0);
            Yr = (int)Math.Round(x * RotationMatrix[1,2] + y * RotationMatrix[2,2], 0);
        }

        /// <summary>
        /// rotiert einen Punkt um den Worldmittelpunkt
        /// </summary>
        public static void RotationAsSingleValue(ref float[,] RotationMatrix, float X, float Y, ref float Xr, ref float Yr)
        {
            double x = X;
            double y = Y;
            // Same product as Rotation but unrounded, so fractions are kept.
            Xr = (float)(x * RotationMatrix[1, 1] + y * RotationMatrix[2, 1]);
            Yr = (float)(x * RotationMatrix[1, 2] + y * RotationMatrix[2, 2]);
        }

        /// <summary>
        /// ermittle die Grenzen einer Punktliste
        /// </summary>
        public static void GetSizeOfPL(ref PointInSpace[] PL, ref int X0, ref int X1, ref int Y0, ref int Y1 )
        {
            // Needs index 0 plus at least two points; with fewer, the bounds are left as passed
            // in.
            if (PL.Length < 3)
            {
                return;
            }

            X0 = PL[1].X;
            X1 = X0;
            Y0 = PL[1].Y;
            Y1 = Y0;

            for (int i = 2; i < PL.Length; i++)
            {
                if (PL[i].X < X0) X0 = PL[i].X;
                if (PL[i].X > X1) X1 = PL[i].X;
                if (PL[i].Y < Y0) Y0 = PL[i].Y;
                if (PL[i].Y > Y1) Y1 = PL[i].Y;
            }
        }

        /// <summary>
        /// Umrechnung von Punkteliste in Raster
        /// </summary>
        public static void PLtoGRID(ref PointInSpace[] PL, ref OffsetArray<Ax4Grid> GD)
        {
            int X0 = 0; // links unten
            int X1 = 0; // rechts oben
            int Y0 = 0;
            int Y1 = 0;

            // GD is replaced even when the list is too short, so the caller then gets an empty
            // grid.
            GD = new OffsetArray<Ax4Grid>(0, 0, 0, 0);

            if (PL.Length < 3)
            {
                return;
            }

            GetSizeOfPL(ref PL, ref X0, ref X1, ref Y0, ref Y1);

            // Widened by one cell on each side so the neighbour lookups at x±1 and y±1 in the last
            // pass stay inside the grid.
            GD = new OffsetArray<Ax4Grid>(X0 - 1, X1 + 1, Y0 - 1, Y1 + 1);

            // Merken der gewählten Punkte für sichtbare Flächen
            for (int i = 1; i < PL.Length; i++)
            {
                // Status 1 points take a cell when it is empty or the point lies higher, so each
                // cell keeps its highest Status 1 point; Li records that point's list index.
                if (PL[i].Status == 1)
                {
                    if (GD[(long)PL[i].X, (long)PL[i].Y].Status == 0 || GD[(long)PL[i].X, (long)PL[i].Y].Z < PL[i].Z)
                    {
                        Ax4Grid tmp = GD[PL[i].X, PL[i].Y];
                        tmp.Status = PL[i].Status;
                        tmp.Z = PL[i].Z;
                        tmp.Li = i;
                        GD[PL[i].X, PL[i].Y] = tmp;
                    }
                }
            }

            // Merken der gewählten Punkte für unsichtbaren Flächen in Pixelmaße
            int GSofstInCharForFullCompens = (int)Math.Round(0.3 / 0.2); // grid size growing factor for full compensation of undercuts
            // Runs after the Status 1 pass, so these points can replace Status 1 cells. Values
            // above 100 always overwrite, so the last one in the list wins. Status 2 overwrites
            // when the cell is empty or when cell Z minus the tolerance is below the point Z. 0.3
            // / 0.2 evaluates in double to just under 1.5, so the tolerance rounds to 1: over a
            // cell at Z 10, a point at Z 10 replaces it and one at Z 9 does not.
            for (int i = 1; i < PL.Length; i++)
            {
                if (PL[i].Status == 2 || PL[i].Status > 100)
                {
                    if (GD[PL[i].X, PL[i].Y].Status == 0 || GD[PL[i].X, PL[i].Y].Z - GSofstInCharForFullCompens < PL[i].Z || PL[i].Status > 100)
                    {
                        Ax4Grid tmp = GD[PL[i].X, PL[i].Y];
                        tmp.Status = PL[i].Status;
                        tmp.Z = PL[i].Z;
                        tmp.Li = i;
                        GD[PL[i].X, PL[i].Y] = tmp;
                    }
                }
            }

            // Vorbehandlung der Mittellinien
            ToolAreaSet[] TKS = new ToolAreaSet[9];
            // Entries 1 to 8 hold the offsets of the eight neighbours; entry 0 stays zero and the
            // loop skips it.
            TKS[1].dX = -1;
            TKS[1].dY = -1;
            TKS[2].dX = -1;
            TKS[2].dY = 0;
            TKS[3].dX = -1;
            TKS[3].dY = 1;
            TKS[4].dX = 0;
            TKS[4].dY = -1;
            TKS[5].dX = 0;
            TKS[5].dY = 1;
            TKS[6].dX = 1;
            TKS[6].dY = -1;
            TKS[7].dX = 1;
            TKS[7].dY = 0;
            TKS[8].dX = 1;
            TKS[8].dY = 1;

            // Scans only the unpadded bounds, x outer and y inner, clearing in place, so a cell
            // cleared earlier lowers the counts of cells visited after it.
            for (int x = X0; x <= X1; x++)
            {
                for (int y = Y0; y <= Y1; y++)
                {
                    int MTCount = 0;
                    if (GD[x, y].Status == 2)
                    {
                        // zählen von Gridpunkten um den aktuellen Punkt
                        for (int n = 1; n < TKS.Length; n++)
                        {
                            if (GD[x + TKS[n].dX, y + TKS[n].dY].Status == 2)
                            {
                                MTCount++;
                            }
                        }

                        // Cells above 100 do not count as neighbours; clearing resets only Status,
                        // while Z and Li stay.
                        if (MTCount < 2) // wenn von einem Punkt keine Verbindung in unsichtbare Bereiche existiert
                        {
                            // => Löchen des Punktes
                            Ax4Grid tmp = GD[x, y];
                            tmp.Status = 0;
                            GD[x, y] = tmp;
                        }
                    }
                }
            }

        } // of Sub PLtoGRID

        /// <summary>
        /// Lese STL und erzeuge die Punktliste und das ResGrid
        /// !!!in STL braucht die Position 0 nicht besetzt zu sein!!!
        /// </summary>
        public static bool ImportSTL(ref List<PointInSpace> PL, float GS, string FN)
        {
            bool result = false;
            tdFe[] dfe=null;

            // The default first entry makes real points start at index 1, as the other routines
            // here expect.
            PL = new System.Collections.Generic.List<PointInSpace> { new PointInSpace() };
            try
            {
                ColoredMeshf colmesh;
                MW_DataGen.ReadSTL(FN, out dfe, out colmesh, false);
                // also get xmax, ymax
                using (BinaryReader reader = new BinaryReader(File.Open(FN, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // The file's first two single-precision values are taken as X and Y extents
                    // and mirrored for the minima, so the grid is centred on 0.
                    float xMax = reader.ReadSingle();
                    float yMax = reader.ReadSingle();
                    float xMin = xMax * -1; // es sollte symetrisch sein
                    float yMin = yMax * -1;

                    // Bounds are the extents divided by GS_K and rounded, with five cells of
                    // margin: xMax 10 gives -55 to 55.
                    OffsetArray<ZRes> resG = new OffsetArray<ZRes>((int)Math.Round(xMin / GS_K) - 5, (int)Math.Round(xMax / GS_K) + 5, (int)Math.Round(yMin / GS_K) - 5, (int)Math.Round(yMax / GS_K) + 5);
                    // initialize
                    for (int i = resG.GetLowerBound(0); i < resG.GetLength(0); i++)
                    {
                        for (int j = resG.GetLowerBound(1); j < resG.GetLength(1); j++)
                        {
                            // Each cell starts with a one-element array whose entry 0 is a
                            // placeholder; RPV searches and appends from index 1.
                            var tmp = resG[i, j];
                            tmp.Z = new int[1];
                            resG[i, j] = tmp;
                        }
                    }

                    for (int i = 1; i < dfe.Length; i++)
                    {
                        // Triangles coloured SInBar are left out; every other triangle offers four
                        // points.
                        if (dfe[i].Color != DentalCAM.ViewModels.Module.ParameterAddresses.DfEcode.SInBar)
                        {
                            AddDfE(ref dfe[i], GS, ref PL, ref resG);
                        }
                    }

                    result = true;
                }
            }
            catch (Exception e)
            {
                // Any failure while reading or opening returns false; PL then keeps the points
                // added so far.
                ExceptionHandler.TraceException(e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Hinzufügen eines Dreiecks (DfE) zu einer Punktliste (PL)
        /// </summary>
        private static void AddDfE(ref tdFe DfE, float GS, ref List<PointInSpace> PL, ref OffsetArray<ZRes> ResG)
        {
            // Mitte
            int X = (int)Math.Round((DfE.Point1X + DfE.Point2X + DfE.Point3X) / (3 * GS), 0);
            int Y = (int)Math.Round((DfE.Point1Y + DfE.Point2Y + DfE.Point3Y) / (3 * GS), 0);
            int Z = (int)Math.Round((DfE.Point1Z + DfE.Point2Z + DfE.Point3Z) / (3 * GS), 0);
            // With GS 0.2, a corner at (1.03, -0.5, 2.0) becomes (5, -2, 10).
            AddPoint(X, Y, Z, ref DfE, ref PL, ref ResG);

            // Ecke 1
            X = (int)Math.Round(DfE.Point1X / GS, 0);
            Y = (int)Math.Round(DfE.Point1Y / GS, 0);
            Z = (int)Math.Round(DfE.Point1Z / GS, 0);
            AddPoint(X, Y, Z, ref DfE, ref PL, ref ResG);

            // Ecke 2
            X = (int)Math.Round(DfE.Point2X / GS, 0);
            Y = (int)Math.Round(DfE.Point2Y / GS, 0);
            Z = (int)Math.Round(DfE.Point2Z / GS, 0);
            AddPoint(X, Y, Z, ref DfE, ref PL, ref ResG);

            // Ecke 3
            X = (int)Math.Round(DfE.Point3X / GS, 0);
            Y = (int)Math.Round(DfE.Point3Y / GS, 0);
            Z = (int)Math.Round(DfE.Point3Z / GS, 0);
            AddPoint(X, Y, Z, ref DfE, ref PL, ref ResG);
        }

        /// <summary>
        /// Hinzufügen eines Punktes zu einer Punktliste (PL)
        /// </summary>
        private static void AddPoint(int X, int Y, int Z, ref tdFe DfE, ref List<PointInSpace> PL, ref OffsetArray<ZRes> ResG)
        {
            // Added only when RPV reports the point as new; Status is the triangle colour cut to a
            // byte, so all four points of a triangle share it.
            if (RPV(X, Y, Z, ref ResG))
            {
                // schon vorhanden
            }
            else
            {
                // Zur Liste hinzufügen
                PL.Add(new PointInSpace { X = X, Y = Y, Z = Z, Status = (byte)DfE.Color });
            }
        }

        /// <summary>
        /// Remove-Point-Vormerkung
        /// </summary>
        public static bool RPV(int X, int Y, int Z, ref OffsetArray<ZRes> ResG)
        {
            bool result = false;

            // Bereichtest
            if (X >= ResG.GetLength(0) || X < ResG.GetLowerBound(0) || Y >= ResG.GetLength(1) || Y < ResG.GetLowerBound(1))
            {
                // Coordinates outside the grid count as new and are not recorded, so repeats there
                // are all added to PL.
                return result;
            }

            // Dopplungstest
            for (short i = 1; i < ResG[X, Y].Z.Length; i++)
            {
                // A stored Z equal to this one at the same X and Y marks the point as already
                // present.
                if (ResG[X, Y].Z[i] == Z)
                {
                    result = true;
                    return result;
                }
            }

            // The cell is copied out, its array grown by one and the copy written back so the cell
            // holds the new array; the new last slot then receives Z.
            var tmp = ResG[X, Y];
            System.Array.Resize(ref tmp.Z, tmp.Z.Length+1);
            ResG[X, Y] = tmp;
            ResG[X, Y].Z[ResG[X, Y].Z.Length - 1] = Z;

            return result;
        }

        /// <summary>
        /// Grid coordinates are world values divided by the grid size; PLtoGRID handles Status 1, 2
        /// and values above 100 differently.
        /// </summary>
        public struct PointInSpace
        {
            public int X;
            public int Y;
            public int Z;
            public byte Status;
        }

        /// <summary>
        /// Z and Status of the point that won the cell, and Li, its list index; Status 0 marks an
        /// empty cell.
        /// </summary>
        public struct Ax4Grid
        {
            public int Li;
            public int Z;
            public byte Status;
        }

        /// <summary>
        /// Z values already recorded at one X/Y cell; entry 0 is a placeholder.
        /// </summary>
        public struct ZRes
        {
            public int[] Z;
        }
    }
}
