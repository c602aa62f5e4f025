/*
 * Builds coarse height meshes around a milled workpiece and writes them as STL files. GenWS
 * negates the opposing-side heights of the fine grid and burns bar meshes into it. Then, for each
 * mill side, it resamples the grid into a coarse ZMF grid, finds the border cells and stamps a
 * ball-shaped rounding envelope around them. It then clears or re-marks regions and meshes the
 * result through SaveSTL, AddDfE and ZRangeIO. When more than one antagonist path point exists, it
 * also writes two ribbon meshes that follow those points 4 above and 4 below the coarse heights.
 * GenerateGrindingArea separately tiles bar-free covered regions of the fine grid into one flat
 * mesh. Arrays built here leave index 0 unused, and their loops start at 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix;
using DentalCAM.Utils;
using DentalCAM.ViewModels;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Holds no state of its own; the fine grid, the coarse grid, the border list and the tool
    /// offset tables are handed between the helpers by ref.
    /// </summary>
    internal static class MW_DataGen_Wing
    {

        /// <summary>
        /// One coarse-grid cell. M is 0 when empty, 1 when sampled from a fine cell with a value,
        /// and 2 when added or re-marked by the ball stamping. Z holds one height per mill side.
        /// </summary>
        private class ZMF
        {
            public byte M { get; set; }
            public float[] Z { get; set; } = new float[2];
        }

        /// <summary>
        /// A coarse-grid cell on the edge of the M==1 region, with the height ZM at which the
        /// rounding ball is centred.
        /// </summary>
        private struct BorderPoint
        {
            public int X;
            public int Y;
            public float ZM;
        }
        /// <summary>
        /// Both mill-side passes rebuild ZM and RFwv from GD, so the antagonist section after the
        /// loop works on the coarse grid and factor left by the last (opposing) pass.
        /// </summary>
        public static
        void GenWS(ref Work W, ref OffsetArray<Mill.GridValue> GD, short NumBars, ref PathSets[] WVp, ref PathSets[] A5BG)
        {
            // Coarsening factor: how many fine cells make one ZM cell. It is set separately for
            // each mill side.
            short RFwv = 0;

            OffsetArray<ZMF> ZM = null;
            BorderPoint[] GP = null;

            // Radius of the rounding ball used around the border; it is picked per side below.
            float RzRounding;                                                            // abrunden des Materials
            tdFe dfE = new tdFe();
            ToolCalc.ToolAreaSet[] TA = null;
            float SBSides = 0;                     // seitliches Übermaß
            float SBPlan = 0;                     // Übermaß Senkrecht-Richtung

            // Active blank shape; only its MaterialIndex is used, to choose the clearing radius on
            // the operating side.
            Blank.Shape BS = Nesting.GetShapes()[(int)Nesting.GetBlank().ActiveShapeIndex];

            for (int I = GD.GetLowerBound(0); I < GD.GetLength(0); I++)
            {
                for (int J = GD.GetLowerBound(1); J < GD.GetLength(1); J++)
                {
                    // The negation runs once, before AddBars writes the bar triangles into GD, so
                    // bar heights are not negated.
                    GD[I, J].Side[(int)Mill.MillSide.Opposing].Z = GD[I, J].Side[(int)Mill.MillSide.Opposing].Z * -1;
                }
            }
            AddBars(ref GD, NumBars);

            for (byte MillSide = (byte)Mill.MillSide.Operating; MillSide <= (byte)Mill.MillSide.Opposing; MillSide++)
            {

                CalcMonitor.ShowGrid(ref GD, 0.0f, 10.0f);
                if (MillSide == (byte)Mill.MillSide.Operating)
                {
                    // With a fine step of 0.05, this gives 0.2/0.05 = RFwv 4, and the opposing
                    // side gets 0.1/0.05 = 2. The fine step must stay below 0.4 here, and below
                    // 0.2 there, for RFwv to be at least 1.
                    RFwv = (short)Math.Round(0.2f / MW_DataGen.GetMW_GS(null), 0);           // Genauigkeit der Regel-WSim
                    // Indication type 6 gives 4 and any other type gives 3. The two checks that
                    // follow override this, so OEM ID 29 yields 6 even for a grinding material.
                    if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 6)
                    {
                        //Beispiel IIS-Fall: Die "Höhe" des Steges unterschreitet im vorliegenden Fall einen Wert von 7 (=default). Deswegen wird der Wert 4 als minimaler Abstand von Steg zur WS eingestellt.
                        RzRounding = 4;
                    }
                    else
                    {
                        RzRounding = 3;
                    }

                    if(Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                    {
                        RzRounding = 5;
                    }

                    if (OEM.Instance.OEMID()== 29)
                    {
                        RzRounding = 6;
                    }

                }
                else
                {
                    RFwv = (short)Math.Round(0.1 / MW_DataGen.GetMW_GS(null), 0);
                    // On the opposing side, indication type 4 gives 7 and every other type gives
                    // 3. The grinding and OEM overrides below apply as on the operating side.
                    if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 0) //ZBA --> 0
                    {
                        RzRounding = 3;
                    }
                    else if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 4)
                    {
                        RzRounding = 7;
                    }
                    else
                    {
                        RzRounding = 3;
                    }

                    if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                    {
                        RzRounding = 5;
                    }

                    if (OEM.Instance.OEMID() == 29)
                    {
                        RzRounding = 6;
                    }
                }

                // The coarse bounds are the fine bounds divided by RFwv with integer division; for
                // example, fine 0..399 with RFwv 4 gives 0..99. Coarse cell (I,J) samples fine
                // cell (I*RFwv, J*RFwv).
                ZM = new OffsetArray<ZMF>(GD.GetLowerBound(0) / RFwv, GD.GetUpperBound(0) / RFwv, GD.GetLowerBound(1) / RFwv, GD.GetUpperBound(1) / RFwv);


                //Grid-Werte als ZD-Grid
                for (int I = ZM.GetLowerBound(0) + 2; I < ZM.GetLength(0) - 2; I++)
                {
                    for (int J = ZM.GetLowerBound(1) + 2; J < ZM.GetLength(1) - 2; J++)
                    {
                        // Only cells at least two in from each edge are sampled, so the outer ring
                        // stays unfilled. The operating-side fine height goes into Z[Opposing] and
                        // the opposing one into Z[Operating], so the entries are swapped relative
                        // to GD.
                        if (GD[I * RFwv, J * RFwv].Side[(int)Mill.MillSide.Operating].HasValue == 1)
                        {
                            ZM[I, J].M = 1;
                            ZM[I, J].Z[(int)Mill.MillSide.Opposing] = GD[I * RFwv, J * RFwv].Side[(int)Mill.MillSide.Operating].Z;
                            ZM[I, J].Z[(int)Mill.MillSide.Operating] = GD[I * RFwv, J * RFwv].Side[(int)Mill.MillSide.Opposing].Z;
                        }
                    }
                }

                //Ränder ermittlen
                byte B1, B2;
                float R1;
                // B1 selects how GenerateBoundaryPoints sets border heights. 0 means the midpoint
                // of each cell's two Z values; any other value means the fixed R1, which is minus
                // half the Imp_ZheightBLO0 parameter (for example, 20 gives -10).
                B1 = Material.MaterialPlanBlank(Nesting.GetMaterialID());
                R1 = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_ZheightBLO0)) / -2;
                // A special blank forces midpoint heights. Material 31 is checked afterwards and
                // forces the fixed height 0 instead.
                if (Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(), Convert.ToInt16(Nesting.GetBlankID()), ref SBSides, ref SBPlan) == 1)
                {
                    //Sonder-Rohlings-Material
                    B1 = 0;
                }

                if(Nesting.GetMaterialID() == 31)
                {
                    B1 = 1;
                    R1 = 0;
                }

                
                // GP is rebuilt on each pass from the ZM of that pass.
                GenerateBoundaryPoints(ref ZM, ref GP, B1, R1);
               

                if (MillSide == (byte)Mill.MillSide.Opposing)
                {
                    // On the opposing side only, cells within 0.3 of a border point are emptied
                    // first, so the stamp below refills them with envelope heights instead of
                    // keeping the sampled ones.
                    ExpandAreas(ref ZM, RFwv * MW_DataGen.GetMW_GS(null), ref GP, 0.3f);
                }

                // The stamp works in mm, so the coarse cell size passed in is RFwv times the fine
                // step.
                StampBoundaryPoints(ref ZM, (float)RFwv * MW_DataGen.GetMW_GS(null), ref GP, RzRounding);

                if (MillSide == (byte)Mill.MillSide.Operating)
                {
                    
                    // Cells around each tool path point are emptied with a radius of the shaft
                    // value minus 2.7 when IsRoughingToolSelected_2_5mm returns 1, and minus 2.4
                    // otherwise.
                    if (Material.IsRoughingToolSelected_2_5mm(W, BS.MaterialIndex) == 1)
                    {
                        ResetWV(ref WVp, FP.MWwvShaft(ref W) - 2.7f, RFwv, ref ZM);
                    }
                    else
                    {
                        ResetWV(ref WVp, FP.MWwvShaft(ref W) - 2.4f, RFwv, ref ZM);
                    }
                }
                else
                {
                    // On the opposing side the M==2 region is narrowed to 70 percent of the ball
                    // radius (RzRounding 5 gives 3.5), while the heights stamped with the full
                    // radius remain.
                    DeactivateRestPoints(ref ZM, (float)RFwv * MW_DataGen.GetMW_GS(null), ref GP, RzRounding * 0.7f);
                }
                

                // The mill-side byte also serves as SaveSTL's OnlyDefined flag. The operating pass
                // writes WSR0/WSR1 and the opposing pass writes WS0/WS1.
                if (MillSide == (byte)Mill.MillSide.Operating)
                {
                    SaveSTL(ref ZM, RFwv * MW_DataGen.GetMW_GS(null), "WSR", (byte)MillSide);
                }
                else
                {
                    SaveSTL(ref ZM, RFwv * MW_DataGen.GetMW_GS(null), "WS", (byte)MillSide);
                }
            }

            //========ANTAGONISTEN-WBG==================================
            if (A5BG.Length > 1)
            {

                // Index 0 of ADp and column 0 of Zd stay unused.
                dfE.NormalZ = 1;
                tdFe[] ADp = new tdFe[0 + 1];
                float[,] Zd = new float[1 + 1, 0 + 1];
                float offset;

                // Heights are taken as extremes over a disc of radius 0.6 on the coarse grid.
                ToolCalc.GetToolArea2D(0.6f, MW_DataGen.GetMW_GS(null) * RFwv, 1, ref TA);

                // Only every 2*RFwv-th path point is used; with RFwv 2 these are points 1, 5, 9.
                // Each used point's X and Y are converted in place to coarse cells, which the
                // caller's array keeps. The previous used point, already converted, is therefore
                // scaled back to mm for Point2 and Point3. A triangle is added from the second
                // used point on.
                for (int I = 1; I < A5BG.Length; I += 2 * RFwv)
                {
                    A5BG[I].X = A5BG[I].X / RFwv;
                    A5BG[I].Y = A5BG[I].Y / RFwv;
                    if (I > 1)
                    {
                        dfE.Point2X = A5BG[I - 2 * RFwv].X * MW_DataGen.GetMW_GS(null) * RFwv;
                        dfE.Point2Y = A5BG[I - 2 * RFwv].Y * MW_DataGen.GetMW_GS(null) * RFwv;
                        dfE.Point1X = A5BG[I].X * MW_DataGen.GetMW_GS(null) * RFwv;
                        dfE.Point1Y = A5BG[I].Y * MW_DataGen.GetMW_GS(null) * RFwv;
                        dfE.Point3X = A5BG[I - 2 * RFwv].X * MW_DataGen.GetMW_GS(null) * RFwv;
                        dfE.Point3Y = A5BG[I - 2 * RFwv].Y * MW_DataGen.GetMW_GS(null) * RFwv;
                        // ADp and Zd grow together by one column, so column k of Zd holds the
                        // heights for triangle k.
                        Array.Resize(ref ADp, ADp.Length + 1);
                        float[,] ZdNew = new float[1 + 1, ADp.Length];
                        for (int K = 0; K < Zd.GetLength(1) && K < ADp.Length; K++)
                        {
                            ZdNew[0, K] = Zd[0, K];
                            ZdNew[1, K] = Zd[1, K];
                        }
                        Zd = ZdNew;
                        // The new column receives the lowest Z[0] and the highest Z[1] around the
                        // current point.
                        GetZA5BG(A5BG[I].X, A5BG[I].Y, ref ZM, ref TA, ref Zd[0, Zd.GetLength(1) - 1], ref Zd[1, Zd.GetLength(1) - 1]);
                        ADp[ADp.Length - 1] = dfE;
                    }
                }
                // In the first ribbon, Point1 and Point2 sit 4 above the Z[0] minima of the
                // current and previous used points, and Point3 sits at the previous minimum
                // itself. The first triangle uses its own column for both. Example: minima 1.0
                // then 1.5 give triangle 2 the Z values 5.5, 5.0 and 1.0.
                offset = 4.0f;
                for (int I = 1; I < ADp.Length; I++)
                {
                    ADp[I].Point1Z = Zd[0, I] + offset;
                    if (I == 1)
                    {
                        ADp[I].Point2Z = Zd[0, I] + offset;
                    }
                    else
                    {
                        ADp[I].Point2Z = Zd[0, I - 1] + offset;
                    }
                    ADp[I].Point3Z = Zd[0, I == 1 ? I : I - 1];
                }
                MW_DataGen.SaveFieldInFile(ref ADp, MW_DataGen.GetInDir_MW() + "A5BG0.stl", false);
                // The second ribbon overwrites the same triangles with the Z[1] maxima, now 4
                // below, after the first file has been written.
                for (int I = 1; I < ADp.Length; I++)
                {
                    ADp[I].Point1Z = Zd[1, I] - offset;
                    if (I == 1)
                    {
                        ADp[I].Point2Z = Zd[1, I] - offset;
                    }
                    else
                    {
                        ADp[I].Point2Z = Zd[1, I - 1] - offset;
                    }
                    ADp[I].Point3Z = Zd[1, I == 1 ? I : I - 1];
                }
                MW_DataGen.SaveFieldInFile(ref ADp, MW_DataGen.GetInDir_MW() + "A5BG1.stl", false);

            }
        }

        /// <summary>
        /// Scans the fine grid in steps of 4 cells. Where all four diagonal neighbours two cells
        /// away have a side-0 value with NoBar set, a tile spanning one cell either side of the
        /// centre is added. All tiles are collected and written once to Webene.stl.
        /// </summary>
        public static void GenerateGrindingArea(ref OffsetArray<Mill.GridValue> GD)
        {
            tdFe[] TempAr = new tdFe[0 + 1];
            for (int I = GD.GetLowerBound(0) + 4; I < GD.GetLength(0) - 4; I += 4)
            {
                for (int J = GD.GetLowerBound(1) + 4; J < GD.GetLength(1) - 4; J += 4)
                {
                    if ((GD[I - 2, J - 2].Side[0].HasValue == 1) && (GD[I + 2, J - 2].Side[0].HasValue == 1) && (GD[I - 2, J + 2].Side[0].HasValue == 1) && (GD[I + 2, J + 2].Side[0].HasValue == 1) )
                    {
                        if ((GD[I - 2, J - 2].Side[0].NoBar == 1) && (GD[I + 2, J - 2].Side[0].NoBar == 1) && (GD[I - 2, J + 2].Side[0].NoBar == 1) && (GD[I + 2, J + 2].Side[0].NoBar == 1))
                        {
                            MW_DataGen.GenTile(ref TempAr, I - 1, J - 1, I + 1, J + 1, 0);
                        }
                    }
                }
            }
            MW_DataGen.SaveFieldInFile(ref TempAr, MW_DataGen.GetInDir_MW() + "Webene.stl", false);
        }

        /// <summary>
        /// Walks the disc offsets in TA from index 1. The first sample seeds Z0 and Z1; later
        /// samples lower Z0 to the smallest Z[0] and raise Z1 to the largest Z[1]. If TA has no
        /// entries beyond index 0, both outputs keep their incoming values.
        /// </summary>
        private static void GetZA5BG(int X, int Y, ref OffsetArray<ZMF> ZM, ref ToolCalc.ToolAreaSet[] TA, ref float Z0, ref float Z1)
        {
            byte I = 0;
            for (int J = 1; J < TA.Length; J++)
            {
                int tX = X + TA[J].dX;
                int tY = Y + TA[J].dY;
                if (I == 0)
                {
                    Z0 = ZM[tX, tY].Z[0];
                    Z1 = ZM[tX, tY].Z[1];
                    I = 1;
                }
                else
                {
                    if (Z0 > ZM[tX, tY].Z[0])
                    {
                        Z0 = ZM[tX, tY].Z[0];
                    }
                    if (Z1 < ZM[tX, tY].Z[1])
                    {
                        Z1 = ZM[tX, tY].Z[1];
                    }
                }
            }
        }

        /// <summary>
        /// Divides each path point's fine coordinates by GF, then empties (M=0) every on-grid
        /// coarse cell within Radius of it. Heights are left unchanged.
        /// </summary>
        private static void ResetWV(ref PathSets[] P, float Radius, short GF, ref OffsetArray<ZMF> ZM)
        {
            ToolCalc.ToolAreaSet[] TA = null;
            ToolCalc.GetToolArea2D(Radius, MW_DataGen.GetMW_GS(null) * GF, 1, ref TA);
            for (int I = 1; I < P.Length; I++)
            {
                for (int J = 1; J < TA.Length; J++)
                {
                    int X = P[I].X / GF + TA[J].dX;
                    int Y = P[I].Y / GF + TA[J].dY;
                    if (OnGrid(ref ZM, X, Y) == 1)
                    {
                        ZM[X, Y].M = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Empties every on-grid cell within radius R of each border point without changing
        /// heights. GP itself is not updated, so later steps still use the same border points.
        /// </summary>
        private static void ExpandAreas(ref OffsetArray<ZMF> ZM, float GS, ref BorderPoint[] GP, float R)
        {
            ToolCalc.ToolAreaSet[] TA = null;
            ToolCalc.GetToolArea2D(R, GS, 1, ref TA);
            for (int I = 1; I < GP.Length; I++)
            {
                for (int J = 1; J < TA.Length; J++)
                {
                    int X = GP[I].X + TA[J].dX;
                    int Y = GP[I].Y + TA[J].dY;
                    if (OnGrid(ref ZM, X, Y) == 1)
                    {
                        ZM[X, Y].M = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Centres a ball of diameter 2*RzRounding on each border point at height ZM. For every
        /// on-grid cell under it, Z[0] is lowered to ZM+dZ and Z[1] raised to ZM-dZ when that is
        /// tighter. Overlapping balls therefore keep the lowest Z[0] and the highest Z[1]; with ZM
        /// 0 and dZ 2, Z[0] ends at most 2 and Z[1] at least -2.
        /// </summary>
        private static void StampBoundaryPoints(ref OffsetArray<ZMF> ZM, float GS, ref BorderPoint[] GP, float RzRounding)
        {
            ToolCalc.ToolArea TA = new ToolCalc.ToolArea();
            
            Tool T = new Tool();

            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D, RzRounding * 2.0f);
            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.DShaft, RzRounding * 2.0f);
            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.lS, 100);
            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.Typ, Tool.Shapes.Ball);

            ToolCalc.GetToolArea3D(ref T, 0, GS, ref TA, 1, 0, 0);

            for (int I = 1; I < GP.Length; I++)
            {
                for (int J = 1; J < TA.RealTool.Length; J++)
                {
                    int X = GP[I].X + TA.RealTool[J].dX;
                    int Y = GP[I].Y + TA.RealTool[J].dY;
                    if (OnGrid(ref ZM, X, Y) == 1)
                    {
                        float ZMid = GP[I].ZM;
                        float dZ = TA.RealTool[J].dZ;
                        float Zd = ZMid + dZ;
                        // The M==0 test lets the first stamp on an empty cell overwrite both
                        // heights outright. It must run before M is set to 2 below, or the second
                        // height would be compared instead of replaced.
                        if (ZM[X, Y].Z[0] > Zd || ZM[X, Y].M == 0)
                        {
                            ZM[X, Y].Z[0] = Zd;
                        }
                        Zd = ZMid - dZ;
                        if (ZM[X, Y].Z[1] < Zd || ZM[X, Y].M == 0)
                        {
                            ZM[X, Y].Z[1] = Zd;
                        }
                        if (ZM[X, Y].M == 0)
                        {
                            ZM[X, Y].M = 2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First demotes every M==2 cell to 0, then marks as M==2 only those empty on-grid cells
        /// within the ball footprint around each border point. Heights are not touched and M==1
        /// cells keep their state. The tool setup matches StampBoundaryPoints, so the footprint has
        /// the same shape at the given radius.
        /// </summary>
        private static void DeactivateRestPoints(ref OffsetArray<ZMF> ZM, float GS, ref BorderPoint[] GP, float RzRounding)
        {
            ToolCalc.ToolArea TA = new ToolCalc.ToolArea();

            Tool T = new Tool();

            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D, RzRounding * 2.0f);
            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.DShaft, RzRounding * 2.0f);
            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.lS, 100);
            T.SetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.Typ, Tool.Shapes.Ball);

            ToolCalc.GetToolArea3D(ref T, 0, GS, ref TA, 1, 0, 0);

            for (int X = ZM.GetLowerBound(0); X < ZM.GetLength(0); X++)
            {
                for (int Y = ZM.GetLowerBound(1); Y < ZM.GetLength(1); Y++)
                {
                    if (ZM[X, Y].M == 2)
                    {
                        ZM[X, Y].M = 0;
                    }
                }
            }
            for (int I = 1; I < GP.Length; I++)
            {
                for (int J = 1; J < TA.RealTool.Length; J++)
                {
                    int X = GP[I].X + TA.RealTool[J].dX;
                    int Y = GP[I].Y + TA.RealTool[J].dY;
                    if (OnGrid(ref ZM, X, Y) == 1)
                    {
                        if (ZM[X, Y].M == 0)
                        {
                            ZM[X, Y].M = 2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces GP with the M==1 cells that have at least one on-grid 8-neighbour with M==0.
        /// The break lists each cell only once. Neighbours off the grid are skipped, so they alone
        /// never make a border point.
        /// </summary>
        private static void GenerateBoundaryPoints(ref OffsetArray<ZMF> ZM, ref BorderPoint[] GP, byte UseZminPoint, float ZminPoint)
        {
            GP = new BorderPoint[0 + 1];
            // The eight neighbour offsets, stored from index 1 like the tool tables.
            ToolCalc.ToolAreaSet[] TA = new ToolCalc.ToolAreaSet[8 + 1];
            TA[1].dX = -1;
            TA[1].dY = -1;
            TA[2].dX = -1;
            TA[2].dY = 0;
            TA[3].dX = -1;
            TA[3].dY = 1;
            TA[4].dX = 0;
            TA[4].dY = -1;
            TA[5].dX = 0;
            TA[5].dY = 1;
            TA[6].dX = 1;
            TA[6].dY = -1;
            TA[7].dX = 1;
            TA[7].dY = 0;
            TA[8].dX = 1;
            TA[8].dY = 1;
            for (int X = ZM.GetLowerBound(0); X < ZM.GetLength(0); X++)
            {
                for (int Y = ZM.GetLowerBound(1); Y < ZM.GetLength(1); Y++)
                {
                    
                    if (ZM[X, Y].M == 1)
                    {
                        for (short I = 1; I < TA.Length; I++)
                        {
                            if (OnGrid(ref ZM, X + TA[I].dX, Y + TA[I].dY) == 1)
                            {
                                if (ZM[X + TA[I].dX, Y + TA[I].dY].M == 0)
                                {
                                    Array.Resize(ref GP, GP.Length+1);
                                    GP[GP.Length - 1].X = X;
                                    GP[GP.Length - 1].Y = Y;
                                    if (UseZminPoint == 0)
                                    {
                                        GP[GP.Length - 1].ZM = (ZM[X, Y].Z[0] + ZM[X, Y].Z[1]) / 2.0f;
                                    } else
                                    {
                                        GP[GP.Length - 1].ZM = ZminPoint;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns 1 when ZM[X,Y] can be read and 0 when the access throws, for example outside the
        /// bounds. Each miss goes to the exception tracer, so probing many off-grid offsets logs
        /// one entry per miss.
        /// </summary>
        private static byte OnGrid(ref OffsetArray<ZMF> ZM, int X, int Y)
        {
            byte G = 0;
            try
            {
                var temp = ZM[X, Y].M;
                G = 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return G;
        }
        /// <summary>
        /// Splits each square (I,J)-(I+1,J+1) into two triangles along that diagonal. OnlyDefined 0
        /// meshes every square; any other value meshes only squares whose four corners are M==2.
        /// The two per-side lists are written to STLname+"0.stl" and STLname+"1.stl" in the MW
        /// input directory.
        /// </summary>
        private static void SaveSTL(ref OffsetArray<ZMF> ZM, float GS, string STLname, byte OnlyDefined)
        {
            int I, J;
            int IL = 0;
            string outputFile = MW_DataGen.GetInDir_MW() + STLname + "0.stl";
            string outputFilell = MW_DataGen.GetInDir_MW() + STLname + "1.stl";
            List<List<tdFe>> tempDfE = new List<List<tdFe>>();

            for (int i = 0; i < 2; i++)
            {
                tempDfE.Add(new List<tdFe>());
            }

            for (I = ZM.GetLowerBound(0); I < ZM.GetLength(0)-1; I++)
            {
                for (J = ZM.GetLowerBound(1); J < ZM.GetLength(1)-1; J++)
                {
                    if (OnlyDefined == 0)
                    {
                        AddDfE(I, J, I + 1, J + 1, I, J + 1, ref ZM, GS, tempDfE);
                        AddDfE(I, J, I + 1, J + 1, I + 1, J, ref ZM, GS, tempDfE);
                        IL += 2;
                        CalcMonitor.PrintPoint(1, I * 2, J * 2, 0, 0, 0, 2);
                    }
                    else if (ZM[I, J].M == 2 && ZM[I, J + 1].M == 2 && ZM[I + 1, J].M == 2 && ZM[I + 1, J + 1].M == 2)
                    {
                        
                        AddDfE(I, J, I + 1, J + 1, I, J + 1, ref ZM, GS, tempDfE);
                        AddDfE(I, J, I + 1, J + 1, I + 1, J, ref ZM, GS, tempDfE);
                        IL += 2;
                        CalcMonitor.PrintPoint(1, I * 2, J * 2, 255, 0, 255, 2);
                    }
                }
            }
            MW_DataGen.WriteSTL(outputFile, tempDfE[0].ToMesh());
            MW_DataGen.WriteSTL(outputFilell, tempDfE[1].ToMesh());
        }

        /// <summary>
        /// Scales the corner cells by GS into mm, and Color becomes 1 when any corner has M&gt;0.
        /// The triangle is offered twice: once with the Operating heights and normal +Z to the
        /// Operating list, and once with the Opposing heights and normal -Z to the Opposing list.
        /// Each copy is kept only if ZRangeIO accepts it.
        /// </summary>
        private static void AddDfE(int X1, int Y1, int X2, int Y2, int X3, int Y3, ref OffsetArray<ZMF> ZM, float GS, List<List<tdFe>> tempDfE)
        {
            var DfE = new tdFe();

            DfE.Color = 0;
            DfE.Point1X = ((float)X1) * GS;
            DfE.Point1Y = ((float)Y1) * GS;
            DfE.Point2X = ((float)X2) * GS;
            DfE.Point2Y = ((float)Y2) * GS;
            DfE.Point3X = ((float)X3) * GS;
            DfE.Point3Y = ((float)Y3) * GS;
            if (ZM[X1, Y1].M > 0)
            {
                DfE.Color = 1;
            }
            if (ZM[X2, Y2].M > 0)
            {
                DfE.Color = 1;
            }
            if (ZM[X3, Y3].M > 0)
            {
                DfE.Color = 1;
            }
            DfE.Point1Z = ZM[X1, Y1].Z[(int)Mill.MillSide.Operating];
            DfE.Point2Z = ZM[X2, Y2].Z[(int)Mill.MillSide.Operating];
            DfE.Point3Z = ZM[X3, Y3].Z[(int)Mill.MillSide.Operating];
            DfE.NormalZ = 1;
            if (ZRangeIO(ref DfE) == 1)
            {
                tempDfE[(int)Mill.MillSide.Operating].Add(DfE);
            }

            DfE.Point1Z = ZM[X1, Y1].Z[(int)Mill.MillSide.Opposing];
            DfE.Point2Z = ZM[X2, Y2].Z[(int)Mill.MillSide.Opposing];
            DfE.Point3Z = ZM[X3, Y3].Z[(int)Mill.MillSide.Opposing];
            DfE.NormalZ = -1;
            if (ZRangeIO(ref DfE) == 1)
            {
                tempDfE[(int)Mill.MillSide.Opposing].Add(DfE);
            }
        }

        /// <summary>
        /// Returns 0 when the Z span of the three corners exceeds 1.2, and 1 otherwise. Example:
        /// 0.1, 0.5 and 1.5 span 1.4, so that triangle is dropped; 0.1, 0.5 and 1.2 span 1.1, so it
        /// is kept.
        /// </summary>
        private static byte ZRangeIO(ref tdFe DfE)
        {
            byte F = 1;
            float Zmin = DfE.Point1Z;
            float Zmax = DfE.Point1Z;
            if (DfE.Point2Z < Zmin)
            {
                Zmin = DfE.Point2Z;
            }
            if (DfE.Point3Z < Zmin)
            {
                Zmin = DfE.Point3Z;
            }
            if (DfE.Point2Z > Zmax)
            {
                Zmax = DfE.Point2Z;
            }
            if (DfE.Point3Z > Zmax)
            {
                Zmax = DfE.Point3Z;
            }
            if (Zmax - Zmin > 1.2)
            {
                F = 0;
            }
            return F;
        }
        //Stege
        private static void AddBars(ref OffsetArray<Mill.GridValue> GD, short NumBars)
        {
            // Reads Steg1.stl through Steg{NumBars}.stl from the MW input directory and writes
            // each triangle, from index 1, into GD at the fine step. NumBars 0 or less reads
            // nothing.
            tdFe[] TempAr = null; 
            MeldeRix.ColoredMeshf Mesh;

            float RF = MW_DataGen.GetMW_GS(null);

            for (short Rod = 1; Rod <= NumBars; Rod++)
            {
                MW_DataGen.ReadSTL(MW_DataGen.GetInDir_MW() + "Steg" + Rod.ToString() + ".stl", 
                    out TempAr , out Mesh ,false);
                for (int I = 1; I < TempAr.Length; I++)
                {
                    Mill.SetDfeInGrid(ref TempAr[I], ref GD, RF);
                }
            }
            
        }
    }
}
