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
        private static void GenUShapeBG(ref DentalCAM.ViewModels.Module.Work W, ref OffsetArray<GridValue> GD)
        {
            tdFe[] DfE = new tdFe[1];
            float num = W.CalcZheight();
            // The plane covers the grid plus an 8-unit margin on every edge. The lower edge uses
            // the lower bound, while the upper edge uses the length minus 1.
            float X1 = (float)((double)GD.GetLowerBound(0) * MW_DataGen.MW_GS - 8.0);
            float Y1 = (float)((double)GD.GetLowerBound(1) * MW_DataGen.MW_GS - 8.0);
            float X2 = (float)((double)(GD.GetLength(0) - 1) * MW_DataGen.MW_GS + 8.0);
            float Y2 = (float)((double)(GD.GetLength(1) - 1) * MW_DataGen.MW_GS + 8.0);
            int index = (int)(short)MW_DataGen.AddToDFE(ref DfE);
            DfE[index].Point1X = X1;
            DfE[index].Point1Y = Y1;
            DfE[index].Point2X = X2;
            DfE[index].Point2Y = Y2;
            DfE[index].Point3X = X1;
            DfE[index].Point3Y = Y2;
            int num1 = (int)(short)MW_DataGen.AddToDFE(ref DfE);
            DfE[num1].Point1X = X1;
            DfE[num1].Point1Y = Y1;
            DfE[num1].Point2X = X2;
            DfE[num1].Point2Y = Y2;
            DfE[num1].Point3X = X2;
            DfE[num1].Point3Y = Y1;
            for (int index1 = 1; index1 < DfE.Length; ++index1)
            {
                // The plane is saved three times, at -Z/2, +Z/2 and 0. The sign flip below relies
                // on the first loop running first, and the last loop sets every point to 0.
                DfE[index1].Point1Z = (float)((double)num / 2.0 * -1.0);
                DfE[index1].Point2Z = (float)((double)num / 2.0 * -1.0);
                DfE[index1].Point3Z = (float)((double)num / 2.0 * -1.0);
            }
            MW_DataGen.SaveFieldInFile(ref DfE, MW_DataGen.InDir + "UBG0.stl", false);
            for (int index1 = 1; index1 < DfE.Length; ++index1)
            {
                DfE[index1].Point1Z = DfE[index1].Point1Z * -1f;
                DfE[index1].Point2Z = DfE[index1].Point2Z * -1f;
                DfE[index1].Point3Z = DfE[index1].Point3Z * -1f;
            }
            MW_DataGen.SaveFieldInFile(ref DfE, MW_DataGen.InDir + "UBG1.stl", false);
            for (int index1 = 1; index1 < DfE.Length; ++index1)
            {
                DfE[index1].Point1Z = 0.0f;
                DfE[index1].Point2Z = 0.0f;
                DfE[index1].Point3Z = 0.0f;
            }
            MW_DataGen.SaveFieldInFile(ref DfE, MW_DataGen.InDir + "UBG.stl", false);
        }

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
            float[] numArray = new float[4];
            numArray[1] = mZ[X1, Y1];
            numArray[2] = mZ[X2, Y2];
            numArray[3] = mZ[X3, Y3];
            float num2 = numArray[1];
            // Side 0 returns the lowest of the three sampled heights, and any other side returns
            // the highest.
            for (byte index = 2; (int)index <= 3; ++index)
            {
                if ((int)Side == 0)
                {
                    if ((double)num2 > (double)numArray[(int)index])
                        num2 = numArray[(int)index];
                }
                else if ((double)num2 < (double)numArray[(int)index])
                    num2 = numArray[(int)index];
            }
            return num2;
        }

        private static byte FindClosestPoint(
          ref PathSets[] P,
          int x,
          int Y,
          ref int LNb,
          ref int RNb,
          ref OffsetArray<GridValue> GD)
        {
            int index1 = 0;
            float num1 = 0.0f;
            for (int index2 = 1; index2 < P.Length; ++index2)
            {
                // The distance is cut to an integer before it is compared. Points that differ by
                // less than one cell tie, and the first one found is kept.
                int num2 = (int)Math.Pow(Math.Pow((double)(x - P[index2].X), 2.0) + Math.Pow((double)(Y - P[index2].Y), 2.0), 0.5);
                if (index2 == 1 || (double)num2 < (double)num1)
                {
                    num1 = (float)num2;
                    index1 = index2;
                }
            }
            // Neighbours are four steps either way along the closed path and wrap around the ends.
            // The path needs more than eight points, or they can still fall out of range. The
            // method always returns 1.
            LNb = index1 - 4;
            RNb = index1 + 4;
            if (LNb < 1)
                LNb += P.Length - 1;
            if (RNb > P.Length - 1)
                RNb -= P.Length - 1;
            return 1;
        }

        private static void CalcAequator(
          byte Side,
          short WTyp,
          ref OffsetArray<GridValue> GD,
          ref PathSets[] P,
          ref OffsetArray<float> mZ)
        {
            ToolCalc.ToolArea ToolA = new ToolCalc.ToolArea();
            float num1 = 0.0f;
            // mZ is rebuilt here, so any array the caller passed in is replaced.
            mZ = new OffsetArray<float>((long)GD.GetLowerBound(0), (long)GD.GetUpperBound(0), (long)GD.GetLowerBound(1), (long)GD.GetUpperBound(1));
            for (int index = 1; index < P.Length; ++index)
            {
                P[index].Zmiddle = (GD[(long)P[index].X, (long)P[index].Y].Side[0].Z + GD[(long)P[index].X, (long)P[index].Y].Side[1].Z * -1.0f) / 2.0f;
                CalcMonitor.PrintPoint(0, P[index].X, P[index].Y, 200, 200, 200, 2);
                // Where side 1 has Z_Mat exactly equal to 1, the side 0 material height replaces
                // the midpoint between the two sides.
                if ((double)GD[(long)P[index].X, (long)P[index].Y].Side[1].Z_Mat == 1.0)
                {
                    P[index].Zmiddle = GD[(long)P[index].X, (long)P[index].Y].Side[0].Z_Mat;
                    CalcMonitor.PrintPoint(0, P[index].X, P[index].Y, byte.MaxValue, (byte)100, (byte)100, 3);
                }
            }
            // For work type 4 on side 0 the whole grid is set flat at the lowest equator Z. In
            // every other case a tool-shaped envelope is swept along the path.
            if ((int)WTyp == 4 && (int)Side == 0)
            {
                for (int index = 1; index < P.Length; ++index)
                {
                    if (index == 1 || (double)P[index].Zmiddle < (double)num1)
                        num1 = P[index].Zmiddle;
                }
                for (int lowerBound1 = GD.GetLowerBound(0); lowerBound1 < GD.GetLength(0); ++lowerBound1)
                {
                    for (int lowerBound2 = GD.GetLowerBound(1); lowerBound2 < GD.GetLength(1); ++lowerBound2)
                        mZ[(long)lowerBound1, (long)lowerBound2] = num1;
                }
            }
            else
            {
                Tool Tool = new Tool();
                Tool.SetParameter(ParameterAddresses.HK.T.D, (object)2);
                Tool.SetParameter(ParameterAddresses.HK.T.DShaft, (object)1);
                Tool.SetParameter(ParameterAddresses.HK.T.lS, (object)10);
                Tool.SetParameter(ParameterAddresses.HK.T.Typ, (object)1);
                ToolCalc.GetToolArea3D(ref Tool, 0.0f, 0.05f, ref ToolA, (short)1, 0.0f, 0.0f);
                for (int lowerBound1 = GD.GetLowerBound(0); lowerBound1 < GD.GetLength(0); ++lowerBound1)
                {
                    for (int lowerBound2 = GD.GetLowerBound(1); lowerBound2 < GD.GetLength(1); ++lowerBound2)
                    {
                        // The start value is ±100 so that the first real envelope value always
                        // wins: the minimum on side 0 and the maximum on side 1.
                        if ((int)Side == 0)
                            mZ[(long)lowerBound1, (long)lowerBound2] = 100f;
                        else
                            mZ[(long)lowerBound1, (long)lowerBound2] = -100f;
                    }
                }
                for (int index1 = 1; index1 < P.Length; ++index1)
                {
                    for (int index2 = 1; index2 < ToolA.RealTool.Length; ++index2)
                    {
                        int X = P[index1].X + ToolA.RealTool[index2].dX;
                        int Y = P[index1].Y + ToolA.RealTool[index2].dY;
                        if (ToolCalc.InRange(ref GD, X, Y, (short)0, (short)0, (short)0, (short)0) == (byte)1)
                        {
                            if ((int)Side == 0)
                            {
                                float num5 = P[index1].Zmiddle + ToolA.RealTool[index2].dZ;
                                if ((double)mZ[(long)X, (long)Y] > (double)num5)
                                    mZ[(long)X, (long)Y] = P[index1].Zmiddle + ToolA.RealTool[index2].dZ;
                            }
                            else
                            {
                                float num5 = P[index1].Zmiddle - ToolA.RealTool[index2].dZ;
                                if ((double)mZ[(long)X, (long)Y] < (double)num5)
                                    mZ[(long)X, (long)Y] = P[index1].Zmiddle - ToolA.RealTool[index2].dZ;
                            }
                        }
                    }
                }
            }
        }

        private static void ColectPreplines(
          ref DentalCAM.ViewModels.Module.Work W,
          ref OffsetArray<GridValue> GD,
          byte Side,
          ref P3D[] LocDir,
          ref byte CheckLoc,
          ref float Zmat,
          ref OffsetArray<byte> MyWV)
        {
            // Engine types 1 and 3 always skip the location-direction check, whatever the caller
            // passed.
            if (EngineSets.GetEngineTyp((short)0) == (byte)1 || EngineSets.GetEngineTyp((short)0) == (byte)3)
                CheckLoc = (byte)0;
            float ProtectiveBeltWidth = 0.0f;
            float CutEdgeThickness = 0.0f;
            Material.GetPPProtectiveBeltGeo(Nesting.GetMaterialID(-1, true), ref ProtectiveBeltWidth, ref CutEdgeThickness);
            float num1;
            if (Side == (byte)1)
                num1 = -1f;
            else
                num1 = 1f;

            PathSets[] P = (PathSets[])null;
            int index2 = 0;
            int num3 = 0;
            int num4 = 0;
            int num5 = 0;
            float num6 = 0.0f;
            float num7 = 0.0f;
            int[,] numArray = new int[5, 1];
            OffsetArray<byte> X1 = new OffsetArray<byte>((long)GD.GetLowerBound(0), (long)GD.GetUpperBound(0), (long)GD.GetLowerBound(1), (long)GD.GetUpperBound(1));
            tdFe[] tddatum1 = new tdFe[1];
            tdFe[] tddatum2 = new tdFe[1];
            tdFe[] tddatum3 = new tdFe[1];
            for (int lowerBound1 = GD.GetLowerBound(0); lowerBound1 < GD.GetLength(0); ++lowerBound1)
            {
                for (int lowerBound2 = GD.GetLowerBound(1); lowerBound2 < GD.GetLength(1); ++lowerBound2)
                {
                    if ((int)GD[(long)lowerBound1, (long)lowerBound2].Side[(int)Side].Style > (int)ParameterAddresses.DfEcode.Fit && (int)GD[(long)lowerBound1, (long)lowerBound2].Side[(int)Side].Style < (int)ParameterAddresses.DfEcode.Drilling)
                        GD[(long)lowerBound1, (long)lowerBound2].Side[(int)Side].Marker = (byte)1;
                    else
                        GD[(long)lowerBound1, (long)lowerBound2].Side[(int)Side].Marker = (byte)0;
                }
            }
            short numB = 0;
            LocDir = new P3D[1];
            // Index 0 of every grid, path and triangle array is unused; loops run from 1, and the
            // resize calls keep one slot more than the number of entries.
            CalcMonitor.ShowGrid(ref GD, -1f, 1f);
            ToolCalc.ToolAreaSet[] TAzVal = (ToolCalc.ToolAreaSet[])null;
            ToolCalc.GetToolArea2D(3f, 1f, 1, ref TAzVal);
            byte num2;
            do
            {
                num2 = (byte)0;
                for (int lowerBound1 = GD.GetLowerBound(0); lowerBound1 < GD.GetLength(0); ++lowerBound1)
                {
                    for (int index1 = GD.GetLowerBound(1) + 1; index1 < GD.GetLength(1); ++index1)
                    {
                        // Outer loop restarts the whole scan after each line it finds. It ends
                        // only after a full pass finds no new start cell, so cost grows with the
                        // number of preparation lines.
                        if ((int)GD[(long)lowerBound1, (long)index1].Side[(int)Side].Marker == 1 && (int)X1[(long)lowerBound1, (long)index1] == 0 && ((int)GD[(long)lowerBound1, (long)(index1 - 1)].Side[(int)Side].Marker == 0 && MW_DataGen.CheckBF(ref numArray, lowerBound1, index1) == (byte)1))
                        {
                            ++numB;
                            Array.Resize<P3D>(ref LocDir, (int)numB + 1);
                            num2 = (byte)1;
                            CalcMonitor.PrintPoint(Side, lowerBound1, index1, byte.MaxValue, (byte)0, (byte)0, 3);
                            FBC.CPA(ref GD, Side, ref P, (byte)1, lowerBound1, index1, (byte)0);
                            float[] numArray1 = new float[P.Length];
                            for (int index3 = 1; index3 < numArray1.Length; ++index3)
                            {
                                CalcMonitor.PrintPoint(Side, P[index3].X, P[index3].Y, byte.MaxValue, byte.MaxValue, byte.MaxValue, 2);
                                X1[(long)P[index3].X, (long)P[index3].Y] = (byte)1;
                                // Side 1 heights are stored with the sign flipped, so num1 = -1
                                // turns them back into real Z before the belt and cone are built.
                                numArray1[index3] = MW_DataGen.GetZoffPrepline(ref GD, Side, ref TAzVal, P[index3].X, P[index3].Y) * num1;
                                // These six tests track the bounding box and the Z range of the
                                // current line. The "index3 == 1" test seeds them from the first
                                // point, so values left from the previous line are dropped.
                                if (index3 == 1 || index2 > P[index3].X)
                                    index2 = P[index3].X;
                                if (index3 == 1 || num3 < P[index3].X)
                                    num3 = P[index3].X;
                                if (index3 == 1 || num4 > P[index3].Y)
                                    num4 = P[index3].Y;
                                if (index3 == 1 || num5 < P[index3].Y)
                                    num5 = P[index3].Y;
                                if (index3 == 1 || num6 > (double)numArray1[index3])
                                    num6 = numArray1[index3];
                                if (index3 == 1 || num7 < (double)numArray1[index3])
                                    num7 = numArray1[index3];
                            }
                            MW_DataGen.GenPPBelt(numB, ref P, ref numArray1, CutEdgeThickness, ProtectiveBeltWidth, ref tddatum3);
                            MW_DataGen.AddToBF(ref numArray, index2, num3, num4, num5);
                            float num8 = (float)(((double)index2 + (double)num3) / 2.0 * MW_DataGen.MW_GS);
                            float num9 = (float)(((double)num4 + (double)num5) / 2.0 * MW_DataGen.MW_GS);
                            // Cone apex sits at the centre of the bounding box, at the middle
                            // height between the lowest and highest prep-line Z. For example, Z
                            // from -1.0 to 3.0 gives 1.0.
                            float num10 = (num6 + num7) / 2f;
                            Array.Resize<tdFe>(ref tddatum2, tddatum2.Length + 2);
                            for (int index3 = 1; index3 <= 2; ++index3)
                            {
                                tddatum2[tddatum2.Length - index3].Point1X = num8;
                                tddatum2[tddatum2.Length - index3].Point1Y = num9;
                                tddatum2[tddatum2.Length - index3].Point1Z = (float)num7;
                                tddatum2[tddatum2.Length - index3].Point2X = num8;
                                tddatum2[tddatum2.Length - index3].Point2Y = num9;
                                tddatum2[tddatum2.Length - index3].Point2Z = (float)num7;
                                tddatum2[tddatum2.Length - index3].Point3X = num8;
                                tddatum2[tddatum2.Length - index3].Point3Y = num9;
                                tddatum2[tddatum2.Length - index3].Point3Z = (float)num7;
                                tddatum2[tddatum2.Length - index3].Color = numB;
                            }
                            // The two CaC triangles share the top-centre point and spread 2 units
                            // left or right and ±1 in Y. This gives a small marker at the line's
                            // maximum Z, tagged with the line number in Color.
                            tddatum2[tddatum2.Length - 2].Point2X = tddatum2[tddatum2.Length - 2].Point2X - 2f;
                            tddatum2[tddatum2.Length - 2].Point2Y = tddatum2[tddatum2.Length - 2].Point2Y - 1f;
                            tddatum2[tddatum2.Length - 2].Point3X = tddatum2[tddatum2.Length - 2].Point3X - 2f;
                            tddatum2[tddatum2.Length - 2].Point3Y = tddatum2[tddatum2.Length - 2].Point3Y + 1f;
                            tddatum2[tddatum2.Length - 1].Point2X = tddatum2[tddatum2.Length - 1].Point2X + 2f;
                            tddatum2[tddatum2.Length - 1].Point2Y = tddatum2[tddatum2.Length - 1].Point2Y - 1f;
                            tddatum2[tddatum2.Length - 1].Point3X = tddatum2[tddatum2.Length - 1].Point3X + 2f;
                            tddatum2[tddatum2.Length - 1].Point3Y = tddatum2[tddatum2.Length - 1].Point3Y + 1f;
                            // Every third path point is used. For the first step the previous
                            // point wraps to the last point, which closes the fan of cone faces
                            // around the loop.
                            for (int index3 = 3; index3 < P.Length; index3 += 3)
                            {
                                Array.Resize<tdFe>(ref tddatum1, tddatum1.Length + 1);
                                int index4;
                                // When index3 is 3, index4 is P.Length - 1, so the first triangle
                                // closes the loop from the last point back to point 3.
                                if (index3 == 3)
                                    index4 = P.Length - 1;
                                else
                                    index4 = index3 - 3;
                                tddatum1[tddatum1.Length - 1].Color = numB;
                                tddatum1[tddatum1.Length - 1].NormalZ = 1f;
                                tddatum1[tddatum1.Length - 1].Point1X = (float)((double)P[index3].X * MW_DataGen.MW_GS);
                                tddatum1[tddatum1.Length - 1].Point1Y = (float)((double)P[index3].Y * MW_DataGen.MW_GS);
                                tddatum1[tddatum1.Length - 1].Point1Z = numArray1[index3];
                                tddatum1[tddatum1.Length - 1].Point2X = (float)((double)P[index4].X * MW_DataGen.MW_GS);
                                tddatum1[tddatum1.Length - 1].Point2Y = (float)((double)P[index4].Y * MW_DataGen.MW_GS);
                                tddatum1[tddatum1.Length - 1].Point2Z = numArray1[index4];
                                tddatum1[tddatum1.Length - 1].Point3X = num8;
                                tddatum1[tddatum1.Length - 1].Point3Y = num9;
                                tddatum1[tddatum1.Length - 1].Point3Z = num10;
                            }
                            if ((int)CheckLoc == 1)
                            {
                                // Each path point, scaled to grid units, is projected against the
                                // work volume to build this line's approach direction in LocDir.
                                // With CheckLoc cleared, the direction stays straight up (0,0,1).
                                for (int index3 = 1; index3 < P.Length; ++index3)
                                    MW_Math.SetProjektionspunkt(P[index3].X, P[index3].Y, (int)Math.Round((double)numArray1[index3] / MW_DataGen.MW_GS), ref LocDir[(int)numB], (int)Math.Round(-1.0 * (double)Zmat / MW_DataGen.MW_GS), ref MyWV);
                            }
                            else
                            {
                                LocDir[(int)numB].X = 0.0f;
                                LocDir[(int)numB].Y = 0.0f;
                                LocDir[(int)numB].Z = 1f;
                            }
                        }
                    }
                }
            }
            while ((int)num2 != 0);
            // PEV is written before the 1.3 extension and PLBG after it. Moving the extension
            // above these writes would change both files.
            MW_DataGen.SaveFieldInFile(ref tddatum1, MW_DataGen.InDir + "PEV.stl", false);
            MW_DataGen.SaveFieldInFile(ref tddatum2, MW_DataGen.InDir + "CaC.stl", false);
            MW_DataGen.SaveFieldInFile(ref tddatum3, MW_DataGen.InDir + "PLSG.stl", false);
            // Each cone triangle is lengthened outward by 1.3 along its edges from the apex. The
            // vector is divided by its XY length only, so the 1.3 is a horizontal reach and Z
            // follows the slope. A rim point straight above the apex gives a zero length and a
            // divide by zero.
            for (int index1 = 1; index1 < tddatum1.Length; ++index1)
            {
                P3D datum = new P3D();
                datum.X = tddatum1[index1].Point1X - tddatum1[index1].Point3X;
                datum.Y = tddatum1[index1].Point1Y - tddatum1[index1].Point3Y;
                datum.Z = tddatum1[index1].Point1Z - tddatum1[index1].Point3Z;
                num1 = (float)Math.Pow(Math.Pow((double)datum.X, 2.0) + Math.Pow((double)datum.Y, 2.0), 0.5);
                datum.X /= num1;
                datum.Y /= num1;
                datum.Z /= num1;
                tddatum1[index1].Point1X = tddatum1[index1].Point1X + 1.3f * datum.X;
                tddatum1[index1].Point1Y = tddatum1[index1].Point1Y + 1.3f * datum.Y;
                tddatum1[index1].Point1Z = tddatum1[index1].Point1Z + 1.3f * datum.Z;
                datum.X = tddatum1[index1].Point2X - tddatum1[index1].Point3X;
                datum.Y = tddatum1[index1].Point2Y - tddatum1[index1].Point3Y;
                datum.Z = tddatum1[index1].Point2Z - tddatum1[index1].Point3Z;
                num1 = (float)Math.Pow(Math.Pow((double)datum.X, 2.0) + Math.Pow((double)datum.Y, 2.0), 0.5);
                datum.X /= num1;
                datum.Y /= num1;
                datum.Z /= num1;
                tddatum1[index1].Point2X = tddatum1[index1].Point2X + 1.3f * datum.X;
                tddatum1[index1].Point2Y = tddatum1[index1].Point2Y + 1.3f * datum.Y;
                tddatum1[index1].Point2Z = tddatum1[index1].Point2Z + 1.3f * datum.Z;
            }
            MW_DataGen.SaveFieldInFile(ref tddatum1, MW_DataGen.InDir + "PLBG.stl", false);
        }

        private static void GenPPBelt(
          short Nr,
          ref PathSets[] P,
          ref float[] Z,
          float dOutside,
          float dInside,
          ref tdFe[] D)
        {
            P3D Normal = new P3D();
            for (int index1 = 3; index1 < P.Length; index1 += 3)
            {
                int index2;
                if (index1 == 3)
                    index2 = P.Length - 1;
                else
                    index2 = index1 - 3;
                // The in-plane normal is the segment direction turned 90 degrees. For example, a
                // step of (+1, 0) cells gives the normal (0, +1) before it is normalised.
                Normal.X = (float)((P[index1].Y - P[index2].Y) * -1 * MW_DataGen.MW_GS);
                Normal.Y = (float)((P[index1].X - P[index2].X) * MW_DataGen.MW_GS);
                Normal.Z = 0.0f;
                MW_DataGen.NormaliseVector(ref Normal);
                // Inner belt: two triangles make a quad from the prep segment out to dInside along
                // the normal, kept at the prep-line height.
                if ((double)dInside > 0.0)
                {
                    int Nb = MW_DataGen.AddToDFE(ref D);
                    D[Nb].NormalZ = -1f;
                    D[Nb].Point1X = (float)((double)P[index1].X * MW_DataGen.MW_GS);
                    D[Nb].Point1Y = (float)((double)P[index1].Y * MW_DataGen.MW_GS);
                    D[Nb].Point1Z = Z[index1];
                    D[Nb].Point2X = (float)((double)P[index2].X * MW_DataGen.MW_GS);
                    D[Nb].Point2Y = (float)((double)P[index2].Y * MW_DataGen.MW_GS);
                    D[Nb].Point2Z = Z[index2];
                    D[Nb].Point3X = D[Nb].Point1X + Normal.X * dInside;
                    D[Nb].Point3Y = D[Nb].Point1Y + Normal.Y * dInside;
                    D[Nb].Point3Z = D[Nb].Point1Z;
                    int num = MW_DataGen.AddToDFE(ref D);
                    // The second triangle copies the first, then replaces point 1 with the offset
                    // end of the other vertex.
                    D[num] = D[num - 1];
                    D[num].Point1X = (float)((double)P[index2].X * MW_DataGen.MW_GS + Normal.X * dInside);
                    D[num].Point1Y = (float)((double)P[index2].Y * MW_DataGen.MW_GS + Normal.Y * dInside);
                }
                // The outer belt is only built when dOutside > 0, and its offset uses dOutside on
                // the opposite side of the normal. So its width follows the cut-edge thickness.
                if ((double)dOutside > 0.0)
                {
                    int Nb = MW_DataGen.AddToDFE(ref D);
                    D[Nb].NormalZ = -1f;
                    D[Nb].Point1X = (float)((double)P[index1].X * MW_DataGen.MW_GS);
                    D[Nb].Point1Y = (float)((double)P[index1].Y * MW_DataGen.MW_GS);
                    D[Nb].Point1Z = Z[index1];
                    D[Nb].Point2X = (float)((double)P[index2].X * MW_DataGen.MW_GS);
                    D[Nb].Point2Y = (float)((double)P[index2].Y * MW_DataGen.MW_GS);
                    D[Nb].Point2Z = Z[index2];
                    D[Nb].Point3X = D[Nb].Point1X - Normal.X * dOutside;
                    D[Nb].Point3Y = D[Nb].Point1Y - Normal.Y * dOutside;
                    D[Nb].Point3Z = D[Nb].Point1Z;
                    int num = MW_DataGen.AddToDFE(ref D);
                    D[num] = D[num - 1];
                    D[num].Point1X = (float)((double)P[index2].X * MW_DataGen.MW_GS - Normal.X * dOutside);
                    D[num].Point1Y = (float)((double)P[index2].Y * MW_DataGen.MW_GS - Normal.Y * dOutside);
                }
            }
        }

        public static void NormaliseVector(ref P3D V)
        {
            // A zero-length vector is returned as it is, with no division.
            float num = (float)Math.Pow(Math.Pow((double)V.X, 2.0) + Math.Pow((double)V.Y, 2.0) + Math.Pow((double)V.Z, 2.0), 0.5);
            if ((double)num == 0.0)
                return;
            ref P3D local1 = ref V;
            float num1 = local1.X / num;
            local1.X = num1;
            ref P3D local2 = ref V;
            float num2 = local2.Y / num;
            local2.Y = num2;
            ref P3D local3 = ref V;
            float num3 = local3.Z / num;
            local3.Z = num3;
        }

        private static float GetZoffPrepline(
          ref OffsetArray<GridValue> GD,
          byte Side,
          ref ToolCalc.ToolAreaSet[] TAzVal,
          int x,
          int Y)
        {
            // -20 is the result when no cell inside the tool footprint holds a value. Neighbour
            // indexes are not range-checked, so the footprint has to stay inside the grid.
            float num = -20f;
            for (short index = 1; index < TAzVal.Length; ++index)
            {
                if ((int)GD[(long)(x + TAzVal[(int)index].dX), (long)(Y + TAzVal[(int)index].dY)].Side[(int)Side].HasValue == 1 && (double)num < (double)GD[(long)(x + TAzVal[(int)index].dX), (long)(Y + TAzVal[(int)index].dY)].Side[(int)Side].Z)
                    num = GD[(long)(x + TAzVal[(int)index].dX), (long)(Y + TAzVal[(int)index].dY)].Side[(int)Side].Z;
            }
            return num;
        }

        private static void AddToBF(ref int[,] BF, int minX, int maxX, int minY, int maxY)
        {
            int[,] oldBF = BF;
            BF = new int[5, oldBF.GetLength(1) + 1];
            // Row 0 stays unused. Rows 1 to 4 hold minX, maxX, minY and maxY, and each new box
            // adds one column.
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

        private static byte CheckBF(ref int[,] BF, int x, int Y)
        {
            for (short index = 1; index < BF.GetLength(1); ++index)
            {
                // The test is strictly inside. A point on a box edge does not count as covered, so
                // a line starting there can still be traced.
                if (BF[1, (int)index] < x && BF[2, (int)index] > x && (BF[3, (int)index] < Y && BF[4, (int)index] > Y))
                    return 0;
            }
            return 1;
        }

        private static void TrimWV(string WVname)
        {
            tdFe[] DfE1 = (tdFe[])null;
            P3D Vector1 = new P3D();
            P3D Vector2 = new P3D();
            string VectorName = "HESV";
            MW_Curves.GetVector(ref VectorName, ref Vector1, ref Vector2);
            Vector1.X = Vector2.X - Vector1.X;
            Vector1.Y = Vector2.Y - Vector1.Y;
            Vector1.Z = Vector2.Z - Vector1.Z;
            // Top and bottom trim heights are ± half of the blank height plus the material
            // tolerance, moved by the material Z shift. For example, height 20 and tolerance 1
            // with no shift give +10.5 and -10.5.
            float num2 = (Nesting.GetHeight() + FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.MaterialTolerance)) / 2f + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            float num3 = (Nesting.GetHeight() + FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.MaterialTolerance)) / -2f + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            MeldeRix.ColoredMeshf Mesh;
            MW_DataGen.ReadSTL(MW_DataGen.InDir + WVname, out DfE1, out Mesh, false);

            int num4 = DfE1.Length - 1;
            // The first half of the triangles is trimmed with pattern T=1 and the second half with
            // T=2. This relies on the file keeping that order.
            for (int index = 1; index < DfE1.Length; ++index)
            {
                float T;
                if ((double)index <= (double)num4 / 2.0)
                    T = 1f;
                else
                    T = 2f;
                MW_DataGen.TrimSTL(ref DfE1[index], ref Vector1, num2, num3, T);
            }
            MW_DataGen.WriteSTL(MW_DataGen.InDir + WVname, tdFeUtils.ToMesh(DfE1, false));
        }

        private static void TrimSTL(ref tdFe DfE, ref P3D V, float Z0, float Z1, float T)
        {
            short[] Extra = new short[4];
            float[] numArray = new float[4];
            if ((double)T == 1.0)
            {
                Extra[1] = (short)1;
                Extra[2] = (short)1;
                Extra[3] = (short)1;
                numArray[1] = Z0;
                numArray[2] = Z1;
                numArray[3] = Z0;
            }
            else
            {
                Extra[1] = (short)1;
                Extra[2] = (short)1;
                Extra[3] = (short)1;
                numArray[1] = Z1;
                numArray[2] = Z1;
                numArray[3] = Z0;
            }
            // Each vertex slides along V until it reaches its target Z. V must have a Z part that
            // is not zero, otherwise the result is a divide by zero.
            float num1 = ((float)Extra[1] * numArray[1] - DfE.Point1Z) / V.Z;
            DfE.Point1X += num1 * V.X;
            DfE.Point1Y += num1 * V.Y;
            DfE.Point1Z += num1 * V.Z;
            float num2 = ((float)Extra[2] * numArray[2] - DfE.Point2Z) / V.Z;
            DfE.Point2X += num2 * V.X;
            DfE.Point2Y += num2 * V.Y;
            DfE.Point2Z += num2 * V.Z;
            float num3 = ((float)Extra[3] * numArray[3] - DfE.Point3Z) / V.Z;
            DfE.Point3X += num3 * V.X;
            DfE.Point3Y += num3 * V.Y;
            DfE.Point3Z += num3 * V.Z;
        }

        public static string MWN(float num)
        {
            // The comma is replaced with a dot so that numbers written on comma-decimal locales
            // stay readable.
            return Format.GAS((object)num, 3).Replace(",", ".");
        }

        private static float GetZDrop(
          ref OffsetArray<GridValue> GD,
          float X0,
          ref float Y0,
          float x,
          float Y)
        {
            // The result falls back to the Z at (X0, Y0) unless the cell at (x, Y) holds a value.
            // Both points are rounded to the nearest grid cell.
            float num = GD[(long)(int)Math.Round((double)X0 / MW_DataGen.MW_GS), (long)(int)Math.Round((double)Y0 / MW_DataGen.MW_GS)].Side[0].Z;
            if ((int)GD[(long)(int)Math.Round((double)x / MW_DataGen.MW_GS), (long)(int)Math.Round((double)Y / MW_DataGen.MW_GS)].Side[0].HasValue == 1)
                num = GD[(long)(int)Math.Round((double)x / MW_DataGen.MW_GS), (long)(int)Math.Round((double)Y / MW_DataGen.MW_GS)].Side[0].Z;
            return num;
        }

        private static void GenDrillCoverVkD(ref DentalCAM.ViewModels.Module.Work W)
        {
            short num = Convert.ToInt16((object)W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex));
            // File.Copy is called without overwrite, so the copy throws if the target file already
            // exists in the input folder.
            for (short index = 1; (double)index <= Convert.ToDouble((object)W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); ++index)
            {
                System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + num.ToString() + "BV0_" + index.ToString() + ".stl", MW_DataGen.GetInDir_MW() + "BV0_" + index.ToString() + ".stl");
                System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + num.ToString() + "BV1_" + index.ToString() + ".stl", MW_DataGen.GetInDir_MW() + "BV1_" + index.ToString() + ".stl");
            }
            System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "BD0.stl", MW_DataGen.GetInDir_MW() + "BD0.stl");
            System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "BD1.stl", MW_DataGen.GetInDir_MW() + "BD1.stl");
        }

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
            // When there are no drillings, nothing is written and the grid stays as it is.
            if (Convert.ToDouble((object)W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) == 0.0)
                return;

            if (OEM.Instance.HaveBohrVektorDatei())
            {
                MW_DataGen.GenDrillCoverVkD(ref W);
            }
            else
            {
                for (int index = 0; index < 3; ++index)
                    tdFeList.Add(new List<tdFe>());
                int num1 = 0;
                int num2 = 0;
                int num3 = 0;
                CalcMonitor.ShowGrid(ref GD, 0.0f, 1f);
                OffsetArray<GridValue> dest = new OffsetArray<GridValue>((long)GD.GetLowerBound(0), (long)GD.GetUpperBound(0), (long)GD.GetLowerBound(1), (long)GD.GetUpperBound(1));
                for (short index1 = 1; (double)index1 <= Convert.ToDouble((object)W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); ++index1)
                {
                    P3D datum = new P3D();
                    datum.X = X0;
                    datum.Y = Y0;
                    datum.Z = Z0;
                    MeldeRix.ColoredMeshf Mesh1;
                    MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "B" + index1.ToString() + "_D.stl", out DfE, out Mesh1, false);
                    for (int index2 = 1; index2 < DfE.Length; ++index2)
                    {
                        // Color 0 marks top faces and color 1 marks bottom faces; every other
                        // value counts as side wall. Color is then set to the drill number so the
                        // faces can be traced back.
                        if ((int)DfE[index2].Color == 0)
                        {
                            ++num1;
                            DfE[index2].Color = index1;
                            DfE[index2].NormalZ = 1f;
                            tdFeList[0].Add(DfE[index2]);
                            MW_Math.SetProjektionspunkt((int)Math.Round((double)DfE[index2].Point2X / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[index2].Point2Y / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[index2].Point2Z / MW_DataGen.MW_GS), ref datum, (int)Math.Round((double)Zmat / MW_DataGen.MW_GS), ref MyWV);
                            Mill.SetDfeInGrid(ref DfE[index2], ref dest, 0.05f, (byte)1, 0.0f, false);
                        }
                        else if ((int)DfE[index2].Color == 1)
                        {
                            ++num2;
                            DfE[index2].Color = index1;
                            DfE[index2].NormalZ = -1f;
                            tdFeList[1].Add(DfE[index2]);
                            MW_Math.SetProjektionspunkt((int)Math.Round((double)DfE[index2].Point2X / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[index2].Point2Y / MW_DataGen.MW_GS), (int)Math.Round((double)DfE[index2].Point2Z / MW_DataGen.MW_GS), ref datum, (int)Math.Round(-1.0 * (double)Zmat / MW_DataGen.MW_GS), ref MyWV);
                            Mill.SetDfeInGrid(ref DfE[index2], ref dest, 0.05f, (byte)1, 0.0f, false);
                        }
                        else
                        {
                            ++num3;
                            DfE[index2].Color = index1;
                            tdFeList[2].Add(DfE[index2]);
                        }
                    }
                    // Vector BV<n> is saved once the projection has updated datum.
                    MW_DataGen.SaveVector("BV" + index1.ToString(), ref datum, "");
                    // All three files are written again after each drill. Since the lists keep
                    // growing, the last write holds the faces of every drill.
                    for (int index2 = 0; index2 < 3; ++index2)
                    {
                        if (index2 == 0)
                            MW_DataGen.WriteSTL(MW_DataGen.InDir + "BD0.stl", tdFeUtils.ToMesh(tdFeList[index2], false));
                        else if (index2 == 1)
                            MW_DataGen.WriteSTL(MW_DataGen.InDir + "BD1.stl", tdFeUtils.ToMesh(tdFeList[index2], false));
                        else
                            MW_DataGen.WriteSTL(MW_DataGen.InDir + "BGzbg.stl", tdFeUtils.ToMesh(tdFeList[index2], false));
                    }
                    System.IO.File.Copy(ApplicationInfo.UserDataPath + "\\tempFA\\W" + W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString() + "B" + index1.ToString() + "_D.stl", MW_DataGen.InDir + "\\BPf" + index1.ToString() + ".stl", true);
                }
                CalcMonitor.ShowGrid(ref GD, 0.0f, 1f);
                for (byte index3 = 0; (int)index3 <= 1; ++index3)
                {
                    for (int lowerBound1 = GD.GetLowerBound(0); lowerBound1 < GD.GetLength(0); ++lowerBound1)
                    {
                        for (int lowerBound2 = GD.GetLowerBound(1); lowerBound2 < GD.GetLength(1); ++lowerBound2)
                        {
                            // The drill surfaces are rasterised into their own grid first and
                            // merged only afterwards, so each cell keeps the highest Z. On side 1
                            // the value is negated to match the flipped sign convention of GD.
                            if ((int)dest[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].HasValue == 1)
                            {
                                if ((int)index3 == 1)
                                {
                                    dest[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z = dest[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z * -1f;
                                    // Drilling style is only set on side 1 cells; side 0 cells
                                    // keep their style.
                                    GD[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Style = ParameterAddresses.DfEcode.Drilling;
                                }
                                if ((int)GD[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].HasValue == 0)
                                {
                                    GD[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z = dest[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z;
                                    GD[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].HasValue = (byte)1;
                                    CalcMonitor.PrintPoint(index3, lowerBound1, lowerBound2, (byte)250, (byte)250, (byte)250, (byte)2);
                                }
                                else if ((double)GD[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z < (double)dest[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z)
                                {
                                    GD[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z = dest[(long)lowerBound1, (long)lowerBound2].Side[(int)index3].Z;
                                    CalcMonitor.PrintPoint(index3, lowerBound1, lowerBound2, (byte)200, (byte)200, (byte)200, (byte)2);
                                }
                            }
                        }
                    }
                }
                // Normals are worked out again after the merge because the heights of the merged
                // cells have changed.
                FBC.CalcNV(ref GD, (byte)0, 0.05f);
                FBC.CalcNV(ref GD, (byte)1, 0.05f);
                CalcMonitor.ShowGrid(ref GD, 0.0f, 1f);
            }
        }
    }
}
