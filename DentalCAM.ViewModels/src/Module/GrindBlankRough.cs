/*
 * Generates the rough grinding toolpath around a grind bar and writes it to a StreamWriter as
 * lines of "X Y 0", one block per run between START_C and END_C markers. The WV.stl points are
 * stamped into a grid of GS-sized cells, and GetLimitRuns measures the marked region from that
 * grid. GenGrindPathRawRough then sets a start point and a target for each run on the grind bar's
 * side, and GenRoughPath turns each run into a zigzag whose far ends ReCheckLimits trims to the
 * marked cells. When mGS.GrindedSide is 0, the cells the tool centre visits are collected in PA,
 * and ReDesignWV uses them to build and save WVRoughE.stl. The grid, the P array and PA are passed
 * by reference through all of these, so the grid must be stamped and measured before any run is
 * generated.
 */
using System;
using System.IO;
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Mill;
using static DentalCAM.ViewModels.Module.FBC;
using static DentalCAM.ViewModels.Module.MW_DataGen;
namespace DentalCAM.ViewModels.Module
{
    public static class GrindBlankRough
    {
        /// <summary>
        /// The side code opR, read from the grind bar node, picks one of four branches (N, E, S,
        /// W). Each branch sets up its own grid window and then loops over CountRun runs.
        /// Coordinates are in blank units and become cell indices when divided by GS and rounded.
        /// </summary>
        public static void GenGrindPathRawRough(StreamWriter writer, ref Work W, ref FB fB, ref Tool Tool)
        {
            // Run counter. It is also passed to GenRoughPath as the run number, which that method
            // prints in the START_C and END_C lines and compares with CountRun.
            short i = 0;
            // Only P[1] (the run's start edge) and P[2] (its target and far limit) are used.
            // GenRoughPath changes both in place, so every run branch below sets all four
            // coordinates again before its call.
            P3D[] P = new P3D[3];
            //
            float XG = 0;
            float YG = 0;
            float yg = 0;
            float XUShape = 0;
            float YUShape = 0;
            float BUShape = 0;
            float BGrindBar = 0;
            float HGrindBar = 0;
            P3D[] Pwv = null;
            // Cell grid indexed by rounded coordinate / GS, with bounds chosen per side. A
            // Side[0].Marker of 1 marks a cell covered by the stamped WV points.
            OffsetArray<GridValue> GridData = null;
            float XGrid1 = 0;
            float XGrid2 = 0;
            float YGrid1 = 0;
            float YGrid2 = 0;
            // Set by GetLimitRuns. On N and S, XGR1 and XGR2 hold Y coordinates and YGR12 holds an
            // X coordinate; on E and W the axes are the other way round.
            float XGR1 = 0;
            float XGR2 = 0;
            float YGR12 = 0;
            //
            float Route = 0;
            // Zero for runs 1 and 2 and RFReduce for runs 3 and 4. It is passed to GenRoughPath as
            // RedRoute, so only runs with a nonzero value get the reduced step-over near their
            // stop position.
            float SekRed = 0;
            //
            byte opR = 0;
            float[] ROI = null;
            // Number of runs per side. A value of 4 picks the four-run layout in each branch, and
            // GenRoughPath compares Run with it to treat the last run and runs 1 and 2
            // differently.
            short CountRun = 4;
            // Starts with one slot that is never read, because AddPA appends after it and
            // ReDesignWV loops from index 1. It gathers visited cells from all runs of this call.
            ApproximationPoint[] PA = new ApproximationPoint[+1];

            // Tool diameter; half of it is the tool radius used in every start offset below.
            float DTool = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
            float Offset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset));
            // Nominal spacing between neighbouring passes. GenRoughPath gets a copy and may shrink
            // it, so a reduction never carries into the next run.
            float StepOver = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            // Tool radius plus the extra 0.4 offset. It is passed as GenRoughPath's last argument,
            // where it is the distance from the stop position at which the step-over is halved a
            // second time; for example, DTool 1.0 gives 0.9.
            float RFAdditional = (float)(DTool / 2 + AdditionalWidthY);

            Material.GetGrindBarGeo(ref BGrindBar, ref HGrindBar, ref W);
            // Bar width has a floor of 3.2. A narrower value is raised to 3.2, which also widens
            // RFReduce and the block that ReDesignWV marks.
            if (BGrindBar < 3.2) BGrindBar = 3.2f;

            // Returns the grind bar position and opR, the blank side it sits on. opR is compared
            // with eSide values and is also used as an index into ROI.
            W.GetGrindBarNode(ref XG, ref YG, ref yg, ref opR);
            Material.CheckGrindBarPos(ref YG, opR);
            // Returns the U-shape centre (XUShape, YUShape) and its width BUShape; XG and YG are
            // passed by reference as well.
            Material.GetUShapeGeo(ref W, Convert.ToInt16(Nesting.GetBlankID()), ref XG, ref YG, ref XUShape, ref YUShape, ref BUShape);

            // Points stamped into the grid here and again, with a wider radius, in ReDesignWV;
            // every loop over them starts at index 1.
            GetPath(ref Pwv, "WV.stl");

            // ROI holds the W.stl extents indexed by side value. The entry for opR then replaces
            // the grind bar coordinate across that side: YG for N and S, XG for E and W.
            GetSTLExtension(GetInDir_MW() + "W.stl", out ROI);
            if (opR == (int)eSide.N || opR == (int)eSide.S) YG = ROI[opR];
            else XG = ROI[opR];

            // Passed as GenRoughPath's StepOverRed: the step-over a run switches to once it comes
            // within RedRoute of its stop position.
            float XDeliver = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            // Half the bar width plus the tool radius plus 0.1. For example, BGrindBar 3.2 and
            // DTool 1.0 give 1.6 + 0.5 + 0.1 = 2.2.
            float RFReduce = (float)(BGrindBar / 2 + DTool / 2 + 0.1);

