/*
 * Static helpers for grid-based path calculation and feed output. The grid routines work on an
 * OffsetArray of GridValue cells that carry, per side, Z, HasValue, NoBar, Style and Marker.
 * MarkWorkVolume sets markers, CPA traces the boundary of the marked area into a PathSets list,
 * and CPAos widens the marked area around such a contour by a tool footprint and traces it again.
 * CalcNV and GetNV derive per-cell normals from neighbouring Z values. SetSide, SetVS and CheckVS
 * keep side, A-axis position and feed in the shared mGS and mCNC state; SetVS writes a feed
 * command only on a change, SetRVS on every call.
 */
using System;
using System.IO;
using static DentalCAM.Utils.ExceptionHandler;
using static DentalCAM.ViewModels.Module.Mill;
using static DentalCAM.ViewModels.Module.OutPut;

namespace DentalCAM.ViewModels.Module
{
    public static class FBC
    {
        public static void SetSide(byte Side)
        {
            // Stores the side in mGS and puts the A-axis position that TransAaxPos derives for it
            // into axis 4 of the current machine position.
            mGS.mSide = Side;
            mCNC.MP.Ax[4] = TransAaxPos(Side);
        }

        public static void SetVS(BinaryWriter BW, int VS)
        {
            // mCNC.VS holds the last feed written, so repeating the same value writes nothing. The
            // order is built from VS times 1000, so VS 5 becomes GetVSorder(5000).
            if (VS == mCNC.VS)
                return;
            mCNC.VS = VS;
            OutPut.ATF(BW, GetVSorder(VS * 1000));
        }

        public static void SetRVS(BinaryWriter BW, int RVS)
        {
            OutPut.ATF(BW, GetRVSorder(RVS));
        }

        /// <summary>
        /// Widens the marked area around the work-volume contour by a footprint of radius |Offset|
        /// and returns the new contour with Z taken from the grid. With a negative Offset the
        /// footprint clears markers instead, and Pfad comes back holding only its empty first
        /// element.
        /// </summary>
        public static void CPAos(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                byte Side, //Abarbeitungsseite
                                 float Offset, //Abstandsbedingung in 3D
                                 float Zueberlappung, //3D-Werkzeug Überlappung bei Offset<0
                                 ref PathSets[] Pfad, //Punkteliste und Z-Infos
                                 float GS = 0, //Gridstep
                                 byte InclSS = 0)
        {
            ToolCalc.ToolAreaSet[] Aray = null;
            PathSets[] Aray2 = null;

            if (GS == 0)
                GS = (float)GlobalV.P[ParameterAddresses.HK.Mill.GridSize].GetVal();

            ToolCalc.GetToolArea2D(Math.Abs(Offset), GS, 0, ref Aray);
            FBC.MarkWorkVolume(ref GD, Side, 1, InclSS);

            // Traces the boundary of the marked work volume, starting from the first marked cell,
            // into Aray2.
            FBC.CPA(ref GD, Side, ref Aray2, 0, 0, 0, 0); //Aray2 -> Druch Aray Fräsen

            CalcMonitor.ShowGrid(ref GD, 0F, 1F);
            CalcMonitor.PrintPath(ref Side, ref Aray2);

            // Aray2 is walked from index 1 because slot 0 is the empty element that CPA creates.
            for (int i = 1; i < Aray2.Length; i++) //Spritzender Grat
            {
                for (int j = 1; j < Aray.Length; j++)
                {
                    if (Offset >= 0)
                    {
                        // For Offset >= 0, a cell with no surface value is marked and takes
                        // Zmiddle - Zueberlappung, and the lower Z is kept when several contour
                        // points reach it: Zmiddle 2.0 with overlap 0.5 sets 1.5 unless the cell
                        // already holds less. A cell with a surface value is only marked.
                        if (GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].HasValue == 0) //Kein Wert am Grid
                        {
                            if (GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Marker == 1) //Schon markiert
                            {
                                if (GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Z > Aray2[i].Zmiddle - Zueberlappung)
                                    GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Z = Aray2[i].Zmiddle - Zueberlappung;
                            }
                            else
                            {
                                GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Marker = 1;
                                GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Z = Aray2[i].Zmiddle - Zueberlappung;
                            }
                        }
                        else
                            GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Marker = 1;
                    }
                    else //Fehlbereich
                    {
                        GD[(long)(Aray2[i].X + Aray[j].dX), (long)(Aray2[i].Y + Aray[j].dY)].Side[Side].Marker = 0;
                    }
                }
            }

            // Traces the widened area, then replaces each point's two-sided Zmiddle with the
            // cell's own Z on this side, which for newly filled cells is the value set above.
            FBC.CPA(ref GD, Side, ref Pfad, 0, 0, 0, 0);

