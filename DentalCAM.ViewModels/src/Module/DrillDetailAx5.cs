/*
 * Evaluates one drilled bore in a triangulated dental work and writes STL geometry for its bottom
 * and its lid. DrillEvaluation runs the steps in order. Ax5DrillFineAlignment samples wall
 * triangles around the bore on a 0.2 raster and derives a drill vector from their normals. The
 * mesh is then tilted by the resulting angles and rasterised into a 0.05 height grid, and the
 * centre is refined from four wall points. GetD finds the lid and bottom radii and heights, and
 * GenerateLid writes fan-shaped caps and direction markers, tilted back into the original frame.
 * All results pass through the ref DrillSet BG (centre, angles, vector, radii, heights, Ok flag)
 * and through files in the project directory DDir, and every array loop here starts at index 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using FC = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;

namespace DentalCAM.ViewModels.Module
{
    using OffsetArrayGV = DentalCAM.Utils.OffsetArray<Mill.GridValue>;

    /// <summary>
    /// Stateless helpers. DrillEvaluation is the entry point and the only method that calls the
    /// private steps in the order they need; CheckDrillVector, TiltSTL, CalcVectorAngle and
    /// ImportDfE are also public.
    /// </summary>
    internal static class DrillDetailAx5
    {
        /// <summary>
        /// Coarse raster step for the alignment grid and the point cloud. It is also the tool-area
        /// size for the bore bottom in GenerateLid.
        /// </summary>
        private const double GS_K = 0.2;
        /// <summary>
        /// Number of height samples taken along the bore in Ax5DrillFineAlignment. The sample array
        /// gets one more slot, because slot 0 is never used.
        /// </summary>
        private const short NumSTLsamples = 60;
        /// <summary>
        /// Fine raster step of the height grid built from the tilted mesh. LevelArea also uses it
        /// as the Z tolerance for calling two heights similar.
        /// </summary>
        private const double GS_Dmax = 0.05;

        /// <summary>
        /// One height level of the alignment search. X, Y and Z are raster coordinates. mDistance
        /// and M track the nearest candidate found so far in the current pass. STL slots 1 to 4
        /// hold the two wall triangles on the axis lines and their two mirrored partners. a is the
        /// angle in degrees between the two axis estimates, or 100 when no estimate could be made.
        /// </summary>
        private class SamplePoint
        {
            public int X;
            public int Y;
            public int Z;

            public float mDistance;
            public byte M;
            public tdFe[] STL;
            public float a;
            public float MinimumEdgeLengthSample;
            public P3D DrillVector;

            public SamplePoint()
            {
                // Five slots so that indices 1 to 4 can be used directly.
                STL = new tdFe[5];
            }
        }

        #region DrillCentreRecalculation
        /// <summary>
        /// Refines BG.X/BG.Y from the grid GD and the mesh in FND. From the centre cell it walks
        /// +X, +Y, -X and -Y until it meets a cell with a side-0 value, then steps back one cell.
        /// For each of those four points it takes the triangle whose first vertex lies nearest, and
        /// CalcCircleCentre turns them into a new centre. BG.R_Min and BG.Z_Mid are then set from
        /// the first triangle.
        /// </summary>
        private static void DrillCentreRecalculation(string FND, short Wi, ref OffsetArrayGV GD,
                                                     float GS, short bI, ref DrillAx5.DrillSet BG, string DDir)
        {
            // Indexed [direction 1..4, 1=X / 2=Y]; row 0 and column 0 stay unused.
            int[,] Vmin = new int[5, 3];
            short Vx = 0;
            short Vy = 0;

            tdFe[] D = null;
            float[] R = new float[5];
            float[,] P = new float[5, 3];
            tdFe[] DM = new tdFe[5];
            ColoredMeshf mesh;

            try
            {
                // The centre is converted from world units to grid indices with the same step GS
                // that built GD.
                int Xm = (int)Math.Round(BG.X / GS);
                int Ym = (int)Math.Round(BG.Y / GS);

                for (short u = 1; u <= 4; u++)
                {
                    if (u == 1)
                    {
                        Vx = 1;
                        Vy = 0;
                    }
                    else if (u == 2)
                    {
                        Vx = 0;
                        Vy = 1;
                    }
                    else if (u == 3)
                    {
                        Vx = -1;
                        Vy = 0;
                    }
                    else if (u == 4)
                    {
                        Vx = 0;
                        Vy = -1;
                    }

                    int xGrid = Xm;
                    int yGrid = Ym;
                    // With no grid, or with the centre cell outside the grid, BG is left
                    // untouched.
                    if (GD == null || xGrid < GD.GetLowerBound(0) || xGrid >= GD.GetLength(0) || yGrid < GD.GetLowerBound(1) || yGrid > GD.GetUpperBound(1))
                        return;

                    // Durchgang der Strecke, um Maximalwert zu erhalten
                    while (GD[xGrid, yGrid].Side[0].HasValue == 0)
                    {
                        xGrid += Vx;
                        yGrid += Vy;
                    }

                    // Steps back one cell so that the stored point is the last empty cell before
                    // the wall. If the start cell already has a value, the stored point lies one
                    // cell behind it, opposite to the walking direction.
                    xGrid -= Vx;
                    yGrid -= Vy;
                    Vmin[u, 1] = xGrid;
                    Vmin[u, 2] = yGrid;

                    CalcMonitor.PrintPoint(0, xGrid, yGrid, 255, 255, 255, 3);

                }

                // Berechnung der Maximalpunkte in Weltkoordinaten
                for (short c = 1; c <= 4; c++)
                {
                    P[c, 1] = Vmin[c, 1] * GS; // X
                    P[c, 2] = Vmin[c, 2] * GS; // Y
                    // A start distance of 100 means that a triangle farther than 100 units from a
                    // wall point never becomes that point's match, and DM[c] keeps its default.
                    R[c] = (float)(100);
                }

                MW_DataGen.ReadSTL(FND, out D, out mesh, false);
                for (int p = 1; p < D.Length; p++)
                {
                    // Only triangles whose first vertex lies within 4.5 units of the current
                    // centre in XY can be chosen. This keeps other bores and the outer surface out
                    // of the match.
                    if (Math.Pow(Math.Pow(D[p].Point1X - BG.X, 2) + Math.Pow(D[p].Point1Y - BG.Y, 2), 0.5) < 4.5)
                    {
                        for (short u = 1; u <= 4; u++)
                        {
                            float Radius = (float)(Math.Pow(Math.Pow(D[p].Point1X - P[u, 1], 2) + Math.Pow(D[p].Point1Y - P[u, 2], 2), 0.5));
                            if (Radius < R[u])
                            {
                                // Radius und DfE speichern für Kreisbahnberechunung
                                R[u] = Radius;
                                DM[u] = D[p];
                            }
                        }
                    }
                }

                // Writes the four matched triangles as a check file named after the bore index.
                MW_DataGen.WriteSTL(DDir + $"B{bI}_STLmitte_AGR.stl", tdFeUtils.ToMesh(DM, false));

                // Pairs 1/3 (+X/-X) and 2/4 (+Y/-Y) are opposite each other, which is what
                // CalcCircleCentre expects. BG.X and BG.Y are overwritten in place.
                CalcCircleCentre(ref DM, ref BG.X, ref BG.Y);

                // The radius is measured from the new centre to the +X match only, and its Z is
                // taken as the mid height.
                BG.R_Min = (float)(Math.Pow(Math.Pow(BG.X - DM[1].Point1X, 2) + Math.Pow(BG.Y - DM[1].Point1Y, 2), 0.5));
                BG.Z_Mid = DM[1].Point1Z;

                CalcMonitor.PrintPoint(0, (int)Math.Round(BG.X / GS), (int)Math.Round(BG.Y / GS), 255, 255, 255, 5);
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Accepts a drill vector only if both of its tilts stay within the machine limit. Tilt
        /// about X is atan(Y/Z) and tilt about Y is atan(X/Z), both in degrees. Example: (0, 1, 1)
        /// gives 45°, which is rejected when MaxAngle is 30. Returns 1 for accepted and 0 for
        /// rejected.
        /// </summary>
        public static byte CheckDrillVector(ref P3D BV)
        {
            const byte Ok = 1;
            byte Err = Ok;

            float Angle_global;
            float Angle_local;

            Angle_global = (float)((Math.Atan(BV.Y / BV.Z)) * 180 / Calc.Pi());
            Angle_local = (float)((Math.Atan(BV.X / BV.Z)) * 180 / Calc.Pi());

            float MaxAngle = (float)EngineSets.MaxAngle();
            // The limit allows 0.8° more than EngineSets.MaxAngle(). With Z = 0 and Y nonzero, the
            // float division gives infinity and the angle becomes 90°. With Y and Z both 0 the
            // result is NaN, and this comparison stays false.
            if (Math.Abs(Angle_global) > (MaxAngle + 0.8))
            {
                Err = 0;
            }
            if (Math.Abs(Angle_local) > (MaxAngle + 0.8))
            {
                Err = 0;
            }
            return Err;
        }

        /// <summary>
        /// Runs the whole bore analysis for drill set BG. On a failed alignment or a rejected
        /// vector it returns with BG.Ok = 0. Any exception is swallowed and also gives BG.Ok = 0.
        /// bI is passed on to GenerateLid, which advances it by two.
        /// </summary>
        public static void DrillEvaluation(ref Work W, ref DrillAx5.DrillSet BG, ref short bI, string DDir)
        {
            string FND = null;
            float[,] DP1 = null;
            float[,] DP2 = null;
            OffsetArrayGV GD = null;
            tdFe[] D = null;
            tdFe[] STLAx5 = null;


            try
            {
                if (BG.a == 0 && BG.b == 0)
                {
                    DrillCentreRecalculation(FND, Convert.ToInt16(W.GetParameter(FC.Nest_Windex)), ref GD, (float)GS_Dmax, bI, ref BG, DDir);
                }

                // 1. Ax5-Ausrichtung ------------------------------
                Ax5DrillFineAlignment(ref W, bI, ref BG, ref STLAx5, 1, DDir);

                // Ax5DrillFineAlignment sets BG.Ok to 0 when no sample produced a usable axis, or
                // when the mesh could not be read.
                if (BG.Ok == 0) return;


                // Unlike CheckDrillVector, these angles stay in radians, because GetRotationMatrix
                // and TiltSTL work in radians.
                BG.a = (float)(Math.Atan(BG.Vec.Y / BG.Vec.Z));
                BG.b = (float)(Math.Atan(BG.Vec.X / BG.Vec.Z));

                if (CheckDrillVector(ref BG.Vec) == 0)
                {
                    BG.Ok = 0;
                    return;
                }

                Calc.GetRotationMatrix(BG.a, ref DP1); // Kippen um X-Achse
                Calc.GetRotationMatrix(BG.b, ref DP2); // Kippen um Y-Achse

                tdFe[] DMx = new tdFe[5];
                // The four reference triangles from the alignment are tilted into the aligned
                // frame, so that the centre below is computed in the same frame as the tilted
                // mesh.
                for (int h = 1; h <= 4; h++)
                    Calc.TiltDfE(ref DP1, ref DP2, ref STLAx5[h], ref DMx[h]);

                CalcCircleCentre(ref DMx, ref BG.X, ref BG.Y);

                // The work mesh named by the Nest_WorkFileName parameter is tilted into the drill
                // frame and saved as B{bI}_AGR.stl. That file is then rasterised at 0.05 into GD,
                // and D receives its triangles.
                string FN = DDir + W.GetParameter(FC.Nest_WorkFileName)?.ToString();
                FND = DDir + $"B{bI}_AGR.stl";
                TiltSTL(FN, FND, BG.a, BG.b);
                ImportSTL(ref FND, ref GD, (float)(GS_Dmax), ref BG, ref D);

                // Berechnung der Normalvektoren
                FBC.CalcNV(ref GD, 0, (float)GS_Dmax);

                CalcMonitor.ShowGrid(ref GD, 0, 1);
                CalcMonitor.PrintPoint(0, (int)Math.Round(BG.X / GS_Dmax), (int)Math.Round(BG.Y / GS_Dmax), 255, 0, 0, 2);

                // The centre is refined again on the fine grid of the tilted mesh and overwrites
                // the centre from CalcCircleCentre above.
                DrillCentreRecalculation(FND, Convert.ToInt16(W.GetParameter(FC.Nest_Windex)), ref GD, (float)GS_Dmax, bI, ref BG, DDir);

                // GetD must run before GenerateLid, because GenerateLid reads BG.R_Lid and
                // BG.Z_Lid, which GetD fills.
                GetD(ref W, ref GD, (float)GS_Dmax, ref BG);

                GenerateLid(ref bI, ref BG, ref GD, DDir);
            }
            catch
            {
                BG.Ok = 0;
            }
        }

        /// <summary>
        /// Bestimmung welchen Deckeldurchmesser die Bohrung hat.
        /// </summary>
        /// <param name="bI">Laufende Bohrungsnummer</param>
        /// <param name="BG">Bohrungsdefinition</param>
        /// <param name="GD">Grid-Datenarray mit den DfE mit Millmaterial</param>
        /// <param name="DDir">Projektverzeichnis</param>
        private static void GenerateLid(ref short bI, ref DrillAx5.DrillSet BG, ref OffsetArrayGV GD, string DDir)
        {
            // Fan triangle template. Point3 stays at the bore centre and Point1/Point2 are set per
            // rim segment.
            tdFe TD = new tdFe();

            P3D BoreVec = new P3D();

            // Ursprungspunkt der Lid-Geometrie
            P3D LidMiddle = new P3D();

            ToolCalc.ToolAreaSet[] TAZ = null;
            tdFe[] D = null;
            // One-element placeholder. If the lid offset below does not run, the colouring loop
            // over LE adds nothing.
            tdFe[] LE = new tdFe[1];
            ColoredMeshf mesh;

            float LZmin = 0;
            float LZmax = 0;
            float xLenth_Lid = 0;

            TD.Point3X = BG.X;
            TD.Point3Y = BG.Y;

            LidMiddle.X = BG.X;
            LidMiddle.Y = BG.Y;

            string STLFile;
            float ZLid;

            //Maximale Anzahl der STL-Punkte entspricht dem Parameter STLsamples.
            var STLsamples = Convert.ToSingle(DentalCAM.Utils.Mediator.Instance.Send("STLEditDrillingsCallSendAnzDP", null));

            var STL = new P3D[(int)Math.Round(STLsamples+1)];

            // S = 0 builds the bore bottom, which uses the side-0 grid values and a 0.2 tool area.
            // S = 1 builds the lid, which uses the side-1 grid values and a 0.05 tool area.
            for (byte S = 0; S <= 1; S++)
            {
                // Werkzeugfläche für Bohrungsgrund (S=0) und Bohrungsdeckel (S=1)
                if (S == 0)
                {
                    ToolCalc.GetToolArea2D((float)GS_K, (float)GS_Dmax, 1, ref TAZ);
                }
                else
                {
                    ToolCalc.GetToolArea2D((float)GS_Dmax, (float)GS_Dmax, 1, ref TAZ);
                }
                // bI is incremented before the file names are built. A caller passing n gets files
                // numbered n+1 (bottom) and n+2 (lid) and sees n+2 afterwards.
                bI += 1;

                if (S == 0)
                {
                    // Insertion direction written as a marker below: downward for the bottom,
                    // upward for the lid.
                    BoreVec.Z = -1;
                }
                else
                {
                    BoreVec.Z = 1;
                }

                STLFile = DDir + $"B{bI}_AGR.stl";

                ZLid = BG.Z_Lid[S];

                LidMiddle.Z = ZLid;

                float R = BG.R_Lid[S];

                // A radius of 0 from GetD is replaced by 1 so that the rim circle does not
                // collapse to a point.
                if (R == 0)
                {
                    R = (float)(1);
                }

                // LID innerhalb eines Kreises suchen
                for (int j = 1; j <= STLsamples; j++)
                {
                    // Angle of sample j, starting at 0 for j = 1. With 60 samples, j = 16 gives
                    // π/2. X uses sin and Y uses cos, so the first point lies on the +Y side of
                    // the centre.
                    float m = (float)((j - 1) / STLsamples * 2 * Calc.Pi());

                    TD.Point3Z = ZLid;

                    STL[j].X = (float)(BG.X + R * Math.Sin(m));
                    STL[j].Y = (float)(BG.Y + R * Math.Cos(m));

                    // The rim height is the extreme grid height found under the tool footprint at
                    // that rim point. ZLid is the starting bound.
                    STL[j].Z = GetZLid(STL[j].X, STL[j].Y, ref TAZ, ref GD, S, ZLid);

                    // Bohrtiefe korrigieren
                    if (S == 0)
                    {
                        // The bottom rim is pushed 0.2 deeper and the lid rim 0.1 higher, so the
                        // caps lie slightly beyond the measured surface.
                        STL[j].Z = STL[j].Z - (float)0.2;
                    }
                    else
                    {
                        STL[j].Z = STL[j].Z + (float)0.1;
                    }

                    // Despite their names, LZmin ends up holding the highest rim Z and LZmax the
                    // lowest. j == 1 seeds both.
                    if (j == 1|| STL[j].Z > LZmin)
                    {
                        LZmin = STL[j].Z;
                    }

                    if (j == 1 || STL[j].Z < LZmax)
                    {
                        LZmax = STL[j].Z;
                    }
                }

                // glätten des Bodens bzw. entlüften der Deckelbohrung
                if (S == 0)
                {
                    // Bohrungsgrund
                    ZLid = (LZmin + LZmin + LZmax) / 3;
                }
                else
                {
                    // The lid plane is weighted toward the lowest rim point: (2·lowest +
                    // highest)/3.
                    ZLid = (LZmax + LZmax + LZmin) / 3;

                    // ------- Offset für LID wenn Lid-Boden über Messerspitze zu liegen kommt -------
                    var LidYmin = ZLid;
                    // Parameter: Wandstärke der Bohrung in Bereich BG.R_Lid
                    //            ab 1/3 von Mitte beginnend


                    var Xp = (int)Math.Round(BG.X / GS_Dmax);
                    // The centre is converted to fine grid indices. The scan below runs along +X
                    // in that row, out to the lid radius.
                    var Yp = (int)Math.Round(BG.Y / GS_Dmax);

                    for (int i = Xp; i <= Xp + R / GS_Dmax; i++)
                    {
                        // ImportSTL stores side-1 heights negated, so negating again gives real Z.
                        // Only cells more than 0.3 below the lid plane count. The lowest of them
                        // is kept, and the distance of the last one is recorded.
                        if (GD[i, Yp].Side[1].HasValue != 0)
                        {
                            var zVal = GD[i, Yp].Side[1].Z * -1;
                            if (zVal < ZLid - 0.3)
                            {
                                if (zVal < LidYmin)
                                {
                                    LidYmin = zVal;
                                }

                                xLenth_Lid = (float)((i - Xp) * GS_Dmax); // Zusatz
                            }
                        }
                    }

                    // Offset von mind 0.3 mm
                    if ((double) ZLid - LidYmin > 0.3 && xLenth_Lid > 0) // Zusatz
                    {
                        // The insert radius is blended as (3·scan distance + lid radius)/4. For
                        // example, 0.8 and 1.2 give 0.9.
                        xLenth_Lid = (float)((xLenth_Lid * 3 + BG.R_Lid[S]) / 4); // Abstand zum Zentrum

                        var zLength = ZLid - LidYmin;

                        // Loads the template insert mesh from the application's GE folder.
                        MW_DataGen.ReadSTL(ApplicationInfo.GetDentalCAMPath() + "\\GE\\ZD.stl", out LE, out mesh, false);


                        for (int i = 1; i < LE.Length; i++)
                        {
                            // Template vertices below Z 0.5 are scaled in XY to the blended
                            // diameter, and those above to the full lid diameter. This gives a
                            // stepped insert.
                            if (LE[i].Point1Z < (float)0.5)
                            {
                                LE[i].Point1X = LE[i].Point1X * xLenth_Lid * 2;
                                LE[i].Point1Y = LE[i].Point1Y * xLenth_Lid * 2;
                            }
                            else
                            {
                                LE[i].Point1X = LE[i].Point1X * BG.R_Lid[S] * 2;
                                LE[i].Point1Y = LE[i].Point1Y * BG.R_Lid[S] * 2;
                            }

                            if (LE[i].Point2Z < (float)0.5)
                            {
                                LE[i].Point2X = LE[i].Point2X * xLenth_Lid * 2;
                                LE[i].Point2Y = LE[i].Point2Y * xLenth_Lid * 2;
                            }
                            else
                            {
                                LE[i].Point2X = LE[i].Point2X * BG.R_Lid[S] * 2;
                                LE[i].Point2Y = LE[i].Point2Y * BG.R_Lid[S] * 2;
                            }

                            if (LE[i].Point3Z < (float)0.5)
                            {
                                LE[i].Point3X = LE[i].Point3X * xLenth_Lid * 2;
                                LE[i].Point3Y = LE[i].Point3Y * xLenth_Lid * 2;
                            }
                            else
                            {
                                LE[i].Point3X = LE[i].Point3X * BG.R_Lid[S] * 2;
                                LE[i].Point3Y = LE[i].Point3Y * BG.R_Lid[S] * 2;
                            }

                            //Skaliert die Grösse Z Achse
                            Import.ScaleDfE(ref LE[i], (float)1, (float)1, zLength, 0, 0, 0);

                            // After scaling Z to the drop height, the insert is moved to the
                            // centre, so that its top sits at the lid plane and its bottom at the
                            // lowest surface point.
                            World3D.Instance.MoveDfe(ref LE[i], BG.X, BG.Y, ZLid - zLength);
                        }

                        // The lid fan is lowered to the bottom of the insert.
                        ZLid = ZLid - zLength;
                    }

                    //'.LID-Offset end
                }

                // Einblenden des DfE, 2 Punkte + Loderand
                var Cx = 0;

                List<tdFe> STLs = new List<tdFe>();

                for (int j = 1; j<= STLsamples; j++)
                {
                    short PcsO;
                    // The last segment wraps back to sample 1 to close the fan.
                    if (j < STLsamples)
                    {
                        PcsO = (short)(j + 1);
                    }
                    else
                    {
                        PcsO = 1;
                    }

                    TD.Point3X = BG.X;
                    TD.Point3Y = BG.Y;
                    TD.Point3Z = ZLid;

                    TD.Point1X = STL[j].X;
                    TD.Point1Y = STL[j].Y;
                    TD.Point1Z = STL[j].Z;

                    TD.Point2X = STL[(int)PcsO].X;
                    TD.Point2Y = STL[(int)PcsO].Y;
                    TD.Point2Z = STL[(int)PcsO].Z;

                    //'Normalen-Richtung muss geändert werden
                    if (S == 0) // Nur fuer unteren Teil!!!
                    {
                        TD.NormalZ = 1;
                    }
                    else
                    {
                        TD.NormalZ = -1;
                    }
                    STLs.Add(TD);
                    Cx ++;
                }
                // Farbgebung   !!!
                for (int j = 1; j<LE.Length; j++)
                {
                    // The insert triangles are marked with colour code 2 before they are appended
                    // after the fan.
                    LE[j].Color = 2;  // hellgrün
                    STLs.Add(LE[j]);
                    Cx ++;
                }

                MW_DataGen.WriteSTL(STLFile, tdFeUtils.ToMesh(STLs, false));

                // STL für Drehachse

                // Richtung die Fräse zum Bohrungsgrund oder Bohrungsdeckel nimmt
                MW_DataGen.SaveInsertionDirection(DDir + "BV.stl", ref BoreVec, ref LidMiddle, S);
                MW_DataGen.ReadSTL(ApplicationInfo.GetDentalCAMPath() + "\\GE\\BV.stl", out D, out mesh, false);

                for (int i = 1; i < D.Length; i++)
                {
                    if (S == 1)
                    {

                        D[i].Point1Z *= -1;
                        D[i].Point2Z *= -1;
                        D[i].Point3Z *= -1;
                    }

                    World3D.Instance.MoveDfe(ref D[i], BG.X, BG.Y, ZLid);
                }

                string FSS = DDir + "BVV0.stl";
                // The placed template goes to BVV0.stl as an intermediate, which is overwritten
                // for each side.
                MW_DataGen.SaveFieldInFile(ref D, FSS, false);
                // Cap, direction marker and placed template are tilted back with negated angles
                // and Reverse = 1 into the original work frame, named by the incremented bI.
                TiltSTL(STLFile, DDir + $"BD{bI}.stl", BG.a * -1, BG.b * -1, 1);
                TiltSTL(DDir + "BV.stl", DDir + $"BV{bI}.stl", BG.a * -1, BG.b * -1, 1);
                TiltSTL(FSS, DDir + $"BVV{bI}.stl", BG.a * -1, BG.b * -1, 1);
            }
        }

        /// <summary>
        /// Returns the extreme height found in GD under the tool footprint TAZ centred at (Xm, Ym),
        /// with ZLid as the starting bound. On side 0 this is the maximum. On side 1 the bound is
        /// negated to match the negated grid values, the maximum is taken, and the result is
        /// negated back, which gives the minimum real Z. If no footprint cell is in range and
        /// filled, ZLid comes back unchanged.
        /// </summary>
        private static float GetZLid(float Xm, float Ym, ref ToolCalc.ToolAreaSet[] TAZ, ref OffsetArrayGV GD, byte Side, float ZLid)
        {
            if (Side == 1)
                ZLid = ZLid * -1f;

            for (short i = 1; i < TAZ.Length; i++)
            {
                // TAZ offsets are in cells and are added to the 0.05 grid position before
                // rounding.
                int Xg = (int)Math.Round((double)(Xm / GS_Dmax + TAZ[i].dX));
                int Yg = (int)Math.Round((double)(Ym / GS_Dmax + TAZ[i].dY));
                if (ToolCalc.InRange(ref GD, Xg, Yg, 0, 0, 0, 0) == 1)
                {
                    if (GD[Xg, Yg].Side[Side].HasValue != 0)
                    {
                        if (GD[Xg, Yg].Side[Side].Z > ZLid)
                            ZLid = GD[Xg, Yg].Side[Side].Z;
                    }
                }
            }

            if (Side == 1)
                ZLid = ZLid * -1;
            return ZLid;
        }

        /// <summary>
        /// Fills BG.R_Lid[S] and BG.Z_Lid[S] for the bottom (S=0) and the lid (S=1) from rays cast
        /// out of the centre cell. The ray set R depends on the indication type and the side. The
        /// lid type from FP.DrillingLidTyp picks either GetMinimalLid or the ring search below.
        /// Side 1 heights stay in the grid's negated form until the last line.
        /// </summary>
        private static void GetD(ref Work W, ref OffsetArrayGV GD, float GS,
                                 ref DrillAx5.DrillSet BG)
        {
            GridAnalysis.CheckStraight[] R = null;
            short lPcs;

            float mZ = 0;
            short ZminPos = 0;
            short Found = 0;
            // Per-ray scratch arrays of 181 slots, index 0 unused. They are reused across both
            // sides.
            float[] ZL = new float[181];
            float[] RL = new float[181];
            int Xm = (int)Math.Round(BG.X / GS);
            int Ym = (int)Math.Round(BG.Y / GS);
            for (byte S = 0; S <= 1; S++)
            {
                // Indication types 11 and 12 and all other types differ only in the last two
                // CreatePKS arguments. Only type 12 uses a different value for the lid side than
                // for the bottom.
                if (Convert.ToDouble(W.GetParameter(FC.Imp_IndicationType)) == 11)
                {
                    if (S == 0)
                    {
                        GridAnalysis.CreatePKS(GS, ref R, 180, 3.5f, 1);
                    }
                    else
                    {
                        GridAnalysis.CreatePKS(GS, ref R, 180, 3.5f, 1);
                    }
                }
                else if (Convert.ToDouble(W.GetParameter(FC.Imp_IndicationType)) == 12)
                {
                    if (S == 0)
                    {
                        GridAnalysis.CreatePKS(GS, ref R, 180, 3.5f, 1);
                    }
                    else
                    {
                        GridAnalysis.CreatePKS(GS, ref R, 180, 3.5f, 2.2f);
                    }
                }
                else
                {
                    if (S == 0)
                    {
                        GridAnalysis.CreatePKS(GS, ref R, 180, 2.6f, 0.4f);
                    }
                    else
                    {
                        GridAnalysis.CreatePKS(GS, ref R, 180, 3.5f, 0.4f);
                    }
                }

                byte DTyp = FP.DrillingLidTyp(Convert.ToInt16(W.GetParameter(FC.Imp_IndicationType)), S);
                CalcMonitor.ShowGrid(ref GD, 0, 10);

                if (DTyp == 0 || DTyp == 2) // Parallele Deckelbohrung bzw. Deckelbohrung für B40
                {
                    // mZ carries the last seen height across rays and across both sides.
                    GetMinimalLid(ref GD, DTyp, R, RL, Xm, Ym, S, ZL, GS, ref mZ, ref BG);
                }
                else if (DTyp == 1) // TK-L
                {
                    // Alle Punkte auf Grund der Bohrung suchen
                    bool Blank = false;
                    lPcs = 1;
                    ZminPos = 0;
                    Found = 0;
                    // Finds the innermost ring index at which every ray has a value on side S. If
                    // any ray leaves the grid first, Blank stops the search and that ring is not
                    // used.
                    for (; lPcs <= R[1].V.Length - 1; lPcs++)
                    {
                        bool Complete = true;
                        for (int i = 1; i <= R.Length - 1; i++)
                        {
                            if (ToolCalc.InRange(ref GD, Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY, 0, 0, 0, 0) == 0)
                            {
                                Blank = true;
                                break;
                            }

                            if (GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].HasValue == 0)
                            {
                                Complete = false;
                                break;
                            }
                        }

                        if (Blank)
                            break;

                        if (Complete)
                        {
                            ZminPos = lPcs;
                            break;
                        }
                    }

                    // Alle Punkte von Berechnung auf Grund der Bohrung
                    // Von Innen nach Aussen
                    if (Blank == true)
                        lPcs = (short)(lPcs - 1);
                    else
                        lPcs = (short)(R[1].V.Length - 1);
                    for (; lPcs >= ZminPos; lPcs--)
                    {
                        bool Valid = true;
                        for (int i = 1; i <= R.Length - 1; i++)
                        {
                            if (ToolCalc.InRange(ref GD, Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY, 0, 0, 0, 0) == 0 ||
                                GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].HasValue == 0)
                            {
                                Valid = false;
                                break;
                            }
                            // Collects one height per ray on this ring and marks each point on the
                            // monitor for display.
                            RL[i] = GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].Z;
                            CalcMonitor.PrintPoint(S, Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY, 0, 255, 0, 4);
                        }

                        // Accepts the ring when more than 70% of its heights lie within 0.05 of
                        // one of them. LevelArea writes that height into BG.Z_Lid[S].
                        if (Valid && LevelArea(ref RL, ref BG.Z_Lid[S]) == 1)
                        // Findet die umliegenden Flächen passend ?
                        {
                            Found = 1;
                            break;
                        }
                    }

                    // Ebene auf Grund der Aussenkanten neigen
                    if (Found == 0)
                    {
                        // Fallback when no ring was level. For each ray, starting with ray 1, it
                        // finds the first ring whose height exceeds the height two rings farther
                        // out and takes that height as the lid height.
                        bool Tilted = false;
                        for (int i = 1; i <= R.Length - 1 && !Tilted; i++)
                        {
                            for (lPcs = ZminPos; lPcs <= R[1].V.GetUpperBound(0) - 2; lPcs++)
                            {
                                if (GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].HasValue != 0 && GD[Xm + R[i].V[lPcs + 2].dX, Ym + R[i].V[lPcs + 2].dY].Side[S].HasValue != 0)
                                {
                                    if (GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].Z > GD[Xm + R[i].V[lPcs + 2].dX, Ym + R[i].V[lPcs + 2].dY].Side[S].Z)
                                    {
                                        BG.Z_Lid[S] = GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].Z;
                                        Tilted = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // The radius is taken from ray 1 at the ring index where the searches stopped.
                    BG.R_Lid[S] = (float)(Math.Pow(Math.Pow(R[1].V[lPcs].dX * GS, 2) + Math.Pow(R[1].V[lPcs].dY * GS, 2), 0.5));

                } // IIf
            }  // For S

            // Converts the lid height from the grid's negated side-1 form back to real Z.
            BG.Z_Lid[1] *= -1;

        }  // Routine

        /// <summary>
        /// Bestimmt für alle Punkt den Minimalen Bohrungsdurchmesser
        /// </summary>
        /// <param name="GD">Grid-Datenarray mit den DfE mit Millmaterial</param>
        /// <param name="DTyp">Deckelbohrungs-Typ für B40</param>
        /// <param name="R">Radiale Indizes vom Mittelpunkt.</param>
        /// <param name="Z">Z-Höhe der Deckelbohrung falls vorhanden. Wenn nicht vorhanden zu gross für Z.</param>
        /// <param name="Xm">X-Position im Grid</param>
        /// <param name="Ym">Y-Position im Grid</param>
        /// <param name="S">Seite (Boden oder Deckel)</param>
        /// <param name="Rmin">Minimaler Radius der Deckelbohrung.</param>
        /// <param name="GS">Gridschrittweite</param>
        /// <param name="mZ">Absoluter Minimalwert im kompletten Feld</param>
        /// <param name="BG">Bohrungsinformation</param>
        private static void GetMinimalLid(ref OffsetArrayGV GD, byte DTyp, GridAnalysis.CheckStraight[] R, float[] Z, int Xm, int Ym, byte S, float[] Rmin, float GS, ref float mZ, ref DrillAx5.DrillSet BG)
        {
            // Walks each ray outward and then back inward to find where the surface steps down.
            // The smallest radius and the lowest height over all rays that produced a height
            // become BG.R_Lid[S] and BG.Z_Lid[S]. mZ is read and overwritten, so the first
            // comparison of each ray uses the last height of the previous ray.
            int lPcs = 0;
            // Z=0:  Z muss kleiner sein als Z-Wert des alten Punktes
            // Z>0:  Z muss kleiner sein als Z des bisherigen Minimumpunktes
            int AltPcs = 0;

            // The drop that ends the outward walk: 0.3, or 0.6 for lid type 2.
            float ZDiff = (float)(0.3);
            if (DTyp == 2) // B40 Deckelbohrung
                ZDiff = (float)(0.6);

            for (short i = 1; i <= R.Length - 1; i++)
            {
                // Finde Schnittpunkt des Kreises mit Daten
                AltPcs = 1;
                for (; AltPcs <= R[i].V.Length - 1; AltPcs++)
                {
                    // Out-of-grid probes are caught and traced so that the search goes on with the
                    // next ray position.
                    try
                    {
                        if (GD[Xm + R[i].V[AltPcs].dX, Ym + R[i].V[AltPcs].dY].Side[S].HasValue != 0)
                        {
                            Rmin[i] = (float)(Math.Pow(Math.Pow(R[i].V[AltPcs].dX * GS, 2) + Math.Pow(R[i].V[AltPcs].dY * GS, 2), 0.5));
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.TraceException(e);
                    }
                }

                lPcs = AltPcs;
                // Suche nach passenden Schnittpunkt mit Z-Wert
                for (; lPcs <= R[i].V.Length - 1; lPcs++)
                {
                    // From the second step on, the radius of the current position and the previous
                    // height are recorded. The walk stops when the previous height is more than
                    // ZDiff above the current one. For example, with ZDiff 0.3, 2.0 followed by
                    // 1.6 stops it.
                    if (lPcs != AltPcs)
                    {
                        Rmin[i] = (float)(Math.Pow(Math.Pow(R[i].V[lPcs].dX * GS, 2) + Math.Pow(R[i].V[lPcs].dY * GS, 2), 0.5));
                        Z[i] = mZ;
                        if (mZ > GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].Z + ZDiff) break;
                    }

                    mZ = GD[Xm + R[i].V[lPcs].dX, Ym + R[i].V[lPcs].dY].Side[S].Z;
                }

                // Alle Punkte zerstören, die über der Schnittebene liegen
                if (lPcs >= R[i].V.Length - 1)
                    lPcs = (short)(R[i].V.Length - 2);

                AltPcs = lPcs;
                // Walking inward, the first position that lies more than 1 below its outer
                // neighbour, or has no value, ends the walk. Radius and height are then taken from
                // that outer neighbour.
                for (; AltPcs >= 1; AltPcs += -1)
                {
                    // Wenn der vorderseitige Punkt deutlich tiefer liegt als der eigene oder
                    // wenn der eigene Punkt nichts enthät wie eine Bohrung
                    if ((GD[Xm + R[i].V[AltPcs].dX, Ym + R[i].V[AltPcs].dY].Side[S].Z <
                      (GD[Xm + R[i].V[AltPcs + 1].dX, Ym + R[i].V[AltPcs + 1].dY].Side[S].Z - 1)) ||
                      (GD[Xm + R[i].V[AltPcs].dX, Ym + R[i].V[AltPcs].dY].Side[S].HasValue == 0))
                    {
                        Rmin[i] = (float)(Math.Pow(
                                   Math.Pow(R[i].V[AltPcs + 1].dX * GS, 2) +
                                   Math.Pow(R[i].V[AltPcs + 1].dY * GS, 2), 0.5));
                        Z[i] = GD[Xm + R[i].V[AltPcs + 1].dX, Ym + R[i].V[AltPcs + 1].dY].Side[S].Z;
                        break;
                    }

                }
            }

            // Suche den kleinsten Index(liefert den kleinst möglichen Durchmesser, da über R berechnet)
            AltPcs = 0;
            lPcs = 1;
            // Rays with a Z of exactly 0 never received a height and are skipped. If every ray is
            // skipped, AltPcs stays 0 and the unused slot 0 is returned.
            for (; lPcs <= Z.Length - 1; lPcs++)
            {
                if (Z[lPcs] != 0.0f)
                {
                    if ((AltPcs == 0) || (Rmin[lPcs] < Rmin[AltPcs]))
                    {
                        AltPcs = lPcs;
                    }
                }
            }

            BG.R_Lid[S] = Rmin[AltPcs];
            // Hiermit die Mindestbohrung nochmal etwas erweitert
            BG.R_Lid[S] = BG.R_Lid[S] + 0.1f;

            AltPcs = 0;
            lPcs = 1;
            for (; lPcs <= Z.Length - 1; lPcs++)
            {
                if (Z[lPcs] != 0.0f)
                {
                    if ((AltPcs == 0) || (Z[lPcs] < Z[AltPcs]))
                    {
                        AltPcs = lPcs;
                    }
                }
            }

            BG.Z_Lid[S] = Z[AltPcs];
        }

        /// <summary>
        /// Always returns 0.
        /// </summary>
        private static short GetMinimumRadius()
        {
            return 0;
        }  // Routine

        /// <summary>
        /// Überprüfung ob sich genügend Gird-Elemente in der Mitte des Bohrungsgrund befinden
        /// </summary>
        /// <param name="Z">zulässige Toleranz der Z-Messerspitzen-Höhe.</param>
        /// <returns>1 wenn für die Z-Position es genügend Grid-Werte vorhanden sind sonst 0.</returns>
        private static byte LevelArea(ref float[] Z, ref float ZLid)
        {
            // Überprüfung ob viele in der nähe stehen
            byte Found = 0;

            {
                short Similar; // Anzahl der ähnlichen Punkte

                for (int i = 1; i <= Z.Length - 1; i++)
                {
                    Similar = 0;
                    ZLid = Z[i];

                    for (int j = 1; j <= Z.Length - 1; j++)
                    {
                        if (Math.Abs(Z[i] - Z[j]) < (GS_Dmax))
                        {
                            Similar += 1;
                        }
                    }

                    if ((100 * Similar / (Z.Length - 1)) > 70)
                    {
                        Found = 1;
                        return Found;
                    }
                }
            }
            return Found;
        }

        // Berechnet den Mittelpunkt im Tessellationsmodell aus zwei Mittelpunkten(P1,P3 und P2,P4)
        // Dies entspricht den Kreismittelpunkten wenn sie nicht auf der Kreisbahn liegen
        private static void CalcCircleCentre(ref tdFe[] STL, ref float X, ref float Y)
        {
            P3D[] P = new P3D[3];
            P3D[] V = new P3D[3];

            P[1].X = (STL[1].Point1X + STL[3].Point1X) / 2;
            P[1].Y = (STL[1].Point1Y + STL[3].Point1Y) / 2;
            P[2].X = (STL[2].Point1X + STL[4].Point1X) / 2;
            P[2].Y = (STL[2].Point1Y + STL[4].Point1Y) / 2;

            // V1 is the chord 1→3 rotated by 90°, so it points along the bisector. V2 is built the
            // same way from chord 2→4.
            V[1].Y = (STL[3].Point1X - STL[1].Point1X) * -1;
            V[1].X = STL[3].Point1Y - STL[1].Point1Y;
            V[2].Y = (STL[4].Point1X - STL[2].Point1X) * -1;
            V[2].X = STL[4].Point1Y - STL[2].Point1Y;

            // Solves P1 + t·V1 = P2 + s·V2 for t by Cramer's rule. The denominator is the cross
            // product of V1 and V2, which is zero when the chords are parallel.
            float t = (-V[2].Y * P[1].X + V[2].X * P[1].Y + V[2].Y * P[2].X - V[2].X * P[2].Y) / (-1 * V[1].Y * V[2].X + V[1].X * V[2].Y);
            if (float.IsNegativeInfinity(t)) return;

            X = P[1].X + t * V[1].X;
            Y = P[1].Y + t * V[1].Y;
        }

        /// <summary>
        /// Kippen der DfE um Winkel A und B.
        /// </summary>
        /// <param name="FNS">Dateiname der Quell-STL-Datei</param>
        /// <param name="FND">Dateiname der Ziel-STL-Datei</param>
        /// <param name="a">x Winkel in rad</param>
        /// <param name="b">y Winkel in rad</param>
        /// <param name="Reverse">0 - vorwärts; 1 - rückwärts</param>
        public static void TiltSTL(string FNS, string FND, float a, float b, byte Reverse = 0)
        {
            float[,] DP1 = null;
            float[,] DP2 = null;
            tdFe[] D;
            tdFe DM = new tdFe();
            List<tdFe> buffer = new List<tdFe>();
            ColoredMeshf mesh;

            Calc.GetRotationMatrix(a, ref DP1);
            Calc.GetRotationMatrix(b, ref DP2);

            Transfer.KillFile(FND);
            MW_DataGen.ReadSTL(FNS, out D, out mesh, false); // Alte STL
            for (int i = 1; i < D.Length; i++) // Kippen der alle DfE
            {
                if (Reverse == 0)
                {
                    Calc.TiltDfE(ref DP1, ref DP2, ref D[i], ref DM);
                }
                else
                {
                    Calc.TiltDfERev(ref DP1, ref DP2, ref D[i], ref DM);
                }
                DM.NormalX = D[i].NormalX;
                DM.NormalY = D[i].NormalY;
                DM.NormalZ = D[i].NormalZ;
                DM.Color = D[i].Color;

                buffer.Add(DM);
            }

            MW_DataGen.WriteSTL(FND, tdFeUtils.ToMesh(buffer, false));
        }

        /// <summary>
        /// Estimates the drill axis from the mesh named by the work parameter. Triangles are
        /// reduced to a 0.2 point cloud, tilted by the current BG angles and rasterised, and the
        /// bore centre is re-found. At 60 heights, wall triangles on two perpendicular lines
        /// through the centre are paired with their mirrored partners, and each foursome gives two
        /// axis estimates. The best sample sets BG.Vec, BG.Ok and STLp[1..4], which DrillEvaluation
        /// needs.
        /// </summary>
        private static void Ax5DrillFineAlignment(ref Work W, short bI,
                                                         ref DrillAx5.DrillSet BG, ref tdFe[] STLp, byte Ax5InUse, string DDir)
        {
            // Eckdaten ax5-Messung
            List<Ax4.PointInSpace> PL = null;
            OffsetArray<Ax4.Ax4Grid> GD = null;

            int i;
            short j;

            //Ax5-Messdaten
            List<tdFe> STL = null;

            int[] Max = new int[3];

            float DPos = 0;

            // 80 spaces written where a binary STL header goes.
            string AnzahlStr = new string(' ', 80); // Buffer fuer Anzahl Dreiecken
            int[] V = new int[3];
            P3D[] DV = new P3D[4];
            string FN = DDir + W.GetParameter(FC.Nest_WorkFileName)?.ToString();

            // Füllt die Liste mit den D-Werten aus der STL.STL
            if (ImportDfE(ref PL, ref STL, (float)GS_K, FN) == false)
            {
                BG.Ok = 0;
                return;
            }

            // Punkt 0 wird übersprungen, weil er immer leer ist.
            for (i = 1; i <= PL.Count() - 1; i++)
            {
                // PointInSpace is copied out, changed and written back. Writing l.Status alone
                // would not change the list entry, so the copy has to go back into PL.
                var l = PL[i];
                l.Status = 1;
                PL[i] = l;
            }

            // Drehung der Platte entgegen den Fräserbewegungen
            Ax4.PointInSpace[] Plate = new Ax4.PointInSpace[PL.Count];
            // The point cloud is rotated by the current angles so that the search below works in
            // the frame of the last alignment.
            DrillAx5.TiltPL(BG.a, BG.b, PL, ref Plate);

            // Skalierung ax5-Daten auf Pixelbasis
            Ax4.PLtoGRID(ref Plate, ref GD);

            // Zeige erstelltes Gitter an
            VisuAx4.VisuGD(ref GD, "");

            // Erkennen der Drehachse
            VisuAx4.PrindPix((int)Math.Round(BG.X / GS_K), (int)Math.Round(BG.Y / GS_K), 0, 0, 240, 2);

            int Xm = (int)Math.Round(BG.X / GS_K);
            int Ym = (int)Math.Round(BG.Y / GS_K);

            V[1] = (int)Math.Round(BG.X / GS_K);
            V[2] = V[1];

            // Walks up to 20 coarse cells toward -X until a filled cell is found, then up to 20
            // toward +X, and takes the midpoint as Xm. For example, walls at 48 and 56 give 52.
            // The same is then done in Y along column Xm.
            for (i = 1; i <= 20; ++i)
            {
                if (GD[V[1], Ym].Status != 0)
                {
                    break;
                }

                V[1] = V[1] - 1;
            }

            if (i <= 20)
            {
                for (i = 1; i <= 20; ++i)
                {
                    if (GD[V[2], Ym].Status != 0)
                    {
                        break;
                    }

                    V[2] = V[2] + 1;
                }

                if (i <= 20)
                {
                    Xm = (int)Math.Round((V[1] + V[2]) / (double)2);
                    V[1] = (int)Math.Round(BG.Y / GS_K);
                    V[2] = V[1];

                    for (i = 1; i <= 20; ++i)
                    {
                        if (GD[Xm, V[1]].Status != 0)
                        {
                            break;
                        }

                        V[1] = V[1] - 1;
                    }

                    if (i <= 20)
                    {
                        for (i = 1; i <= 20; ++i)
                        {
                            if (GD[Xm, V[2]].Status != 0)
                            {
                                break;
                            }

                            V[2] = V[2] + 1;
                        }

                        // BG.X and BG.Y change only when all four walls were found within 20
                        // cells. Otherwise the old centre stays, although Xm may already have
                        // moved.
                        if (i <= 20)
                        {
                            Ym = (int)Math.Round((V[1] + V[2]) / (double)2);
                            BG.X = (float)(Xm * GS_K);     // Xpix*0.2
                            BG.Y = (float)(Ym * GS_K);     // zeigt nochmal auf die gefundene Mitte!!!
                            VisuAx4.PrindPix((int)Math.Round(BG.X / GS_K), (int)Math.Round(BG.Y / GS_K), 0, 0, 240, 3);
                        }
                    }
                }
            }

            // Definition eines eigenen MeasurePoints
            SamplePoint[] S = new SamplePoint[NumSTLsamples + 1];
            for (i = 1; i < S.Length; ++i)
            {
                S[i] = new SamplePoint();
            }

            // Max[1] becomes the lowest and Max[2] the highest Z of the plate, and Max[0] their
            // range.
            Max[1] = Plate[1].Z;
            Max[2] = Plate[1].Z;

            for (i = 2; i < Plate.Length; ++i)
            {
                if (Max[1] > Plate[i].Z)
                {
                    Max[1] = Plate[i].Z;
                }

                if (Max[2] < Plate[i].Z)
                {
                    Max[2] = Plate[i].Z;
                }
            }

            Max[0] = Max[2] - Max[1];

            for (i = 1; i < S.Length; ++i)
            {
                // The sample heights are spread evenly from the lowest Z. For a range of 0 to 120,
                // S[1].Z = 0, S[2].Z = 2 and S[60].Z = 118, so the top is never reached.
                S[i].Z = (int)Math.Round(Max[1] + (Max[0]) * (i - 1) / (double)60);
            }

            // Pass u = 1 uses the plate row Y == Ym and measures in the XZ plane. Pass u = 2 uses
            // the column X == Xm and measures in the YZ plane.
            for (byte u = 1; u <= 2; ++u)
            {
                // Berechnung aller Koordinaten im Bereich der Drehachse |x-X0|==0
                for (j = 1; j < S.Length; ++j)
                {
                    S[j].M = 0;
                }

                for (i = 1; i < Plate.Length; ++i)
                {
                    if (((Math.Abs(Plate[i].Y - Ym) <= 0) && u == 1) || ((Math.Abs(Plate[i].X - Xm) <= 0) && u == 2))
                    {
                        for (j = 1; j < S.Length; ++j)
                        {
                            if (u == 1) // || p2
                            {
                                DPos = (float)(Math.Pow(Math.Pow(Plate[i].X - Xm, 2) + Math.Pow(Plate[i].Z - S[j].Z, 2), 0.5));
                            }

                            if (u == 2) // || p4
                            {
                                DPos = (float)(Math.Pow(Math.Pow(Plate[i].Y - Ym, 2) + Math.Pow(Plate[i].Z - S[j].Z, 2), 0.5));
                            }

                            // M = 0 makes the first candidate of each pass win regardless of the
                            // mDistance left over from earlier. After that, the nearest point to
                            // the sample height is kept and its triangle goes into STL[u].
                            if (DPos < S[j].mDistance || S[j].M == 0)
                            {
                                S[j].X = Plate[i].X;
                                S[j].Y = Plate[i].Y;
                                S[j].mDistance = DPos;
                                S[j].STL[u] = STL[i];
                                S[j].M = 1;
                            }
                        }
                    }
                }

                // Berechnung der passenden Koordinaten des Messbereichs
                // (Aufgrund der Kreisbewegung wird Punkt nur gespiegelt)
                for (j = 1; j < S.Length; ++j)
                {
                    S[j].M = 0;
                    if (u == 1) // || p2
                    {
                        // The found point is mirrored across the axis (X' = 2·Xm - X, for example
                        // 47 → 57 with Xm = 52), so that the wall on the opposite side is searched
                        // next.
                        S[j].X = (int)(Xm - (S[j].X - Xm));
                        S[j].Y = (int)Math.Round(BG.Y);
                    }
                    else
                    {
                        S[j].X = (int)Math.Round(BG.X);
                        S[j].Y = (int)(Ym - (S[j].Y - Ym));
                    }
                }

                // Suche der Median-Werte
                for (i = 1; i < Plate.Length; ++i)
                {
                    if (((Math.Abs(Plate[i].Y - Ym) <= 0) && u == 1) || ((Math.Abs(Plate[i].X - Xm) <= 0) && u == 2)) // Bereich der Drehachse
                    {
                        for (j = 1; j < S.Length; ++j)
                        {
                            if (u == 1) // || p2
                            {
                                DPos = (float)(Math.Pow(Math.Pow(Plate[i].X - S[j].X, 2) + Math.Pow(Plate[i].Z - S[j].Z, 2), 0.5));
                            }

                            if (u == 2) // || p4
                            {
                                DPos = (float)(Math.Pow(Math.Pow(Plate[i].Y - S[j].Y, 2) + Math.Pow(Plate[i].Z - S[j].Z, 2), 0.5));
                            }
                            // die DfEs, die für die letzten 360°-Drehung wichtig sind, werden aufgenommen

                            if (DPos < S[j].mDistance || S[j].M == 0)
                            {
                                S[j].mDistance = DPos;
                                // The triangle nearest the mirrored point goes into STL[u+2].
                                // Slots 1/3 then face each other across X and slots 2/4 across Y.
                                S[j].STL[u + 2] = STL[i];
                                S[j].M = 1;
                            }
                        }
                    }
                }
            }

            List<tdFe> buffer = new List<tdFe>();
            // Normalen zu den Schnittpunkten werden aufgenommmen
            using (BinaryWriter F = new BinaryWriter(File.Open(DDir + $"{W.GetParameter(FC.Nest_Windex)}STL.stl", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                // Writes a header and a count into the file, and then hands the collected
                // triangles to MW_DataGen.WriteSTL for the same path.
                F.Write(AnzahlStr); // Omschrift ohne Bedeutung

                int BuffInt = 240;
                F.Write(BuffInt);
                for (j = 1; j < S.Length; j++)
                {
                    for (int h = 1; h <= 4; h++)
                        buffer.Add(S[j].STL[h]);
                }
            }

            MW_DataGen.WriteSTL(DDir + $"{W.GetParameter(FC.Nest_Windex)}STL.stl", tdFeUtils.ToMesh(buffer, false));

            // Berechnung fehlender Normalen
            for (j = 1; j < S.Length; j++)
            {
                // Only the normal of slot 1 is tested. When it is all zero, all four normals are
                // rebuilt from edge cross products, which KreuzProdukt normalises.
                if (S[j].STL[1].NormalX == 0 && S[j].STL[1].NormalY == 0 && S[j].STL[1].NormalZ == 0)
                {
                    for (byte h = 1; h <= 4; h++)
                    {
                        DV[1].X = S[j].STL[h].Point1X - S[j].STL[h].Point2X;
                        DV[1].Y = S[j].STL[h].Point1Y - S[j].STL[h].Point2Y;
                        DV[1].Z = S[j].STL[h].Point1Z - S[j].STL[h].Point2Z;
                        DV[2].X = S[j].STL[h].Point1X - S[j].STL[h].Point3X;
                        DV[2].Y = S[j].STL[h].Point1Y - S[j].STL[h].Point3Y;
                        DV[2].Z = S[j].STL[h].Point1Z - S[j].STL[h].Point3Z;

                        // Kreuzprodukt der Kanten DfE
                        KreuzProdukt(ref DV[1], ref DV[2], ref DV[3]);

                        S[j].STL[h].NormalX = DV[3].X;
                        S[j].STL[h].NormalY = DV[3].Y;
                        S[j].STL[h].NormalZ = DV[3].Z;
                    }
                }
            }

            // Berechnungen Normvektor zwischen den vier Kreisauslenkungen
            for (j = 1; j < S.Length; j++)
            {
                // A sample that gives no axis estimate gets the angle 100, so it can never be
                // chosen.
                if (!LinearDependence(ref S[j].STL, ref S[j]))
                {
                    S[j].a = 100;
                }

                S[j].MinimumEdgeLengthSample = EdgeAlignment(ref S[j].STL);
            }

            // Suche nach der besten Ausrichtung aller Proben
            short BestPos = 1;
            j = 1;
            // First pass: the sample whose two axis estimates agree best, that is the one with the
            // smallest angle.
            for (; j < S.Length; j++)
            {
                if (S[j].a < S[BestPos].a)
                {
                    BestPos = j;
                }
            }

            // Verfeinerung des Rundlaufdurchmessers
            j = 1;
            for (; j < S.Length; j++)
            {
                // Second pass: among samples within 1.2°, a sample replaces the current choice
                // whenever its shortest long edge is longer. This favours samples built from
                // larger triangles.
                if (S[j].a <= 1.2 & S[j].MinimumEdgeLengthSample > S[BestPos].MinimumEdgeLengthSample)
                {
                    BestPos = j;
                }
            }

            // STLp stellt die beste Ausrichtung in Koordinatenwerten dar.
            STLp = new tdFe[5];

            // The alignment is accepted only below 2°. Otherwise BG.Ok = 0 and STLp keeps five
            // default entries.
            if (S[BestPos].a < 2)
            {
                BG.Vec = S[BestPos].DrillVector;
                // Hier wird a und b berücksichtigt, deswegen geringere Bedeutung in UpdateHoleTyp
                // bzw. in ReadInitXT

                BG.Ok = 1;
                for (j = 1; j <= 4; ++j)
                {
                    STLp[j] = S[BestPos].STL[j];
                }
            }
            else
            {
                BG.Ok = 0;
            }

            // With Ax5InUse = 0 the result is forced to a vertical axis with no tilt, even if a
            // vector was found.
            if (Ax5InUse == 0)
            {
                BG.a = 0;
                BG.b = 0;
                BG.Vec.X = 0;
                BG.Vec.Y = 0;
                BG.Vec.Z = 1;
            }

            buffer = new List<tdFe>();

            using (BinaryWriter F = new BinaryWriter(File.Open(DDir + $"STL_BV{bI}.stl", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                F.Write(AnzahlStr);
                int BuffInt = 240;
                F.Write(BuffInt);
                // The same four chosen triangles are added once per sample, so the file holds them
                // repeated 60 times.
                for (j = 1; j < S.Length; j++)
                {
                    for (int h = 1; h <= 4; h++)
                        buffer.Add(STLp[h]);
                }
            }

            MW_DataGen.WriteSTL(DDir + $"STL_BV{bI}.stl", tdFeUtils.ToMesh(buffer, false));
        }

        /// <summary>
        /// Gibt den langen Kante aller 4 Punkten eines DfE aus.
        /// </summary>
        /// <param name="STL"></param>
        /// <returns></returns>
        private static float EdgeAlignment(ref tdFe[] STL)
        {
            float[] L = new float[5];
            short IDmin = 1;

            for (byte p = 1; p <= 4; ++p)
            {
                L[p] = GetLongEdge(ref STL[p]);

                if (p == 1 || L[IDmin] > L[p])
                {
                    IDmin = p;
                }
            }

            return L[IDmin];
        }

        /// <summary>
        /// Ripp aus Punkten eines DfEs die längste Strecke.
        /// </summary>
        /// <param name="D">Daten für ein DfE</param>
        /// <returns></returns>
        private static float GetLongEdge(ref tdFe D)
        {
            float[] L = new float[4];
            short IDmax = 0;

            // index [1,2,3]
            L[1] = (float)(Math.Pow(Math.Pow(D.Point1X - D.Point2X, 2) + Math.Pow(D.Point1Y - D.Point2Y, 2) + Math.Pow(D.Point1Z - D.Point2Z, 2), 0.5));
            L[2] = (float)(Math.Pow(Math.Pow(D.Point2X - D.Point3X, 2) + Math.Pow(D.Point2Y - D.Point3Y, 2) + Math.Pow(D.Point2Z - D.Point3Z, 2), 0.5));
            L[3] = (float)(Math.Pow(Math.Pow(D.Point1X - D.Point3X, 2) + Math.Pow(D.Point1Y - D.Point3Y, 2) + Math.Pow(D.Point1Z - D.Point3Z, 2), 0.5));

            for (int p = 1; p <= 3; p++)
            {
                if (p == 1 || L[p] > L[IDmax])
                {
                    IDmax = (short)p;
                }
            }

            return L[IDmax];
        }

        /// <summary>
        /// Ermittlung Ausrichtungswinkel und Drehachsenmittelpunkt ueber vier zueinander verdrehten DfE
        /// </summary>
        /// <param name="STL">reference für die vier Messpunkte.</param>
        /// <param name="P">Messpunkt mit Winkel und Drillvector</param>
        /// <returns>True wenn eine Kalkulation geglückt ist.</returns>
        private static bool LinearDependence(ref tdFe[] STL, ref SamplePoint P)
        {
            bool Erg = false;
            P3D[] BV = new P3D[5];
            P3D[] BVK = new P3D[3];

            for (int i = 1; i <= 4; i++)
                // Abbrechen wenn der geladene Punkt nichts bringt
                for (int j = 1; j <= 4; j++)
                    if (i != j)
                        if ((STL[i].Point1X == STL[j].Point1X) || (STL[i].Point1Y == STL[j].Point1Y))
                            return Erg; // Abbruch

            // Werte der 4 Normalen in Matrix ueberfuehren
            for (int i = 1; i <= 4; i++)
            {
                BV[i].X = STL[i].NormalX;
                BV[i].Y = STL[i].NormalY;
                BV[i].Z = STL[i].NormalZ;
                if (BV[i].X == 0 && BV[i].Y == 0)
                    return Erg; // Abbruch
            }

            // Berechnung der bestpassensten Ebene in Bezu auf BV[3] und BV[4]
            if (!KreuzProdukt(ref BV[1], ref BV[2], ref BVK[1]))
                // Dann sind doppolte Punkte im Einsatz
                return Erg; // Abbruch
            if (!KreuzProdukt(ref BV[3], ref BV[4], ref BVK[2]))
                // Dann sind doppolte Punkte im Einsatz
                return Erg; // Abbruch

            for (int h = 1; h <= 2; h++) // Allen z-Richtungen nach oben definieren
                if (BVK[h].Z < 0)
                {
                    BVK[h].X = BVK[h].X * -1;
                    BVK[h].Y = BVK[h].Y * -1;
                    BVK[h].Z = BVK[h].Z * -1;
                }

            // Berechnung des Winkels der Normalen der Eben vorher
            // (für den Drehachsenwinkel in Betracht des Drillings)
            if (CalcVectorAngle(ref BVK[1], ref BVK[2], ref P.a) == 0)
                return Erg; // Abbruch

            P.DrillVector.X = BVK[1].X + BVK[2].X;
            P.DrillVector.Y = BVK[1].Y + BVK[2].Y;
            P.DrillVector.Z = BVK[1].Z + BVK[2].Z;

            // CalcVectorAngle returns radians, which are converted here so that the limits 1.2 and
            // 2 in the caller are in degrees.
            P.a = (float)(P.a * 180 / Calc.Pi());

            Erg = true;

            return Erg;
        }

        // V1.x | V1.y | V1.z
        // V2.x | V2.y | V2.z
        // which turns to (m1,m2,m3)
        private static bool KreuzProdukt(ref P3D V1, ref P3D V2, ref P3D VK)
        {
            bool Result;

            try
            {
                VK.X = V1.Y * V2.Z - V1.Z * V2.Y;
                VK.Y = V1.Z * V2.X - V1.X * V2.Z;
                VK.Z = V1.X * V2.Y - V1.Y * V2.X;

                // Normierung auf 1
                float mW = (float)(Math.Pow(Math.Pow(VK.X, 2) + Math.Pow(VK.Y, 2) + Math.Pow(VK.Z, 2), 0.5));

                VK.X /= mW;
                VK.Y /= mW;
                VK.Z /= mW;
                Result = true;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Liefert den Winkel aus dem Kreuzprodukt zweier Vektoren in rad.
        /// </summary>
        /// <param name="V1">Vektor 1</param>
        /// <param name="V2">Vektor 2</param>
        /// <param name="Angle">Winkel in rad</param>
        /// <returns></returns>
        public static byte CalcVectorAngle(ref P3D V1, ref P3D V2, ref float Angle)
        {
            byte Value = 0;
            try
            {
                float t = V1.X * V2.X + V1.Y * V2.Y + V1.Z * V2.Z;
                float L1 = (float)(Math.Pow(Math.Pow(V1.X, 2) + Math.Pow(V1.Y, 2) + Math.Pow(V1.Z, 2), 0.5));
                float L2 = (float)(Math.Pow(Math.Pow(V2.X, 2) + Math.Pow(V2.Y, 2) + Math.Pow(V2.Z, 2), 0.5));
                float F = t / (L1 * L2);

                // Im Falle der Indentität des Winkel = 0
                if (F >= 1)
                {
                    Angle = 0;
                }
                else
                {
                    // This is arccos(F) written with Atan.
                    Angle = (float)(Math.Atan(-F / Math.Sqrt(-F * F + 1)) + 2 * Math.Atan(1));
                }

                Value = 1;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
            return Value;
        }

        /// <summary>
        /// Import der DfE XT data (ohne aktualiserung der aktuellen Projekte).
        /// </summary>
        /// <param name="PL">Import-Liste der blauen Punkte im Sichtraum.</param>
        /// <param name="STL">Import-Liste Dreieck-Daten im Sichtraum.</param>
        /// <param name="GS">Skalierung für Bohrpunktanalyse</param>
        /// <param name="FileName">Datei die laden werden soll.</param>
        /// <returns>false wenn beim Import ein Fehler aufgetreten ist, sonst true</returns>
        public static bool ImportDfE(ref List<Ax4.PointInSpace> PL, ref List<tdFe> STL,
                                            float GS, string FileName)
        {
            bool Carry = false;
            tdFe[] mfDfE = null;
            ColoredMeshf mesh;

            float xRange_toLeft = 0;
            float xRange_toRight = 0;
            float yRange_top = 0;
            float yRange_bottom = 0;

            // Anpassen des Sets auf Listentypen
            PL = new List<Ax4.PointInSpace>() { new Ax4.PointInSpace() };
            STL = new List<tdFe>() { new tdFe() };

            try
            {
                // Ermittlung Ausmass der gesamten Bohrung
                MW_DataGen.ReadSTL(FileName, out mfDfE, out mesh, false);
                for (int i = 1; i < mfDfE.Length; ++i)
                {
                    // nur eingebetteten DfE betrachten, keine Stahlteile
                    if (mfDfE[i].Color != ParameterAddresses.DfEcode.SInBar)
                    {
                        // A triangle with all six X and Y coordinates zero is skipped. The first
                        // triangle that qualifies seeds the XY bounds.
                        if (mfDfE[i].Point1X != 0 || mfDfE[i].Point2X != 0 ||
                            mfDfE[i].Point3X != 0 || mfDfE[i].Point1Y != 0 ||
                            mfDfE[i].Point2Y != 0 || mfDfE[i].Point3Y != 0)
                        {
                            xRange_toLeft = mfDfE[i].Point1X;
                            yRange_bottom = mfDfE[i].Point1Y;
                            xRange_toRight = mfDfE[i].Point1X;
                            yRange_top = mfDfE[i].Point1Y;
                            break;
                        }
                    }
                }

                for (int i = 1; i < mfDfE.Length; ++i)
                {
                    // nur eingebetteten DfE betrachten, keine Stahlteile
                    if (mfDfE[i].Color != ParameterAddresses.DfEcode.SInBar)
                    {
                        if (mfDfE[i].Point1X != 0 || mfDfE[i].Point2X != 0 ||
                            mfDfE[i].Point3X != 0 || mfDfE[i].Point1Y != 0 ||
                            mfDfE[i].Point2Y != 0 || mfDfE[i].Point3Y != 0)
                        {
                            // The bounds follow only the first vertex of each triangle.
                            if (mfDfE[i].Point1X < xRange_toLeft)
                                xRange_toLeft = mfDfE[i].Point1X;
                            if (mfDfE[i].Point1Y < yRange_bottom)
                                yRange_bottom = mfDfE[i].Point1Y;
                            if (mfDfE[i].Point1X > xRange_toRight)
                                xRange_toRight = mfDfE[i].Point1X;
                            if (mfDfE[i].Point1Y > yRange_top)
                                yRange_top = mfDfE[i].Point1Y;
                        }
                    }
                }

                // Arrays für die XT-Daten
                var vbResdSAP = new OffsetArray<Ax4.ZRes>(
                            (int)Math.Round(xRange_toLeft / GS_K) - 5,
                            (int)Math.Round(xRange_toRight / GS_K) + 5,
                            (int)Math.Round(yRange_bottom / GS_K) - 5,
                            (int)Math.Round(yRange_top / GS_K) + 5);


                for (int i = vbResdSAP.GetLowerBound(0); i < vbResdSAP.GetLength(0); ++i)
                {
                    for (int j = vbResdSAP.GetLowerBound(1); j < vbResdSAP.GetLength(1); ++j)
                    {
                        var cell = vbResdSAP[i, j];
                        cell.Z = new int[1];
                        vbResdSAP[i, j] = cell;
                    }
                }

                // Einlesen der XT-STL.STL
                MW_DataGen.ReadSTL(FileName, out mfDfE, out mesh, false);

                for (int i = 1; i < mfDfE.Length; ++i)
                {
                    // The filter here differs from the bounds pass: only Point1X and Point2X are
                    // checked for nonzero.
                    if (mfDfE[i].Point1X != 0 || mfDfE[i].Point2X != 0)
                    {
                        if (mfDfE[i].Color != ParameterAddresses.DfEcode.SInBar) // nur eingebetteten DfE betrachten, keine Stahlteile
                        {
                            AddDfE(ref mfDfE[i], GS, PL, STL, ref vbResdSAP);
                        }
                    }
                }

                // Nach Import
                Carry = true;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
                Carry = false;
            }

            return Carry;
        }

        /// <summary>
        /// Eintrag der DfE in Punkten SAP und deren zugehörigen Dreiecke STL
        /// </summary>
        /// <param name="DfE">Injizierter DfE aus der STL.STL.</param>
        /// <param name="GS">Die gewünschte Rastergröße, damit die Mitte des DfE rausgefiltert wird.</param>
        /// <param name="PL">EIntrag der blauen Punkte in die PL-Punktlist, wenn der blaue Punkt noch nicht existiert.</param>
        /// <param name="STL">Eintrag des DfE in eine Dreieck-Liste.</param>
        /// <param name="ResG">Im Falle der vorhanden GePunkte ist der DfE welcher für das Raster gerechnet wurde.</param>
        private static void AddDfE(
              ref tdFe DfE,
              float GS,
              List<Ax4.PointInSpace> PL,
              List<tdFe> STL,
              ref OffsetArray<Ax4.ZRes> ResG)
        {
            int RX = (int)Math.Round((DfE.Point1X + DfE.Point2X + DfE.Point3X) / 3 / GS, 0);
            int RY = (int)Math.Round((DfE.Point1Y + DfE.Point2Y + DfE.Point3Y) / 3 / GS, 0);
            int RZ = (int)Math.Round((DfE.Point1Z + DfE.Point2Z + DfE.Point3Z) / 3 / GS, 0);

            if (Ax4.RPV(RX, RY, RZ, ref ResG))
            {
                return;
            }

            // Anpassung der Dreiecke auf freie Nummern
            PL.Add(new Ax4.PointInSpace { X = RX, Y = RY, Z = RZ, Status = (byte)DfE.Color });
            STL.Add(DfE);
        }

        /// <summary>
        /// Import von STL zur Darstellung und Analyse im Windows eigenen SB-Format.
        /// </summary>
        /// <param name="FileName">Dateiname des Datenimporst.</param>
        /// <param name="GD">Grid-Datenarray mit den DfE.</param>
        /// <param name="GridStep">Gridschrittweite.</param>
        /// <param name="BG">Bohrungsdefinition</param>
        /// <param name="D">Eingelesene DfE.</param>
        /// <returns>True wenn Import erfolgreich ist.</returns>
        private static bool ImportSTL(ref string FileName, ref OffsetArrayGV GD, float GridStep,
                                      ref DrillAx5.DrillSet BG, ref tdFe[] D)
        {
            float x_Min = 0, x_Max = 0, y_Min = 0, y_Max = 0, z_Min = 0, z_Max = 0;
            float R;
            float mR = 0;
            ColoredMeshf mesh;

            MW_DataGen.ReadSTL(FileName, out D, out mesh, false);

            // Achtung Anomalien auf der X-Achse
            for (int i = 1; i < D.Length; ++i)
            {
                // i == 1 seeds every bound with the first triangle. Only Point1 of each triangle
                // is used, and the Z bounds are gathered but not used for the grid.
                if (D[i].Point1X < x_Min || i == 1)
                {
                    x_Min = D[i].Point1X;
                }

                if (D[i].Point1Y < y_Min || i == 1)
                {
                    y_Min = D[i].Point1Y;
                }

                if (D[i].Point1Z < z_Min || i == 1)
                {
                    z_Min = D[i].Point1Z;
                }

                if (D[i].Point1X > x_Max || i == 1)
                {
                    x_Max = D[i].Point1X;
                }

                if (D[i].Point1Y > y_Max || i == 1)
                {
                    y_Max = D[i].Point1Y;
                }

                if (D[i].Point1Z > z_Max || i == 1)
                {
                    z_Max = D[i].Point1Z;
                }

                // Ermittlung Ausmass der Bohrung
                R = (float)(Math.Pow(Math.Pow(D[i].Point1X - BG.X, 2) + Math.Pow(D[i].Point1Y - BG.Y, 2), 0.5));
                if (R < mR || i == 1)
                {
                    mR = R;
                }
            }

            BG.R_Min = mR;

            // X,Y,Z Dimensionierung der Bohrung
            x_Min = (float)(x_Min - 3 * GridStep);
            x_Max = (float)(x_Max + 3 * GridStep);
            y_Min = (float)(y_Min - 3 * GridStep);
            y_Max = (float)(y_Max + 3 * GridStep);

            // Bestimmung des Rasters
            int Xmin = (int)Math.Round(x_Min / GridStep);
            int Xmax = (int)Math.Round(x_Max / GridStep);
            int Ymin = (int)Math.Round(y_Min / GridStep);
            int Ymax = (int)Math.Round(y_Max / GridStep);

            // Array Inizialisieren
            GD = new OffsetArrayGV(Xmin, Xmax, Ymin, Ymax);

            // Einlesen der Datenfelder
            for (int i = 1; i < D.Length; ++i)
            {
                // Each triangle is entered into the grid by Mill.SetDfeInGrid.
                Mill.SetDfeInGrid(ref D[i], ref GD, GridStep, 1, 0, false);
            }

            // Drehung der Untenseitige Indizes, damit sich ein Kugelemantel bildet
            int Xm = GD.GetLength(0);
            int Ym = GD.GetLength(1);
            Xmin = GD.GetLowerBound(0);

            for (; Xmin < Xm; ++Xmin)
            {
                Ymin = GD.GetLowerBound(1);
                for (; Ymin < Ym; ++Ymin)
                {
                    // Drehung der Werte neue Oberdeite Unenseite mit Z-Achsespiegelung
                    GD[Xmin, Ymin].Side[1].Z *= -1;
                }
            }

            return true;
        }
    }
}
