/*
 * Rasterises a work's STL meshes into height grids and writes STL surfaces for the blank
 * remainder, a zero plate and two pairs of boundary surfaces. Gen3D and Gen3D_HSC follow the same
 * path. Meshes are stamped into a part grid Gd and a wider blank grid GdF at spacing GS.
 * GenerateBoundaryPoints then finds part or bar cells that touch free cells. StempelGrenzpunkte
 * spreads a tool-shaped height envelope from those points into a per-cell ZresArray grid, which
 * AddDfE turns into upper and lower triangles. No static state is shared: grids, point lists and
 * triangle lists pass between the helpers by ref, so that order is required.
 */
using DentalCAM.Utils;
using System;
using System.Collections.Generic;

namespace DentalCAM.ViewModels.Module
{
    public static class MW_DataGenWing_3D
    {
        /// <summary>
        /// Grid spacing in mesh units: a coordinate c maps to cell Math.Round(c / GS), and cell n
        /// maps back to n * GS. For example, 3.0 gives cell 15 and cell 15 gives 3.0; GdF's 40-cell
        /// margin is therefore 8 units wide.
        /// </summary>
        private const double GS = 0.2;

        private const short GZS = 8;

        // MW_DataGen.ReadSTL into the list this class works on (same 1-based layout; a failed read gives an empty list).
        private static byte ReadSTL(string FN, out List<tdFe> D, out MeldeRix.ColoredMeshf mesh, bool ignoreFileNotFound = false)
        {
            // The byte result is passed through unchanged; the bar steps in Gen3D and Gen3D_HSC
            // treat 1 as a successful read and skip the file otherwise.
            byte result = MW_DataGen.ReadSTL(FN, out tdFe[] triangles, out mesh, ignoreFileNotFound);
            D = new List<tdFe>(triangles ?? new tdFe[0]);
            return result;
        }

        /// <summary>
        /// Style codes written into a grid cell's Side[0].Style; both generators set Work=1, Bar=2,
        /// WorkSpace=3 and RestBlank=4, and a Style of 0 is what the helpers treat as a free cell.
        /// </summary>
        private struct tStyles
        {
            public byte WorkSpace;
            public byte Work;
            public byte Bar;
            public byte RestBlank;
        }

        /// <summary>
        /// A grid cell on the part or bar outline, in cell units, with ZM set to the mid-height
        /// between the cell's top and bottom sides; StempelGrenzpunkte centres the tool envelope on
        /// it.
        /// </summary>
        private struct BoundaryPoints
        {
            public int X;
            public int Y;
            public float ZM;
        }

        /// <summary>
        /// Same shape as ZresArray: a two-element height array created per instance plus a byte
        /// flag.
        /// </summary>
        private class ZMF
        {
            private float[] z = new float[(int)(2)];

            public byte M
            {
                get;
                set;
            }

            public float[] Z { get => z; set => z = value; }
        }

        /// <summary>
        /// Per-cell result for the boundary surfaces: Z[0] is the upper height, Z[1] the lower
        /// height, and M becomes 1 once either has been set. AddDfE reads Z[0] into the upper file
        /// and Z[1] into the lower one.
        /// </summary>
        private class ZresArray
        {
            private float[] z = new float[(int)(2)];

            public byte M
            {
                get;
                set;
            }

            public float[] Z { get => z; set => z = value; }
        }

        /// <summary>
        /// Builds the remainder blank, zero plate and WS/WSR boundary surfaces for one work from
        /// STL files in InDir, writing results back into InDir. Meshes go into Gd (part, SB, CAD
        /// bodies, bars) and GdF (blank top and bottom, 40 cells wider each side). Rest gaps are
        /// marked, outline cells are collected, and two passes (I = 0 for WS, I = 1 for WSR) fill a
        /// ZresArray grid and save its triangles. Bar meshes are also flattened into WSsrm.stl.
        /// </summary>
        public static void Gen3D(ref Work W, string InDir, ref MW_DataGen.BarMarker[] BarM, string CNCFolder)
        {
            int I;
            int X;
            int Y;

            var D = new List<tdFe>();
            var BBox = new float[(int)(4 + 1)];

            tStyles Typ;

            int xMin;
            int yMin;
            int xMax;
            int yMax;
            float[,] Tm = null;
            string Dateiname = "";
            BoundaryPoints[] GP = null;
            var T470 = (float)0;
            var PathX = (float)0;
            var PathY = (float)0;
            var DMax = (float)0;
            float ZRange;
            MeldeRix.ColoredMeshf Mesh;

            // For these material IDs nothing is generated and no files are written.
            if (((int)Nesting.GetMaterialID() == 23) || (((int)Nesting.GetMaterialID() >= 338) && ((int)Nesting.GetMaterialID() <= 341)))
            {
                return;
            }

            // RzTool is subtracted from the blank thickness below to get DMax. A tilted work
            // lowers it by 2, and by 2 more with SB on; for example, 6 becomes 2.
            var RzTool = Material.GetLSRoughingTool(Nesting.GetMaterialID());
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                RzTool = RzTool - 2;
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                {
                    RzTool = RzTool - 2;
                }
            }

            // Bereich des Werkzeugs (3x3)
            var T = new ToolCalc.ToolAreaSet[9];
            // Eight neighbour offsets at indices 1..8 around a cell; index 0 is left at its
            // default. GenerateBoundaryPoints reads only 1..8.
            T[(int)(1)].dX = -1;
            T[(int)(1)].dY = -1;
            T[(int)(2)].dX = -1;
            T[(int)(2)].dY = 0;
            T[(int)(3)].dX = -1;
            T[(int)(3)].dY = 1;
            T[(int)(4)].dX = 0;
            T[(int)(4)].dY = -1;
            T[(int)(5)].dX = 0;
            T[(int)(5)].dY = 1;
            T[(int)(6)].dX = 1;
            T[(int)(6)].dY = -1;
            T[(int)(7)].dX = 1;
            T[(int)(7)].dY = 0;
            T[(int)(8)].dX = 1;
            T[(int)(8)].dY = 1;

            // Style codes are fixed here before any mesh is rasterised, because the grid passes
            // and CheckTile compare against them.
            Typ.Work = 1;
            Typ.Bar = 2;
            Typ.WorkSpace = 3;
            Typ.RestBlank = 4;

            // Umriss der Fräszonen
            var PW = new PathSets[(int)(W.NumPathElements(1) + 1)];
            var r1 = (byte)0;
            for (I = 1; I <= W.NumPathElements(1); I++)
            {
                // Zone 1 outline points are converted to grid cells, and their Zmiddle is kept; PW
                // is 1-based, so slot 0 stays default.
                W.SendPathPoint(1, I, ref PathX, ref PathY, ref PW[I].Zmiddle, ref r1);
                PW[I].X = (int)Math.Round(PathX / GS);
                PW[I].Y = (int)Math.Round(PathY / GS);
            }
            // Umriss der zweiten Zone
            var PS = new PathSets[(int)(W.NumPathElements(2) + 1)];
            var r0 = (float)0;
            var r2 = (byte)0;
            for (I = 1; I <= W.NumPathElements(2); I++)
            {
                // Zone 2 outline: only X and Y are kept, and the Z and flag outputs go to scratch
                // variables. CheckTile compares distances to PS against distances to PW.
                W.SendPathPoint(2, I, ref PathX, ref PathY, ref r0, ref r2);
                PS[I].X = (int)Math.Round(PathX / GS);
                PS[I].Y = (int)Math.Round(PathY / GS);
            }