            for (int i = 1; i < Pfad.Length; i++)
            {
                Pfad[i].Zmiddle = GD[(long)Pfad[i].X, (long)Pfad[i].Y].Side[Side].Z;
            }

            if (Offset < 0)
                Pfad = new PathSets[1];
        }

        /// <summary>
        /// Traces the boundary of the marked cells on Side by stepping between 8-neighbours and
        /// appends every visited cell to Pfad. It returns the start cell so that a later call can
        /// reuse it through DefinedStart.
        /// </summary>
        public static (int FirstX, int FirstY) CPA(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                byte Side, //Abarbeitungsseite
                                 ref PathSets[] Pfad, //Punkteliste und Z-Infos
                                 byte DefinedStart = 0,
                                 int FirstX = 0,
                                 int FirstY = 0,
                                 byte KeepAray = 0)
        {
            bool Found = false;
            byte OppSide;
            if (Side == 0)
                OppSide = 1;
            else
                OppSide = 0;

            // Unless KeepAray is set, Pfad restarts as one empty element, so real points begin at
            // index 1.
            if (KeepAray == 0)
                Pfad = new PathSets[1];

            // The start is the first marked cell found, with X in the outer loop and Y in the
            // inner loop. If no cell is marked, FirstX runs past the end and the method returns
            // without adding points.
            if (DefinedStart == 0)
            {
                bool StartFound = false;
                FirstX = GD.GetLowerBound(0);
                while (FirstX < GD.GetLength(0))
                {
                    FirstY = GD.GetLowerBound(1);
                    while (FirstY < GD.GetLength(1))
                    {
                        if (GD[(long)FirstX, (long)FirstY].Side[Side].Marker == 1)
                        {
                            StartFound = true;
                            break;
                        }

                        FirstY += 1;
                    }

                    if (StartFound)
                        break;

                    FirstX += 1;
                }
            }

            if (FirstX >= GD.GetLength(0))
                return (FirstX, FirstY);

            int X = FirstX;
            int Y = FirstY;
            // DepDir numbers the neighbours as GetNAx and GetNAy define them: 1 is (X, Y-1), 3 is
            // (X+1, Y), 5 is (X, Y+1), 7 is (X-1, Y), and the even values are the diagonals
            // between them. d and d±4 point in opposite directions.
            short DepDir = 1;

            AddPathPoint(ref Pfad, ref X, ref Y, ref GD[(long)FirstX, (long)FirstY].Side[Side].Z, ref GD[(long)FirstX, (long)FirstY].Side[OppSide].Z);

            do
            {
                int NX = FBC.GetNAx(X, DepDir);
                int NY = FBC.GetNAy(Y, DepDir);

                if (NX >= GD.GetLowerBound(0) && NX <= GD.GetUpperBound(0) && NY >= GD.GetLowerBound(1) && NY <= GD.GetUpperBound(1))
                {
                    // After a step to a marked neighbour, DepDir is turned to point back at the
                    // cell just left, and the rotation below resumes the search from the neighbour
                    // next to it.
                    if (GD[(long)FBC.GetNAx(X, DepDir), (long)FBC.GetNAy(Y, DepDir)].Side[Side].Marker == 1)
                    {
                        X = FBC.GetNAx(X, DepDir);
                        Y = FBC.GetNAy(Y, DepDir);
                        AddPathPoint(ref Pfad, ref X, ref Y, ref GD[(long)X, (long)Y].Side[Side].Z, ref GD[(long)X, (long)Y].Side[OppSide].Z);
                        Found = true;
                        if (DepDir < 5)
                            DepDir = (short)(DepDir + 4);
                        else
                            DepDir = (short)(DepDir - 4);
                    }
                }

                // Side 0 rotates through the directions downward and side 1 upward, so the two
                // sides trace the contour in opposite senses.
                if (Side == 0)
                {
                    DepDir = (short)(DepDir - 1);
                    if (DepDir < 1)
                        DepDir = 8;

                    // A lone start cell ends the walk. On side 0 directions 1, 8, 7 … 2 are tried,
                    // and DepDir returning to 1 with only the start point in Pfad stops the loop.
                    // Side 1 stops when DepDir reaches 8.
                    if (Pfad.Length == 2 && DepDir == 1)
                        break;
                }
                else
                {
                    DepDir = (short)(DepDir + 1);
                    if (DepDir == 9)
                        DepDir = 1;

                    if (Pfad.Length == 2 && DepDir == 8)
                        break;
                }
            } while (!(X == FirstX && Y == FirstY && Found == true));

            return (FirstX, FirstY);
        }