            // North: passes step along X, and each pass runs in Y between a start edge and a limit
            // taken from the grid.
            if (opR == (int)eSide.N)
            {
                // The Y window runs from 0.3 below the U-shape centre to a tool radius plus 0.4
                // beyond the grind bar; the X window covers the U-shape width.
                YGrid1 = (float)(YUShape - AdditionalWidthX);
                YGrid2 = (float)(YG + DTool / 2 + AdditionalWidthY);
                XGrid1 = XUShape - BUShape / 2;
                XGrid2 = XUShape + BUShape / 2;
                // Each bound gets a 3-unit margin before it is turned into a cell index. For
                // example, XGrid1 = 10.0 gives a lower X index of round(7.0 / 0.05) = 140.
                GridData = new OffsetArray<GridValue>((int)Math.Round((XGrid1 - 3) / GS), (int)Math.Round((XGrid2 + 3) / GS),
                    (int)Math.Round((YGrid1 - 3) / GS), (int)Math.Round((YGrid2 + 3) / GS));
                // Must come before GetLimitRuns, which reads the markers this call sets.
                StampWV(ref Pwv, ref GridData, DTool, Offset);
                GetLimitRuns(ref GridData, opR, ref XGR1, ref XGR2, ref YGR12);

                for (i = 1; i <= CountRun; i++)
                {
                    SekRed = 0;
                    if (CountRun == 4)
                    {
                        if (i == 1)
                        {
                            // Run 1 starts a tool radius plus 0.4 to the right of the U-shape and
                            // a tool radius below its centre, then steps in X toward YGR12. For
                            // example, XUShape 20, BUShape 10 and DTool 1 give P[1].X = 25.9; with
                            // YGR12 = 18, Route is -7.9, so the passes step toward smaller X.
                            P[1].X = (float)(XUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[1].Y = YUShape - DTool / 2;
                            P[2].X = YGR12; P[2].Y = XGR2;
                            Route = P[2].X - P[1].X;
                        }
                        else if (i == 2)
                        {
                            // Run 2 mirrors run 1 on the left of the U-shape and takes its first
                            // limit from the leftmost marked column.
                            P[1].X = (float)(XUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[1].Y = YUShape - DTool / 2;
                            P[2].X = YGR12; P[2].Y = XGR1;
                            Route = P[2].X - P[1].X;
                        }
                        else if (i == 3)
                        {
                            // Run 3 starts at the far window edge YGrid2 on the left and steps
                            // toward the grind bar coordinate XG, which is its stop position.
                            // Setting SekRed turns on the step reduction near XG.
                            P[1].X = (float)(XUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[1].Y = YGrid2;
                            P[2].X = XG;
                            P[2].Y = XGR1;
                            Route = P[2].X - P[1].X;
                            SekRed = RFReduce;
                        }
                        else
                        {
                            // Run 4 mirrors run 3 from the right side, using the rightmost marked
                            // column.
                            P[1].X = (float)(XUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[1].Y = YGrid2;
                            P[2].X = XG;
                            P[2].Y = XGR2;
                            Route = P[2].X - P[1].X;
                            SekRed = RFReduce;
                        }
                    }
                    else
                    {
                        if (i == 1)
                        {
                            P[1].X = (float)(XG - (BGrindBar + DTool) / 2 - AdditionalWidthY / 2);
                            P[1].Y = YGrid2;
                            P[2].X = XG;
                            P[2].Y = XGR2;
                            Route = P[2].X - P[1].X;
                            SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = (float)(XG + (BGrindBar + DTool) / 2 + AdditionalWidthY / 2);
                            P[1].Y = YGrid2;
                            P[2].X = XG;
                            P[2].Y = XGR1;
                            Route = P[2].X - P[1].X;
                            SekRed = RFReduce;
                        }
                    }
                    // The stop position P[2].X is read before the call, because GenRoughPath
                    // overwrites p[2].X with p[1].X at once.
                    GenRoughPath(writer, opR, i, StepOver, ref GridData, ref P, Route, CountRun, ref PA, XDeliver, SekRed, P[2].X, ref RFAdditional);
                }
            }
            else if (opR == (int)eSide.E)
            {
                // East: the X window runs from 0.3 before the U-shape centre to a tool radius plus
                // 0.4 past the grind bar, and the Y window covers the U-shape width; passes step
                // along Y.
                XGrid2 = (float)(XG + DTool / 2 + AdditionalWidthY);
                XGrid1 = (float)(XUShape - AdditionalWidthX);
                YGrid1 = YUShape - BUShape / 2;
                YGrid2 = YUShape + BUShape / 2;
                GridData = new OffsetArray<GridValue>((int)Math.Round((XGrid1 - 3) / GS), (int)Math.Round((XGrid2 + 3) / GS),
                    (int)Math.Round((YGrid1 - 3) / GS), (int)Math.Round((YGrid2 + 3) / GS));
                StampWV(ref Pwv, ref GridData, DTool, Offset);
                GetLimitRuns(ref GridData, opR, ref XGR1, ref XGR2, ref YGR12);

                for (i = 1; i <= CountRun; i++)
                {
                    SekRed = 0;
                    if (CountRun == 4)
                    {
                        if (i == 1)
                        {
                            // Runs 1 and 2 start a tool radius plus 0.3 before the U-shape centre
                            // in X, above and below the U-shape, and step in Y toward YGR12.
                            P[1].X = (float)(XUShape - DTool / 2 - AdditionalWidthX); P[1].Y = (float)(YUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[2].X = XGR2; P[2].Y = YGR12;
                            Route = P[2].Y - P[1].Y;
                        }
                        else if (i == 2)
                        {
                            P[1].X = (float)(XUShape - DTool / 2 - AdditionalWidthX); P[1].Y = (float)(YUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[2].X = XGR1; P[2].Y = YGR12;
                            Route = P[2].Y - P[1].Y;
                        }
                        else if (i == 3)
                        {
                            // Runs 3 and 4 start at the far edge XGrid2 and step in Y toward the
                            // grind bar's YG, with the step reduction turned on.
                            P[1].X = XGrid2; P[1].Y = (float)(YUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[2].X = XGR1; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = XGrid2; P[1].Y = (float)(YUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[2].X = XGR2; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                    }
                    else
                    {
                        if (i == 1)
                        {
                            P[1].X = XGrid2; P[1].Y = (float)(YG - (BGrindBar + DTool) / 2 - AdditionalWidthY / 2);
                            P[2].X = XGR2; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = XGrid2; P[1].Y = (float)(YG + (BGrindBar + DTool) / 2 + AdditionalWidthY / 2);
                            P[2].X = XGR2; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                    }
                    // East runs travel in Y, so P[2].Y is the stop position.
                    GenRoughPath(writer, opR, i, StepOver, ref GridData, ref P, Route, CountRun, ref PA, XDeliver, SekRed, P[2].Y, ref RFAdditional);
                }
            }
            else if (opR == (int)eSide.S)
            {
                // South mirrors North: the window reaches a tool radius plus 0.4 below the grind
                // bar, and runs 3 and 4 start from YGrid1, the low Y edge.
                YGrid2 = (float)(YUShape + AdditionalWidthX);
                YGrid1 = (float)(YG - DTool / 2 - AdditionalWidthY);
                XGrid1 = XUShape - BUShape / 2;
                XGrid2 = XUShape + BUShape / 2;
                GridData = new OffsetArray<GridValue>((int)Math.Round((XGrid1 - 3) / GS), (int)Math.Round((XGrid2 + 3) / GS), (int)Math.Round((YGrid1 - 3) / GS), (int)Math.Round((YGrid2 + 3) / GS));
                StampWV(ref Pwv, ref GridData, DTool, Offset);
                GetLimitRuns(ref GridData, opR, ref XGR1, ref XGR2, ref YGR12);

                for (i = 1; i <= CountRun; i++)
                {
                    SekRed = 0;
                    if (CountRun == 4)
                    {
                        if (i == 1)
                        {
                            P[1].X = (float)(XUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            // The start edge lies a tool radius above the U-shape centre here,
                            // where North uses a tool radius below it.
                            P[1].Y = YUShape + DTool / 2;
                            P[2].X = YGR12; P[2].Y = XGR2;
                            Route = P[2].X - P[1].X;
                        }
                        else if (i == 2)
                        {
                            P[1].X = (float)(XUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[1].Y = YUShape + DTool / 2;
                            P[2].X = YGR12; P[2].Y = XGR1;
                            Route = P[2].X - P[1].X;
                        }
                        else if (i == 3)
                        {
                            // Run 3 starts at YGrid1 on the left and stops at XG.
                            P[1].X = (float)(XUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[1].Y = YGrid1;
                            P[2].X = XG; P[2].Y = XGR1;
                            Route = P[2].X - P[1].X; SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = (float)(XUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[1].Y = YGrid1;
                            P[2].X = XG; P[2].Y = XGR2;
                            Route = P[2].X - P[1].X; SekRed = RFReduce;
                        }
                    }
                    else
                    {
                        if (i == 1)
                        {
                            P[1].X = XG - (BGrindBar + DTool) / 2 - 0.2f;
                            P[1].Y = YGrid1;
                            P[2].X = XG; P[2].Y = XGR2;
                            Route = P[2].X - P[1].X; SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = XG + (BGrindBar + DTool) / 2 + 0.2f;
                            P[1].Y = YGrid1;
                            P[2].X = XG; P[2].Y = XGR1;
                            Route = P[2].X - P[1].X;
                            SekRed = RFReduce;
                        }
                    }
                    GenRoughPath(writer, opR, i, StepOver, ref GridData, ref P, Route, CountRun, ref PA, XDeliver, SekRed, P[2].X, ref RFAdditional);
                }
            }
            else if (opR == (int)eSide.W)
            {
                // West mirrors East: the window starts a tool radius plus 0.4 before the grind bar
                // in X and ends 0.3 past the U-shape centre.
                XGrid1 = (float)(XG - DTool / 2 - AdditionalWidthY); XGrid2 = (float)(XUShape + AdditionalWidthX);
                YGrid1 = YUShape - BUShape / 2; YGrid2 = YUShape + BUShape / 2;
                GridData = new OffsetArray<GridValue>((int)Math.Round((XGrid1 - 3) / GS), (int)Math.Round((XGrid2 + 3) / GS), (int)Math.Round((YGrid1 - 3) / GS), (int)Math.Round((YGrid2 + 3) / GS));
                StampWV(ref Pwv, ref GridData, DTool, Offset);
                GetLimitRuns(ref GridData, opR, ref XGR1, ref XGR2, ref YGR12);

                for (i = 1; i <= CountRun; i++)
                {
                    SekRed = 0;
                    if (CountRun == 4)
                    {
                        if (i == 1)
                        {
                            // Runs 1 and 2 start a tool radius plus 0.3 past the U-shape centre in
                            // X, where East starts before it.
                            P[1].X = (float)(XUShape + DTool / 2 + AdditionalWidthX);
                            P[1].Y = (float)(YUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[2].X = XGR2; P[2].Y = YGR12;
                            Route = P[2].Y - P[1].Y;
                        }
                        else if (i == 2)
                        {
                            P[1].X = (float)(XUShape + DTool / 2 + AdditionalWidthX);
                            P[1].Y = (float)(YUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY); P[2].X = XGR1; P[2].Y = YGR12;
                            Route = P[2].Y - P[1].Y;
                        }
                        else if (i == 3)
                        {
                            // Runs 3 and 4 start at the low X edge XGrid1 and step toward YG.
                            P[1].X = XGrid1;
                            P[1].Y = (float)(YUShape - BUShape / 2 - DTool / 2 - AdditionalWidthY);
                            P[2].X = XGR1; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = XGrid1;
                            P[1].Y = (float)(YUShape + BUShape / 2 + DTool / 2 + AdditionalWidthY);
                            P[2].X = XGR2; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                    }
                    else
                    {
                        if (i == 1)
                        {
                            P[1].X = XGrid1;
                            P[1].Y = YG - (BGrindBar + DTool) / 2 - 0.2f;
                            P[2].X = XGR2; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                        else
                        {
                            P[1].X = XGrid1;
                            P[1].Y = YG + (BGrindBar + DTool) / 2 + 0.2f;
                            P[2].X = XGR2; P[2].Y = YG;
                            Route = P[2].Y - P[1].Y;
                            SekRed = RFReduce;
                        }
                    }
                    GenRoughPath(writer, opR, i, StepOver, ref GridData, ref P, Route, CountRun, ref PA, XDeliver, SekRed, P[2].Y, ref RFAdditional);
                }
            }
            // PA is filled only when GrindedSide is 0, so only then is the grid rebuilt. The bar
            // position and width go in as cell counts; for example, XG 12.3 becomes cell 246.
            if (mGS.GrindedSide == 0)
            {
                ReDesignWV(ref GridData, ref PA, ref Pwv, DTool, ref opR, (int)Math.Round(XG / GS), (int)Math.Round(YG / GS), (int)Math.Round(BGrindBar / GS));
            }
        }
        /// <summary>
        /// Rebuilds the grid after the rough runs. Cells near WV points are marked, cells the
        /// recorded tool centres swept are cleared, a block around the grind bar is marked, and on
        /// E or W all columns beyond the WV.stl extent are cleared. D is the side code, X1 and Y1
        /// the bar's cell position, and BGrindBar the bar width in cells.
        /// </summary>
        private static void ReDesignWV(ref OffsetArray<GridValue> GD, ref ApproximationPoint[] PA, ref P3D[] Pwv, float DTool, ref byte D, int X1, int Y1, int BGrindBar)
        {
            ToolCalc.ToolAreaSet[] ToolArea = null;
            int X, Y;
            PathSets[] MPS = null;
            tdFe[] Field = null;
            float[] WV = null;
            // Margin added beyond the WV.stl extent on E and W: 0.5 units, or 10 cells.
            float XMR = 0.5f;
            // Half the bar width in cells plus 4. For example, a bar width of 3.2 arrives as 64
            // cells, which gives 36.
            int X5 = (int)Math.Round(BGrindBar / 2d + 4d);
            GetSTLExtension(GetInDir_MW() + "WV.stl", out WV);

            // Marks cells within 0.75 DTool of each WV point. This radius is wider than the
            // clearing pass below, so a ring that no tool centre came near stays marked. SetMarker
            // skips cells on or past the grid edge.
            ToolCalc.GetToolArea2D(1.5f * DTool / 2, (float)GS, 1, ref ToolArea);

            for (int i = 1; i < Pwv.Length; i++)
            {
                X = (int)Math.Round((Pwv[i].X) / GS);
                Y = (int)Math.Round((Pwv[i].Y) / GS);
                for (int j = 1; j < ToolArea.Length; j++)
                    SetMarker(ref GD, X + ToolArea[j].dX, Y + ToolArea[j].dY, (byte)1);
            }
            // Clears cells within one tool radius of each recorded tool centre. This runs after
            // the marking pass, so clearing wins wherever the two overlap.
            ToolCalc.GetToolArea2D(DTool / 2, (float)GS, 1, ref ToolArea);
            for (int i = 1; i < PA.Length; i++)
            {
                X = PA[i].X;
                Y = PA[i].Y;
                for (int j = 1; j < ToolArea.Length; j++)
                    SetMarker(ref GD, X + ToolArea[j].dX, Y + ToolArea[j].dY, (byte)0);
            }

            // Marks a block 20 cells (1.0 unit) either side of X1 and X5 cells either side of Y1,
            // written straight into GD.
            X = (int)Math.Round(X1 - 20.0);
            for (; X <= Math.Round(X1 + 20.0); X++)
                for (Y = Y1 - X5; Y <= Y1 + X5; Y++)
                    GD[X, Y].Side[0].Marker = 1;

            // On W, clears every column from the grid's lower bound up to the cell of WV's west
            // extent minus 0.5. On E, it clears from index GetLength(0) - 1 down to the cell of
            // the east extent plus 0.5. N and S get no clearing here.
            if (D == (int)eSide.W)
            {
                for (X = GD.GetLowerBound(0); X <= Math.Round((double)((WV[(int)eSide.W] - XMR) / GS)); X++)
                    for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                        GD[X, Y].Side[0].Marker = 0;
            }
            else if (D == (int)eSide.E)
            {
                for (X = GD.GetLength(0) - 1; X >= Math.Round((double)((WV[(int)eSide.E] + XMR) / GS)); X--)
                    for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                        GD[X, Y].Side[0].Marker = 0;
            }
            // FBC.CPA fills MPS from the edited marker grid, GenWV builds a field from MPS at the
            // nesting height, and the field is saved as WVRoughE.stl in the GetInDir_MW directory.
            FBC.CPA(ref GD, 0, ref MPS, 0, 0, 0, 0);
            MW_DataGen.GenWV(ref MPS, Nesting.GetHeight(), ref Field, 0, MW_DataGen.GetMW_GS(null));
            MW_DataGen.SaveFieldInFile(ref Field, MW_DataGen.GetInDir_MW() + "WVRoughE.stl", false);
        }

        /// <summary>
        /// Sets one cell's marker but returns early for the lowest index and for index GetLength -
        /// 1 in either direction, so those edge cells and anything beyond them keep their state.
        /// </summary>
        private static void SetMarker(ref OffsetArray<GridValue> GD, int X, int Y, byte State)
        {
            if (X <= GD.GetLowerBound(0)) return;
            if (X >= GD.GetLength(0) - 1) return;
            if (Y <= GD.GetLowerBound(1)) return;
            if (Y >= GD.GetLength(1) - 1) return;
            GD[X, Y].Side[0].Marker = State;
        }

        /// <summary>
        /// Writes one run as a zigzag between p[1] (the start edge) and p[2] (the limit): each turn
        /// writes a pass end, then the same point moved one step-over along the travel axis. The
        /// travel axis is X for N and S and Y for E and W, and the run ends once p[1] is within one
        /// step-over of StopMass. StepOverRed is the reduced step, RedRoute is the distance where
        /// it takes over (0 turns it off), and SekRed is where the step is halved again.
        /// </summary>
        private static void GenRoughPath(StreamWriter writer, byte D, short Run, float StepOver, ref OffsetArray<GridValue> GD, ref P3D[] p, float Route, short CountRun, ref ApproximationPoint[] PA, float StepOverRed, float RedRoute, float StopMass, ref float SekRed)
        {
            // Truncated pass count, used only to size the slope t1; for example, Route -7.9 with
            // StepOver 0.5 gives 15.
            short CountStep = (short)Math.Abs(Route / StepOver);
            byte n;
            short direct;
            // A negative Route makes the passes move toward smaller coordinates.
            if (Route < 0) direct = -1;
            else direct = 1;
            float t1, t2, t3;
            short nn, nn1;
            byte limit_SL;
            float YOffset = 0;
            // With GrindedSide 2, ReCheckLimits moves the run 3 and 4 limits 0.15 back from the
            // marked cells.
            if (mGS.GrindedSide == 2) YOffset = 0.15f;
            // For ceramic on sides 0 and 1, every run but the last gets StepOverRed equal to
            // StepOver. The StepOver != StepOverRed test then stays false, limit_SL stays 0, and
            // neither reduction fires.
            if (mGS.GrindedSide < 2 && Run != CountRun)
                if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Ceramic) StepOverRed = StepOver;
            // Runs 3 and 4 start with the start edge moved 0.4 outward, and each return to p[1]
            // pulls it back by t1. Over about CountStep / 2 returns, the edge slopes back to its
            // first position; for example, CountStep 20 gives t1 = 0.4 / 10 = 0.04.
            if (Run > 2)
            {
                t1 = (float)(AdditionalWidthY / (CountStep / 2d));
                switch (D)
                {
                    case (int)eSide.N: p[1].Y = (float)(p[1].Y + AdditionalWidthY); break;
                    case (int)eSide.E: p[1].X = (float)(p[1].X + AdditionalWidthY); break;
                    case (int)eSide.S: p[1].Y = (float)(p[1].Y - AdditionalWidthY); break;
                    case (int)eSide.W: p[1].X = (float)(p[1].X - AdditionalWidthY); break;
                }
            }
            else t1 = 0;

            writer.WriteLine("START_C" + Run);
            // Runs 3 and 4 write their first point at the limit p[2]; runs 1 and 2 start at the
            // start edge p[1].
            if (Run > 2) n = 2;
            else n = 1;
            limit_SL = 0;

            if (D == (int)eSide.N)
            {
                // p[2] shares p[1]'s X, so each pass is a straight line in Y.
                p[2].X = p[1].X;
                writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                t2 = p[n].X;
                while (true)
                {
                    // n alternates: after a point at p[2] the next goes to the start edge, which
                    // moves by t1, and after p[1] the next goes to the limit.
                    if (n != 1) { n = 1; p[1].Y = p[1].Y - t1; }
                    else
                    {
                        // Before the tool goes to p[2], its Y is refined from the marked cells in
                        // this column, and t3 keeps the old limit so the change can be traced.
                        n = 2; t3 = p[2].Y;
                        ReCheckLimits(Run, D, ref GD, p[2].X, ref p[2].Y, CountRun, YOffset);
                        if (mGS.GrindedSide == 0)
                        {
                            // Records the end cell and cells about every 0.5 units from the old
                            // limit t3 to the new one at X t2, the position saved before the last
                            // step. For example, a limit moving from 12.0 to 13.2 gives nn =
                            // round(2.4) = 2, with points at 12.6 and 13.2.
                            AddPA(ref PA, (int)Math.Round(p[2].X / GS), (int)Math.Round(p[2].Y / GS));
                            nn = (short)Math.Round(Math.Abs(t3 - p[2].Y) / 0.5);
                            if (nn > 0)
                            {
                                nn1 = 1;
                                for (; nn1 <= nn; nn1++)
                                    AddPA(ref PA, (int)Math.Round(t2 / GS), (int)Math.Round((t3 + (p[2].Y - t3) * nn1 / nn) / GS));
                            }
                        }
                    }

                    // Writes the point chosen above: either the moved start edge or the refined
                    // limit.
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                    // The stop test uses the current, possibly reduced step-over, so a reduced run
                    // ends closer to StopMass.
                    if (Math.Abs(p[1].X - StopMass) < StepOver) break;
                    //
                    if (RedRoute > 0 && StepOver != StepOverRed && limit_SL == 0 && Math.Abs(p[1].X - StopMass) < RedRoute)
                    {
                        // First reduction, once p[1] is within RedRoute of StopMass. Composite
                        // material ends the run here; otherwise t1 is scaled with the step to keep
                        // the slope per unit of travel, so going from 0.5 to 0.2 turns t1 0.04
                        // into 0.016.
                        if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Composite) break;
                        t1 = t1 * StepOverRed / StepOver; StepOver = StepOverRed; limit_SL = 1;
                    }
                    if (RedRoute > 0 && limit_SL == 1 && Math.Abs(p[1].X - StopMass) < SekRed)
                    {
                        // Second reduction, within SekRed of StopMass: the step and t1 are halved
                        // once, and limit_SL 2 stops any further change. Both reductions can fire
                        // in the same turn.
                        StepOver = StepOver / 2;
                        t1 = t1 / 2;
                        limit_SL = 2;
                    }
                    //

                    t2 = p[n].X; p[1].X = p[1].X + direct * StepOver; p[2].X = p[1].X;
                    // Writes the sideways step, the same side point moved along X; the next turn
                    // then crosses to the other side.
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                }
            }
            else if (D == (int)eSide.E)
            {
                // East swaps the axes: passes run in X at a fixed Y and step along Y. Here t3
                // holds the pass Y and t2 the previous X limit.
                p[2].Y = p[1].Y;
                writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                t3 = p[n].Y;
                while (true)
                {
                    if (n != 1) { n = 1; p[1].X = p[1].X - t1; }
                    else
                    {
                        n = 2; t2 = p[2].X;
                        // Refines the X limit from the marked cells in the row at p[2].Y.
                        ReCheckLimits(Run, D, ref GD, p[2].Y, ref p[2].X, CountRun, YOffset);
                        if (mGS.GrindedSide == 0)
                        {
                            AddPA(ref PA, (int)Math.Round(p[2].X / GS), (int)Math.Round(p[2].Y / GS));
                            nn = (short)Math.Round((double)(Math.Abs(t2 - p[2].X) / 0.5f));
                            if (nn > 0)
                            {
                                nn1 = 1;
                                for (; nn1 <= nn; nn1++)
                                    AddPA(ref PA, (int)Math.Round((t2 + (p[2].X - t2) * nn1 / nn) / GS), (int)Math.Round(t3 / GS));
                            }
                        }
                    }
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                    if (Math.Abs(p[1].Y - StopMass) < StepOver) break;
                    //
                    if (RedRoute > 0 && StepOver != StepOverRed && limit_SL == 0 && Math.Abs(p[1].Y - StopMass) < RedRoute)
                    {
                        if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Composite) break;
                        t1 = t1 * StepOverRed / StepOver; StepOver = StepOverRed; limit_SL = 1;
                    }
                    if (RedRoute > 0 && limit_SL == 1 && Math.Abs(p[1].Y - StopMass) < SekRed)
                    {
                        StepOver = StepOver / 2;
                        t1 = t1 / 2;
                        limit_SL = 2;
                    }
                    //
                    if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Composite)
                    {
                        // Composite only, here and in South: on runs 1 and 2 of four, when the
                        // start edge and the limit are less than 1 unit apart and no reduction has
                        // happened, the step grows by half. limit_SL 3 then blocks both
                        // reductions.
                        if (Run < 3 && CountRun == 4 && Math.Abs(p[1].X - p[2].X) < 1 && limit_SL == 0)
                        {
                            StepOver *= 1.5f; limit_SL = 3;
                        }
                        // Composite runs 3 and 4 end once p[1] is within 0.4 of StopMass.
                        if ((Run > 2 || CountRun == 2) && Math.Abs(p[1].Y - StopMass) < 0.4)
                        {
                            break;
                        }
                    }

                    // t3 is updated before the step so that the next AddPA trace uses this pass's
                    // Y.
                    t3 = p[n].Y; p[1].Y = p[1].Y + direct * StepOver; p[2].Y = p[1].Y;
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                }
            }
            else if (D == (int)eSide.S)
            {
                // South follows North, but the start edge moves by +t1 on each return.
                p[2].X = p[1].X;
                writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                t2 = p[n].X;
                while (true)
                {
                    if (n != 1) { n = 1; p[1].Y = p[1].Y + t1; }
                    else
                    {
                        n = 2; t3 = p[2].Y;
                        ReCheckLimits(Run, D, ref GD, p[2].X, ref p[2].Y, CountRun, YOffset);
                        if (mGS.GrindedSide == 0)
                        {
                            AddPA(ref PA, (int)Math.Round(p[2].X / GS), (int)Math.Round(p[2].Y / GS));
                            nn = (short)Math.Round((double)(Math.Abs(t3 - p[2].Y) / 0.5f));
                            if (nn > 0)
                            {
                                nn1 = 1;
                                for (; nn1 <= nn; nn1++)
                                    AddPA(ref PA, (int)Math.Round(t2 / GS), (int)Math.Round((t3 + (p[2].Y - t3) * nn1 / nn) / GS));
                            }
                        }
                    }
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                    if (Math.Abs(p[1].X - StopMass) < StepOver) break;
                    //
                    if (RedRoute > 0 && StepOver != StepOverRed && limit_SL == 0 && Math.Abs(p[1].X - StopMass) < RedRoute)
                    {
                        if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Composite) break;
                        t1 = t1 * StepOverRed / StepOver; StepOver = StepOverRed; limit_SL = 1;
                    }
                    if (RedRoute > 0 && limit_SL == 1 && Math.Abs(p[1].X - StopMass) < SekRed)
                    {
                        t1 = t1 / 2;
                        StepOver = StepOver / 2;
                        limit_SL = 2;
                    }
                    //
                    if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Composite)
                    {
                        if (Run < 3 && CountRun == 4 && Math.Abs(p[1].Y - p[2].Y) < 1 && limit_SL == 0)
                        {
                            StepOver *= 1.5f; limit_SL = 3;
                        }
                        if ((Run > 2 || CountRun == 2) && Math.Abs(p[1].X - StopMass) < 0.4)
                        {
                            break;
                        }
                    }
                    t2 = p[n].X; p[1].X = p[1].X + direct * StepOver; p[2].X = p[1].X;
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                }
            }
            else if (D == (int)eSide.W)
            {
                // West follows East and has no composite-only block.
                p[2].Y = p[1].Y;
                writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                t3 = p[n].Y;

                while (true)
                {
                    // On W and S the start edge moves by +t1, while N and E subtract t1. This
                    // matches the sign flip applied to p[1] for runs 3 and 4.
                    if (n != 1) { n = 1; p[1].X = p[1].X + t1; }
                    else
                    {
                        n = 2; t2 = p[2].X;
                        ReCheckLimits(Run, D, ref GD, p[2].Y, ref p[2].X, CountRun, YOffset);
                        if (mGS.GrindedSide == 0)
                        {
                            AddPA(ref PA, (int)Math.Round(p[2].X / GS), (int)Math.Round(p[2].Y / GS));
                            nn = (short)Math.Round((double)(Math.Abs(t2 - p[2].X) / 0.5f));
                            if (nn > 0)
                            {
                                nn1 = 1;
                                for (; nn1 <= nn; nn1++)
                                    AddPA(ref PA, (int)Math.Round((t2 + (p[2].X - t2) * nn1 / nn) / GS), (int)Math.Round(t3 / GS));
                            }
                        }
                    }
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                    if (Math.Abs(p[1].Y - StopMass) < StepOver) break;
                    //
                    if (RedRoute > 0 && StepOver != StepOverRed && limit_SL == 0 && Math.Abs(p[1].Y - StopMass) < RedRoute)
                    {
                        if (Material.NewGrindingStrategy(Nesting.GetMaterialID()) == (int)MaterialTech_Rough.Composite) break;
                        t1 = t1 * StepOverRed / StepOver; StepOver = StepOverRed; limit_SL = 1;
                    }
                    if (RedRoute > 0 && limit_SL == 1 && Math.Abs(p[1].Y - StopMass) < SekRed)
                    {
                        StepOver = StepOver / 2;
                        t1 = t1 / 2;
                        limit_SL = 2;
                    }
                    t3 = p[n].Y; p[1].Y = p[1].Y + direct * StepOver; p[2].Y = p[1].Y;
                    writer.WriteLine(MWN(p[n].X) + " " + MWN(p[n].Y) + " " + 0);
                }
            }

            // Exit move: from the midpoint of p[1] and p[2], three step-overs back against the
            // travel direction, using the step-over as reduced. For example, on N with direct -1
            // and StepOver 0.2, the exit moves 0.6 toward larger X.
            if (D == (int)eSide.E || D == (int)eSide.W)
                writer.WriteLine(MWN((p[1].X + p[2].X) / 2) + " " + MWN((p[1].Y + p[2].Y) / 2 - direct * StepOver * 3) + " " + 0);
            else writer.WriteLine(MWN((p[1].X + p[2].X) / 2 - direct * StepOver * 3) + " " + MWN((p[1].Y + p[2].Y) / 2) + " " + 0);
            writer.WriteLine("END_C" + Run);
        }

        /// <summary>
        /// Appends one pair of cell indices. Array.Resize replaces PA with a longer copy, which the
        /// ref parameter hands back to the caller.
        /// </summary>
        private static void AddPA(ref ApproximationPoint[] PA, int X, int Y)
        {
            Array.Resize(ref PA, PA.Length + 1);
            PA[PA.Length - 1].X = X;
            PA[PA.Length - 1].Y = Y;
        }
        /// <summary>
        /// Refines a pass limit from the grid line at Position. It scans from the grid end on the
        /// side where the caller puts that run's start, stops at the first marked cell, and
        /// converts that index back to a coordinate. Runs 3 and 4 add KOffset toward the scan's
        /// side. The clamp against the old value means the limit can only move toward the start
        /// side; a line with no marks ends at the last index and the clamp decides.
        /// </summary>
        private static void ReCheckLimits(short Run, byte D, ref OffsetArray<GridValue> GD, float Position, ref float Limits, short CountRun, float KOffset)
        {
            int i;
            float Limits0;
            // Index of the pass line; for example, Position 12.34 gives round(246.8) = 247.
            int ind = (int)Math.Round((double)(Position / GS));
            Limits0 = Limits;
            switch (D)
            {
                case (int)eSide.N:
                    if (Run < 3 && CountRun == 4)
                    {
                        // Runs 1 and 2 of four scan up from the lowest Y and keep the smaller of
                        // the found and old limits.
                        for (i = GD.GetLowerBound(1); GD[ind, i].Side[0].Marker != 1; i++)
                            if (i == GD.GetLength(1) - 1) break;
                        Limits = (float)(i * GS);
                        if (Limits > Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    else
                    {
                        // Runs 3 and 4 scan down from the top and keep the larger of the two
                        // values.
                        for (i = GD.GetLength(1) - 1; GD[ind, i].Side[0].Marker != 1; i--)
                            if (i == GD.GetLowerBound(1)) break;
                        Limits = (float)(i * GS);
                        // KOffset moves the limit back up, toward the edge the scan started from.
                        Limits += KOffset;
                        if (Limits < Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    break;
                case (int)eSide.E:
                    if (Run < 3 && CountRun == 4)
                    {
                        // East scans along X in the row at Position, with the same min and max
                        // rules as North.
                        for (i = GD.GetLowerBound(0); GD[i, ind].Side[0].Marker != 1; i++)
                            if (i == GD.GetLength(0) - 1) break;
                        Limits = (float)(i * GS);
                        if (Limits > Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    else
                    {
                        for (i = GD.GetLength(0) - 1; GD[i, ind].Side[0].Marker != 1; i--)
                            if (i == GD.GetLowerBound(0)) break;
                        Limits = (float)(i * GS);
                        Limits += KOffset;
                        if (Limits < Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    break;
                case (int)eSide.S:
                    if (Run < 3 && CountRun == 4)
                    {
                        // South mirrors North: runs 1 and 2 scan down and keep the larger value;
                        // runs 3 and 4 scan up, subtract KOffset and keep the smaller.
                        for (i = GD.GetLength(1) - 1; GD[ind, i].Side[0].Marker != 1; i--)
                            if (i == GD.GetLowerBound(1)) break;
                        Limits = (float)(i * GS);
                        if (Limits < Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    else
                    {
                        for (i = GD.GetLowerBound(1); GD[ind, i].Side[0].Marker != 1; i++)
                            if (i == GD.GetLength(1) - 1) break;
                        Limits = (float)(i * GS);
                        Limits -= KOffset;
                        if (Limits > Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    break;
                case (int)eSide.W:
                    if (Run < 3 && CountRun == 4)
                    {
                        // West mirrors East.
                        for (i = GD.GetLength(0) - 1; GD[i, ind].Side[0].Marker != 1; i--)
                            if (i == GD.GetLowerBound(0)) break;
                        Limits = (float)(i * GS);
                        if (Limits < Limits0)
                        {
                            Limits = Limits0;
                            return;
                        }
                    }
                    else
                    {
                        for (i = GD.GetLowerBound(0); GD[i, ind].Side[0].Marker != 1; i++)
                            if (i == GD.GetLength(0) - 1) break;
                        Limits = (float)(i * GS);
                        Limits -= KOffset;
                        if (Limits > Limits0)
                        {
                            Limits = Limits0;
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Measures the marked region. For N and S, XGR1 is the lowest marked Y in the lowest X
        /// column that has a mark, XGR2 the same in the highest such column, and YGR12 the lowest
        /// marked X in the lowest (N) or highest (S) marked row. E and W swap the axes, and W takes
        /// YGR12 from the highest marked column. An output keeps its input value when nothing is
        /// marked.
        /// </summary>
        private static void GetLimitRuns(ref OffsetArray<GridValue> GD, byte D, ref float XGR1, ref float XGR2, ref float YGR12)
        {
            int X, Y;
            bool found;

            switch (D)
            {
                case (int)eSide.N:
                    found = false;
                    // The inner break leaves only the Y scan; found then stops the X loop at its
                    // next check.
                    for (X = GD.GetLowerBound(0); X < GD.GetLength(0) && !found; X++)
                    {
                        for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR1 = (float)(Y * GS); found = true; break;
                            }
                    }
                    found = false;
                    for (X = GD.GetLength(0) - 1; X >= GD.GetLowerBound(0) && !found; X--)
                    {
                        for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR2 = (float)(Y * GS); found = true; break;
                            }
                    }
                    for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                    {
                        for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                YGR12 = (float)(X * GS); return;
                            }
                    }
                    break;
                case (int)eSide.E:
                    found = false;
                    for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1) && !found; Y++)
                    {
                        for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR1 = (float)(X * GS); found = true; break;
                            }
                    }
                    found = false;
                    for (Y = GD.GetLength(1) - 1; Y >= GD.GetLowerBound(1) && !found; Y--)
                    {
                        for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR2 = (float)(X * GS); found = true; break;
                            }
                    }
                    // East takes YGR12 from the lowest X column that holds a mark.
                    for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                    {
                        for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                YGR12 = (float)(Y * GS); return;
                            }
                    }
                    break;
                case (int)eSide.S:
                    found = false;
                    for (X = GD.GetLowerBound(0); X < GD.GetLength(0) && !found; X++)
                    {
                        for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR1 = (float)(Y * GS); found = true; break;
                            }
                    }
                    found = false;
                    for (X = GD.GetLength(0) - 1; X >= GD.GetLowerBound(0) && !found; X--)
                    {
                        for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR2 = (float)(Y * GS); found = true; break;
                            }
                    }
                    for (Y = GD.GetLength(1) - 1; Y >= GD.GetLowerBound(1); Y--)
                    {
                        for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                YGR12 = (float)(X * GS); return;
                            }
                    }
                    break;
                case (int)eSide.W:
                    found = false;
                    for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1) && !found; Y++)
                    {
                        for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR1 = (float)(X * GS); found = true; break;
                            }
                    }
                    found = false;
                    for (Y = GD.GetLength(1) - 1; Y >= GD.GetLowerBound(1) && !found; Y--)
                    {
                        for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                XGR2 = (float)(X * GS); found = true; break;
                            }
                    }
                    // West scans columns from the top X index down.
                    for (X = GD.GetLength(0) - 1; X >= GD.GetLowerBound(0); X--)
                    {
                        for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
                            if (GD[X, Y].Side[0].Marker == 1)
                            {
                                YGR12 = (float)(Y * GS); return;
                            }
                    }
                    break;
            }
        }

        /// <summary>
        /// Marks each in-range cell within the tool radius plus the contour offset of a WV point.
        /// It only ever sets markers to 1. The tool-area offsets are added in cells after the
        /// division by GS, and the sum is then rounded.
        /// </summary>
        private static void StampWV(ref P3D[] Pwv, ref OffsetArray<GridValue> GD, float DTool, float Offset)
        {
            ToolCalc.ToolAreaSet[] ToolArea = null;
            int X, Y;
            ToolCalc.GetToolArea2D((float)(DTool / 2 + Offset), (float)GS, 1, ref ToolArea);
            for (int i = 1; i < Pwv.Length; i++)
            {
                for (int j = 1; j < ToolArea.Length; j++)
                {
                    X = (int)Math.Round((double)(Pwv[i].X / GS + ToolArea[j].dX));
                    Y = (int)Math.Round((double)(Pwv[i].Y / GS + ToolArea[j].dY));
                    if (ToolCalc.InRange(ref GD, X, Y, 0, 0, 0, 0) == 1) GD[X, Y].Side[0].Marker = 1;
                }
            }
        }

        /// <summary>
        /// Grid cell size: a coordinate divided by GS and rounded gives its cell index, so 1.0 unit
        /// spans 20 cells.
        /// </summary>
        private const double GS = 0.05;
        private const double SlopingRF = 0.4;
        private const double AdditionalWidthY = 0.4;	//Дополнительная смещение центра инструмента по У для чернового прохода
        private const double AdditionalWidthX = 0.3; //Максимальное смещение центра инструмента по Х для чернового прохода
        private const double BarLength = 0.4;
        /// <summary>
        /// Cell indices of a tool centre visited during rough runs, gathered only when GrindedSide
        /// is 0.
        /// </summary>
        private struct ApproximationPoint
        {
            public int X, Y;
        }
    }
}