            // Mal Größe des gesamten Stempels ausrechnen
            ReadSTL(InDir + "WS.stl", out D, out Mesh, false);
            // The bounding box comes from the first vertex of each WS.stl triangle: BBox[1..4]
            // hold min X, max X, min Y and max Y, and I == 1 seeds all four. With no triangles the
            // loop is skipped and the box stays at 0.
            for (I = 1; I <= D.Count - 1; I++)
            {
                if ((I == 1) || D[(int)(I)].Point1X < BBox[1])
                {
                    BBox[1] = D[I].Point1X;
                }

                if ((I == 1) || D[I].Point1X > BBox[2])
                {
                    BBox[2] = D[I].Point1X;
                }

                if ((I == 1) || D[I].Point1Y < BBox[3])
                {
                    BBox[3] = D[I].Point1Y;
                }

                if ((I == 1) || D[I].Point1Y > BBox[4])
                {
                    BBox[4] = D[I].Point1Y;
                }
            }

            // Ein bisschen Rand geben
            BBox[1] = (float)(BBox[1] - GS);
            // The box is widened by one cell on each side before it becomes the Gd bounds in cell
            // units; for example, a min X of -10.0 becomes -10.2 and then lower bound -51.
            BBox[2] = (float)(BBox[2] + GS);
            BBox[3] = (float)(BBox[3] - GS);
            BBox[4] = (float)(BBox[4] + GS);

            // Stempel
            var Gd = new OffsetArray<Mill.GridValue>((long)Math.Round(BBox[1] / GS), (long)Math.Round(BBox[2] / GS), (long)Math.Round(BBox[3] / GS), (long)Math.Round(BBox[4] / GS));
            // Gitter mit Abstand zum Stempel
            var GdF = new OffsetArray<Mill.GridValue>((long)Math.Round(Gd.GetLowerBound(0) - 40d), (long)Math.Round(Gd.GetUpperBound(0) + 40d), (long)Math.Round(Gd.GetLowerBound(1) - 40d), (long)Math.Round(Gd.GetUpperBound(1) + 40d));

            // Rohteil oben und unten
            var Zb = Nesting.GetHeight() / 2f;
            // The blank top and bottom planes are 120 by 120 squares at +Zb and -Zb, two triangles
            // each, with index 0 as the 1-based placeholder.
            D = new List<tdFe>();
            D.Add(new tdFe()); // 1 based
            AddDfEs(-60, -60, Zb, -60, 60, Zb, 60, 60, Zb, ref D);
            AddDfEs(-60, -60, Zb, 60, 60, Zb, 60, -60, Zb, ref D);
            AddDfEs(-60, -60, -1 * Zb, -60, 60, -1 * Zb, 60, 60, -1 * Zb, ref D);
            AddDfEs(-60, -60, -1 * Zb, 60, 60, -1 * Zb, 60, -60, -1 * Zb, ref D);
            // Einmal auf jeden Fall ein Rotationsmatrix holen
            W.SendTransMatrix(ref Tm, 1, 0, false);
            // Each blank triangle is moved by the work's transform matrix before it is rasterised
            // into GdF with the RestBlank style; this gives GdF its top (Side[0]) and bottom
            // (Side[1]) heights used below.
            for (I = 1; I <= D.Count - 1; I++)
            {
                var _DI = D[I];
                World3D.Instance.TransDfe3D(ref _DI, ref Tm);
                _DI.Color = Typ.RestBlank;
                Mill.SetDfeInGrid(ref _DI, ref GdF, 0.2f, 1, 0, false);
                D[I] = _DI;
            }

            // Der Stempel selber
            if ((int)Material.MaterialIsIOP() == 1 && (int)Mill.mGS.ProtDiskJobCount == 2)
            {
                // With an IOP material and a ProtDiskJobCount of 2, STL_IOMB.stl replaces W.stl as
                // the part mesh; either way it goes into Gd as Work.
                ReadSTL(InDir + "STL_IOMB.stl", out D, out Mesh, false);
            }
            else
            {
                ReadSTL(InDir + "W.stl", out D, out Mesh, false);
            }

            for (I = 1; I <= D.Count - 1; I++)
            {
                var _DI1 = D[I];
                _DI1.Color = Typ.Work;
                Mill.SetDfeInGrid(ref _DI1, ref Gd, 0.2f, 1, 0, false);
                D[I] = _DI1;
            }

            // SB (falls vorhanden)
            var SBOFF = (float)0;
            // When SB is on, its mesh counts as part. SBOFF = -1 later widens the WSR heights by
            // one unit each way.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                SBOFF = -1f;
                ReadSTL(InDir + "SB.stl", out D, out Mesh, false);
                for (I = 1; I <= D.Count - 1; I++)
                {
                    var _DI2 = D[I];
                    _DI2.Color = Typ.Work;
                    Mill.SetDfeInGrid(ref _DI2, ref Gd, 0.2f, 1, 0, false);
                    D[I] = _DI2;
                }
            }

