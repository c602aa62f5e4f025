using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using System;
using System.Collections.Generic;
using System.IO;
using mwi = MeldeRix;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Svg;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Timers;
using DentalCAM.Localization;
using Newtonsoft.Json.Linq;
using System.Reflection;
using Microsoft.Win32;
using static DentalCAM.ViewModels.Module.Main;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbGeneralMW;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {
        #region === External Data Flow =================================================================

        #region === Read STL-File ===
#if false // repeat of ReadSTL in MW_DataGen.SurfacesAndReadStl.cs, which is the copy built
        public static byte ReadSTL(string FN, out tdFe[] D, out ColoredMeshf mesh, bool ignoreFileNotFound = false)
        {
            byte b2;
            int i1;

            b2 = 0;
            // Index 0 of the returned array is a placeholder, and every caller loops from 1. On a
            // missing file with ignoreFileNotFound, or on a read error, D keeps zero length and
            // the return value is 0.
            D = new tdFe[0];
            mesh = new ColoredMeshf(Unit.D100__mm);

            if (!File.Exists(FN))
            {
                if(ignoreFileNotFound)
                { return 0; }
                else
                {
                    throw new FileNotFoundException(FN);
                }
            }

            try
            {
                ColoredStlTranslatorf.ReadStl(FN, mesh);
                // Reserves slot 0 as the placeholder, so a mesh with N triangles yields N+1
                // entries. For example, 12 triangles give D.Length 13.
                Array.Resize(ref D, 1);
                for (i1 = 0; i1 < mesh.TriangleCount; i1++)
                {
                    Vectorf p1 = mesh.GetTriangleFirstVertexPosition(i1);
                    Vectorf p2 = mesh.GetTriangleSecondVertexPosition(i1);
                    Vectorf p3 = mesh.GetTriangleThirdVertexPosition(i1);
                    Vectorf n = mesh.GetTriangle(i1).Normal;
                    
                    short color = mesh.GetTriangleColor(i1);

                    // The array grows by one element per triangle, so filling it costs quadratic
                    // copying on large meshes.
                    Array.Resize(ref D, D.Length + 1);
                    tdFe Dfe = new tdFe
                    {
                        Point1X = p1.X,
                        Point1Y = p1.Y,
                        Point1Z = p1.Z,

                        Point2X = p2.X,
                        Point2Y = p2.Y,
                        Point2Z = p2.Z,

                        Point3X = p3.X,
                        Point3Y = p3.Y,
                        Point3Z = p3.Z,

                        NormalX = n.X,
                        NormalY = n.Y,
                        NormalZ = n.Z,

                        Color = color
                    };

                    D[D.Length - 1] = Dfe;
                }
                // 1 is returned only after every triangle has been copied. Any exception leaves 0
                // and a partly filled D.
                b2 = 1;

            }
            catch (Exception Exp)
            {
                ExceptionHandler.TraceException(Exp);
            }
            return b2;
        }
#endif
        #endregion

        public static void MergeMeshesIntoSTL(string FN, ColoredMeshf[] meshes)
        {
            try
            {
                // The meshes after the first are added into meshes[0], so the first mesh passed in
                // is changed. An empty array throws here, and the exception is only traced.
                ColoredMeshf firstMesh = meshes[0];

                for (int i = 1; i < meshes.Length; i++)
                {
                    firstMesh.AddMesh(meshes[i]);
                }

                WriteSTL(FN, firstMesh);
            } catch (Exception Exp)
            {
                ExceptionHandler.TraceException(Exp);
            }
        }

        #region === Write STL-File ===
        public static void WriteSTL(string FN, ColoredMeshf mesh)
        {
            try
            {
                ColoredStlTranslatorf.WriteStl(FN, mesh);

                byte[] myByteArray = new byte[80];
                // Opening with FileAccess.Write and no truncation overwrites only the first 80
                // bytes, so the 80-byte STL header is zeroed and the rest of the file written by
                // the translator stays as it was.
                using (FileStream SourceStream = new FileStream(FN, FileMode.Open, FileAccess.Write))
                    SourceStream.Write(myByteArray, 0, myByteArray.Length);

            }
            catch (Exception Exp)
            {
                ExceptionHandler.TraceException(Exp);
            }
        }

        public static void WriteSTL(string FN, Meshf mesh)
        {
            try
            {
                MlshStlTranslatorf.WriteSTL(FN, mesh);

                byte[] myByteArray = new byte[80];
                // Opening with FileAccess.Write and no truncation overwrites only the first 80
                // bytes, so the 80-byte STL header is zeroed and the rest of the file written by
                // the translator stays as it was.
                using (FileStream SourceStream = new FileStream(FN, FileMode.Open, FileAccess.Write))
                    SourceStream.Write(myByteArray, 0, myByteArray.Length);

            }
            catch (Exception Exp)
            {
                ExceptionHandler.TraceException(Exp);
            }
        }

        #endregion

        #region === Resize Blank ===
        private static void ResizeBlank(string FN, ref float Zmat)
        {
            float Zm, f;
            tdFe[] D = null;

            Zm = Nesting.GetHeight();
            // Zmat is the nested height plus the material tolerance on both sides. For example, a
            // height of 20 with a tolerance of 0.5 gives 21.
            Zmat = Zm + (float)FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.MaterialTolerance) * 2;

            if (File.Exists(FN))
            {
                if ((Nesting.GetMaterialID(-1, true) != 23)) // MPower
                    if ((Nesting.GetMaterialID(-1, true) < 338) || (Nesting.GetMaterialID(-1, true) > 341)) // Permadisk
                    {
                        // Z is scaled by the ratio of the padded height to the nested height, so
                        // 21/20 = 1.05 stretches a point at Z 10 to 10.5. Materials 23 and 338 to
                        // 341 are left unscaled.
                        f = Zmat / Zm;
                        byte readOk = ReadSTL(FN, out D, out _, false);
                        for (var i1 = 1; i1 < D.Length; i1++)
                        {
                            D[i1].Point1Z = D[i1].Point1Z * f;
                            D[i1].Point2Z = D[i1].Point2Z * f;
                            D[i1].Point3Z = D[i1].Point3Z * f;
                        }
                        if (readOk == 1)
                            SaveFieldInFile(ref D, FN);

                    }
            }
            // The caller receives half of the padded height, for example 10.5 for 21, whether or
            // not the file was rescaled.
            Zmat = Zmat / 2;
        }


        #endregion

        #region === Generate BaBL-Bars Removal-Curves Data ===
        private static void GenBarRemCurve(ref OffsetArray<Mill.GridValue> GDo, ref Work W, string InDir, ref BarMarker[] BarRem, string CNCFolder, short workIndex)
        {
            OffsetArray<Mill.GridValue> GD22;
            int i, j;
            tdFe[] Df = null;
            int B, X, Y, Y2, Z2;
            PathSets[] PG22 = null;
            ToolCalc.ToolAreaSet[] TA2 = null;
            float[] STLGrenzen;
            float[] BO = new float[5];
            tdFe[] DF;
            tdFe[] DfWS;
            float[,] TransMat = null;


            Main.DCCP(CNCFolder, "GenStegRemC");
            // BO[1..4] hold the grid extent in mm: the upper X, the upper Y, the lower X and the
            // lower Y. Index 0 is unused.
            BO[1] = (float)((GDo.GetLength(1) - 1) * MW_GS);
            BO[2] = (float)((GDo.GetLength(0) - 1) * MW_GS);
            BO[3] = (float)(GDo.GetLowerBound(1) * MW_GS);
            BO[4] = (float)(GDo.GetLowerBound(0) * MW_GS);
            // SB -> Bauraumposition wird mit einbezogen!

            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                GetSTLExtension(InDir + "SB.stl", out STLGrenzen);
                // The SB outline is widened by 4 mm on every side, and the grid bounds are
                // enlarged only where this exceeds them.
                STLGrenzen[1] = STLGrenzen[1] + 4;
                STLGrenzen[2] = STLGrenzen[2] + 4;
                STLGrenzen[3] = STLGrenzen[3] - 4;
                STLGrenzen[4] = STLGrenzen[4] - 4;
                if (STLGrenzen[1] > BO[1])
                    BO[1] = STLGrenzen[1];
                if (STLGrenzen[2] > BO[2])
                    BO[2] = STLGrenzen[2];
                if (STLGrenzen[3] < BO[3])
                    BO[3] = STLGrenzen[3];
                if (STLGrenzen[4] < BO[4])
                    BO[4] = STLGrenzen[4];
                ReadSTL(InDir + "SB.stl", out Df, out _, false);
                ReadSTL(InDir + "WVsb.stl", out DF, out _, false);
            }
            else
            {
                // One-element arrays carry only the placeholder, so the loops starting at 1 do
                // nothing when SB is off.
                Df = new tdFe[1];
                DF = new tdFe[1];
            }

            var GD = new OffsetArray<Mill.GridValue>((int)Math.Round((BO[4]) / MW_GS), (int)Math.Round(BO[2] / MW_GS), (int)Math.Round((BO[3]) / MW_GS), (int)Math.Round(BO[1] / MW_GS));
            var GDr = new OffsetArray<Mill.GridValue>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));

            for (j = GDo.GetLowerBound(0); j < GDo.GetLength(0); j++)
                for (i = GDo.GetLowerBound(1); i < GDo.GetLength(1); i++)
                {
                    GD[j, i].Side[0] = GDo[j, i].Side[0];
                    GD[j, i].Side[1] = GDo[j, i].Side[1];
                }

            for (i = 1; i < Df.Length; i++)
                Mill.SetDfeInGrid(ref Df[i], ref GDr, (float)MW_GS, 1, 0f, false);

            float RH = 0.25f;
            // Df is reused here. The SB triangles read above have already been put into GDr, and
            // from now on Df holds WV.
            ReadSTL(InDir + "WV.stl", out Df, out _, false);
            ToolCalc.GetToolArea2D(RH, (float)MW_GS, 1, ref TA2);

            // Nur Bearbeitungsgrenzen markieren      
            for (j = GD.GetLowerBound(0); j < GD.GetLength(0); j++)
                for (i = GD.GetLowerBound(1); i < GD.GetLength(1); i++)
                {
                    GD[j, i].Side[0].Marker = GD[j, i].Side[0].HasValue;
                    GDr[j, i].Side[0].Marker = GDr[j, i].Side[0].HasValue;
                }

            // Only the first half of the WV triangles are used, and only their first vertex is
            // taken, with the rounded index starting at 1. The same applies to DF below.
            for (B = 1; B <= (int)Math.Round((Df.Length - 1) / 2.0); B++)
            {
                for (i = 1; i < TA2.Length; i++)
                {
                    GD[(int)Math.Round(Df[B].Point1X / MW_GS + TA2[i].dX), (int)Math.Round((Df[B].Point1Y / MW_GS) + TA2[i].dY)].Side[0].Marker = 1;
                }
            }
            for (B = 1; B <= Math.Round((DF.Length - 1) / 2.0); B++)
            {
                for (i = 1; i < TA2.Length; i++)
                {
                    GDr[(int)Math.Round((DF[B].Point1X / MW_GS) + TA2[i].dX), (int)Math.Round((DF[B].Point1Y / MW_GS) + TA2[i].dY)].Side[0].Marker = 1;
                }
            }

            ToolCalc.GetToolArea2D(1, (float)MW_GS, 1, ref TA2);

            // Alle Bars des Werkstückes durchlaufen!
            for (B = 1; B < BarRem.Length; B++)
            {
                if (BarRem[B].WI_BarTransMatrix > 0) if (BarRem[B].RemoveIndex > 0)
                    {
                        int injType = StegUtils.GetBarStartTypeOfPoint(workIndex, B);
                        // STL des entsprechenden Bars in tdFe-ImportArray schreiben
                        GD22 = new OffsetArray<Mill.GridValue>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
                        ReadSTL(InDir + "Steg" + B + ".stl", out Df, out _, false);

                        // Import in Grid
                        for (i = 1; i < Df.Length; i++)
                            Mill.SetDfeInGrid(ref Df[i], ref GD22, (float)MW_GS, 1, 0f, false);

                        // Nur Wurzelscheibenschnittkonturen auf die Stege zeichnen
                        for (j = GD.GetLowerBound(0); j < GD.GetLength(0); j++)
                            for (i = GD.GetLowerBound(1); i < GD.GetLength(1); i++)
                            {
                                // Bars whose start type is 10 or more also take the contour marks
                                // from the SB grid GDr.
                                if (GD[j, i].Side[0].Marker == 1 || (injType >= 10 && GDr[j, i].Side[0].Marker == 1))
                                {
                                    if (GD22[j, i].Side[0].HasValue == 1)
                                        GD22[j, i].Side[0].Marker = 1;
                                    else
                                        GD22[j, i].Side[0].Marker = 0;
                                }
                            }

                        // Steg-Outline erzeugen
                        (X, Y) = FBC.CPA(ref GD22, 0, ref PG22, 0, 0, 0, 0); // alle Aussenobercläche
                        // An outline with two or fewer path entries is taken as noise. The start
                        // cell found is cleared and the search runs again, so the loop ends only
                        // when a longer outline exists.
                        while (PG22.Length <= 2)
                        {
                            GD22[X, Y].Side[0].Marker = 0;
                            (X, Y) = FBC.CPA(ref GD22, 0, ref PG22, 0, 0, 0, 0); // alle Aussenobercläche
                        }
                        GenWV(ref PG22, 10, ref Df, 0, 0.05f);

                        SaveFieldInFile(ref Df, InDir + "StegNB_C" + B + ".stl");
                        Main.DCCP(CNCFolder, "SaveStegRemC: " + InDir + "StegNB_C" + B + ".stl");

                        // Bereich in Grid um Steg Offset-Faktor des Steges setzen
                        for (j = 1; j < PG22.Length; j++)
                            for (i = 1; i < TA2.Length; i++)
                                GD22[(PG22[j].X + TA2[i].dX), (PG22[j].Y + TA2[i].dY)].Side[0].Marker = 1;
                    }
            }

            //SUH
            Main.DCCP(CNCFolder, "GenSUH");
            GD22 = new OffsetArray<Mill.GridValue>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            ReadSTL(InDir + "WS.stl", out Df, out _, false);

            // Import in Grid
            for (i = 1; i < Df.Length; i++)
                Mill.SetDfeInGrid(ref Df[i], ref GD22, (float)MW_GS, 1, 0f, false);

            VisuAx4.Visu = 0;
            CalcMonitor.ShowGrid(ref GD22, -10, 10);
            ToolCalc.GetToolArea2D(0.15f, (float)MW_GS, 1, ref TA2);
            // A 6-cell margin keeps the tool-area offsets inside the grid.
            for (Y = GD22.GetLowerBound(0) + 6; Y < GD22.GetLength(0) - 6; Y++)
                for (X = GD22.GetLowerBound(1) + 6; X < GD22.GetLength(1) - 6; X++)
                    if (GD22[Y, X].Side[1].HasValue == 1)
                        for (i = 1; i < TA2.Length; i++)
                        {
                            GD22[(Y + TA2[i].dX), (X + TA2[i].dY)].Side[0].HasValue = 1;
                            GD22[(Y + TA2[i].dX), (X + TA2[i].dY)].Side[0].Marker = 1;
                        }

            // Z2 is the middle column of GD. The scan below walks down that column to the first
            // marked cell and then to the last cell of that marked run, which becomes the start of
            // the outline.
            Z2 = (int)Math.Round((GD.GetLowerBound(1) + GD.GetLength(1) - 1) / 2.0);

            for (Y2 = GD22.GetLowerBound(0); Y2 < GD22.GetLength(0); Y2++)
                if (GD22[Y2, Z2].Side[0].Marker == 1)
                    break;

            for (; GD22[Y2, Z2].Side[0].Marker != 0; Y2++)
            { }

            --Y2;
            // Outline erzeugen
            FBC.CPA(ref GD22, 0, ref PG22, 1, Y2, Z2, 0);



            Wimport.GenWSgrafic(ref PG22, 10, ref Df, 0.05f, 0);
            SaveFieldInFile(ref Df, InDir + "WS_SUH.stl");
            DfWS = Df;
            GD22 = new OffsetArray<Mill.GridValue>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
            for (B = 1; B < BarRem.Length; B++)
            {
                if (ReadSTL(InDir + "Steg" + B + ".stl", out Df, out _, true) == 1)
                {
                    for (i = 1; i < Df.Length; i++)     // Import in Grid
                        Mill.SetDfeInGrid(ref Df[i], ref GD22, (float)MW_GS, 1, 0f, false);

                    Main.DCCP(CNCFolder, "Steg" + B + ".stl SetInGrid");
                }
            }
            CalcMonitor.ShowGrid(ref GD22, -10, 10);

            // Suche Randlinie
            float SuHOffset = 1.3f;

            ToolCalc.GetToolArea2D(SuHOffset, (float)MW_GS, 1, ref TA2);
            // The bounds shrink by the offset radius plus 2 cells, so writes at Y+dX and X+dY stay
            // inside GD22.
            for (Y = (int)Math.Round(GD22.GetLowerBound(0) + SuHOffset / MW_GS + 2); Y < Math.Round(GD22.GetLength(0) - SuHOffset / MW_GS - 2); Y++)
                for (X = (int)Math.Round(GD22.GetLowerBound(1) + SuHOffset / MW_GS + 2); X < Math.Round(GD22.GetLength(1) - SuHOffset / MW_GS - 2); X++)
                    if (GD22[Y, X].Side[0].HasValue == 1)
                        for (i = 1; i < TA2.Length; i++)
                        {
                            GD22[(Y + TA2[i].dX), (X + TA2[i].dY)].Side[0].Marker = 1;
                            if (GD22[(Y + TA2[i].dX), (X + TA2[i].dY)].Side[0].HasValue == 0)
                            {
                                // Cells newly reached by the dilation take the heights of the
                                // source cell, so the clamping below has limits there.
                                GD22[(Y + TA2[i].dX), (X + TA2[i].dY)].Side[0].Z = GD22[Y, X].Side[0].Z;
                                GD22[(Y + TA2[i].dX), (X + TA2[i].dY)].Side[1].Z = GD22[Y, X].Side[1].Z;
                            }
                        }

            for (Y = (int)Math.Round(GD22.GetLowerBound(0) + SuHOffset / MW_GS + 2); Y < Math.Round(GD22.GetLength(0) - SuHOffset / MW_GS - 3); Y++)
                for (X = (int)Math.Round(GD22.GetLowerBound(1) + SuHOffset / MW_GS + 2); X < Math.Round(GD22.GetLength(1) - SuHOffset / MW_GS - 2); X++)
                    GD22[Y, X].Side[0].HasValue = GD22[Y, X].Side[0].Marker;
            CalcMonitor.ShowGrid(ref GD22, -10, 10);

            // Lies WS_SUH eventuell doch noch einmal
            ReadSTL(InDir + "WS_SUH.stl", out Df, out _, false);

            // The WS_SUH outline kept in memory replaces the file just read back.
            Df = DfWS;
            for (B = 1; B < Df.Length; B++)
            {
                // Triangles whose first vertex lies outside the dilated bar area get color -1.
                // Triangles inside keep color 0 and have their Z clamped between the bottom and
                // top surfaces of the bars.
                Df[B].Color = -1;

                X = (int)Math.Round(Df[B].Point1X / MW_GS);
                Y = (int)Math.Round(Df[B].Point2Y / MW_GS);
                if (GD22[X, Y].Side[0].HasValue == 1)
                {
                    Df[B].Color = 0;
                    if (Df[B].Point1Z > GD22[X, Y].Side[0].Z)
                        Df[B].Point1Z = GD22[X, Y].Side[0].Z;
                    if (Df[B].Point2Z > GD22[X, Y].Side[0].Z)
                        Df[B].Point2Z = GD22[X, Y].Side[0].Z;
                    if (Df[B].Point3Z > GD22[X, Y].Side[0].Z)
                        Df[B].Point3Z = GD22[X, Y].Side[0].Z;

                    if (Df[B].Point1Z < GD22[X, Y].Side[1].Z)
                        Df[B].Point1Z = GD22[X, Y].Side[1].Z;
                    if (Df[B].Point2Z < GD22[X, Y].Side[1].Z)
                        Df[B].Point2Z = GD22[X, Y].Side[1].Z;
                    if (Df[B].Point3Z < GD22[X, Y].Side[1].Z)
                        Df[B].Point3Z = GD22[X, Y].Side[1].Z;
                }
            }

            SaveFieldInFile(ref Df, InDir + "SUH.stl");
            // The threshold of 11 counts the placeholder at index 0.
            if (Df.Length > 11)
                Mill.mGS.HasSUH = 1;
            else
                Mill.mGS.HasSUH = 0;
            Main.DCCP(CNCFolder, "SUH done");




            // SUH für Drehen!
            float SUHDis = 1.3f;
            // This grid uses a 0.2 mm cell, so the bounds of GD are divided by 4, which holds only
            // while MW_GS is 0.05.
            var TRA = new OffsetArray<Mill.GridValue>((int)Math.Round((GD.GetLowerBound(0) / 4.0)), (int)Math.Round((GD.GetUpperBound(0) / 4.0)), (int)Math.Round((GD.GetLowerBound(1) / 4.0)), (int)Math.Round((GD.GetUpperBound(1) / 4.0)));
            var PG4 = new List<tdFe>();
            PG4.Add(new tdFe());


            // Two triangles make up a 120 mm flat square at Z 0. It is transformed with the work
            // matrix into the plane that sets HL for each cell.
            MW_DataGenWing_3D.AddDfEs(-60, -60, 0, -60, 60, 0, 60, 60, 0, ref PG4);
            MW_DataGenWing_3D.AddDfEs(-60, -60, 0, 60, 60, 0, 60, -60, 0, ref PG4);

            W.SendTransMatrix(ref TransMat, 1, 0, false);
            for (B = 1; B < PG4.Count; B++)
            {
                var dfeTmp = PG4[B];
                World3D.Instance.TransDfe3D(ref dfeTmp, ref TransMat);
                dfeTmp.Color = 1;
                Mill.SetDfeInGrid(ref dfeTmp, ref TRA, (float)0.2, 1, 0f, false);
                PG4[B] = dfeTmp;
            }

            var SUHarray = new tdFe[Df.Length];
            // S 0 keeps the triangles that lie fully below the plane and S 1 the ones fully above
            // it. The others are marked with color -1. SUHarray is refilled from Df on each pass.
            for (byte S = 0; S <= 1; S++)
            {
                for (B = 1; B < Df.Length; B++)
                {
                    SUHarray[B] = Df[B];

                    X = (int)Math.Round(Df[B].Point1X / 0.2);
                    Y = (int)Math.Round(Df[B].Point2Y / 0.2);
                    float HL = TRA[X, Y].Side[0].Z;
                    if (S == 0)
                    {
                        if ((SUHarray[B].Point1Z < HL) && (SUHarray[B].Point2Z < HL) && (SUHarray[B].Point3Z < HL))
                        {
                            // Point 3 is placed on the opposite side of HL from points 1 and 2,
                            // which gives the triangle a height of 2 × 1.3 = 2.6 mm across the
                            // plane.
                            SUHarray[B].Point1Z = HL + SUHDis;
                            SUHarray[B].Point2Z = HL + SUHDis;
                            SUHarray[B].Point3Z = HL - SUHDis;
                        }
                        else
                            SUHarray[B].Color = -1;
                    }
                    else if (S == 1)
                    {
                        if ((SUHarray[B].Point1Z > HL) && (SUHarray[B].Point2Z > HL) && (SUHarray[B].Point3Z > HL))
                        {
                            SUHarray[B].Point1Z = HL - SUHDis;
                            SUHarray[B].Point2Z = HL - SUHDis;
                            SUHarray[B].Point3Z = HL + SUHDis;
                        }
                        else
                            SUHarray[B].Color = -1;
                    }

                }

                SaveFieldInFile(ref SUHarray, InDir + "SUH_" + S + ".stl");
                Main.DCCP(CNCFolder, "SUH trimmed Side" + S + " done");
            }
        }

        #region AddTile
        /// <summary>
        /// Adds one flat triangle at height Z whose corners are (X1,Y1), (X2,Y2) and (X1,Y2), with
        /// its normal facing +Z. The other normal components keep their defaults.
        /// </summary>
        public static void AddTile(float X1, float Y1, float X2, float Y2, float Z, ref tdFe[] D)
        {
            int i1;

            i1 = D.Length;
            Array.Resize(ref D, i1 + 1);

            D[i1].Point1X = X1;
            D[i1].Point1Y = Y1;
            D[i1].Point2X = X2;
            D[i1].Point2Y = Y2;

            D[i1].Point3X = X1;
            D[i1].Point3Y = Y2;

            D[i1].Point1Z = Z;
            D[i1].Point2Z = Z;
            D[i1].Point3Z = Z;
            D[i1].NormalZ = 1;
        }
        #endregion

        private static void GenSchleifSchlichtWV(ref Work W, ref OffsetArray<Mill.GridValue> GD, float GB, float Xgs, float Ygs, float D)
        {
            int i, j, L, X, Y, X1, Y1, X2;
            PathSets[] PG9 = null;
            tdFe[] D99 = null;
            float RH;
            ToolCalc.ToolAreaSet[] TA2 = null;

            // The tool radius depends on the grinding strategy of the material: 1.4 for the old
            // strategy and 1.2 for the new one.
            if (Material.NewGrindingStrategy(Nesting.GetMaterialID(-1, true)) == 0)
                RH = (float)1.4;
            else
                RH = (float)1.2;

            FBC.MarkWorkVolume(ref GD, 0, 1, 0);

            int bandwitdh = (int)Math.Round(4.0);
            // The band length is the grind width plus 0.6 mm, expressed in cells, and is centred
            // on Y. The band extends 40 cells on one side of X and 4 cells on the other.
            int bandlength = (int)Math.Round((GB + 0.6) / MW_GS);
            // D 2 marks toward lower X. Any value other than 1, 2 or 3 marks toward higher X, and
            // 1 and 3 add no band.
            if (D == 2) // VL
            {
                X = (int)(Math.Round(Xgs / MW_GS));
                Y = (int)(Math.Round(Ygs / MW_GS));

                X1 = (int)Math.Round(X - 40.0);
                X2 = X + bandwitdh;
                for (i = X1; i <= X2; i++)
                    for (j = (int)Math.Round((Y - (double)bandlength / (double)2)); j <= Math.Round(Y + (double)bandlength / (double)2); j++)
                        GD[i, j].Side[0].Marker = 1;
            }
            else if (D != 1 && D != 3)
            {
                X = (int)Math.Round(Xgs / MW_GS);
                Y = (int)Math.Round(Ygs / MW_GS);

                X2 = (int)Math.Round(X + 40.0);
                X1 = X - bandwitdh;
                for (i = X1; i <= X2; i++)
                    for (j = (int)Math.Round((Y - (double)bandlength / (double)2)); j <= Math.Round(Y + (double)bandlength / (double)2); j++)
                        GD[i, j].Side[0].Marker = 1;
            }

            FBC.CPA(ref GD, 0, ref PG9, 0, 0, 0, 0); // alle Aussenobercläche

            // Alle Markierten Bereiche Fräserradius vergrössern
            ToolCalc.GetToolArea2D(RH, (float)MW_GS, 0, ref TA2);

            // The outline is grown by RH and then shrunk by RH minus one cell, so the finished
            // area stays one cell wider than the original.
            for (i = 1; i < PG9.Length; i++)
            { for (L = 1; L < TA2.Length; L++)
                {
                X1 = (PG9[i].X + TA2[L].dX);
                Y1 = (PG9[i].Y + TA2[L].dY);
                if (ToolCalc.InRange(ref GD, X1, Y1, 0, 0, 0, 0) == 1)
                    { GD[X1, Y1].Side[0].Marker = 1;
                        }
                }
            }

            // Outline erzeugen
            FBC.CPA(ref GD, 0, ref PG9, 0, 0, 0, 0);
            // Ermittlung Fräsbereich neu!
            ToolCalc.GetToolArea2D(RH - (float)MW_GS, (float)MW_GS, 0, ref TA2);
            for (i = 1; i < PG9.Length; i++)
                for (L = 1; L < TA2.Length; L++)
                {
                    X1 = (PG9[i].X + TA2[L].dX);
                    Y1 = (PG9[i].Y + TA2[L].dY);
                    if (ToolCalc.InRange(ref GD, X1, Y1, 0, 0, 0, 0) == 1)
                        GD[X1, Y1].Side[0].Marker = 0;
                }
            // Outline erzeugen
            FBC.CPA(ref GD, 0, ref PG9, 0, 0, 0, 0);
            GenWV(ref PG9, Nesting.GetHeight(), ref D99, 0, (float)GetMW_GS((Blank)null));
            SaveFieldInFile(ref D99, GetInDir_MW() + "WVsl.stl");
        }
        #endregion

        #endregion

        #region Helpers
        /// <summary>
        /// millTime is multiplied by the first factor found for the machine code and by the factor
        /// for the cycle type under the matching strategy. A missing entry leaves its factor at 1.
        /// For example, 600 × 1.2 × 0.9 = 648.
        /// </summary>
        public static void ApplyMillTimeFactors(ref int millTime, int machineTypeIndex, int cycleTypeIndex, ParameterAddresses.CAMStrategyType strategyType)
        {
            float machineModelFactor = 1f;
            float strategyTypeFactor = 1f;

            var machineTypeParams = MillTime.protocollMillTimeMatrices.MachineModelCode;
            var strategyTypeParams = MillTime.protocollMillTimeMatrices.StrategyTypes;

            for (int i = 0; i < machineTypeParams.Length; i++)
            {
                if (machineTypeParams[i].MachineCode == machineTypeIndex)
                {
                    machineModelFactor = machineTypeParams[i].Factor;
                    break;
                }
            }

            for (int i = 0; i < strategyTypeParams.Length; i++)
            {
                if (strategyTypeParams[i].StrategyType == (int)strategyType)
                {
                    foreach (var machineType in strategyTypeParams[i].MachiningTypes)
                    {
                        if (machineType.MachiningType == cycleTypeIndex)
                        {
                            strategyTypeFactor = machineType.Factor;
                            break;
                        }
                    }
                    break;
                }
            }

            millTime = (int)Math.Round(millTime * machineModelFactor * strategyTypeFactor);
        }
        #endregion

        #region Struct
        public struct BarMarker
        {
            public short WI_BarTransMatrix;
            public short RemoveIndex;
        }

        private struct PathField
        {
            public PathSets[] P;
        }
        #endregion
    }
}
