/*
 * Builds STL geometry and grid updates for milling from the height grid GD, which holds one Z per
 * side per cell; side 1 Z is kept with its sign flipped, as both CalcAequator and GenDrillCover
 * negate it. ColectPreplines finds marked regions and traces each outline into a closed point
 * path. From each path it writes a belt, a fan-shaped cone and two marker triangles, using grid
 * lookups and a growing list of bounding boxes. GenDrillCover sorts each drill mesh into caps and
 * walls and merges the rasterised caps into GD. TrimWV slides mesh vertices along a stored vector
 * onto the material's top and bottom planes. All output paths start from MW_DataGen.InDir or
 * GetInDir_MW().
 */
using MeldeRix;
using System;
using System.IO;
using System.Collections.Generic;
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Mill;
using DentalCAM.ViewModels.Module;
namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {
        /// <summary>
        /// Writes a flat rectangle made of two triangles as three STL files, at Z = -h/2, +h/2 and
        /// 0, where h comes from W.CalcZheight(). The rectangle covers the grid's X and Y extent
        /// plus an 8-unit margin on every side.
        /// </summary>
        private static void GenUShapeBG(ref DentalCAM.ViewModels.Module.Work W, ref OffsetArray<GridValue> GD)
        {
            tdFe[] DfE = new tdFe[1];
            // With zHeight 20 the faces go first to -10, then to 10, then to 0.
            float zHeight = W.CalcZheight();
            // Grid indices are scaled by MW_GS and widened by 8. For example, lower bound 0,
            // length 101 and MW_GS 0.1 give X1 = -8 and X2 = 100 * 0.1 + 8 = 18. The far edge uses
            // GetLength - 1, not GetUpperBound.
            float X1 = (float)((double)GD.GetLowerBound(0) * MW_DataGen.MW_GS - 8.0);
            float Y1 = (float)((double)GD.GetLowerBound(1) * MW_DataGen.MW_GS - 8.0);
            float X2 = (float)((double)(GD.GetLength(0) - 1) * MW_DataGen.MW_GS + 8.0);
            float Y2 = (float)((double)(GD.GetLength(1) - 1) * MW_DataGen.MW_GS + 8.0);
            // Both triangles share the X1,Y1 to X2,Y2 diagonal. The first takes the X1,Y2 corner
            // and the second the X2,Y1 corner, so together they fill the rectangle.
            int firstFace = MW_DataGen.AddToDFE(ref DfE);
            DfE[firstFace].Point1X = X1;
            DfE[firstFace].Point1Y = Y1;
            DfE[firstFace].Point2X = X2;
            DfE[firstFace].Point2Y = Y2;
            DfE[firstFace].Point3X = X1;
            DfE[firstFace].Point3Y = Y2;
            int secondFace = MW_DataGen.AddToDFE(ref DfE);
            DfE[secondFace].Point1X = X1;
            DfE[secondFace].Point1Y = Y1;
            DfE[secondFace].Point2X = X2;
            DfE[secondFace].Point2Y = Y2;
            DfE[secondFace].Point3X = X2;
            DfE[secondFace].Point3Y = Y1;
            // The loops start at 1, which leaves slot 0 of the array created by new tdFe[1]
            // untouched.
            for (int face = 1; face < DfE.Length; ++face)
            {
                DfE[face].Point1Z = (float)((double)zHeight / 2.0 * -1.0);
                DfE[face].Point2Z = (float)((double)zHeight / 2.0 * -1.0);
                DfE[face].Point3Z = (float)((double)zHeight / 2.0 * -1.0);
            }
            MW_DataGen.SaveFieldInFile(ref DfE, MW_DataGen.InDir + "UBG0.stl", false);
            // Negating in place turns -h/2 into +h/2, so this pass depends on the previous one
            // having run. UBG1 is therefore the mirror of UBG0.
            for (int face = 1; face < DfE.Length; ++face)
            {
                DfE[face].Point1Z = DfE[face].Point1Z * -1f;
                DfE[face].Point2Z = DfE[face].Point2Z * -1f;
                DfE[face].Point3Z = DfE[face].Point3Z * -1f;
            }
            MW_DataGen.SaveFieldInFile(ref DfE, MW_DataGen.InDir + "UBG1.stl", false);
            // The last pass flattens the same two faces to Z = 0 for UBG.stl.
            for (int face = 1; face < DfE.Length; ++face)
            {
                DfE[face].Point1Z = 0.0f;
                DfE[face].Point2Z = 0.0f;
                DfE[face].Point3Z = 0.0f;
            }
            MW_DataGen.SaveFieldInFile(ref DfE, MW_DataGen.InDir + "UBG.stl", false);
        }

        /// <summary>
        /// Reads the three corner heights from mZ. It returns their minimum when Side is 0 and
        /// their maximum for any other Side; for example, heights 2, 5 and 3 give 2 on side 0 and 5
        /// otherwise.
        /// </summary>
        private static float GetZ(
          int X1,
          int Y1,
          int X2,
          int Y2,
          int X3,
          int Y3,
          ref float[,] mZ,
          byte Side)
        {
            // Slot 0 is left unused, so the corners are numbered 1 to 3.
            float[] heights = new float[4];
            heights[1] = mZ[X1, Y1];
            heights[2] = mZ[X2, Y2];
            heights[3] = mZ[X3, Y3];
            float extremeZ = heights[1];
            for (byte corner = 2; corner <= 3; ++corner)
            {
                if ((int)Side == 0)
                {
                    if ((double)extremeZ > (double)heights[corner])
                        extremeZ = heights[corner];
                }
                else if ((double)extremeZ < (double)heights[corner])
                    extremeZ = heights[corner];
            }
            return extremeZ;
        }

        /// <summary>
        /// Finds the path point nearest to (x, Y) and returns, in LNb and RNb, the indices four
        /// points before and after it. The indices wrap around the closed path stored in
        /// P[1..Length-1]. The return value is always 1.
        /// </summary>
        private static byte FindClosestPoint(
          ref PathSets[] P,
          int x,
          int Y,
          ref int LNb,
          ref int RNb,
          ref OffsetArray<GridValue> GD)
        {
            int closest = 0;
            float closestDistance = 0.0f;
            for (int point = 1; point < P.Length; ++point)
            {
                // The Euclidean distance is truncated to int, so points whose distances fall in
                // the same whole number tie. The strict less-than then keeps the earlier index.
                int distance = (int)Math.Pow(Math.Pow((double)(x - P[point].X), 2.0) + Math.Pow((double)(Y - P[point].Y), 2.0), 0.5);
                if (point == 1 || (double)distance < (double)closestDistance)
                {
                    closestDistance = (float)distance;
                    closest = point;
                }
            }
            // Wrap-around example: with P.Length 11 (points 1 to 10) and closest 2, LNb = -2 + 10
            // = 8 and RNb = 6. With closest 9, RNb = 13 - 10 = 3. Only one correction is applied
            // on each side.
            LNb = closest - 4;
            RNb = closest + 4;
            if (LNb < 1)
                LNb += P.Length - 1;
            if (RNb > P.Length - 1)
                RNb -= P.Length - 1;
            return 1;
        }

        /// <summary>
        /// Replaces mZ with a new array sized to GD's bounds and fills it with a height surface
        /// built from the mid-heights of the path P. For WTyp 4 on side 0 the surface is a flat
        /// plane at the lowest mid-height. Otherwise it is the envelope of a small tool shape
        /// placed at every path point.
        /// </summary>
        private static void CalcAequator(
          byte Side,
          short WTyp,
          ref OffsetArray<GridValue> GD,
          ref PathSets[] P,
          ref OffsetArray<float> mZ)
        {
            ToolCalc.ToolArea ToolA = new ToolCalc.ToolArea();
            float lowestZ = 0.0f;
            mZ = new OffsetArray<float>((long)GD.GetLowerBound(0), (long)GD.GetUpperBound(0), (long)GD.GetLowerBound(1), (long)GD.GetUpperBound(1));
            for (int point = 1; point < P.Length; ++point)
            {
                // Zmiddle lies halfway between the two sides, with side 1 Z negated first because
                // it is stored with its sign flipped. For example, Side[0].Z = 3 and Side[1].Z =
                // -1 give (3 + 1) / 2 = 2.
                P[point].Zmiddle = (GD[(long)P[point].X, (long)P[point].Y].Side[0].Z + GD[(long)P[point].X, (long)P[point].Y].Side[1].Z * -1.0f) / 2.0f;
                CalcMonitor.PrintPoint(0, P[point].X, P[point].Y, 200, 200, 200, 2);
                // When side 1's Z_Mat equals 1, the mid-height is replaced by side 0's Z_Mat.
                if ((double)GD[(long)P[point].X, (long)P[point].Y].Side[1].Z_Mat == 1.0)
                {
                    P[point].Zmiddle = GD[(long)P[point].X, (long)P[point].Y].Side[0].Z_Mat;
                    CalcMonitor.PrintPoint(0, P[point].X, P[point].Y, byte.MaxValue, (byte)100, (byte)100, 3);
                }
            }
            // The flat-plane branch applies only to WTyp 4 on side 0. Side 1 with WTyp 4 takes the
            // tool envelope, like every other type.
            if ((int)WTyp == 4 && (int)Side == 0)
            {
                for (int point = 1; point < P.Length; ++point)
                {
                    if (point == 1 || (double)P[point].Zmiddle < (double)lowestZ)
                        lowestZ = P[point].Zmiddle;
                }
                // x and y run from the lower bound up to GetLength - 1, the same range the other
                // grid loops in this class use.
                for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); ++x)
                {
                    for (int y = GD.GetLowerBound(1); y < GD.GetLength(1); ++y)
                        mZ[x, y] = lowestZ;
                }
            }
            else
            {
                Tool Tool = new Tool();
                // The tool gets D 2, DShaft 1, lS 10 and Typ 1. GetToolArea3D then fills
                // ToolA.RealTool with cells carrying the dX, dY and dZ values read in the loop
                // below.
                Tool.SetParameter(ParameterAddresses.HK.T.D, (object)2);
                Tool.SetParameter(ParameterAddresses.HK.T.DShaft, (object)1);
                Tool.SetParameter(ParameterAddresses.HK.T.lS, (object)10);
                Tool.SetParameter(ParameterAddresses.HK.T.Typ, (object)1);
                ToolCalc.GetToolArea3D(ref Tool, 0.0f, 0.05f, ref ToolA, (short)1, 0.0f, 0.0f);
                for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); ++x)
                {
                    for (int y = GD.GetLowerBound(1); y < GD.GetLength(1); ++y)
                    {
                        // Each cell starts at +100 on side 0 or -100 on side 1. Any envelope value
                        // inside that range replaces the start value at the first comparison.
                        if ((int)Side == 0)
                            mZ[x, y] = 100f;
                        else
                            mZ[x, y] = -100f;
                    }
                }
                // For each path point, every tool cell is placed at the point's grid cell shifted
                // by that cell's dX and dY.
                for (int point = 1; point < P.Length; ++point)
                {
                    for (int toolCell = 1; toolCell < ToolA.RealTool.Length; ++toolCell)
                    {
                        int X = P[point].X + ToolA.RealTool[toolCell].dX;
                        int Y = P[point].Y + ToolA.RealTool[toolCell].dY;
                        // Placements that ToolCalc.InRange rejects for GD are skipped.
                        if (ToolCalc.InRange(ref GD, X, Y, (short)0, (short)0, (short)0, (short)0) == (byte)1)
                        {
                            // Side 0 keeps the lowest Zmiddle + dZ over all placements, and side 1
                            // keeps the highest Zmiddle - dZ. Each cell therefore ends at the tool
                            // surface nearest the path, seen from that side.
                            if ((int)Side == 0)
                            {
                                float envelopeZ = P[point].Zmiddle + ToolA.RealTool[toolCell].dZ;
                                if ((double)mZ[(long)X, (long)Y] > (double)envelopeZ)
                                    mZ[(long)X, (long)Y] = P[point].Zmiddle + ToolA.RealTool[toolCell].dZ;
                            }
                            else
                            {
                                float envelopeZ = P[point].Zmiddle - ToolA.RealTool[toolCell].dZ;
                                if ((double)mZ[(long)X, (long)Y] < (double)envelopeZ)
                                    mZ[(long)X, (long)Y] = P[point].Zmiddle - ToolA.RealTool[toolCell].dZ;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds every marked region on one side of GD and traces its outline as a prep line. For
        /// each line it adds belt faces, two marker triangles, a cone fan to its centre and a
        /// LocDir entry. It then writes PEV, CaC and PLSG, and after stretching the cone writes
        /// PLBG. LocDir is rebuilt 1-based, with one entry per line.
        /// </summary>
        private static void ColectPreplines(
          ref DentalCAM.ViewModels.Module.Work W,
          ref OffsetArray<GridValue> GD,
          byte Side,
          ref P3D[] LocDir,
          ref byte CheckLoc,
          ref float Zmat,
          ref OffsetArray<byte> MyWV)
        {
            // CheckLoc is passed by ref, so forcing it to 0 for engine types 1 and 3 also reaches
            // the caller.
            if (EngineSets.GetEngineTyp((short)0) == (byte)1 || EngineSets.GetEngineTyp((short)0) == (byte)3)
                CheckLoc = (byte)0;
            float ProtectiveBeltWidth = 0.0f;
            float CutEdgeThickness = 0.0f;
            // ProtectiveBeltWidth becomes GenPPBelt's inner width, and CutEdgeThickness becomes
            // its outer width.
            Material.GetPPProtectiveBeltGeo(Nesting.GetMaterialID(-1, true), ref ProtectiveBeltWidth, ref CutEdgeThickness);
            float num1;
            // num1 flips the sign of prep-line Z on side 1. After the trace loop the same variable
            // is reused to hold an edge length.
            if (Side == (byte)1)
                num1 = -1f;
            else
                num1 = 1f;

            PathSets[] P = (PathSets[])null;
            int minX = 0;
            int maxX = 0;
            int minY = 0;
            int maxY = 0;
            float minZ = 0.0f;
            float maxZ = 0.0f;
            // lineBoxes holds one bounding box per column, with rows 1 to 4 as minX, maxX, minY
            // and maxY. Column 0 and row 0 stay empty; see AddToBF.
            int[,] lineBoxes = new int[5, 1];
            // traced marks every cell already taken into a line, so no outline is started twice.
            OffsetArray<byte> traced = new OffsetArray<byte>((long)GD.GetLowerBound(0), (long)GD.GetUpperBound(0), (long)GD.GetLowerBound(1), (long)GD.GetUpperBound(1));
            tdFe[] coneFaces = new tdFe[1];
            tdFe[] markerFaces = new tdFe[1];
            tdFe[] beltFaces = new tdFe[1];
            // A cell is marked when its style code lies strictly between Fit and Drilling,
            // compared as integers. Cells that GenDrillCover sets to Drilling are therefore not
            // marked.
            for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); ++x)
            {
                for (int y = GD.GetLowerBound(1); y < GD.GetLength(1); ++y)
                {
                    if ((int)GD[x, y].Side[(int)Side].Style > (int)ParameterAddresses.DfEcode.Fit && (int)GD[x, y].Side[(int)Side].Style < (int)ParameterAddresses.DfEcode.Drilling)
                        GD[x, y].Side[(int)Side].Marker = (byte)1;
                    else
                        GD[x, y].Side[(int)Side].Marker = (byte)0;
                }
            }
            // lineNr numbers lines from 1. It also becomes the Color of that line's cone and
            // marker faces.
            short lineNr = 0;
            LocDir = new P3D[1];
            CalcMonitor.ShowGrid(ref GD, -1f, 1f);
            ToolCalc.ToolAreaSet[] TAzVal = (ToolCalc.ToolAreaSet[])null;
            // TAzVal is the 2D footprint that GetZoffPrepline scans around each path point.
            ToolCalc.GetToolArea2D(3f, 1f, 1, ref TAzVal);
            byte found;
            // Full scans repeat until one pass finds no new start cell. Every point of a found
            // line is set in traced, so later passes can only start lines not yet seen.
            do
            {
                found = (byte)0;
                for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); ++x)
                {
                    // y starts one above the lower bound so that y - 1 is always a valid row.
                    for (int y = GD.GetLowerBound(1) + 1; y < GD.GetLength(1); ++y)
                    {
                        // A line starts at a marked, untraced cell whose y - 1 neighbour is
                        // unmarked, which puts it on the low-Y edge of a marked region. The cell
                        // must also lie strictly inside no earlier line's box, so points on a box
                        // edge still pass CheckBF.
                        if ((int)GD[x, y].Side[(int)Side].Marker == 1 && (int)traced[x, y] == 0 && ((int)GD[x, y - 1].Side[(int)Side].Marker == 0 && MW_DataGen.CheckBF(ref lineBoxes, x, y) == (byte)1))
                        {
                            ++lineNr;
                            // LocDir grows to lineNr + 1 so that index lineNr is valid. Index 0 is
                            // never filled here.
                            Array.Resize<P3D>(ref LocDir, (int)lineNr + 1);
                            found = (byte)1;
                            CalcMonitor.PrintPoint(Side, x, y, byte.MaxValue, (byte)0, (byte)0, 3);
                            // FBC.CPA is given the start cell and returns the path in P, which is
                            // read from index 1 onwards below.
                            FBC.CPA(ref GD, Side, ref P, (byte)1, x, y, (byte)0);
                            float[] pointZ = new float[P.Length];
                            for (int point = 1; point < pointZ.Length; ++point)
                            {
                                CalcMonitor.PrintPoint(Side, P[point].X, P[point].Y, byte.MaxValue, byte.MaxValue, byte.MaxValue, 2);
                                traced[(long)P[point].X, (long)P[point].Y] = (byte)1;
                                // Each point's Z is the highest grid Z found under the TAzVal
                                // footprint, with its sign set by num1.
                                pointZ[point] = MW_DataGen.GetZoffPrepline(ref GD, Side, ref TAzVal, P[point].X, P[point].Y) * num1;
                                // These six tests track the bounding box and the Z range of the
                                // current line. The "point == 1" test seeds them from the first
                                // point, so values left from the previous line are dropped.
                                if (point == 1 || minX > P[point].X)
                                    minX = P[point].X;
                                if (point == 1 || maxX < P[point].X)
                                    maxX = P[point].X;
                                if (point == 1 || minY > P[point].Y)
                                    minY = P[point].Y;
                                if (point == 1 || maxY < P[point].Y)
                                    maxY = P[point].Y;
                                if (point == 1 || minZ > (double)pointZ[point])
                                    minZ = pointZ[point];
                                if (point == 1 || maxZ < (double)pointZ[point])
                                    maxZ = pointZ[point];
                            }
                            MW_DataGen.GenPPBelt(lineNr, ref P, ref pointZ, CutEdgeThickness, ProtectiveBeltWidth, ref beltFaces);
                            MW_DataGen.AddToBF(ref lineBoxes, minX, maxX, minY, maxY);
                            // The centre is the bounding-box midpoint in grid units times MW_GS;
                            // for example, minX 10, maxX 30 and MW_GS 0.1 give centerX 2. apexZ is
                            // the mean of the line's Z range.
                            float centerX = (float)(((double)minX + (double)maxX) / 2.0 * MW_DataGen.MW_GS);
                            float centerY = (float)(((double)minY + (double)maxY) / 2.0 * MW_DataGen.MW_GS);
                            float apexZ = (minZ + maxZ) / 2f;
                            // Two degenerate triangles are added at the centre at height maxZ,
                            // both tagged with lineNr. Their second and third corners are pulled
                            // apart below.
                            Array.Resize<tdFe>(ref markerFaces, markerFaces.Length + 2);
                            for (int fromEnd = 1; fromEnd <= 2; ++fromEnd)
                            {
                                markerFaces[markerFaces.Length - fromEnd].Point1X = centerX;
                                markerFaces[markerFaces.Length - fromEnd].Point1Y = centerY;
                                markerFaces[markerFaces.Length - fromEnd].Point1Z = maxZ;
                                markerFaces[markerFaces.Length - fromEnd].Point2X = centerX;
                                markerFaces[markerFaces.Length - fromEnd].Point2Y = centerY;
                                markerFaces[markerFaces.Length - fromEnd].Point2Z = maxZ;
                                markerFaces[markerFaces.Length - fromEnd].Point3X = centerX;
                                markerFaces[markerFaces.Length - fromEnd].Point3Y = centerY;
                                markerFaces[markerFaces.Length - fromEnd].Point3Z = maxZ;
                                markerFaces[markerFaces.Length - fromEnd].Color = lineNr;
                            }
                            // The first marker points 2 units toward -X and the second 2 units
                            // toward +X, each spanning 2 units in Y. Together they form a left and
                            // a right arrow tip at the centre.
                            markerFaces[markerFaces.Length - 2].Point2X = markerFaces[markerFaces.Length - 2].Point2X - 2f;
                            markerFaces[markerFaces.Length - 2].Point2Y = markerFaces[markerFaces.Length - 2].Point2Y - 1f;
                            markerFaces[markerFaces.Length - 2].Point3X = markerFaces[markerFaces.Length - 2].Point3X - 2f;
                            markerFaces[markerFaces.Length - 2].Point3Y = markerFaces[markerFaces.Length - 2].Point3Y + 1f;
                            markerFaces[markerFaces.Length - 1].Point2X = markerFaces[markerFaces.Length - 1].Point2X + 2f;
                            markerFaces[markerFaces.Length - 1].Point2Y = markerFaces[markerFaces.Length - 1].Point2Y - 1f;
                            markerFaces[markerFaces.Length - 1].Point3X = markerFaces[markerFaces.Length - 1].Point3X + 2f;
                            markerFaces[markerFaces.Length - 1].Point3Y = markerFaces[markerFaces.Length - 1].Point3Y + 1f;
                            // Only every third path point is used, and each triangle joins a
                            // point, the previous third point and the apex. With P.Length 10 the
                            // pairs are (3, 9), (6, 3) and (9, 6).
                            for (int point = 3; point < P.Length; point += 3)
                            {
                                Array.Resize<tdFe>(ref coneFaces, coneFaces.Length + 1);
                                int previous;
                                // When point is 3, previous is P.Length - 1, so the first triangle
                                // closes the loop from the last point back to point 3.
                                if (point == 3)
                                    previous = P.Length - 1;
                                else
                                    previous = point - 3;
                                coneFaces[coneFaces.Length - 1].Color = lineNr;
                                // Every cone face gets NormalZ 1.
                                coneFaces[coneFaces.Length - 1].NormalZ = 1f;
                                coneFaces[coneFaces.Length - 1].Point1X = (float)((double)P[point].X * MW_DataGen.MW_GS);
                                coneFaces[coneFaces.Length - 1].Point1Y = (float)((double)P[point].Y * MW_DataGen.MW_GS);
                                coneFaces[coneFaces.Length - 1].Point1Z = pointZ[point];
                                coneFaces[coneFaces.Length - 1].Point2X = (float)((double)P[previous].X * MW_DataGen.MW_GS);
                                coneFaces[coneFaces.Length - 1].Point2Y = (float)((double)P[previous].Y * MW_DataGen.MW_GS);
                                coneFaces[coneFaces.Length - 1].Point2Z = pointZ[previous];
                                coneFaces[coneFaces.Length - 1].Point3X = centerX;
                                coneFaces[coneFaces.Length - 1].Point3Y = centerY;
                                coneFaces[coneFaces.Length - 1].Point3Z = apexZ;
                            }
                            // With CheckLoc 1, each point is passed to SetProjektionspunkt as
                            // rounded grid indices, together with -Zmat in grid units, to update
                            // LocDir[lineNr]. Otherwise the line's direction is straight up, (0,
                            // 0, 1).
                            if ((int)CheckLoc == 1)
                            {
                                for (int point = 1; point < P.Length; ++point)
                                    MW_Math.SetProjektionspunkt(P[point].X, P[point].Y, (int)Math.Round((double)pointZ[point] / MW_DataGen.MW_GS), ref LocDir[(int)lineNr], (int)Math.Round(-1.0 * (double)Zmat / MW_DataGen.MW_GS), ref MyWV);
                            }
                            else
                            {
                                LocDir[(int)lineNr].X = 0.0f;
                                LocDir[(int)lineNr].Y = 0.0f;
                                LocDir[(int)lineNr].Z = 1f;
                            }
                        }
                    }
                }
            }
            while ((int)found != 0);
            // The unstretched cone is written first as PEV. The loop below then changes coneFaces
            // in place before PLBG is written.
            MW_DataGen.SaveFieldInFile(ref coneFaces, MW_DataGen.InDir + "PEV.stl", false);
            MW_DataGen.SaveFieldInFile(ref markerFaces, MW_DataGen.InDir + "CaC.stl", false);
            MW_DataGen.SaveFieldInFile(ref beltFaces, MW_DataGen.InDir + "PLSG.stl", false);
            // Moves corners 1 and 2 of every cone face 1.3 units further from the apex, along the
            // edge from it. The edge is divided by its XY length only, so XY moves by exactly 1.3
            // and Z moves by the same ratio. For example, an edge of (3, 4, 10) scales to (0.6,
            // 0.8, 2), and the corner moves by (0.78, 1.04, 2.6).
            for (int face = 1; face < coneFaces.Length; ++face)
            {
                P3D edge = new P3D();
                edge.X = coneFaces[face].Point1X - coneFaces[face].Point3X;
                edge.Y = coneFaces[face].Point1Y - coneFaces[face].Point3Y;
                edge.Z = coneFaces[face].Point1Z - coneFaces[face].Point3Z;
                num1 = (float)Math.Pow(Math.Pow((double)edge.X, 2.0) + Math.Pow((double)edge.Y, 2.0), 0.5);
                edge.X /= num1;
                edge.Y /= num1;
                edge.Z /= num1;
                coneFaces[face].Point1X = coneFaces[face].Point1X + 1.3f * edge.X;
                coneFaces[face].Point1Y = coneFaces[face].Point1Y + 1.3f * edge.Y;
                coneFaces[face].Point1Z = coneFaces[face].Point1Z + 1.3f * edge.Z;
                edge.X = coneFaces[face].Point2X - coneFaces[face].Point3X;
                edge.Y = coneFaces[face].Point2Y - coneFaces[face].Point3Y;
                edge.Z = coneFaces[face].Point2Z - coneFaces[face].Point3Z;
                num1 = (float)Math.Pow(Math.Pow((double)edge.X, 2.0) + Math.Pow((double)edge.Y, 2.0), 0.5);
                edge.X /= num1;
                edge.Y /= num1;
                edge.Z /= num1;
                coneFaces[face].Point2X = coneFaces[face].Point2X + 1.3f * edge.X;
                coneFaces[face].Point2Y = coneFaces[face].Point2Y + 1.3f * edge.Y;
                coneFaces[face].Point2Z = coneFaces[face].Point2Z + 1.3f * edge.Z;
            }
            MW_DataGen.SaveFieldInFile(ref coneFaces, MW_DataGen.InDir + "PLBG.stl", false);
        }

        /// <summary>
        /// For each segment between successive third points of the closed path P, appends to D a
        /// quad of two triangles offset by dInside along the segment's XY normal. It appends a
        /// second quad offset by dOutside against that normal. Both quads keep the path's Z, and a
        /// width of zero or less skips its quad.
        /// </summary>
        private static void GenPPBelt(
          short Nr,
          ref PathSets[] P,
          ref float[] Z,
          float dOutside,
          float dInside,
          ref tdFe[] D)
        {
            P3D Normal = new P3D();
            for (int point = 3; point < P.Length; point += 3)
            {
                int previous;
                if (point == 3)
                    previous = P.Length - 1;
                else
                    previous = point - 3;
                // The normal is the segment direction turned 90 degrees in XY. A segment from (0,
                // 0) to (1, 0) gives (0, 1) after NormaliseVector, so the inner belt lies toward
                // +Y and the outer belt toward -Y.
                Normal.X = (float)((P[point].Y - P[previous].Y) * -1 * MW_DataGen.MW_GS);
                Normal.Y = (float)((P[point].X - P[previous].X) * MW_DataGen.MW_GS);
                Normal.Z = 0.0f;
                MW_DataGen.NormaliseVector(ref Normal);
                if ((double)dInside > 0.0)
                {
                    // The first triangle is the point, the previous point and the point shifted by
                    // the offset. The shifted corner takes Z[point].
                    int Nb = MW_DataGen.AddToDFE(ref D);
                    D[Nb].NormalZ = -1f;
                    D[Nb].Point1X = (float)((double)P[point].X * MW_DataGen.MW_GS);
                    D[Nb].Point1Y = (float)((double)P[point].Y * MW_DataGen.MW_GS);
                    D[Nb].Point1Z = Z[point];
                    D[Nb].Point2X = (float)((double)P[previous].X * MW_DataGen.MW_GS);
                    D[Nb].Point2Y = (float)((double)P[previous].Y * MW_DataGen.MW_GS);
                    D[Nb].Point2Z = Z[previous];
                    D[Nb].Point3X = D[Nb].Point1X + Normal.X * dInside;
                    D[Nb].Point3Y = D[Nb].Point1Y + Normal.Y * dInside;
                    D[Nb].Point3Z = D[Nb].Point1Z;
                    int Nb2 = MW_DataGen.AddToDFE(ref D);
                    // D[Nb2 - 1] is copied as the starting point, so the second triangle keeps
                    // corners 2 and 3 of the first. Its corner 1 becomes the shifted previous
                    // point, which closes the quad.
                    D[Nb2] = D[Nb2 - 1];
                    D[Nb2].Point1X = (float)((double)P[previous].X * MW_DataGen.MW_GS + Normal.X * dInside);
                    D[Nb2].Point1Y = (float)((double)P[previous].Y * MW_DataGen.MW_GS + Normal.Y * dInside);
                }
                // The outer belt is only built when dOutside > 0, and its offset uses dOutside on
                // the opposite side of the normal. So its width follows the cut-edge thickness.
                if ((double)dOutside > 0.0)
                {
                    int Nb = MW_DataGen.AddToDFE(ref D);
                    D[Nb].NormalZ = -1f;
                    D[Nb].Point1X = (float)((double)P[point].X * MW_DataGen.MW_GS);
                    D[Nb].Point1Y = (float)((double)P[point].Y * MW_DataGen.MW_GS);
                    D[Nb].Point1Z = Z[point];
                    D[Nb].Point2X = (float)((double)P[previous].X * MW_DataGen.MW_GS);
                    D[Nb].Point2Y = (float)((double)P[previous].Y * MW_DataGen.MW_GS);
                    D[Nb].Point2Z = Z[previous];
                    D[Nb].Point3X = D[Nb].Point1X - Normal.X * dOutside;
                    D[Nb].Point3Y = D[Nb].Point1Y - Normal.Y * dOutside;
                    D[Nb].Point3Z = D[Nb].Point1Z;
                    int Nb2 = MW_DataGen.AddToDFE(ref D);
                    D[Nb2] = D[Nb2 - 1];
                    D[Nb2].Point1X = (float)((double)P[previous].X * MW_DataGen.MW_GS - Normal.X * dOutside);
                    D[Nb2].Point1Y = (float)((double)P[previous].Y * MW_DataGen.MW_GS - Normal.Y * dOutside);
                }
            }
        }

        /// <summary>
        /// Scales V to unit length in place; for example, (3, 4, 0) becomes (0.6, 0.8, 0). A zero
        /// vector is returned unchanged rather than divided by zero.
        /// </summary>
        public static void NormaliseVector(ref P3D V)
        {
            float length = (float)Math.Pow(Math.Pow((double)V.X, 2.0) + Math.Pow((double)V.Y, 2.0) + Math.Pow((double)V.Z, 2.0), 0.5);
            if ((double)length == 0.0)
                return;
            V.X /= length;
            V.Y /= length;
            V.Z /= length;
        }

        /// <summary>
        /// Returns the highest side Z among the cells of the TAzVal footprint around (x, Y) that
        /// have a value. It returns -20 when no such cell exists or when all of them lie at or
        /// below -20.
        /// </summary>
        private static float GetZoffPrepline(
          ref OffsetArray<GridValue> GD,
          byte Side,
          ref ToolCalc.ToolAreaSet[] TAzVal,
          int x,
          int Y)
        {
            float highestZ = -20f;
            // Index 0 of TAzVal is skipped, so footprint offsets are read from index 1.
            for (short cell = 1; cell < TAzVal.Length; ++cell)
            {
                if ((int)GD[(long)(x + TAzVal[cell].dX), (long)(Y + TAzVal[cell].dY)].Side[(int)Side].HasValue == 1 && (double)highestZ < (double)GD[(long)(x + TAzVal[cell].dX), (long)(Y + TAzVal[cell].dY)].Side[(int)Side].Z)
                    highestZ = GD[(long)(x + TAzVal[cell].dX), (long)(Y + TAzVal[cell].dY)].Side[(int)Side].Z;
            }
            return highestZ;
        }

        /// <summary>
        /// Grows BF by one column, copies every old column and stores the new box in rows 1 to 4 of
        /// the last column, in the order minX, maxX, minY, maxY. BF starts as int[5, 1], so boxes
        /// occupy columns 1 onward and row 0 stays zero.
        /// </summary>
        private static void AddToBF(ref int[,] BF, int minX, int maxX, int minY, int maxY)
        {
            int[,] oldBF = BF;
            BF = new int[5, oldBF.GetLength(1) + 1];
            for (int row = 0; row < oldBF.GetLength(0) && row < 5; ++row)
            {
                for (int col = 0; col < oldBF.GetLength(1); ++col)
                    BF[row, col] = oldBF[row, col];
            }
            BF[1, BF.GetLength(1) - 1] = minX;
            BF[2, BF.GetLength(1) - 1] = maxX;
            BF[3, BF.GetLength(1) - 1] = minY;
            BF[4, BF.GetLength(1) - 1] = maxY;
        }

        /// <summary>
        /// Returns 0 when (x, Y) lies strictly inside any stored box and 1 otherwise. Column 0 is
        /// skipped, and points on a box edge count as outside; for a box of 10..30 by 5..15, (20,
        /// 10) gives 0 and (10, 10) gives 1.
        /// </summary>
        private static byte CheckBF(ref int[,] BF, int x, int Y)
        {
            for (short box = 1; box < BF.GetLength(1); ++box)
            {
                if (BF[1, box] < x && BF[2, box] > x && (BF[3, box] < Y && BF[4, box] > Y))
                    return 0;
            }
            return 1;
        }

        /// <summary>
        /// Rewrites the STL named WVname in InDir so that every vertex slides along the HESV vector
        /// onto the top or bottom plane of the material block. The first half of the faces use
        /// pattern 1 in TrimSTL and the rest use pattern 2.
        /// </summary>
        private static void TrimWV(string WVname)
        {
            tdFe[] DfE1 = (tdFe[])null;
            P3D Vector1 = new P3D();
            P3D Vector2 = new P3D();
            string VectorName = "HESV";
            MW_Curves.GetVector(ref VectorName, ref Vector1, ref Vector2);
            // GetVector yields two points, and their difference is the sliding direction. TrimSTL
            // divides by its Z part.
            Vector1.X = Vector2.X - Vector1.X;
            Vector1.Y = Vector2.Y - Vector1.Y;
            Vector1.Z = Vector2.Z - Vector1.Z;
            // The planes sit half the padded height above and below the material's Z shift. For
            // example, height 20, tolerance 2 and shift 0.5 give topZ 11.5 and bottomZ -10.5.
            float topZ = (Nesting.GetHeight() + FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.MaterialTolerance)) / 2f + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            float bottomZ = (Nesting.GetHeight() + FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.MaterialTolerance)) / -2f + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            MeldeRix.ColoredMeshf Mesh;
            MW_DataGen.ReadSTL(MW_DataGen.InDir + WVname, out DfE1, out Mesh, false);

            // faceCount excludes slot 0. With 10 faces, faces 1 to 5 get T 1 and faces 6 to 10 get
            // T 2.
            int faceCount = DfE1.Length - 1;
            for (int face = 1; face < DfE1.Length; ++face)
            {
                float T;
                if ((double)face <= (double)faceCount / 2.0)
                    T = 1f;
                else
                    T = 2f;
                MW_DataGen.TrimSTL(ref DfE1[face], ref Vector1, topZ, bottomZ, T);
            }
            // The result overwrites the same file it was read from.
            MW_DataGen.WriteSTL(MW_DataGen.InDir + WVname, tdFeUtils.ToMesh(DfE1, false));
        }

        /// <summary>
        /// Moves each corner of DfE along V until its Z equals a target. Pattern 1 sends corners 1,
        /// 2 and 3 to Z0, Z1 and Z0; any other T sends them to Z1, Z1 and Z0. The step is (target -
        /// Z) / V.Z, so Z lands exactly on the target and X and Y shift in proportion.
        /// </summary>
        private static void TrimSTL(ref tdFe DfE, ref P3D V, float Z0, float Z1, float T)
        {
            // Every Extra entry is 1, so the multiplication leaves the targets unchanged. Slot 0
            // of both arrays is unused.
            short[] Extra = new short[4];
            float[] targetZ = new float[4];
            if ((double)T == 1.0)
            {
                Extra[1] = (short)1;
                Extra[2] = (short)1;
                Extra[3] = (short)1;
                targetZ[1] = Z0;
                targetZ[2] = Z1;
                targetZ[3] = Z0;
            }
            else
            {
                Extra[1] = (short)1;
                Extra[2] = (short)1;
                Extra[3] = (short)1;
                targetZ[1] = Z1;
                targetZ[2] = Z1;
                targetZ[3] = Z0;
            }
            // Example: Point1Z 5, target 11 and V (0.5, 0, 2) give a step of 3, so X grows by 1.5
            // and Z becomes 11.
            float step1 = ((float)Extra[1] * targetZ[1] - DfE.Point1Z) / V.Z;
            DfE.Point1X += step1 * V.X;
            DfE.Point1Y += step1 * V.Y;
            DfE.Point1Z += step1 * V.Z;
            float step2 = ((float)Extra[2] * targetZ[2] - DfE.Point2Z) / V.Z;
            DfE.Point2X += step2 * V.X;
            DfE.Point2Y += step2 * V.Y;
            DfE.Point2Z += step2 * V.Z;
            float step3 = ((float)Extra[3] * targetZ[3] - DfE.Point3Z) / V.Z;
            DfE.Point3X += step3 * V.X;
            DfE.Point3Y += step3 * V.Y;
            DfE.Point3Z += step3 * V.Z;
        }

        /// <summary>
        /// Passes num and 3 to Format.GAS and replaces every comma in the result with a dot, so a
        /// comma decimal separator comes out as a dot.
        /// </summary>
        public static string MWN(float num)
        {
            return Format.GAS((object)num, 3).Replace(",", ".");
        }

        /// <summary>
        /// Returns side 0 Z at the grid cell nearest (x, Y) when that cell has a value, and
        /// otherwise side 0 Z at the cell nearest (X0, Y0). Coordinates become indices by dividing
        /// by MW_GS and rounding; with MW_GS 0.1, 1.26 maps to index 13. Y0 is passed by ref but
        /// not changed.
        /// </summary>
        private static float GetZDrop(
          ref OffsetArray<GridValue> GD,
          float X0,
          ref float Y0,
          float x,
          float Y)
        {
            // The (X0, Y0) cell is read without a HasValue check and serves as the fallback.
            float z = GD[(long)(int)Math.Round((double)X0 / MW_DataGen.MW_GS), (long)(int)Math.Round((double)Y0 / MW_DataGen.MW_GS)].Side[0].Z;
            if ((int)GD[(long)(int)Math.Round((double)x / MW_DataGen.MW_GS), (long)(int)Math.Round((double)Y / MW_DataGen.MW_GS)].Side[0].HasValue == 1)
                z = GD[(long)(int)Math.Round((double)x / MW_DataGen.MW_GS), (long)(int)Math.Round((double)Y / MW_DataGen.MW_GS)].Side[0].Z;
            return z;
        }

        /// <summary>
        /// Copies this work's prepared drill files from UserDataPath\tempFA into GetInDir_MW();
        /// their names start with W and the Nest_Windex value. It copies BV0_n and BV1_n for each
        /// drilling n, then BD0 and BD1. File.Copy without an overwrite flag throws if a target
        /// already exists.
        /// </summary>
        private static void GenDrillCoverVkD(ref DentalCAM.ViewModels.Module.Work W)
        {
            short workIndex = Convert.ToInt16((object)W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex));
            // drill is compared as a double with C_NumDrillings, so a count of 0 copies no
            // per-drill files.
            for (short drill = 1; (double)drill <= Convert.ToDouble((object)W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); ++drill)
            {
                System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + workIndex.ToString() + "BV0_" + drill.ToString() + ".stl", MW_DataGen.GetInDir_MW() + "BV0_" + drill.ToString() + ".stl");
                System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + workIndex.ToString() + "BV1_" + drill.ToString() + ".stl", MW_DataGen.GetInDir_MW() + "BV1_" + drill.ToString() + ".stl");
            }
            System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "BD0.stl", MW_DataGen.GetInDir_MW() + "BD0.stl");
            System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "BD1.stl", MW_DataGen.GetInDir_MW() + "BD1.stl");
        }

        /// <summary>
        /// Builds drill cover data unless there are no drillings. When a drill vector file exists
        /// it only copies prepared files. Otherwise it reads each drill mesh, sorts its faces by
        /// color into top, bottom and wall lists, and saves a vector per drill. It then writes BD0,
        /// BD1 and BGzbg and merges the rasterised caps into GD.
        /// </summary>
        private static void GenDrillCover(
          ref DentalCAM.ViewModels.Module.Work W,
          ref OffsetArray<GridValue> GD,
          float Zmat,
          ref OffsetArray<byte> MyWV)
        {
            tdFe[] DfE = (tdFe[])null;
            float X0 = 0.0f;
            float Y0 = 0.0f;
            float Z0 = 0.0f;
            List<List<tdFe>> tdFeList = new List<List<tdFe>>();
            // With zero drillings nothing is read, written or copied.
            if (Convert.ToDouble((object)W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) == 0.0)
                return;

            if (OEM.Instance.HaveBohrVektorDatei())
            {
                MW_DataGen.GenDrillCoverVkD(ref W);
            }
            else
            {
                // List 0 collects faces with color 0, list 1 faces with color 1, and list 2 every
                // other face; each list spans all drills.
                for (int listIndex = 0; listIndex < 3; ++listIndex)
                    tdFeList.Add(new List<tdFe>());
                int topCount = 0;
                int bottomCount = 0;
                int sideCount = 0;
                CalcMonitor.ShowGrid(ref GD, 0.0f, 1f);
                // dest is a scratch grid with GD's bounds that receives only the cap faces, so GD
                // changes only in the merge below.
                OffsetArray<GridValue> dest = new OffsetArray<GridValue>((long)GD.GetLowerBound(0), (long)GD.GetUpperBound(0), (long)GD.GetLowerBound(1), (long)GD.GetUpperBound(1));
                for (short drill = 1; (double)drill <= Convert.ToDouble((object)W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); ++drill)
                {
                    // X0, Y0 and Z0 are never assigned after their declaration, so each drill's
                    // vector starts at (0, 0, 0) before SetProjektionspunkt updates it.
                    P3D drillVector = new P3D();
                    drillVector.X = X0;
                    drillVector.Y = Y0;
                    drillVector.Z = Z0;
                    MeldeRix.ColoredMeshf Mesh1;
                    // Each drill mesh is read from UserDataPath\tempFA as W, then the Nest_Windex
                    // value, then B, the drill number and _D.stl.
                    MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "B" + drill.ToString() + "_D.stl", out DfE, out Mesh1, false);
                    for (int face = 1; face < DfE.Length; ++face)
                    {
                        if ((int)DfE[face].Color == 0)
                        {
                            ++topCount;
                            // The face color is replaced by the drill number, so once stored it no
                            // longer tells top from bottom.
                            DfE[face].Color = drill;
                            DfE[face].NormalZ = 1f;
                            tdFeList[0].Add(DfE[face]);
                            // Top faces project their second corner, in rounded grid units,
                            // against +Zmat. Bottom faces below use -Zmat.
                            MW_Math.SetProjektionspunkt((int)Math.Round((double)DfE[face].Point2X / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[face].Point2Y / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[face].Point2Z / MW_DataGen.MW_GS), ref drillVector, (int)Math.Round((double)Zmat / MW_DataGen.MW_GS), ref MyWV);
                            Mill.SetDfeInGrid(ref DfE[face], ref dest, 0.05f, (byte)1, 0.0f, false);
                        }
                        else if ((int)DfE[face].Color == 1)
                        {
                            ++bottomCount;
                            DfE[face].Color = drill;
                            DfE[face].NormalZ = -1f;
                            tdFeList[1].Add(DfE[face]);
                            MW_Math.SetProjektionspunkt((int)Math.Round((double)DfE[face].Point2X / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[face].Point2Y / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[face].Point2Z / MW_DataGen.MW_GS), ref drillVector, (int)Math.Round(-1.0 * (double)Zmat / MW_DataGen.MW_GS), ref MyWV);
                            Mill.SetDfeInGrid(ref DfE[face], ref dest, 0.05f, (byte)1, 0.0f, false);
                        }
                        else
                        {
                            ++sideCount;
                            DfE[face].Color = drill;
                            tdFeList[2].Add(DfE[face]);
                        }
                    }
                    // Vector BV<n> is saved once the projection has updated drillVector.
                    MW_DataGen.SaveVector("BV" + drill.ToString(), ref drillVector, "");
                    // These writes sit inside the drill loop, so each pass rewrites BD0, BD1 and
                    // BGzbg with the faces of all drills read so far. After the last drill, the
                    // files hold every drill.
                    for (int listIndex = 0; listIndex < 3; ++listIndex)
                    {
                        if (listIndex == 0)
                            MW_DataGen.WriteSTL(MW_DataGen.InDir + "BD0.stl", tdFeUtils.ToMesh(tdFeList[listIndex], false));
                        else if (listIndex == 1)
                            MW_DataGen.WriteSTL(MW_DataGen.InDir + "BD1.stl", tdFeUtils.ToMesh(tdFeList[listIndex], false));
                        else
                            MW_DataGen.WriteSTL(MW_DataGen.InDir + "BGzbg.stl", tdFeUtils.ToMesh(tdFeList[listIndex], false));
                    }
                    // The drill's source mesh is also kept as BPf followed by the drill number,
                    // overwriting any earlier copy.
                    System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "B" + drill.ToString() + "_D.stl", MW_DataGen.InDir + "\\BPf" + drill.ToString() + ".stl", true);
                }
                CalcMonitor.ShowGrid(ref GD, 0.0f, 1f);
                // Merges dest into GD for both sides. A GD cell with no value takes dest's Z, and
                // a cell with a value keeps the larger of the two.
                for (byte side = 0; side <= 1; ++side)
                {
                    for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); ++x)
                    {
                        for (int y = GD.GetLowerBound(1); y < GD.GetLength(1); ++y)
                        {
                            if ((int)dest[x, y].Side[side].HasValue == 1)
                            {
                                // On side 1, dest Z is negated to match GD's flipped side 1 sign
                                // before the comparison. Those GD cells also get style Drilling,
                                // which keeps them out of the range ColectPreplines marks.
                                if (side == 1)
                                {
                                    dest[x, y].Side[side].Z = dest[x, y].Side[side].Z * -1f;
                                    GD[x, y].Side[side].Style = ParameterAddresses.DfEcode.Drilling;
                                }
                                // Example: GD side 0 Z of 1.2 and dest 1.5 give 1.5, while dest
                                // 1.0 leaves 1.2.
                                if ((int)GD[x, y].Side[side].HasValue == 0)
                                {
                                    GD[x, y].Side[side].Z = dest[x, y].Side[side].Z;
                                    GD[x, y].Side[side].HasValue = (byte)1;
                                    CalcMonitor.PrintPoint(side, x, y, (byte)250, (byte)250, (byte)250, (byte)2);
                                }
                                else if ((double)GD[x, y].Side[side].Z < (double)dest[x, y].Side[side].Z)
                                {
                                    GD[x, y].Side[side].Z = dest[x, y].Side[side].Z;
                                    CalcMonitor.PrintPoint(side, x, y, (byte)200, (byte)200, (byte)200, (byte)2);
                                }
                            }
                        }
                    }
                }
                // FBC.CalcNV runs for side 0 and side 1 only after the merge, so it works on the
                // updated grid.
                FBC.CalcNV(ref GD, (byte)0, 0.05f);
                FBC.CalcNV(ref GD, (byte)1, 0.05f);
                CalcMonitor.ShowGrid(ref GD, 0.0f, 1f);
            }
        }
    }
}