        /// <summary>
        /// Grows Pfad by one point and draws it on CalcMonitor. Zmiddle is half the difference
        /// between this side's Z and the opposite side's Z, so Z0 3 and Z1 -1 give 2.
        /// </summary>
        private static void AddPathPoint(ref PathSets[] Pfad, ref int X, ref int Y, ref float Z0, ref float Z1)
        {
            Array.Resize(ref Pfad, Pfad.Length + 1);
            Pfad[Pfad.Length - 1].X = X;
            Pfad[Pfad.Length - 1].Y = Y;
            Pfad[Pfad.Length - 1].Zmiddle = (Z0 - Z1) / 2;
            CalcMonitor.PrintPoint(0, X, Y, 200, 0, 0, 2);
        }

        /// <summary>
        /// Any DepDir outside 1 to 8 yields 0, here and in GetNAy.
        /// </summary>
        private static int GetNAx(int X, short DepDir)
        {
            int retVal = 0;
            switch (DepDir)
            {
                case 1:
                    retVal = X;
                    break;
                case 2:
                    retVal = X + 1;
                    break;
                case 3:
                    retVal = X + 1;
                    break;
                case 4:
                    retVal = X + 1;
                    break;
                case 5:
                    retVal = X;
                    break;
                case 6:
                    retVal = X - 1;
                    break;
                case 7:
                    retVal = X - 1;
                    break;
                case 8:
                    retVal = X - 1;
                    break;
            }

            return retVal;
        }

        private static int GetNAy(int Y, short DepDir)
        {
            int retVal = 0;
            switch (DepDir)
            {
                case 1:
                    retVal = Y - 1;
                    break;
                case 2:
                    retVal = Y - 1;
                    break;
                case 3:
                    retVal = Y;
                    break;
                case 4:
                    retVal = Y + 1;
                    break;
                case 5:
                    retVal = Y + 1;
                    break;
                case 6:
                    retVal = Y + 1;
                    break;
                case 7:
                    retVal = Y;
                    break;
                case 8:
                    retVal = Y - 1;
                    break;
            }

            return retVal;
        }

