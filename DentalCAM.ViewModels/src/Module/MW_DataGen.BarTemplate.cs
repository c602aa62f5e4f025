/*
 * Builds triangle lists (tdFe arrays) for milling work data and writes them to STL files. The
 * triangles cover a faceted cone and cylinder template, extruded walls around outlines traced on a
 * grid, blank outlines and height-sampled path markers. The grid methods share an OffsetArray of
 * GridValue in which Side[0].Marker flags cells. They trace contours with FBC.CPA, keep the
 * longest, widen it by stamping ToolCalc tool-area offsets, and extrude it with GenWV. The tdFe
 * and path arrays are 1-based with index 0 left at its default, which is why SaveFieldInFile(ref)
 * starts at index 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {
        /// <summary>
        /// Builds NumBar facets around the X axis: a cone from radius D0/2 at Xstart out to radius
        /// Xend at Lgour, and, in default mode, cylinder rings stepping from Xstart down toward the
        /// material's inside-bar length. Every angular segment adds two triangles. With explicit
        /// Xs/Xe the triangles are only returned through Bar; in default mode they are also written
        /// to Steg.stl.
        /// </summary>
        private static void GenBarTemplate(ref Work W, ref tdFe[] Bar, short NumBar, float D0, float Angle, float BlowUP=0, float Xs = 0, float Xe = 0)
        // D0 ist Füllringdurchmesser
        // Angle halber Öffnungswinkel der Balken in Grad
        // NumBar Anzahl der Balken
        // Xs und Xe ggf. Anfang und Ende in X
        {
            float Xstart;
            float Xend;
            float TempStr = 0, TempStep = 0;
            float Dfr;
            float lAngle, Alpha;
            float Lgour;

            // Cone length comes from the work's shaft value. It is doubled when the work has
            // drillings and never drops below 3; for example a shaft of 1.2 with drillings gives
            // 2.4, which is then raised to 3.
            Lgour = FP.MWwvShaft(ref W) - (float)0;
            if (System.Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0) { Lgour *= 2; }
            if (Lgour < 3) { Lgour = 3; }
            

            // Both bounds zero selects default mode: the cone starts at 0.6 and the cylinder rings
            // later run from there down to the material length in 0.2 steps.
            if ((Xs == 0) && (Xe == 0))
            {
                Xstart = (float)(0.6);
                TempStr = Material.GetLInsideBarWork(ref W, Nesting.GetMaterialID(-1));
                TempStep = (float)(0.2);
            }
            else
            {
                // Explicit mode replaces the computed length with Xe, so the shaft and drilling
                // rule above has no effect here.
                Lgour = Xe;
                Xstart = Xs;
            }
            Dfr = D0 / 2;
            // Angle is halved and converted to radians; Angle = 20 gives lAngle = 10° ≈ 0.1745
            // rad.
            lAngle = (float)(Angle / 2 / ((float)180) * Calc.Pi());
            // Outer radius grows with the cone length: Lgour = 5, Xstart = 0.6, lAngle = 10° and
            // D0 = 2 give Xend = 4.4·0.1736 + 1 ≈ 1.764.
            Xend = (float)((Lgour - Xstart) * Math.Sin(lAngle) + Dfr);


            // Slot 0 stays default; facets start at index 1 to match the 1-based readers.
            Bar = new tdFe[1];
            // al_temp holds the previous segment's angle. Starting at 0 equals the last segment's
            // 2π, so the ring closes without a gap.
            float al_temp = 0;
            for (long i = 1; i <= NumBar; i++)
            {
                Alpha = (float)(2 * Calc.Pi() * i / NumBar);
                // Each segment becomes a quad of two triangles between angles al_temp and Alpha.
                // Resizing by one per triangle keeps the newest triangle at Bar.Length - 1.
                System.Array.Resize(ref Bar, Bar.Length + 1);

                Bar[Bar.Length - 1].Point1X = Xstart;
                Bar[Bar.Length - 1].Point1Y = (float)(Math.Cos(Alpha) * Dfr);
                Bar[Bar.Length - 1].Point1Z = (float)(Math.Sin(Alpha) * Dfr);
                Bar[Bar.Length - 1].Point2X = Lgour;
                Bar[Bar.Length - 1].Point2Y = (float)(Math.Cos(Alpha) * Xend);
                Bar[Bar.Length - 1].Point2Z = (float)(Math.Sin(Alpha) * Xend);
                Bar[Bar.Length - 1].Point3X = Lgour;
                Bar[Bar.Length - 1].Point3Y = (float)(Math.Cos(al_temp) * Xend);
                Bar[Bar.Length - 1].Point3Z = (float)(Math.Sin(al_temp) * Xend);

                // Second triangle of the quad, sharing the diagonal from the inner point at Alpha
                // to the outer point at al_temp.
                System.Array.Resize(ref Bar, Bar.Length + 1);
                Bar[Bar.Length - 1].Point1X = Xstart;
                Bar[Bar.Length - 1].Point1Y = (float)(Math.Cos(Alpha) * Dfr);
                Bar[Bar.Length - 1].Point1Z = (float)(Math.Sin(Alpha) * Dfr);
                Bar[Bar.Length - 1].Point2X = Xstart;
                Bar[Bar.Length - 1].Point2Y = (float)(Math.Cos(al_temp) * Dfr);
                Bar[Bar.Length - 1].Point2Z = (float)(Math.Sin(al_temp) * Dfr);
                Bar[Bar.Length - 1].Point3X = Lgour;
                Bar[Bar.Length - 1].Point3Y = (float)(Math.Cos(al_temp) * Xend);
                Bar[Bar.Length - 1].Point3Z = (float)(Math.Sin(al_temp) * Xend);
                al_temp = Alpha;

            }
            // In explicit mode no cylinder rings are added and nothing is saved; the caller
            // receives only the cone facets in Bar.
            if ((Xs != 0) || (Xe != 0))
            {
                return;
            }
            float XStr, XPos;
            XStr = Xstart;
            XPos = XStr;
            // The test runs before the step, so the last ring may end up to one 0.2 step below
            // TempStr. If TempStr is above Xstart, no rings are added at all.
            while (XPos >= TempStr)
            {
                XPos -= TempStep;
                for (long i = 1; i <= NumBar; i++)
                {
                    Alpha = (float)(2 * Calc.Pi() * i / NumBar);
                    System.Array.Resize(ref Bar, Bar.Length + 1);

                    // Color carries the segment number 1..NumBar. It is non-negative, so
                    // SaveFieldInFile keeps these triangles.
                    Bar[Bar.Length - 1].Color = (short)i;
                    Bar[Bar.Length - 1].Point1X = XStr;
                    Bar[Bar.Length - 1].Point1Y = (float)(Math.Cos(Alpha) * Dfr);
                    Bar[Bar.Length - 1].Point1Z = (float)(Math.Sin(Alpha) * Dfr);
                    Bar[Bar.Length - 1].Point2X = XPos;
                    Bar[Bar.Length - 1].Point2Y = (float)(Math.Cos(Alpha) * Dfr);
                    Bar[Bar.Length - 1].Point2Z = (float)(Math.Sin(Alpha) * Dfr);
                    Bar[Bar.Length - 1].Point3X = XPos;
                    Bar[Bar.Length - 1].Point3Y = (float)(Math.Cos(al_temp) * Dfr);
                    Bar[Bar.Length - 1].Point3Z = (float)(Math.Sin(al_temp) * Dfr);

                    System.Array.Resize(ref Bar, Bar.Length + 1);
                    Bar[Bar.Length - 1].Color = (short)i;
                    Bar[Bar.Length - 1].Point1X = XStr;
                    Bar[Bar.Length - 1].Point1Y = (float)(Math.Cos(Alpha) * Dfr);
                    Bar[Bar.Length - 1].Point1Z = (float)(Math.Sin(Alpha) * Dfr);
                    Bar[Bar.Length - 1].Point2X = XStr;
                    Bar[Bar.Length - 1].Point2Y = (float)(Math.Cos(al_temp) * Dfr);
                    Bar[Bar.Length - 1].Point2Z = (float)(Math.Sin(al_temp) * Dfr);
                    Bar[Bar.Length - 1].Point3X = XPos;
                    Bar[Bar.Length - 1].Point3Y = (float)(Math.Cos(al_temp) * Dfr);
                    Bar[Bar.Length - 1].Point3Z = (float)(Math.Sin(al_temp) * Dfr);

                    al_temp = Alpha;
                }
                // The next ring starts where this one ended, so the rings tile the X range without
                // overlap.
                XStr = XPos;
            }
            // Writes the cone and ring triangles together, including the cone facets whose Color
            // was left at its default 0.
            SaveFieldInFile(ref Bar, MW_DataGen.GetInDir_MW() + "Steg.stl");
        }

        /// <summary>
        /// Opens a writer on STLname, deleting the file first only when DeleteBevorOpen is exactly
        /// 1. The caller owns the returned BinaryWriter and must dispose it.
        /// </summary>
        public static BinaryWriter OpenSTL(string STLname, byte DeleteBevorOpen)
        {
            if (DeleteBevorOpen == 1)
            {
                Transfer.KillFile(STLname);
            }
            // FileMode.OpenOrCreate does not truncate. Without the delete, bytes beyond what is
            // newly written stay in the file.
            return new BinaryWriter(File.Open(STLname, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write));
        }

        /// <summary>
        /// Writes the triangles of a 1-based array as an STL mesh. It clears any old file first and
        /// removes the output again if no triangle qualified.
        /// </summary>
        public static void SaveFieldInFile(ref tdFe[] DfE, string FN, bool recomputeNormals = false)
        {
            Int32 Laenge = 0;
            Transfer.KillFile(FN);
            List<tdFe> stlTriangles = new List<tdFe>();
            Int32 i;
            // Index 0 is skipped by the 1-based convention, so a triangle stored there is never
            // written.
            for (i = 1; i < DfE.Length; i++)
            {
                // A negative Color excludes a triangle from the output; zero and positive values
                // are kept.
                if (DfE[i].Color >= 0)
                {                   
                    stlTriangles.Add(DfE[i]);
                    Laenge++;
                }
            }            
            WriteSTL(FN, tdFeUtils.ToMesh(stlTriangles, recomputeNormals));
            // When no triangle was kept, the file WriteSTL just produced is deleted, so an empty
            // input leaves no file behind.
            if (Laenge == 0)
            {
                Transfer.KillFile(FN);
            }
        }

        /// <summary>
        /// List overload with the same filtering, but it starts at element 0, so every element is a
        /// candidate.
        /// </summary>
        public static void SaveFieldInFile(List<tdFe> DfE, string FN, bool recomputeNormals = false)
        {
            Int32 Laenge = 0;
            Transfer.KillFile(FN);
            List<tdFe> stlTriangles = new List<tdFe>(DfE.Count());            
            for (Int32 i = 0; i < DfE.Count(); i++)
            {
                if (DfE.ElementAt(i).Color >= 0)
                {
                    stlTriangles.Add(DfE.ElementAt(i));
                    Laenge++;
                }
            }            
            WriteSTL(FN, tdFeUtils.ToMesh(stlTriangles, recomputeNormals));
            if (Laenge == 0)
            {
                Transfer.KillFile(FN);
            }
        }

        /// <summary>
        /// Reads two bytes per entry, Typ then Index, from the start of file FN into dZ[1..]. dZ
        /// must already be sized by the caller.
        /// </summary>
        public static void ReadSTLAddition(string FN, ref Wimport.STLAdditionalInfo[] dZ)
        {
            try
            {                
                using (BinaryReader stlFile = new BinaryReader(File.Open(FN, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Entry 0 is never filled, and the file is read from its first byte, so byte
                    // pairs map to entries 1, 2, 3 and so on.
                    for (Int32 i = 1; i < dZ.Length; i++)
                    {
                        dZ[i].Typ = stlFile.ReadByte();
                        dZ[i].Index = stlFile.ReadByte();
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any failure, such as a missing file or a stream shorter than needed, is only
                // traced. Entries read before the failure keep their new values and the rest stay
                // unchanged.
                ExceptionHandler.TraceException(Ex);
            }
        }


        /// <summary>
        /// Marks the work volume on GD, finds its longest outline, widens it by a tool area of size
        /// LGour, and returns the resulting Side[0] markers in a newly allocated MyWV mask. At
        /// least one outline must be found, because otherwise PF[0] has no path to widen.
        /// </summary>
        private static void PrepWV(ref Work W, ref OffsetArray<Mill.GridValue> GD, ref OffsetArray<byte> MyWV)
        {
            int i, j;

            ToolCalc.ToolAreaSet[] TA = null;
            int Zaehlerlang = 0;
            int Zaehlerstueck = 0;
            float lMinOpeningInsideMaxShaft = 0;
            float lMaxOpeningInsideMaxShaft = 0;
            float LGour;


            // Tool size is the shaft value minus 1.5. The grind-bar case below replaces it with a
            // fixed 3.1.
            LGour = (float)(FP.MWwvShaft(ref W) - 1.5);

            // A material that uses a grind bar and reports no special blank (return value 0) gets
            // the fixed size.
            if ((Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1)) == 1) && (Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1), System.Convert.ToInt16(Nesting.GetBlankID()), ref lMinOpeningInsideMaxShaft, ref lMaxOpeningInsideMaxShaft) == 0))
            {
                LGour = 3.1F;
            }
            FBC.MarkWorkVolume(ref GD, 0, 1, 0);
            OffsetArray<byte> IstErledigt = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            PathField[] PF = new PathField[1];

            // Starts one column in, because each cell is compared with its neighbour at i - 1.
            for (i = GD.GetLowerBound(0) + 1; i < GD.GetLength(0); i++)
            {
                for (j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
                {
                    // A marked cell whose left neighbour is unmarked lies on a region edge.
                    // IstErledigt prevents tracing a contour that was already walked from another
                    // start cell.
                    if ((GD[i, j].Side[0].Marker == 1) && (GD[i - 1, j].Side[0].Marker == 0) && (IstErledigt[i, j] == 0))
                    {
                        System.Array.Resize(ref PF, PF.Length + 1);
                        PF[PF.Length - 1].P = new PathSets[1];
                        FBC.CPA(ref GD, 0, ref PF[PF.Length - 1].P, 1, i, j, 0);
                        // Every point of the traced contour is flagged so later start cells on the
                        // same contour are skipped.
                        for (int k = 1; k <= PF[PF.Length - 1].P.Length - 1; k++)
                        {
                            IstErledigt[PF[PF.Length - 1].P[k].X, PF[PF.Length - 1].P[k].Y] = 1;
                        }
                        // The first contour is always taken; after that a contour wins only if it
                        // has strictly more points. For example, lengths 40, 120 and 120 select
                        // the second contour.
                        if ((PF.Length == 2) || (PF[PF.Length - 1].P.Length - 1 > Zaehlerlang))
                        {
                            Zaehlerlang = PF[PF.Length - 1].P.Length - 1;
                            Zaehlerstueck = PF.Length - 1;
                        }
                    }
                }
            }
            ToolCalc.GetToolArea2D(LGour, (float)(0.05), 1, ref TA);
            // Stamping every tool-area offset around every contour point widens the outline by the
            // tool footprint.
            for (int k = 1; k <= PF[Zaehlerstueck].P.Length - 1; k++)
            {
                for (int m = 1; m <= TA.Length - 1; m++)
                {
                    GD[PF[Zaehlerstueck].P[k].X + TA[m].dX, PF[Zaehlerstueck].P[k].Y + TA[m].dY].Side[0].Marker = (byte)1;
                }
            }
            // MyWV is replaced with a fresh mask that copies the final Side[0] markers.
            MyWV = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            for (int l = GD.GetLowerBound(0); l <= GD.GetLength(0) - 1; l++)
            {
                for (int m = GD.GetLowerBound(1); m <= GD.GetLength(1) - 1; m++)
                {
                    MyWV[l, m] = GD[l, m].Side[0].Marker;
                }
            }
        }

        /// <summary>
        /// Widens the longest marked outline on GD by a fixed 1.5 footprint, changing GD's markers
        /// in place. The PathSets argument is not read.
        /// </summary>
        static private void AddToolShaft(ref OffsetArray<Mill.GridValue> GD, ref PathSets PathSets)
        {
            ToolCalc.ToolAreaSet[] TA = null;
            int Zaehlerlang = 0;
            int Zaehlerstueck = 0;

            OffsetArray<byte> IstErledigt = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            PathField[] PF = new PathField[1];

            // Sends every marked cell to CalcMonitor in grey, before widening, so the display
            // shows the unwidened state.
            for (int i = GD.GetLowerBound(0) + 1; i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    if (GD[i, j].Side[0].Marker == 1)
                    {
                        CalcMonitor.PrintPoint(0, i, j, 222, 222, 222, 2);
                    }
                }
            }
            for (int i = GD.GetLowerBound(0) + 1; i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    if ((GD[i, j].Side[0].Marker == 1) && (GD[i - 1, j].Side[0].Marker == 0) && (IstErledigt[i, j] == 0))
                    {
                        System.Array.Resize(ref PF, PF.Length + 1);
                        PF[PF.Length - 1].P = new PathSets[1];
                        FBC.CPA(ref GD, 0, ref PF[PF.Length - 1].P, 1, i, j, 0);
                        int k;
                        for (k = 1; k <= PF[PF.Length - 1].P.Length - 1; k++)
                        {
                            IstErledigt[PF[PF.Length - 1].P[k].X, PF[PF.Length - 1].P[k].Y] = 1;

                        }
                        if ((PF.Length == 2) || (PF[PF.Length - 1].P.Length - 1 > Zaehlerlang))
                        {
                            Zaehlerlang = PF[PF.Length - 1].P.Length - 1;
                            Zaehlerstueck = PF.Length - 1;
                        }
                    }
                }
            }
            // Fixed footprint of size 1.5, independent of the work's shaft value.
            ToolCalc.GetToolArea2D((float)(1.5), (float)(0.05), 1, ref TA);
            for (int k = 1; k <= PF[Zaehlerstueck].P.Length - 1; k++)
            {
                for (int m = 1; m <= TA.Length - 1; m++)
                {
                    // Offsets that fall outside the grid are skipped instead of written.
                    if (ToolCalc.InRange(ref GD, PF[Zaehlerstueck].P[k].X + TA[m].dX, PF[Zaehlerstueck].P[k].Y + TA[m].dY) == 1)
                    {
                        GD[PF[Zaehlerstueck].P[k].X + TA[m].dX, PF[Zaehlerstueck].P[k].Y + TA[m].dY].Side[0].Marker = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Extrudes closed polygon P (1-based, points in grid units scaled by GS) into a vertical
        /// wall. Each edge gives two triangles spanning ±Zmat, or Zmiddle ± Zmat when NimmZmid is
        /// non-zero.
        /// </summary>
        static public void GenWV(ref PathSets[] P, float Zmat, ref tdFe[] WV, byte NimmZmid, float GS)
        {
            int j;

            // n = P.Length - 1 edges need 2n triangles plus the unused slot 0. A 4-point outline
            // gives 9 slots: first triangles in 1..4 and second triangles in 5..8.
            WV = new tdFe[(P.Length - 1) * 2 + 1];

            for (int i = 1; i <= P.Length - 1; i++)
            {
                // The last point connects back to point 1, which closes the wall.
                if (i < P.Length - 1)
                {
                    j = i + 1;
                }
                else
                {
                    j = 1;
                }
                WV[i].Point1X = P[i].X * GS;
                WV[i].Point2X = P[i].X * GS;
                WV[i].Point3X = P[j].X * GS;
                WV[i].Point1Y = P[i].Y * GS;
                WV[i].Point2Y = P[i].Y * GS;
                WV[i].Point3Y = P[j].Y * GS;
                // In the Zmid case, all three corners use the Zmiddle of point i, including the
                // corner that sits at point j.
                if (NimmZmid == 0)
                {
                    WV[i].Point1Z = Zmat;
                    WV[i].Point2Z = -1 * Zmat;
                    WV[i].Point3Z = Zmat;
                }
                else
                {
                    WV[i].Point1Z = P[i].Zmiddle + Zmat;
                    WV[i].Point2Z = P[i].Zmiddle - Zmat;
                    WV[i].Point3Z = P[i].Zmiddle + Zmat;
                }
                // The second triangle starts as a copy of the first and then moves its first
                // corner to (P[j], bottom). Together with (P[i], bottom) and (P[j], top), the two
                // triangles form the edge quad.
                WV[i + P.Length - 1] = WV[i];
                WV[i + P.Length - 1].Point1X = WV[i].Point3X;
                WV[i + P.Length - 1].Point1Y = WV[i].Point3Y;
                WV[i + P.Length - 1].Point1Z = WV[i].Point2Z;
            }
        }

        static private void GenStock(ref Work W, ref OffsetArray<Mill.GridValue> GD, float Zmat)
        {
        }

        /// <summary>
        /// Replaces Zs with the grid height at the cell nearest (Xs, Ys). A positive Zs reads
        /// Side[0]; zero or negative reads Side[1].
        /// </summary>
        static private void TrimPoint(float Xs, float Ys, ref float Zs, ref OffsetArray<Mill.GridValue> GB, float GS)
        {
            byte Oben = 0;
            int i, j;
            if (Zs > 0)
            {
                Oben = 0;
            }
            else
            {
                Oben = 1;
            }
            // Coordinates become cell indices by rounding: Xs = 1.23 with GS = 0.1 gives 12.3,
            // which rounds to 12. Math.Round rounds midpoints to even, so 12.5 also gives 12.
            i = (int)(Math.Round(Xs / GS));
            j = (int)(Math.Round(Ys / GS));
            Zs = GB[i, j].Side[Oben].Z;
        }

        /// <summary>
        /// Returns 1 and appends a flat triangle at +Z plus a copy at -Z when all three grid cells
        /// are marked. Otherwise it returns 0 and leaves S unchanged.
        /// </summary>
        static private byte CheckArea(ref OffsetArray<Mill.GridValue> G, float GS, int X1, int Y1, int X2, int Y2, int X3, int Y3, float Z, ref tdFe[] S)
        {
            int anz;
            byte CheckArea = 0;
            // Only Side[0] markers are tested.
            if ((G[X1, Y1].Side[0].Marker == 1) && (G[X2, Y2].Side[0].Marker == 1) && (G[X3, Y3].Side[0].Marker == 1))
            {
                CheckArea = 1;
                anz = AddToDFE(ref S);
                S[anz].Point1X = X1 * GS;
                S[anz].Point2X = X2 * GS;
                S[anz].Point3X = X3 * GS;
                S[anz].Point1Y = Y1 * GS;
                S[anz].Point2Y = Y2 * GS;
                S[anz].Point3Y = Y3 * GS;
                S[anz].Point1Z = Z;
                S[anz].Point2Z = Z;
                S[anz].Point3Z = Z;

                // The mirrored triangle copies the preceding entry and negates only its Z values.
                anz = AddToDFE(ref S);
                S[anz] = S[anz - 1];
                S[anz].Point1Z = Z * -1;
                S[anz].Point2Z = Z * -1;
                S[anz].Point3Z = Z * -1;
            }
            return CheckArea;
        }

        /// <summary>
        /// Builds the limitation outlines in sequence: the raw work outline (WV), the outline
        /// widened by the tool shaft, an optional sinter-bar outline, a collision-check outline
        /// (WVColcheck), and a rough outline widened by a further 0.25. It then hands the rough
        /// outline to GenWS. MyWV is read as the starting mask and is updated in place.
        /// </summary>
        static private void GenLimitationAreas(ref Work W, ref OffsetArray<Mill.GridValue> GD, float Zmat, ref OffsetArray<byte> MyWV, short NumBars)
        {
            PathSets[] AusP = null;
            ToolCalc.ToolAreaSet[] TA = null;
            tdFe[] WV = null, WVNew = null, WVSinBar = null, WVRough = null;
            PathSets[] P = null;
            PathSets[] PSinBar = null;
            PathSets[] m_PathSets = new PathSets[1];

            int Zaehlerlang = 0;
            int Zaehlerstueck = 0;

            float Zgr;

            Zgr = Zmat;

            FBC.MarkWorkVolume(ref GD, 0, 1, 0);

            CalcMonitor.ShowGrid(ref GD, 00, 10);

            // Start flag 0 traces the outline without a given start cell. The result is extruded
            // to ±Zmat as the raw work volume.
            FBC.CPA(ref GD, 0, ref AusP, 0, 0, 0, 0);
            GenWV(ref AusP, Zgr, ref WV, (byte)0, GetMW_GS());

            // Intermediate STL files are written only while GlobalV.AutoCalc is below 2.
            if (GlobalV.AutoCalc < 2)
            {
                SaveFieldInFile(ref WV, InDir + "WV.stl");
            }

            // The markers are reset from the incoming mask, discarding what MarkWorkVolume set,
            // before the shaft is added.
            for (int i = GD.GetLowerBound(0); i <= GD.GetLength(0) - 1; i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    GD[i, j].Side[0].Marker = MyWV[i, j];
                }
            }

            // Widens the longest contour of the MyWV mask by 1.5, and the result is copied back
            // into MyWV below.
            AddToolShaft(ref GD, ref AusP[1]);

            for (int i = GD.GetLowerBound(0); i <= GD.GetLength(0) - 1; i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    MyWV[i, j] = GD[i, j].Side[0].Marker;
                }
            }

            // With the sinter-bar option on, the volume is re-marked with different flags. Its
            // outline is widened by the sinter-bar distance and traced again.
            if (System.Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                FBC.MarkWorkVolume(ref GD, 0, 0, 1);
                FBC.CPA(ref GD, 0, ref PSinBar, 0, 0, 0, 0);

                ToolCalc.GetToolArea2D(FP.GetSinBarDistance(), (float)(0.05), 1, ref TA);
                for (int k = 1; k <= PSinBar.Length - 1; k++)
                {
                    for (int m = 1; m <= TA.Length - 1; m++)
                    {
                        GD[PSinBar[k].X + TA[m].dX, PSinBar[k].Y + TA[m].dY].Side[0].Marker = 1;
                    }
                }

                FBC.CPA(ref GD, 0, ref P, 0, 0, 0, 0);
                GenWV(ref P, Zgr, ref WVSinBar, (byte)0, GetMW_GS());

                if (GlobalV.AutoCalc < 2)
                {
                    SaveFieldInFile(ref WVSinBar, InDir + "WV_SinSteg.stl");
                }
                // Sinter-bar cells are merged into MyWV with an OR: cells are only ever set to 1,
                // never cleared.
                for (int i = GD.GetLowerBound(0); i <= GD.GetLength(0) - 1; i++)
                {
                    for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                    {
                        if (GD[i, j].Side[0].Marker == 1)
                        {
                            MyWV[i, j] = 1;
                        }
                    }
                }
            }
            else
            {
                // Without the option, an empty 1-based path array stands in for the sinter-bar
                // outline.
                PSinBar = new PathSets[1];
            }

            // Loads the merged mask into GD before the longest-contour search.
            for (int i = GD.GetLowerBound(0); i <= GD.GetLength(0) - 1; i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    GD[i, j].Side[0].Marker = MyWV[i, j];
                }
            }
            CalcMonitor.ShowGrid(ref GD, -10, 10);

            OffsetArray<byte> IstErledigt = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            PathField[] PF = new PathField[1];

            // Same longest-contour search as in PrepWV, this time on the merged mask.
            for (int i = GD.GetLowerBound(0) + 1; i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    if ((GD[i, j].Side[0].Marker == 1) && (GD[i - 1, j].Side[0].Marker == 0) && (IstErledigt[i, j] == 0))
                    {
                        System.Array.Resize(ref PF, PF.Length + 1);
                        PF[PF.Length - 1].P = new PathSets[1];
                        FBC.CPA(ref GD, 0, ref PF[PF.Length - 1].P, 1, i, j, 0);
                        for (int k = 1; k <= PF[PF.Length - 1].P.Length - 1; k++)
                        {
                            IstErledigt[PF[PF.Length - 1].P[k].X, PF[PF.Length - 1].P[k].Y] = 1;
                        }
                        if ((PF.Length == 2) || (PF[PF.Length - 1].P.Length - 1 > Zaehlerlang))
                        {
                            Zaehlerlang = PF[PF.Length - 1].P.Length - 1;
                            Zaehlerstueck = PF.Length - 1;
                        }
                    }
                }
            }            

            GenWV(ref PF[Zaehlerstueck].P, Zgr, ref WVNew, (byte)0, GetMW_GS());

            if (GlobalV.AutoCalc < 2)
            {
                SaveFieldInFile(ref WVNew, InDir + "WVColcheck.stl");
            }

            // GenSurface runs between the two contour searches. The widening below still uses the
            // contour found before it.
            GenSurface(ref W, ref GD, Zmat);

            ToolCalc.GetToolArea2D((float)(0.25), (float)(0.05), 1, ref TA);

            // Widens the collision-check contour by 0.25 to get the rough outline.
            for (int k = 1; k <= PF[Zaehlerstueck].P.Length - 1; k++)
            {
                for (int m = 1; m <= TA.Length - 1; m++)
                {
                    GD[PF[Zaehlerstueck].P[k].X + TA[m].dX, PF[Zaehlerstueck].P[k].Y + TA[m].dY].Side[0].Marker = 1;
                }
            }
            IstErledigt = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            PF = new PathField[1];

            for (int i = GD.GetLowerBound(0) + 1; i < GD.GetLength(0); i++)
            {
                for (int j = GD.GetLowerBound(1); j <= GD.GetLength(1) - 1; j++)
                {
                    if ((GD[i, j].Side[0].Marker == 1) && (GD[i - 1, j].Side[0].Marker == 0) && (IstErledigt[i, j] == 0))
                    {
                        System.Array.Resize(ref PF, PF.Length + 1);
                        PF[PF.Length - 1].P = new PathSets[1];
                        FBC.CPA(ref GD, 0, ref PF[PF.Length - 1].P, 1, i, j, 0);
                        for (int k = 1; k <= PF[PF.Length - 1].P.Length - 1; k++)
                        {
                            IstErledigt[PF[PF.Length - 1].P[k].X, PF[PF.Length - 1].P[k].Y] = 1;
                        }
                        // Zaehlerlang is not reset between passes, but the PF.Length == 2 clause
                        // makes the first contour of this pass overwrite it, so the earlier pass
                        // does not affect the choice.
                        if ((PF.Length == 2) || (PF[PF.Length - 1].P.Length - 1 > Zaehlerlang))
                        {
                            Zaehlerlang = PF[PF.Length - 1].P.Length - 1;
                            Zaehlerstueck = PF.Length - 1;
                        }
                    }
                }
            }

            GenWV(ref PF[Zaehlerstueck].P, Zgr, ref WVRough, (byte)0, GetMW_GS());

            if (GlobalV.AutoCalc < 2)
            {
                SaveFieldInFile(ref WVRough, InDir + "WVRough.stl");
            }

            // The rough outline and NumBars are passed on to GenWS.
            MW_DataGen_Wing.GenWS(ref W, ref GD, NumBars, ref PF[Zaehlerstueck].P, ref m_PathSets);

           if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1)))
           {
                MW_DataGen_Wing.GenerateGrindingArea(ref GD);
            }

            // GenBlankWV writes to the same WVRough.stl path. SaveFieldInFile deletes the old file
            // first, so the rough outline written above is replaced.
            if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1)) == 1)
            {
                GenBlankWV(ref W, ApplicationInfo.GetDentalCAMPath() + @"\BD\" + Material.GetBlankGeoFile(System.Convert.ToInt16(Nesting.GetBlankID())), InDir + "WVRough.stl");
            }
        }

        /// <summary>
        /// Writes the blank outline as a set of point markers to STLfile. Without a special blank,
        /// it takes the block in the .bld file whose points enclose the nesting translation. With a
        /// special blank, it builds a 4-corner rectangle from the work extent and the material's
        /// opening.
        /// </summary>
        static private void GenBlankWV(ref Work W, string BlankFile, string STLfile)
        {
            string[] BData = null;
            float x = 0, y = 0;
            object[] PosStr = null;
            float BXmin = 0, BXmax = 0, BYmin = 0, BYmax = 0;
            string NestingX, NestingY;
            byte First;
            tdFe[] WV = null;

            float lMinOpeningInsideMaxShaft = 0;
            float lMaxOpeningInsideMaxShaft = 0;
            
            // A return value of 0 from MaterialHasSpecialBlank means no special blank. The call
            // also fills lMinOpeningInsideMaxShaft, which the rectangle branch uses.
            if (Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1), System.Convert.ToInt16(Nesting.GetBlankID()), ref lMinOpeningInsideMaxShaft, ref lMaxOpeningInsideMaxShaft) == 0)
            {
                // A file that cannot be read returns without writing anything, so any older
                // STLfile stays in place.
                if (Main.ReadCNCfile(BlankFile + ".bld", ref BData) == false)
                {
                    return;
                }

                WV = new tdFe[1];

                // The nesting translation is held as text with Y negated, matching the Y flip
                // applied to the file coordinates.
                NestingX = W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX).ToString();
                NestingY = (System.Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)) * -1).ToString();
                First = 0;

                // Lines are read from index 1, and each needs at least two characters for the
                // prefix test.
                for (int i = 1; i <= BData.Length - 1; i++)
                {
                    string BPos = BData[i];
                    // A GA line closes the previous block. Its own coordinates are parsed, but any
                    // following PA line overwrites them before they are used.
                    if (BPos.Substring(0, 2) == "GA")  // Neuer Block.
                    {
                        Main.DevidePosString(BPos.Substring(2), ref PosStr);
                        if (PosStr[1] != null)
                        {
                            double temp;
                            if (Double.TryParse(PosStr[1].ToString(), out temp))
                            {
                                x = (float)(temp / 1000);
                            }
                        }

                        if (PosStr[2] != null)
                        {
                            double temp;
                            if (Double.TryParse(PosStr[2].ToString(), out temp))
                            {
                                y = (float)(temp / -1000);
                            }
                        }

                        // Strict bounds test against the previous block's box. For the first GA
                        // line the box is all zero, so the test fails and collection simply
                        // starts.
                        if ((System.Convert.ToSingle(NestingX) > BXmin) && (System.Convert.ToSingle(NestingX) < BXmax) && (System.Convert.ToSingle(NestingY) > BYmin) && (System.Convert.ToSingle(NestingY) < BYmax))
                        {
                            break;
                        }
                        // No match: the points of the previous block are discarded and the box is
                        // reset for the next block.
                        WV = new tdFe[1];
                        BXmin = (float)0;
                        BXmax = (float)0;
                        BYmin = (float)0;
                        BYmax = (float)0;
                        First = (byte)0;
                    }
                    else if (BPos.Substring(0, 2) == "PA")
                    {
                        // Coordinates are divided by 1000 and Y is negated: fields 12500 and 3000
                        // become x = 12.5 and y = -3.0.
                        Main.DevidePosString(BPos.Substring(2), ref PosStr);
                        if (PosStr[1] != null)
                        {
                            double temp;
                            if (Double.TryParse(PosStr[1].ToString(), out temp))
                            {
                                x = (float)(temp / 1000);
                            }
                        }
                        if (PosStr[2] != null)
                        {
                            double temp;
                            if (Double.TryParse(PosStr[2].ToString(), out temp))
                            {
                                y = (float)(temp / -1000);
                            }
                        }

                        // Each point is stored as a small flat triangle whose first corner is the
                        // point, with corners offset by 0.1.
                        System.Array.Resize(ref WV, WV.Length + 1);
                        WV[WV.Length - 1].Point1X = x;
                        WV[WV.Length - 1].Point1Y = y;
                        WV[WV.Length - 1].Point2X = x + (float)0.1;
                        WV[WV.Length - 1].Point2Y = y + (float)0.1;
                        WV[WV.Length - 1].Point3X = x;
                        WV[WV.Length - 1].Point3Y = y + (float)0.1;

                        // First == 0 makes the first point set all four bounds. After that each
                        // bound widens only when a point exceeds it.
                        if ((x < BXmin) || (First == 0))
                        {
                            BXmin = x;
                        }
                        if (x > BXmax || (First == 0))
                        {
                            BXmax = x;
                        }
                        if (y < BYmin || (First == 0))
                        {
                            BYmin = y;
                        }
                        if (y > BYmax || (First == 0))
                        {
                            BYmax = y;
                        }
                        First = 1;
                    }
                }
                // If the loop ends without a match, WV still holds the last block's points,
                // because that block is never tested.
                MW_DataGen.SaveFieldInFile(ref WV, STLfile, false);
            }
            else
            {
                // Rectangle branch: the nesting values and the Y bounds from GetWorkExpansion are
                // not used here.
                WV = new tdFe[1];
                NestingX = W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX).ToString();
                NestingY = (System.Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)) * -1).ToString();
                First = 0;

                // Ermittlung des Rohlingausmaßes.
                GetWorkExpansion(ref BXmin, ref BXmax, ref BYmin, ref BYmax);
                // The X range becomes [-2.5, work maximum + 2]. The opening grows by 2, so an
                // opening of 10 gives a half width of 6.
                BXmin = -2.5F;
                BXmax = BXmax + 2;
                lMinOpeningInsideMaxShaft = lMinOpeningInsideMaxShaft + 2;

                // Five points, with points 1 and 5 both at (BXmin, -half width), trace a closed
                // rectangle: lower left, lower right, upper right, upper left, and back to the
                // start.
                for (int i = 1; i <= 5; i++)
                {
                    if (i == 1 || i == 5)
                    {
                        y = lMinOpeningInsideMaxShaft / -2;
                        x = BXmin;
                    }
                    else if (i == 2)
                    {
                        y = lMinOpeningInsideMaxShaft / -2;
                        x = BXmax;
                    }
                    else if (i == 3)
                    {
                        y = lMinOpeningInsideMaxShaft / 2;
                        x = BXmax;
                    }
                    else if (i == 4)
                    {
                        y = lMinOpeningInsideMaxShaft / 2;
                        x = BXmin;
                    }

                    System.Array.Resize(ref WV, WV.Length + 1);
                    WV[WV.Length - 1].Point1X = x;
                    WV[WV.Length - 1].Point1Y = y;
                    WV[WV.Length - 1].Point2X = x + (float)0.1;
                    WV[WV.Length - 1].Point2Y = y + (float)0.1;
                    WV[WV.Length - 1].Point3X = x;
                    WV[WV.Length - 1].Point3Y = y + (float)0.1;
                }

                MW_DataGen.SaveFieldInFile(ref WV, STLfile, false);
            }
        }

        /// <summary>
        /// Traces the work outline and stores each point as a marker triangle whose Z is sampled
        /// from the grid around it. The result is written to GPf.stl.
        /// </summary>
        private static void GenAEquatorPath(ref Work W, ref OffsetArray<Mill.GridValue> GD)
        {
            byte Typ;
            PathSets[] AusP = null;
            ToolCalc.ToolAreaSet[] TA = null;

            FBC.MarkWorkVolume(ref GD, 0, 1, 0);
            FBC.CPA(ref GD, 0, ref AusP, 0, 0, 0, 0);

            // The indication type sets the sampling footprint: type 2 uses 1.4, type 10 uses 2.5,
            // and any other type uses 2.2.
            Typ = System.Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));
            if (Typ == 2)
            {
                ToolCalc.GetToolArea2D((float)(1.4), (float)(0.05), 1, ref TA);
            }
            else if (Typ == 10)
            {
                ToolCalc.GetToolArea2D((float)(2.5), (float)(0.05), 1, ref TA);
            }
            else
            {
                ToolCalc.GetToolArea2D((float)(2.2), (float)(0.05), 1, ref TA);
            }

            tdFe[] AeLSteg = new tdFe[1];
            // One marker triangle per outline point in the 1-based path, with slot 0 left unused.
            for (int i = 1; i <= AusP.Length - 1; i++)
            {
                System.Array.Resize(ref AeLSteg, AeLSteg.Length + 1);
                AeLSteg[AeLSteg.Length - 1].Point1X = (float)(AusP[i].X * MW_GS);
                // The marker spans about 0.2 to the right and ±0.2 in Y, scaled by MW_GS.
                AeLSteg[AeLSteg.Length - 1].Point2X = (float)(AusP[i].X * MW_GS + 0.20000000298023224);
                AeLSteg[AeLSteg.Length - 1].Point3X = (float)(AusP[i].X * MW_GS + 0.20000000298023224);
                AeLSteg[AeLSteg.Length - 1].Point1Y = (float)(AusP[i].Y * MW_GS);
                AeLSteg[AeLSteg.Length - 1].Point2Y = (float)(AusP[i].Y * MW_GS + 0.20000000298023224);
                AeLSteg[AeLSteg.Length - 1].Point3Y = (float)(AusP[i].Y * MW_GS - 0.20000000298023224);
                // All three corners share the sampled height, so the marker is flat.
                AeLSteg[AeLSteg.Length - 1].Point1Z = GetZgs(AusP[i].X, AusP[i].Y, ref TA, ref GD, Typ);
                AeLSteg[AeLSteg.Length - 1].Point2Z = AeLSteg[AeLSteg.Length - 1].Point1Z;
                AeLSteg[AeLSteg.Length - 1].Point3Z = AeLSteg[AeLSteg.Length - 1].Point1Z;
            }
            MW_DataGen.SaveFieldInFile(ref AeLSteg, InDir + "GPf.stl");
        }

        /// <summary>
        /// Samples the grid under the tool footprint around (x, Y), taking the highest top
        /// (Side[0].Z) and lowest bottom (Side[1].Z) of valid cells. Type 2 returns the top; other
        /// types return the midpoint. With no valid cell the result is 0.
        /// </summary>
        static private float GetZgs(int x, int Y, ref ToolCalc.ToolAreaSet[] TA, ref OffsetArray<Mill.GridValue> GD, byte Typ)
        {
            float Zgs;
            float Zu = (float)0, Zo = (float)0;
            byte First = 0;

            for (int i = 1; i <= TA.Length - 1; i++)
            {
                int tdx = x + TA[i].dX;
                int tdy = Y + TA[i].dY;
                // Cells must be inside the grid and have a top value. Only Side[0].HasValue is
                // checked before Side[1].Z is also read.
                if ((ToolCalc.InRange(ref GD, tdx, tdy) == 1) && (GD[tdx, tdy].Side[0].HasValue == 1))
                {
                    if ((First == 0) || (GD[tdx, tdy].Side[0].Z > Zo))
                    {
                        Zo = GD[tdx, tdy].Side[0].Z;
                    }
                    if ((First == 0) || (GD[tdx, tdy].Side[1].Z < Zu))
                    {
                        Zu = GD[tdx, tdy].Side[1].Z;
                    }
                    First = 1;
                }
            }

            // Tops 3.0 and 3.4 with bottoms -1.0 and -0.6 give Zo = 3.4 and Zu = -1.0. Type 2
            // returns 3.4; other types return 1.2.
            if (Typ == 2)
            {
                Zgs = Zo;
            }
            else
            {
                Zgs = (Zo + Zu) / 2;
            }
            return Zgs;
        }
    }
}