            // Cad-Bodies
            for (I = 1; I <= Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); I++)
            {
                // CAD bodies BD1.stl..BDn.stl are read, with n taken from C_NumDrillings; a
                // missing file gives an empty list and adds nothing.
                ReadSTL(InDir + "BD" + I.ToString() + ".stl", out D, out Mesh, false);
                for (X = 1; X <= D.Count - 1; X++)
                {
                    var _DI3 = D[X];
                    _DI3.Color = Typ.Work;
                    Mill.SetDfeInGrid(ref _DI3, ref Gd, 0.2f, 1, 0, false);
                    D[X] = _DI3;
                }
            }

            // Stege, zusätzlich für WSsrm sammeln
            var Srm = new tdFe[1];
            // Srm starts with one placeholder element so it stays 1-based; AddToRemoveWing appends
            // flattened bar triangles to it.
            if (StegUtils.BarCount(Nesting.GetBlank()) > 0)
            {
                var Bars = new List<Steg3D>();
                for (short K = 1; K <= GlobalV.Mp.CountWorks(); K++)
                {
                    foreach (var BarEntry in GlobalV.Mp.SendWork(K).GetBars())
                    {
                        Bars.Add(BarEntry.Value);
                    }
                }

                for (I = 1; I < BarM.Length; I++)
                {
                    // A bar is used only when its marker has a positive WI_BarTransMatrix and
                    // Steg{I}.stl reads with result 1; the short-circuit skips the read otherwise.
                    if (BarM[I].WI_BarTransMatrix > 0 && ReadSTL(InDir + "Steg" + I.ToString() + ".stl", out D, out Mesh, false) == 1)
                    {
                        Main.DCCP(CNCFolder, "AddToWing: " + InDir + Bars[I - 1].GetBarFileName());
                        AddToRemoveWing(ref Srm, ref D);
                        for (X = 1; X <= D.Count - 1; X++)
                        {
                            var _DI4 = D[X];
                            _DI4.Color = Typ.Bar;
                            // Bars are rasterised with the Bar style and a fourth argument of 0
                            // where the part uses 1; GenerateBoundaryPoints treats Bar cells like
                            // Work cells.
                            Mill.SetDfeInGrid(ref _DI4, ref Gd, 0.2f, 0, 0, false);
                            D[X] = _DI4;
                        }
                    }
                }
            }
            else if (ReadSTL(InDir + "Steg1.stl", out D, out Mesh, false) == 1)
            {
                // Without bars on the blank, a single Steg1.stl is still used if present.
                AddToRemoveWing(ref Srm, ref D);
                for (I = 1; I <= D.Count - 1; I++)
                {
                    var _DI5 = D[I];
                    _DI5.Color = Typ.Bar;
                    Mill.SetDfeInGrid(ref _DI5, ref Gd, 0.2f, 0, 0, false);
                    D[I] = _DI5;
                }
            }

            // Restlücken im Stempel als Rohteil markieren
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 0)
            {
                // Only without SB: Gd is scanned in 3x3 tiles stepping by 3, and a tile that
                // CheckTile accepts has all nine cells restyled as RestBlank.
                for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1 - 2; X += 3)
                {
                    for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1 - 2; Y += 3)
                    {
                        if (CheckTile(X, Y, X + 2, Y + 2, ref Gd, ref PW, ref PS, ref Typ) == 1)
                        {
                            for (xMin = X; xMin <= X + 2; xMin++)
                            {
                                for (yMin = Y; yMin <= Y + 2; yMin++)
                                {
                                    Gd[xMin, yMin].Side[0].Style = Typ.RestBlank;
                                }
                            }
                        }
                    }
                }
            }

            // Rand des Rohteils
            D = new List<tdFe>();
            // The blank rim is built as four strips over GdF's 40-cell margin (left, right,
            // bottom, top), two triangles each, with heights from GdF's top side at the strip
            // corners.
            D.Add(new tdFe()); // 1 based
            X = GdF.GetLowerBound(0);
            Y = GdF.GetLowerBound(1);
            // The left strip runs from GdF's first column to 40 cells in, which is Gd's first
            // column, since GdF was widened by 40.
            xMin = (int)Math.Round(X + 40d);
            yMax = GdF.GetLength(1) - 1;
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(X * GS), (float)(yMax * GS), GdF[X, yMax].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, ref D);
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, (float)(xMin * GS), (float)(Y * GS), GdF[xMin, Y].Side[0].Z, ref D);
            xMin = GdF.GetLength(0) - 1;
            Y = GdF.GetLowerBound(1);
            X = (int)Math.Round(xMin - 40d);
            yMax = GdF.GetLength(1) - 1;
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(X * GS), (float)(yMax * GS), GdF[X, yMax].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, ref D);
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, (float)(xMin * GS), (float)(Y * GS), GdF[xMin, Y].Side[0].Z, ref D);
            X = GdF.GetLowerBound(0);
            Y = GdF.GetLowerBound(1);
            xMin = GdF.GetLength(0) - 1;
            yMax = (int)Math.Round(Y + 40d);
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(X * GS), (float)(yMax * GS), GdF[X, yMax].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, ref D);
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, (float)(xMin * GS), (float)(Y * GS), GdF[xMin, Y].Side[0].Z, ref D);
            X = GdF.GetLowerBound(0);
            Y = (int)Math.Round(GdF.GetLength(1) - 1 - 40d);
            xMin = GdF.GetLength(0) - 1;
            yMax = GdF.GetLength(1) - 1;
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(X * GS), (float)(yMax * GS), GdF[X, yMax].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, ref D);
            AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(xMin * GS), (float)(yMax * GS), GdF[xMin, yMax].Side[0].Z, (float)(xMin * GS), (float)(Y * GS), GdF[xMin, Y].Side[0].Z, ref D);

            // Restlücken im Stempel schließen
            for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1 - 1; X += 1)
            {
                for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1 - 1; Y += 1)
                {
                    // Each 2x2 block of RestBlank cells in Gd adds two triangles at the blank's
                    // top height. GdF can be indexed with Gd cells because it spans Gd plus 40
                    // cells on each side.
                    if (Gd[X, Y].Side[0].Style == Typ.RestBlank && Gd[X, Y + 1].Side[0].Style == Typ.RestBlank && Gd[X + 1, Y + 1].Side[0].Style == Typ.RestBlank && Gd[X + 1, Y].Side[0].Style == Typ.RestBlank)
                    {
                        xMin = X + 1;
                        yMin = Y + 1;
                        AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(X * GS), (float)(yMin * GS), GdF[X, yMin].Side[0].Z, (float)(xMin * GS), (float)(yMin * GS), GdF[xMin, yMin].Side[0].Z, ref D);
                        AddDfEs((float)(X * GS), (float)(Y * GS), GdF[X, Y].Side[0].Z, (float)(xMin * GS), (float)(yMin * GS), GdF[xMin, yMin].Side[0].Z, (float)(xMin * GS), (float)(Y * GS), GdF[xMin, Y].Side[0].Z, ref D);
                    }
                }
            }

            // The triangle count is captured before the loop appends, so only the top triangles
            // are copied and the loop does not run over its own additions.
            xMax = D.Count - 1;
            // Untere Seite ergänzen
            for (I = 1; I <= xMax; I++)
            {
                var _DI6 = D[I];
                // Each copy keeps X and Y and takes its Z from GdF's bottom side at the vertex's
                // cell; dividing by GS undoes the earlier n * GS, for example 3.0 / 0.2 giving
                // cell 15.
                _DI6.Point1Z = GdF[(int)Math.Round(D[I].Point1X / GS), (int)Math.Round(D[I].Point1Y / GS)].Side[1].Z;
                _DI6.Point2Z = GdF[(int)Math.Round(D[I].Point2X / GS), (int)Math.Round(D[I].Point2Y / GS)].Side[1].Z;
                _DI6.Point3Z = GdF[(int)Math.Round(D[I].Point3X / GS), (int)Math.Round(D[I].Point3Y / GS)].Side[1].Z;
                D.Add(_DI6);
            }
            // RestBlank.stl holds the rim, the closed gaps and their bottom copies.
            MW_DataGen.SaveFieldInFile(D, InDir + "RestBlank.stl");

            // Nullplatte
            D = new List<tdFe>();
            D.Add(new tdFe()); // 1 based
            // The zero plate is a flat rectangle at Z = 0 spanning Gd's extent plus 20 units on
            // each side, saved as UBG.stl.
            AddDfEs((float)(Gd.GetLowerBound(0) * GS - 20d), (float)(Gd.GetLowerBound(1) * GS - 20d), 0, (float)(Gd.GetLowerBound(0) * GS - 20d), (float)(Gd.GetUpperBound(1) * GS + 20d), 0, (float)(Gd.GetUpperBound(0) * GS + 20d), (float)(Gd.GetUpperBound(1) * GS + 20d), 0, ref D);
            AddDfEs((float)(Gd.GetLowerBound(0) * GS - 20d), (float)(Gd.GetLowerBound(1) * GS - 20d), 0, (float)(Gd.GetUpperBound(0) * GS + 20d), (float)(Gd.GetUpperBound(1) * GS + 20d), 0, (float)(Gd.GetUpperBound(0) * GS + 20d), (float)(Gd.GetLowerBound(1) * GS - 20d), 0, ref D);
            MW_DataGen.SaveFieldInFile(D, InDir + "UBG.stl");

            // Grenzpunkte erzeugen
            GenerateBoundaryPoints(ref Gd, ref GP, ref Typ, ref T);

            // Boundary points are computed once above and shared by both passes; each pass starts
            // with fresh D0 and D1 lists and a fresh zR grid.
            for (I = 0; I <= 1; I++) // = 0 für WS und = 1 für WSR
            {
                var D0 = new List<tdFe>();
                D0.Add(new tdFe()); // 1 based
                var D1 = new List<tdFe>();
                D1.Add(new tdFe()); // 1 based
                if (I == 0)
                {
                    // T470 is the tool radius passed to StempelGrenzpunkte. The later assignments
                    // win, so for I = 0 the value is 3, or 3.6 for grinding materials, or 5 for
                    // OEM 29. For I = 1 it always ends as 4.5.
                    T470 = 3;
                }
                // Schleifstrategie
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                {
                    T470 = (float)3.6;
                }
                // OEM-spezifisch
                if (OEM.Instance.OEMID() == 29)
                {
                    T470 = 5;
                }
                if (I == 1)
                {
                    T470 = 4.5F;
                }
                // zR has Gd's bounds, so triangles built from it use Gd cell indices.
                var zR = new OffsetArray<ZresArray>((long)Gd.GetLowerBound(0), (long)Gd.GetUpperBound(0), (long)Gd.GetLowerBound(1), (long)Gd.GetUpperBound(1));

                // Rohteil
                if (I == 1)
                {
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1; Y++)
                        {
                            // In the WSR pass, cells with no part value are pre-filled from the
                            // blank: DMax is the blank thickness minus RzTool, at least 1. For
                            // example, top 3, bottom -3 and RzTool 6 give DMax 0, raised to 1, so
                            // Z[0] = 2 and Z[1] = -2.
                            if (Gd[X, Y].Side[0].HasValue == 0)
                            {
                                DMax = GdF[X, Y].Side[0].Z - GdF[X, Y].Side[1].Z - RzTool;
                                if (DMax < 1)
                                {
                                    DMax = 1;
                                }

                                zR[X, Y].Z[0] = GdF[X, Y].Side[0].Z - DMax;
                                zR[X, Y].Z[1] = GdF[X, Y].Side[1].Z + DMax;
                                zR[X, Y].M = 1;
                            }
                        }
                    }
                }

                // Höhe ans Werkzeug anpassen
                StempelGrenzpunkte(ref Gd, ref GP, T470, ref zR, (byte)I);

                // In the WS pass, part cells that are not flagged NoBar are set flat at their
                // mid-height on both surfaces. ZRange 1.3 then drops triangles whose vertices
                // differ from their lowest vertex by more than 1.3.
                if (I == 0)
                {
                    ZRange = 1.3F;
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1; Y++)
                        {
                            if (Gd[X, Y].Side[0].NoBar == 0 && Gd[X, Y].Side[0].HasValue == 1)
                            {
                                zR[X, Y].Z[0] = (Gd[X, Y].Side[1].Z + Gd[X, Y].Side[0].Z) / 2;
                                zR[X, Y].Z[1] = zR[X, Y].Z[0];
                                zR[X, Y].M = 1;
                            }
                        }
                    }
                }
                else
                {
                    ZRange = 2;
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1; Y++)
                        {
                            // In the WSR pass, every cell is clamped so that Z[0] stays at or
                            // below top - DMax and Z[1] at or above bottom + DMax. SBOFF then
                            // moves Z[0] down and Z[1] up by 1 when SB is on.
                            DMax = GdF[X, Y].Side[0].Z - GdF[X, Y].Side[1].Z - RzTool;
                            if (DMax < 1)
                            {
                                DMax = 1;
                            }

                            if (zR[X, Y].Z[0] > GdF[X, Y].Side[0].Z - DMax)
                            {
                                zR[X, Y].Z[0] = GdF[X, Y].Side[0].Z - DMax;
                            }

                            if (zR[X, Y].Z[1] < GdF[X, Y].Side[1].Z + DMax)
                            {
                                zR[X, Y].Z[1] = GdF[X, Y].Side[1].Z + DMax;
                            }

                            zR[X, Y].Z[0] = zR[X, Y].Z[0] + SBOFF;
                            zR[X, Y].Z[1] = zR[X, Y].Z[1] - SBOFF;
                        }
                    }
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1 - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1 - 1; Y++)
                        {
                            // Free 2x2 blocks that no envelope reached (all Style 0 and all M 0)
                            // are still triangulated without a height filter, so they carry the
                            // clamped heights from the loop above.
                            if (Gd[X, Y].Side[0].Style == 0 && Gd[X + 1, Y].Side[0].Style == 0 && Gd[X, Y + 1].Side[0].Style == 0 && Gd[X + 1, Y + 1].Side[0].Style == 0 && zR[X, Y].M == 0 && zR[X + 1, Y].M == 0 && zR[X, Y + 1].M == 0 && zR[X + 1, Y + 1].M == 0)
                            {
                                AddDfE(X, Y, X, Y + 1, X + 1, Y + 1, ref zR, ref D0, ref D1); // OP2
                                AddDfE(X, Y, X + 1, Y + 1, X + 1, Y, ref zR, ref D0, ref D1); // OP2
                            }
                        }
                    }
                }

                for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1 - 1; X++)
                {
                    for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1 - 1; Y++)
                    {
                        // Only blocks whose four cells all have M = 1 are triangulated. The ZRange
                        // filter (1.3 for WS, 2 for WSR) drops steep triangles on each surface
                        // independently.
                        if (zR[X, Y].M == 1 && zR[X + 1, Y].M == 1 && zR[X, Y + 1].M == 1 && zR[X + 1, Y + 1].M == 1)
                        {
                            AddDfE(X, Y, X, Y + 1, X + 1, Y + 1, ref zR, ref D0, ref D1, ZRange);
                            AddDfE(X, Y, X + 1, Y + 1, X + 1, Y, ref zR, ref D0, ref D1, ZRange);
                        }
                    }
                }

                if (I == 1)
                {
                    Dateiname = "WSR";
                }
                else
                {
                    Dateiname = "WS";
                }

                // Grenzzylinder
                MW_DataGen.SaveFieldInFile(D0, InDir + Dateiname + "0.stl");
                // Each pass writes its upper surface to "<name>0.stl" and its lower surface to
                // "<name>1.stl".
                MW_DataGen.SaveFieldInFile(D1, InDir + Dateiname + "1.stl");
            }

            // WSsrm Stempel + Steg
            MW_DataGen.SaveFieldInFile(ref Srm, InDir + "WSsrm.stl", true);
        }

        /// <summary>
        /// Works like Gen3D but with these differences. It always reads W.stl, has no SB mesh or SB
        /// offset, and does no rest-gap marking. It writes no RestBlank.stl, so GdF is used only
        /// for the blank heights. Bar names come from W.GetBarsAsList indexed by I. The WSR pass
        /// uses a radius of 5 and skips the per-cell clamp to the blank, so free cells keep the
        /// envelope heights or stay unset. The zero plate extent uses GetLength - 1 where Gen3D
        /// uses GetUpperBound.
        /// </summary>
        public static void Gen3D_HSC(ref Work W, string InDir, ref MW_DataGen.BarMarker[] StegM, string CNCFolder)
        {
            int I;
            int X;
            int Y;

            OffsetArray<Mill.GridValue> Gd;
            OffsetArray<Mill.GridValue> GdF;

            var D = new List<tdFe>();
            var BBox = new float[(int)(4 + 1)];

            tStyles Typ;
            PathSets[] PW;
            PathSets[] PS;
            ToolCalc.ToolAreaSet[] T;
            float[,] Tm = null;
            OffsetArray<ZresArray> zR;
            var D0 = new List<tdFe>();
            var D1 = new List<tdFe>();
            string Dateiname = "";
            BoundaryPoints[] GP = null;
            var T470 = (float)0;
            var PathX = (float)0;
            var PathY = (float)0;
            var Zb = (float)0;
            var DMax = (float)0;
            float ZRange;
            MeldeRix.ColoredMeshf Mesh;

            if (((int)Nesting.GetMaterialID() == 23) || (((int)Nesting.GetMaterialID() >= 338) && ((int)Nesting.GetMaterialID() <= 341)))
            {
                return;
            }

            // The same RzTool reduction as Gen3D: 2 for a tilted work, 2 more with SB on.
            var RzTool = Material.GetLSRoughingTool(Nesting.GetMaterialID());
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                RzTool = RzTool - 2;
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                {
                    RzTool = RzTool - 2;
                }
            }

            // Bereich des Werkzeugs (3x3)
            T = new ToolCalc.ToolAreaSet[9];
            T[(int)(1)].dX = -1;
            T[(int)(1)].dY = -1;
            T[(int)(2)].dX = -1;
            T[(int)(2)].dY = 0;
            T[(int)(3)].dX = -1;
            T[(int)(3)].dY = 1;
            T[(int)(4)].dX = 0;
            T[(int)(4)].dY = -1;
            T[(int)(5)].dX = 0;
            T[(int)(5)].dY = 1;
            T[(int)(6)].dX = 1;
            T[(int)(6)].dY = -1;
            T[(int)(7)].dX = 1;
            T[(int)(7)].dY = 0;
            T[(int)(8)].dX = 1;
            T[(int)(8)].dY = 1;

            Typ.Work = 1;
            Typ.Bar = 2;
            Typ.WorkSpace = 3;
            Typ.RestBlank = 4;

            // Umriss der Fräszonen
            PW = new PathSets[(int)(W.NumPathElements(1) + 1)];
            var r1 = (byte)0;
            for (I = 1; I <= W.NumPathElements(1); I++)
            {
                W.SendPathPoint(1, I, ref PathX, ref PathY, ref PW[I].Zmiddle, ref r1);
                PW[I].X = (int)Math.Round(PathX / GS);
                PW[I].Y = (int)Math.Round(PathY / GS);
            }
            // Umriss der zweiten Zone
            PS = new PathSets[(int)(W.NumPathElements(2) + 1)];
            var r2 = (byte)0;
            var r0 = (float)0;
            for (I = 1; I <= W.NumPathElements(2); I++)
            {
                W.SendPathPoint(2, I, ref PathX, ref PathY, ref r0, ref r2);
                PS[I].X = (int)Math.Round(PathX / GS);
                PS[I].Y = (int)Math.Round(PathY / GS);
            }

            // Mal Größe des gesamten Stempels ausrechnen
            ReadSTL(InDir + "WS.stl", out D, out Mesh, false);
            for (I = 1; I <= D.Count - 1; I++)
            {
                if ((I == 1) || D[(int)(I)].Point1X < BBox[1])
                {
                    BBox[1] = D[I].Point1X;
                }

                if ((I == 1) || D[I].Point1X > BBox[2])
                {
                    BBox[2] = D[I].Point1X;
                }

                if ((I == 1) || D[I].Point1Y < BBox[3])
                {
                    BBox[3] = D[I].Point1Y;
                }

                if ((I == 1) || D[I].Point1Y > BBox[4])
                {
                    BBox[4] = D[I].Point1Y;
                }
            }

            // Ein bisschen Rand geben
            BBox[1] = (float)(BBox[1] - GS);
            BBox[2] = (float)(BBox[2] + GS);
            BBox[3] = (float)(BBox[3] - GS);
            BBox[4] = (float)(BBox[4] + GS);

            // Stempel
            Gd = new OffsetArray<Mill.GridValue>((long)Math.Round(BBox[1] / GS), (long)Math.Round(BBox[2] / GS), (long)Math.Round(BBox[3] / GS), (long)Math.Round(BBox[4] / GS));
            // Gitter mit Abstand zum Stempel
            GdF = new OffsetArray<Mill.GridValue>((long)Math.Round(Gd.GetLowerBound(0) - 40d), (long)Math.Round(Gd.GetUpperBound(0) + 40d), (long)Math.Round(Gd.GetLowerBound(1) - 40d), (long)Math.Round(Gd.GetUpperBound(1) + 40d));

            // Rohteil oben und unten
            Zb = Nesting.GetHeight() / 2f;
            // The blank planes are transformed and rasterised into GdF only; here they are used
            // only for the DMax bounds in the WSR pass.
            D = new List<tdFe>();
            D.Add(new tdFe()); // 1 based
            AddDfEs(-60, -60, Zb, -60, 60, Zb, 60, 60, Zb, ref D);
            AddDfEs(-60, -60, Zb, 60, 60, Zb, 60, -60, Zb, ref D);
            AddDfEs(-60, -60, -1 * Zb, -60, 60, -1 * Zb, 60, 60, -1 * Zb, ref D);
            AddDfEs(-60, -60, -1 * Zb, 60, 60, -1 * Zb, 60, -60, -1 * Zb, ref D);
            // einmal auf jeden Fall ein Rotationsmatrix holen
            W.SendTransMatrix(ref Tm, 1, 0, false);
            for (I = 1; I <= D.Count - 1; I++)
            {
                var _DI = D[I];
                World3D.Instance.TransDfe3D(ref _DI, ref Tm);
                _DI.Color = Typ.RestBlank;
                Mill.SetDfeInGrid(ref _DI, ref GdF, 0.2f, 1, 0, false);
                D[I] = _DI;
            }

            // Der Stempel selber
            ReadSTL(InDir + "W.stl", out D, out Mesh, false);
            for (I = 1; I <= D.Count - 1; I++)
            {
                var _DI1 = D[I];
                _DI1.Color = Typ.Work;
                Mill.SetDfeInGrid(ref _DI1, ref Gd, 0.2f, 1, 0, false);
                D[I] = _DI1;
            }

            // Cad-Bodies
            for (I = 1; I <= Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); I++)
            {
                ReadSTL(InDir + "BD" + I.ToString() + ".stl", out D, out Mesh, false);
                for (X = 1; X <= D.Count - 1; X++)
                {
                    var _DI2 = D[X];
                    _DI2.Color = Typ.Work;
                    Mill.SetDfeInGrid(ref _DI2, ref Gd, 0.2f, 1, 0, false);
                    D[X] = _DI2;
                }
            }

            // Stege, zusätzlich für WSsrm sammeln
            var Srm = new tdFe[1];
            if (StegUtils.BarCount(Nesting.GetBlank()) > 0)
            {
                // Bars come from this work only, and Bars[I] is paired with marker I.
                var Bars = W.GetBarsAsList();
                for (I = 1; I < StegM.Length; I++)
                {
                    if (StegM[I].WI_BarTransMatrix > 0 && ReadSTL(InDir + "Steg" + I.ToString() + ".stl", out D, out Mesh, false) == 1)
                    {
                        Main.DCCP(CNCFolder, "AddToWing: " + InDir + Bars[I].GetBarFileName());
                        AddToRemoveWing(ref Srm, ref D);
                        for (X = 1; X <= D.Count - 1; X++)
                        {
                            var _DI4 = D[X];
                            _DI4.Color = Typ.Bar;
                            Mill.SetDfeInGrid(ref _DI4, ref Gd, 0.2f, 0, 0, false);
                            D[X] = _DI4;
                        }
                    }
                }
            }
            else if (ReadSTL(InDir + "Steg1.stl", out D, out Mesh, false) == 1)
            {
                AddToRemoveWing(ref Srm, ref D);

                for (I = 1; I <= D.Count - 1; I++)
                {
                    var _DI5 = D[I];
                    _DI5.Color = Typ.Bar;
                    Mill.SetDfeInGrid(ref _DI5, ref Gd, 0.2f, 0, 0, false);
                    D[I] = _DI5;
                }
            }

            // Nullplatte
            D = new List<tdFe>();
            D.Add(new tdFe()); // 1 based
            // The zero plate's far edges use GetLength - 1 for the end cell, plus 20 units.
            AddDfEs((float)(Gd.GetLowerBound(0) * GS - 20d), (float)(Gd.GetLowerBound(1) * GS - 20d), 0, (float)(Gd.GetLowerBound(0) * GS - 20d), (float)((Gd.GetLength(1) - 1) * GS + 20d), 0, (float)((Gd.GetLength(0) - 1) * GS + 20d), (float)((Gd.GetLength(1) - 1) * GS + 20d), 0, ref D);
            AddDfEs((float)(Gd.GetLowerBound(0) * GS - 20d), (float)(Gd.GetLowerBound(1) * GS - 20d), 0, (float)((Gd.GetLength(0) - 1) * GS + 20d), (float)((Gd.GetLength(1) - 1) * GS + 20d), 0, (float)((Gd.GetLength(0) - 1) * GS + 20d), (float)(Gd.GetLowerBound(1) * GS - 20d), 0, ref D);
            MW_DataGen.SaveFieldInFile(D, InDir + "UBG.stl");

            // Grenzpunkte erzeugen
            GenerateBoundaryPoints(ref Gd, ref GP, ref Typ, ref T);

            for (I = 0; I <= 1; I++) // = 0 für WS und = 1 für WSR
            {
                D0 = new List<tdFe>();
                D0.Add(new tdFe()); // 1 based
                D1 = new List<tdFe>();
                D1.Add(new tdFe()); // 1 based
                if (I == 0)
                {
                    T470 = 3;
                }
                // Schleifstrategie
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                {
                    T470 = (float)3.6;
                }
                // OEM-spezifisch
                if (OEM.Instance.OEMID() == 29)
                {
                    T470 = 5;
                }
                if (I == 1)
                {
                    // For WSR the radius is always 5, after any earlier choices.
                    T470 = 5;
                }
                zR = new OffsetArray<ZresArray>((long)Gd.GetLowerBound(0), (long)Gd.GetUpperBound(0), (long)Gd.GetLowerBound(1), (long)Gd.GetUpperBound(1));

                // Rohteil
                if (I == 1)
                {
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1; Y++)
                        {
                            if (Gd[X, Y].Side[0].HasValue == 0)
                            {
                                DMax = GdF[X, Y].Side[0].Z - GdF[X, Y].Side[1].Z - RzTool;
                                if (DMax < 1)
                                {
                                    DMax = 1;
                                }

                                zR[X, Y].Z[0] = GdF[X, Y].Side[0].Z - DMax;
                                zR[X, Y].Z[1] = GdF[X, Y].Side[1].Z + DMax;
                                zR[X, Y].M = 1;
                            }
                        }
                    }
                }

                // Höhe ans Werkzeug anpassen
                StempelGrenzpunkte(ref Gd, ref GP, T470, ref zR, (byte)I);

                if (I == 0)
                {
                    ZRange = 1.3F;
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1; Y++)
                        {
                            if (Gd[X, Y].Side[0].NoBar == 0 && Gd[X, Y].Side[0].HasValue == 1)
                            {
                                zR[X, Y].Z[0] = (Gd[X, Y].Side[1].Z + Gd[X, Y].Side[0].Z) / 2;
                                zR[X, Y].Z[1] = zR[X, Y].Z[0];
                                zR[X, Y].M = 1;
                            }
                        }
                    }
                }
                else
                {
                    ZRange = 2;
                    // With no clamp loop in this branch, free 2x2 blocks that no envelope reached
                    // are triangulated from zR as it stands.
                    for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1 - 1; X++)
                    {
                        for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1 - 1; Y++)
                        {
                            if (Gd[X, Y].Side[0].Style == 0 && Gd[X + 1, Y].Side[0].Style == 0 && Gd[X, Y + 1].Side[0].Style == 0 && Gd[X + 1, Y + 1].Side[0].Style == 0 && zR[X, Y].M == 0 && zR[X + 1, Y].M == 0 && zR[X, Y + 1].M == 0 && zR[X + 1, Y + 1].M == 0)
                            {
                                AddDfE(X, Y, X, Y + 1, X + 1, Y + 1, ref zR, ref D0, ref D1); // OP2
                                AddDfE(X, Y, X + 1, Y + 1, X + 1, Y, ref zR, ref D0, ref D1); // OP2
                            }
                        }
                    }
                }

                // This is the same filtered triangulation as Gen3D: ZRange 1.3 for WS and 2 for
                // WSR.
                for (X = Gd.GetLowerBound(0); X <= Gd.GetLength(0) - 1 - 1; X++)
                {
                    for (Y = Gd.GetLowerBound(1); Y <= Gd.GetLength(1) - 1 - 1; Y++)
                    {
                        if (zR[X, Y].M == 1 && zR[X + 1, Y].M == 1 && zR[X, Y + 1].M == 1 && zR[X + 1, Y + 1].M == 1)
                        {
                            AddDfE(X, Y, X, Y + 1, X + 1, Y + 1, ref zR, ref D0, ref D1, ZRange);
                            AddDfE(X, Y, X + 1, Y + 1, X + 1, Y, ref zR, ref D0, ref D1, ZRange);
                        }
                    }
                }

                if (I == 1)
                {
                    Dateiname = "WSR";
                }
                else
                {
                    Dateiname = "WS";
                }

                // Grenzzylinder
                MW_DataGen.SaveFieldInFile(D0, InDir + Dateiname + "0.stl");
                MW_DataGen.SaveFieldInFile(D1, InDir + Dateiname + "1.stl");
            }

            // WSsrm Stempel + Steg
            MW_DataGen.SaveFieldInFile(ref Srm, InDir + "WSsrm.stl", true);
        }


        /// <summary>
        /// Appends D's triangles (from index 1) to W_SRM with every vertex Z set to the middle of
        /// the range of first-vertex Z values, giving a flat copy of the bar at its mid-height. For
        /// example, Point1Z values of 2, 5 and 3 give 3.5 for all vertices. An empty D appends
        /// nothing.
        /// </summary>
        private static void AddToRemoveWing(ref tdFe[] W_SRM, ref List<tdFe> D)
        {
            var MinMaxZ = new float[(int)(2 + 1)];
            // Index 0 is the 1-based placeholder, and I == 1 seeds both min and max.
            for (int I = 1; I < D.Count; I++) // 1 based
            {
                if (I == 1 || D[(int)(I)].Point1Z < MinMaxZ[1])
                {
                    MinMaxZ[1] = D[I].Point1Z;
                }

                if (I == 1 || D[I].Point1Z > MinMaxZ[2])
                {
                    MinMaxZ[2] = D[I].Point1Z;
                }
            }

            MinMaxZ[0] = (MinMaxZ[1] + MinMaxZ[2]) / 2;

            for (int I = 1; I < D.Count; I++) // 1 based
            {
                // W_SRM grows by one per triangle, so its element 0 stays the caller's
                // placeholder.
                Array.Resize(ref W_SRM, W_SRM.Length + 1);
                W_SRM[W_SRM.Length - 1] = D[I];
                W_SRM[W_SRM.Length - 1].Point1Z = MinMaxZ[0];
                W_SRM[W_SRM.Length - 1].Point2Z = MinMaxZ[0];
                W_SRM[W_SRM.Length - 1].Point3Z = MinMaxZ[0];
            }
        }

        /// <summary>
        /// Decides whether a tile of Gd between (X1,Y1) and (X2,Y2) is a rest gap and returns 1 if
        /// so. The tile must have two free corners and a centre closer to zone 2 than to zone 1.
        /// The nearest zone 2 and zone 1 points must lie within the centre's distance to zone 1.
        /// The centre must also be farther from zone 2 than half the tile diagonal.
        /// </summary>
        private static byte CheckTile(int X1, int Y1, int X2, int Y2, ref OffsetArray<Mill.GridValue> GD, ref PathSets[] PW, ref PathSets[] PS, ref tStyles Typ)
        {
            byte r = 0;

            int IW = 0;
            int IS = 0;
            // Only the two opposite corners are checked for Style 0; the inner cells are not.
            if (GD[X1, Y1].Side[0].Style != 0 || GD[X2, Y2].Side[0].Style != 0)
            {
                return r;
            }

            double DP;
            double wS;
            double wW;
            // Half the tile diagonal in cells; for the 3x3 tiles from Gen3D (X2 - X1 = 2) this is
            // about 1.414.
            DP = (X2 - X1) * Math.Sqrt(2d) * 0.5;
            int xMid = (int)Math.Round((X1 + X2) / 2d);
            int yMid = (int)Math.Round((Y1 + Y2) / 2d);
            // If PS has no points, GPD returns 0 and leaves IS at 0, so wS > DP fails and the tile
            // is not marked.
            wS = GPD(xMid, yMid, ref PS, ref IS);
            wW = GPD(xMid, yMid, ref PW, ref IW);
            if (Math.Sqrt(Math.Pow(PS[(int)(IS)].X - PW[(int)(IW)].X, 2d) + Math.Pow(PS[(int)(IS)].Y - PW[(int)(IW)].Y, 2d)) < wW)
            {
                if (wW > wS)
                {
                    if (wS > DP)
                    {
                        r = 1;
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Linear scan for the nearest outline point to (X, Y) in cell units. It returns that
        /// distance and writes the point's index into Index. Ties keep the first point, because the
        /// comparison is strict. An outline with no points returns 0 and leaves Index unchanged.
        /// </summary>
        private static double GPD(int X, int Y, ref PathSets[] P, ref int Index)
        {
            // Abstand von X, Y zum Umriss in P, Index enthält den Index des Umrisspunkts
            var r = 0d;

            // P is 1-based; I == 1 seeds the minimum.
            for (int I = 1; I <= P.Length - 1; I++)
            {
                double DT;
                DT = Math.Sqrt(Math.Pow(X - P[I].X, 2d) + Math.Pow(Y - P[I].Y, 2d));
                if (DT < r || I == 1)
                {
                    r = DT;
                    Index = I;
                }
            }

            return r;
        }

        /// <summary>
        /// Sets Side[0].Marker to 1 on every cell of GD whose style equals Typ and to 0 on all
        /// others, so earlier markers are overwritten.
        /// </summary>
        private static void Mark(ref OffsetArray<Mill.GridValue> GD, byte Typ)
        {
            for (int X = GD.GetLowerBound(0); X <= GD.GetLength(0) - 1; X++)
            {
                for (int Y = GD.GetLowerBound(1); Y <= GD.GetLength(1) - 1; Y++)
                {
                    if ((int)GD[X, Y].Side[0].Style == Typ)
                    {
                        GD[X, Y].Side[0].Marker = 1;
                    }
                    else
                    {
                        GD[X, Y].Side[0].Marker = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Stamps a ball-shaped tool of radius RzRounding around every boundary point into Z. For
        /// each free cell within the tool footprint, Z[0] becomes the lowest ZM + dZ and Z[1] the
        /// highest ZM - dZ over all points that reach it. Roughing 1 builds the tool area without
        /// the extra finishing argument and always compares against the heights already in Z.
        /// </summary>
        private static void StempelGrenzpunkte(ref OffsetArray<Mill.GridValue> GD, ref BoundaryPoints[] GP, float RzRounding, ref OffsetArray<ZresArray> Z, byte Roughing)
        {

            ToolCalc.ToolArea TA;

            TA = new ToolCalc.ToolArea();
            Tool RTool = new Tool();

            // The tool diameter and shaft are both 2 * RzRounding; for example, radius 3 gives 6.
            RTool.SetParameter(ParameterAddresses.HK.T.D, RzRounding * 2);
            RTool.SetParameter(ParameterAddresses.HK.T.DShaft, RzRounding * 2);
            RTool.SetParameter(ParameterAddresses.HK.T.lS, 100);
            RTool.SetParameter(ParameterAddresses.HK.T.Typ, 1);
            if (Roughing == 0)
            {
                // In the WS pass the last argument is 2 * RzRounding * 2/3, for example 4 for
                // radius 3. The roughing pass passes 0.
                ToolCalc.GetToolArea3D(ref RTool, 0, (float)0.2, ref TA, 1, 0, RzRounding * 2 * (float)2 / 3);
            }
            else
            {
                ToolCalc.GetToolArea3D(ref RTool, 0, (float)0.2, ref TA, 1, 0, 0);
            }

            for (int J = 1; J <= GP.Length - 1; J++)
            {
                for (int I = 0; I <= TA.RealTool.Length - 1; I++)
                {
                    int xI = GP[J].X + TA.RealTool[I].dX;
                    int yI = GP[J].Y + TA.RealTool[I].dY;
                    // Cells outside GD or not free (Style other than 0) are skipped, so the
                    // envelope never overwrites part, bar or rest-blank cells.
                    if (ToolCalc.InRange(ref GD, xI, yI, 0, 0, 0, 0) == 1 && GD[xI, yI].Side[0].Style == 0)
                    {
                        var DT = TA.RealTool[I].dZ;
                        byte M;
                        // With Roughing 1, M is forced to 1, so values already in Z, such as the
                        // blank-derived ones the caller pre-fills, act as a bound. Otherwise the
                        // first point reaching a cell (M 0) overwrites both heights.
                        if (Roughing == 1)
                        {
                            M = 1;
                        }
                        else
                        {
                            M = Z[xI, yI].M;
                        }

                        var d = GP[J].ZM + DT;
                        // Worked case: a point with ZM 1.0 and dZ 0.5 proposes Z[0] = 1.5 and Z[1]
                        // = 0.5. A later point with ZM 0.8 and dZ 0.2 proposes 1.0 and 0.6,
                        // leaving Z[0] = 1.0 and Z[1] = 0.6.
                        if (Z[xI, yI].Z[0] > d || M == 0)
                        {
                            Z[xI, yI].Z[0] = d;
                        }

                        d = GP[J].ZM - DT;
                        if (Z[xI, yI].Z[1] < d || M == 0)
                        {
                            Z[xI, yI].Z[1] = d;
                        }

                        // Marking the cell lets the caller triangulate it and later points compare
                        // against it.
                        Z[xI, yI].M = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds GP as a 1-based list of every Work or Bar cell in GD that has at least one free
        /// (Style 0) in-range neighbour among T[1..8]. Each point stores the cell's mid-height
        /// between its two sides.
        /// </summary>
        private static void GenerateBoundaryPoints(ref OffsetArray<Mill.GridValue> GD, ref BoundaryPoints[] GP, ref tStyles Typ, ref ToolCalc.ToolAreaSet[] T)
        {
            GP = new BoundaryPoints[1];
            for (int X = GD.GetLowerBound(0); X <= GD.GetLength(0) - 1; X++)
            {
                for (int Y = GD.GetLowerBound(1); Y <= GD.GetLength(1) - 1; Y++)
                {
                    if (GD[X, Y].Side[0].Style == Typ.Work || GD[X, Y].Side[0].Style == Typ.Bar)
                    {
                        for (short I = 1; I <= T.Length - 1; I++)
                        {
                            if (ToolCalc.InRange(ref GD, X + T[(int)(I)].dX, Y + T[I].dY, 0, 0, 0, 0) == 1)
                            {
                                if (GD[X + T[(int)(I)].dX, Y + T[I].dY].Side[0].Style == 0)
                                {
                                    Array.Resize(ref GP, GP.Length + 1);
                                    GP[GP.Length - 1].X = X;
                                    GP[GP.Length - 1].Y = Y;
                                    GP[GP.Length - 1].ZM = (GD[X, Y].Side[0].Z + GD[X, Y].Side[1].Z) / 2;
                                    // The break adds each qualifying cell once, even if several
                                    // neighbours are free.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one triangle from three Z cells, placing it at n * GS in X and Y. A copy with the
        /// Z[0] heights and NormalZ 1 goes into D0, and one with the Z[1] heights and NormalZ -1
        /// goes into D1. With MaxZRange &gt; 0, each copy is dropped on its own if any vertex is
        /// more than MaxZRange above that copy's lowest vertex. For example, heights 1.0, 2.5 and
        /// 1.2 with range 1.3 are dropped, since 2.5 - 1.0 = 1.5.
        /// </summary>
        private static void AddDfE(int X1, int Y1, int X2, int Y2, int X3, int Y3, ref OffsetArray<ZresArray> Z, ref List<tdFe> D0, ref List<tdFe> D1, float MaxZRange = 0)
        {

            var DT = new tdFe();
            DT.Color = 0;
            DT.Point1X = (float)(X1 * GS);
            DT.Point1Y = (float)(Y1 * GS);
            DT.Point2X = (float)(X2 * GS);
            DT.Point2Y = (float)(Y2 * GS);
            DT.Point3X = (float)(X3 * GS);
            DT.Point3Y = (float)(Y3 * GS);
            DT.Point1Z = Z[X1, Y1].Z[0];
            DT.Point2Z = Z[X2, Y2].Z[0];
            DT.Point3Z = Z[X3, Y3].Z[0];
            DT.NormalZ = 1;
            var Skip = false;
            // The default MaxZRange of 0 turns the filter off, as used for the unreached free
            // blocks.
            if (MaxZRange > 0)
            {
                var d = DT.Point1Z;
                if (DT.Point2Z < d)
                {
                    d = DT.Point2Z;
                }

                if (DT.Point3Z < d)
                {
                    d = DT.Point3Z;
                }

                if (Math.Abs(DT.Point1Z - d) > MaxZRange || Math.Abs(DT.Point2Z - d) > MaxZRange || Math.Abs(DT.Point3Z - d) > MaxZRange)
                {
                    Skip = true;
                }
            }

            if (!Skip)
            {
                D0.Add(DT);
            }

            // The lower copy reuses DT after the upper one has been added, replacing only the Z
            // values and normal, and Skip is reset so the upper result does not carry over.
            DT.Point1Z = Z[X1, Y1].Z[1];
            DT.Point2Z = Z[X2, Y2].Z[1];
            DT.Point3Z = Z[X3, Y3].Z[1];
            DT.NormalZ = -1;
            Skip = false;
            if (MaxZRange > 0)
            {
                var d = DT.Point1Z;
                if (DT.Point2Z < d)
                {
                    d = DT.Point2Z;
                }

                if (DT.Point3Z < d)
                {
                    d = DT.Point3Z;
                }

                if (Math.Abs(DT.Point1Z - d) > MaxZRange || Math.Abs(DT.Point2Z - d) > MaxZRange || Math.Abs(DT.Point3Z - d) > MaxZRange)
                {
                    Skip = true;
                }
            }

            if (!Skip)
            {
                D1.Add(DT);
            }
        }

        /// <summary>
        /// Appends one triangle with the given vertices in model units and NormalZ 1, leaving the
        /// other fields at their defaults. The generators call it for the blank planes, rim, gaps
        /// and zero plate.
        /// </summary>
        public static void AddDfEs(float X1, float Y1, float Z1, float X2, float Y2, float Z2, float X3, float Y3, float z3, ref List<tdFe> D)
        {

            var DT = new tdFe();
            DT.Point1X = X1;
            DT.Point1Y = Y1;
            DT.Point1Z = Z1;
            DT.Point2X = X2;
            DT.Point2Y = Y2;
            DT.Point2Z = Z2;
            DT.Point3X = X3;
            DT.Point3Y = Y3;
            DT.Point3Z = z3;
            DT.NormalZ = 1;
            D.Add(DT);
        }
    }
}
