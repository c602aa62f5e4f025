/*
 * Reads drill definitions from the .spl file next to the work file and turns them into direction
 * vectors and STL ring meshes. DrillVectorFile parses the file with ReadBDT into entries of a
 * diameter and three points, and stores the entry count as C_NumDrillings. For each drill whose
 * two directions both pass DrillDetailAx5.CheckDrillVector, it saves both vectors and adds a ring
 * to the BD0 and BD1 STL files in the user's tempFA folder. GenBNG builds each ring by tilting the
 * point into the drill's frame, laying out a 180-triangle fan there and tilting it back.
 */
using System;
using System.IO;

namespace DentalCAM.ViewModels.Module
{
    internal static class Lorviro
    {
        /// <summary>
        /// D0 and D1 receive the same diameter. P0 is the end whose Z is not lower than the other
        /// end's, PM is the middle row, and P1 is the other end.
        /// </summary>
        private struct BG
        {
            public float D0;
            public float D1;
            public P3D P0;
            public P3D PM;
            public P3D P1;
        }

        public static void DrillVectorFile(ref Work W)
        {
            BG[] BV = null;
            P3D V1, V0;
            V1 = new P3D();
            V0 = new P3D();
            // The .spl name replaces the last three characters of the work file name, so crown.stl
            // becomes crown.spl.
            if (File.Exists(Nesting.GetFolderName() + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Substring(0, W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Length - 3) + "spl") == false)
            {
                return;
            }
            ReadBDT(Nesting.GetFolderName() + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Substring(0, W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Length - 3) + "spl", ref BV);
            // The stored count includes every parsed entry, also those the vector checks skip
            // below.
            W.SetParameter(ParameterAddresses.WorkConstants.C_NumDrillings, BV.Length - 1, true);
            // Every accepted drill goes to these same two file names, one per side of the drill.
            string bd0FileName = Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BD0.stl";
            string bd1FileName = Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BD1.stl";
            for (short drillIndex = 1; drillIndex < BV.Length; drillIndex = (short)(drillIndex + 1))
            {
                // The first direction runs from PM towards P0, the second from P1 towards PM; a
                // drill is processed only when both pass CheckDrillVector.
                V0.X = BV[drillIndex].P0.X - BV[drillIndex].PM.X;
                V0.Y = BV[drillIndex].P0.Y - BV[drillIndex].PM.Y;
                V0.Z = BV[drillIndex].P0.Z - BV[drillIndex].PM.Z;
                MW_DataGen.NormaliseVector(ref V0);
                if (DrillDetailAx5.CheckDrillVector(ref V0) == 0)
                {
                    continue;
                }
                V0.X = BV[drillIndex].PM.X - BV[drillIndex].P1.X;
                V0.Y = BV[drillIndex].PM.Y - BV[drillIndex].P1.Y;
                V0.Z = BV[drillIndex].PM.Z - BV[drillIndex].P1.Z;
                MW_DataGen.NormaliseVector(ref V0);
                if (DrillDetailAx5.CheckDrillVector(ref V0) != 0)
                {
                    // Recomputed because the second check overwrote V0.
                    V0.X = BV[drillIndex].P0.X - BV[drillIndex].PM.X;
                    V0.Y = BV[drillIndex].P0.Y - BV[drillIndex].PM.Y;
                    V0.Z = BV[drillIndex].P0.Z - BV[drillIndex].PM.Z;
                    MW_DataGen.NormaliseVector(ref V0);
                    // The BD0 ring is centred on P0.
                    V1.X = BV[drillIndex].P0.X;
                    V1.Y = BV[drillIndex].P0.Y;
                    V1.Z = BV[drillIndex].P0.Z;
                    MW_DataGen.SaveVector(Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BV0_" + (drillIndex).ToString(), ref V0, "");
                    GenBNG(bd0FileName, drillIndex, ref V0, ref V1, BV[drillIndex].D0);
                    // The BD1 side uses the P1-to-PM direction and centres its ring on P1, again
                    // with D0, which equals D1 as read.
                    V0.X = BV[drillIndex].PM.X - BV[drillIndex].P1.X;
                    V0.Y = BV[drillIndex].PM.Y - BV[drillIndex].P1.Y;
                    V0.Z = BV[drillIndex].PM.Z - BV[drillIndex].P1.Z;
                    MW_DataGen.NormaliseVector(ref V0);
                    V1.X = BV[drillIndex].P1.X;
                    V1.Y = BV[drillIndex].P1.Y;
                    V1.Z = BV[drillIndex].P1.Z;
                    MW_DataGen.SaveVector(Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BV1_" + (drillIndex).ToString(), ref V0, "");
                    GenBNG(bd1FileName, drillIndex, ref V0, ref V1, BV[drillIndex].D0);
                }
            }
        }

        /// <summary>
        /// Tilts P by rotations built from atan(Y/Z) and atan(X/Z) of the drill direction. It then
        /// lays out 180 triangles of radius D0/2 around the tilted point in a plane of constant Z,
        /// turns them back with the negated angles through TiltDfERev, and tags each triangle with
        /// Bindex as its Color.
        /// </summary>
        private static void GenBNG(string FileName, short Bindex, ref P3D BV, ref P3D P, float D0)
        {
            float[,] RXY = null;
            float[,] RX = null;
            tdFe BG0;
            BG0 = default(tdFe);
            tdFe BBG;
            BBG = default(tdFe);
            Calc.GetRotationMatrix((float)(Math.Atan(BV.Y / BV.Z) * 1.0), ref RX);
            Calc.GetRotationMatrix((float)(Math.Atan(BV.X / BV.Z) * 1.0), ref RXY);
            BG0.Point1X = P.X;
            BG0.Point1Y = P.Y;
            BG0.Point1Z = P.Z;
            Calc.TiltDfE(ref RX, ref RXY, ref BG0, ref BBG);
            tdFe[] ring = new tdFe[181];
            float radius = D0 / 2f;
            float angle = 0f;
            // Segment s spans angles 2π(s-1)/180 to 2πs/180, so segments 1 to 180 close the
            // circle. Point2 is the centre and the normal is +Z.
            for (short segment = 1; segment < ring.Length; segment = (short)(segment + 1))
            {
                float previousAngle = angle;
                angle = (float)((double)segment / 180.0 * 2.0 * Calc.Pi());
                ring[segment].Point2X = BBG.Point1X;
                ring[segment].Point2Y = BBG.Point1Y;
                ring[segment].Point2Z = BBG.Point1Z;
                ring[segment].NormalZ = 1f;
                // Sin drives X and Cos drives Y, so the circle starts on the +Y side of the
                // centre.
                ring[segment].Point1X = (float)((double)ring[segment].Point2X + Math.Sin(angle) * (double)radius);
                ring[segment].Point1Y = (float)((double)ring[segment].Point2Y + Math.Cos(angle) * (double)radius);
                ring[segment].Point1Z = ring[segment].Point2Z;
                ring[segment].Point3X = (float)((double)ring[segment].Point2X + Math.Sin(previousAngle) * (double)radius);
                ring[segment].Point3Y = (float)((double)ring[segment].Point2Y + Math.Cos(previousAngle) * (double)radius);
                ring[segment].Point3Z = ring[segment].Point2Z;
            }
            Calc.GetRotationMatrix((float)(Math.Atan(BV.Y / BV.Z) * -1.0), ref RX);
            Calc.GetRotationMatrix((float)(Math.Atan(BV.X / BV.Z) * -1.0), ref RXY);
            tdFe[] tiltedRing = new tdFe[ring.Length];
            for (short segment = 1; segment < ring.Length; segment = (short)(segment + 1))
            {
                Calc.TiltDfERev(ref RX, ref RXY, ref ring[segment], ref tiltedRing[segment]);
                tiltedRing[segment].Color = Bindex;
            }
            MW_DataGen.WriteSTL(FileName, tdFeUtils.ToMesh(tiltedRing, false));
        }

        /// <summary>
        /// Each block starts with a "Diameter:" line followed by up to three lines of three
        /// semicolon-terminated numbers, which fill rows 1 to 3 of R. Lines outside blocks are
        /// ignored, and b[0] stays empty.
        /// </summary>
        private static void ReadBDT(string FileName, ref BG[] b)
        {
            float[,] R = new float[4, 4];
            b = new BG[1];
            using (StreamReader t = Utils.IOStreamHelper.CreateReader(FileName))
            {
                while (!t.EndOfStream)
                {
                    string text = t.ReadLine();
                    if (text.StartsWith("Diameter:"))
                    {
                        // The diameter is taken from the 10 characters after the 9-character
                        // label, passed through Main.CheckKomma and then converted.
                        float diameter = Convert.ToSingle(Main.CheckKomma(text.Substring(9, 10).Trim()));
                        for (byte row = 1; row < 4; row = (byte)(row + 1))
                        {
                            text = t.ReadLine();
                            // A blank third row means only two points were given: the second row
                            // becomes the end point and their midpoint becomes the middle row.
                            if (string.IsNullOrEmpty(text) && row == 3)
                            {
                                for (byte column = 1; column < 4; column = (byte)(column + 1))
                                {
                                    R[row, column] = R[2, column];
                                }
                                for (byte column = 1; column < 4; column = (byte)(column + 1))
                                {
                                    R[2, column] = (R[1, column] + R[3, column]) / 2f;
                                }
                                continue;
                            }
                            for (byte column = 1; column < 4; column = (byte)(column + 1))
                            {
                                // Each value must end with ';'. The text before it is converted,
                                // and the rest is kept for the next column.
                                short afterSemicolon = (short)(text.IndexOf(";") + 1);
                                R[row, column] = Convert.ToSingle(Main.CheckKomma(text.Substring(0, afterSemicolon - 1).Trim()));
                                text = text.Substring(afterSemicolon);
                            }
                        }
                        Array.Resize(ref b, b.Length + 1);
                        b[b.Length - 1].D0 = diameter;
                        b[b.Length - 1].D1 = diameter;
                        // Points are ordered so that P0 is the end with the higher Z; on equal Z
                        // the first row stays P0.
                        if ((double)R[1, 3] < (double)R[3, 3])
                        {
                            b[b.Length - 1].P0.X = R[3, 1];
                            b[b.Length - 1].P0.Y = R[3, 2];
                            b[b.Length - 1].P0.Z = R[3, 3];
                            b[b.Length - 1].PM.X = R[2, 1];
                            b[b.Length - 1].PM.Y = R[2, 2];
                            b[b.Length - 1].PM.Z = R[2, 3];
                            b[b.Length - 1].P1.X = R[1, 1];
                            b[b.Length - 1].P1.Y = R[1, 2];
                            b[b.Length - 1].P1.Z = R[1, 3];
                            continue;
                        }
                        b[b.Length - 1].P0.X = R[1, 1];
                        b[b.Length - 1].P0.Y = R[1, 2];
                        b[b.Length - 1].P0.Z = R[1, 3];
                        b[b.Length - 1].PM.X = R[2, 1];
                        b[b.Length - 1].PM.Y = R[2, 2];
                        b[b.Length - 1].PM.Z = R[2, 3];
                        b[b.Length - 1].P1.X = R[3, 1];
                        b[b.Length - 1].P1.Y = R[3, 2];
                        b[b.Length - 1].P1.Z = R[3, 3];
                    }
                }
            }
        }
    }
}