        public static void ClearGridMarker(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                           byte Side) //Abarbeitungsseite
        {
            for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
                {
                    GD[(long)i, (long)j].Side[Side].Marker = 0;
                }
            }
        }

        public static void SetMarker(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                     byte Side, //Abarbeitungsseite
                                     int X, int Y)
        {
            // An index outside the grid is traced and swallowed, and the grid is left unchanged.
            try
            {
                GD[(long)X, (long)Y].Side[Side].Marker = 1;
            }
            catch (Exception e)
            {
                TraceException(e);
            }
        }

        public static void MarkWorkVolume(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                         byte Side = 0, //Abarbeitungsseite
                                         byte Work = 1, // defaults: the usual call (side 0, work volume, no bar cells)
                                         byte SInSteg = 0)
        {
            for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
                {
                    try
                    {
                        // A cell is marked only when it has a value and NoBar is 1, and then only
                        // if Work is 1 and Style is below SInBar, or SInSteg is 1 and Style equals
                        // SInBar. Every other cell gets 0, so earlier markers on this side are
                        // overwritten.
                        if (GD[(long)i, (long)j].Side[Side].HasValue == 1 && GD[(long)i, (long)j].Side[Side].NoBar == 1)
                        {
                            if (Work == 1 && GD[(long)i, (long)j].Side[Side].Style < ParameterAddresses.DfEcode.SInBar)
                            {
                                GD[(long)i, (long)j].Side[Side].Marker = 1;
                            }
                            else if (SInSteg == 1 && GD[(long)i, (long)j].Side[Side].Style == ParameterAddresses.DfEcode.SInBar)
                            {
                                GD[(long)i, (long)j].Side[Side].Marker = 1;
                            }
                            else
                            {
                                GD[(long)i, (long)j].Side[Side].Marker = 0;
                            }
                        }
                        else
                        {
                            GD[(long)i, (long)j].Side[Side].Marker = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        TraceException(e);
                    }

                }
            }
        }

        public static void CalcNV(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                    byte Side, //Abarbeitungsseite
                                    float GridStep) //Grid-Raster
        {
            // The outermost row and column are skipped so that GetNV's lookups at X±1 and Y±1 stay
            // inside the grid.
            for (int i = GD.GetLowerBound(0) + 1; i < GD.GetLength(0) - 1; i++)
            {
                for (int j = GD.GetLowerBound(1) + 1; j < GD.GetLength(1) - 1; j++)
                {
                    if (GD[(long)i, (long)j].Side[Side].HasValue == 1 && GD[(long)i, (long)j].Side[Side].NoBar == 1)
                    {
                        FBC.GetNV(ref GD, i, j, Side, GridStep, ref GD[(long)i, (long)j].Side[Side].NX, ref GD[(long)i, (long)j].Side[Side].NY, ref GD[(long)i, (long)j].Side[Side].NZ);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a unit normal at (X, Y) from Z differences along X and along Y. A neighbour is
        /// used only when it has a value, with the centre cell taking its place otherwise. If both
        /// neighbours on an axis are missing, that axis falls back to (0, 1).
        /// </summary>
        public static void GetNV(ref DentalCAM.Utils.OffsetArray<GridValue> GD, //Grid-Daten
                                    int X, int Y, //Point
                                    byte Side, //Abarbeitungsseite
                                    float GridStep, //Grid-Raster
                                    ref float dX, ref float dY, ref float dZ) //Normalvektoren
        {
            float dZZ = 0;
            float dZY = 0;
            int ZX1 = X;
            int ZX2 = X;
            int ZY1 = Y;
            int ZY2 = Y;

            if (GD[(long)(X - 1), (long)Y].Side[Side].HasValue == 1)
                ZX1 = X - 1;

            if (GD[(long)(X + 1), (long)Y].Side[Side].HasValue == 1)
                ZX2 = X + 1;

            FBC.GetVorto(ZX1 * GridStep, ZX2 * GridStep, GD[(long)ZX1, (long)Y].Side[Side].Z, GD[(long)ZX2, (long)Y].Side[Side].Z, ref dX, ref dZZ);

            if (GD[(long)X, (long)(Y - 1)].Side[Side].HasValue == 1)
                ZY1 = Y - 1;

            if (GD[(long)X, (long)(Y + 1)].Side[Side].HasValue == 1)
                ZY2 = Y + 1;

            FBC.GetVorto(ZY1 * GridStep, ZY2 * GridStep, GD[(long)X, (long)ZY1].Side[Side].Z, GD[(long)X, (long)ZY2].Side[Side].Z, ref dY, ref dZY);

            // Each axis contributes a positive z part, so dZ and Length are never zero. With
            // GridStep 0.1, Z 1.0 at X-1 and 1.2 at X+1, and equal Z along Y, X gives 0.2 and 0.2
            // and Y gives 0 and 1. That makes dZ 1.2, Length ≈1.217 and the result ≈(0.164, 0,
            // 0.986).
            dZ = dZZ + dZY;

            float Length = (float)Math.Pow((Math.Pow((double)dX, 2) + Math.Pow((double)dY, 2) + Math.Pow((double)dZ, 2)), 0.5);

            dX = dX / Length;
            dY = dY / Length;
            dZ = dZ / Length;
        }

        /// <summary>
        /// Equal X or equal Z gives (0, 1). Otherwise dX is the Z rise and dZ the X run, and both
        /// are negated when the run is negative so that dZ stays positive: X1 0.4, X2 0.2, Z1 1.0,
        /// Z2 1.2 give dZ 0.2 and dX -0.2.
        /// </summary>
        private static void GetVorto(float X1, float X2, float Z1, float Z2, ref float dX, ref float dZ) //IN:X1,X2,Z1,Z2 OUT:dX,dZ
        {
            if (X1 == X2 || Z1 == Z2)
            {
                dX = 0;
                dZ = 1;
                return;
            }

            dX = Z2 - Z1;
            dZ = X2 - X1;
            if (dZ < 0)
            {
                dZ = dZ * -1;
                dX = dX * -1;
            }
        }

        /// <summary>
        /// Feed for the move from the machine position mCNC.MP to NP: a level or rising move uses
        /// VSfeld[1], a vertical plunge VSfeld[4], any other descent the band of its slope.
        /// </summary>
        public static void CheckVS(BinaryWriter BW, MachinePosition NP)
        {
            // Returning here for level and rising moves leaves dZ below always positive.
            if (NP.Ax[3] >= mCNC.MP.Ax[3])
            {
                SetVS(BW, mGS.VSfeld[1]);
                return;
            }

            float L = (float)Math.Pow((Math.Pow(NP.Ax[1] - mCNC.MP.Ax[1], 2) + Math.Pow(NP.Ax[2] - mCNC.MP.Ax[2], 2)), 0.5);
            // Returning on zero XY length also keeps the slope division below from dividing by
            // zero.
            if (L == 0)
            {
                SetVS(BW, mGS.VSfeld[4]);
                return;
            }

            float dZ = mCNC.MP.Ax[3] - NP.Ax[3];

            // Slope of the move in degrees, from Z drop over XY length.
            float Grad = (float)(180 * Math.Atan(dZ / L) / Calc.Pi());

            // The bands are 25 degrees wide: a drop of 1 over an XY length of 1 is 45 degrees and
            // selects VSfeld[2].
            short Dangle;
            if (Grad < 25)
                Dangle = 1;
            else if (Grad < 50)
                Dangle = 2;
            else if (Grad < 75)
                Dangle = 3;
            else
                Dangle = 4;

            SetVS(BW, mGS.VSfeld[Dangle]);
        }
    }
}
