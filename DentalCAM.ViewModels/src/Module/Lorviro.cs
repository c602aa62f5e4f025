using System;
using System.IO;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Builds drill channel ring meshes from a drill vector file that sits next to the work file
    /// with an "spl" extension.
    /// </summary>
    internal static class Lorviro
    {
        /// <summary>
        /// One drill from the file: P0 and P1 are the channel ends, PM the middle point; D0 and D1
        /// both hold the read diameter.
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
            // The file name swaps the last three characters of the work file name, e.g.
            // "crown.stl" becomes "crown.spl".
            if (File.Exists(Nesting.GetFolderName() + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Substring(0, W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Length - 3) + "spl") == false)
            {
                return;
            }
            ReadBDT(Nesting.GetFolderName() + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Substring(0, W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFileName).ToString().Length - 3) + "spl", ref BV);
            // BV index 0 is an unused slot, so the drill count is Length - 1.
            W.SetParameter(ParameterAddresses.WorkConstants.C_NumDrillings, BV.Length - 1, true);
            string Text = Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BD0.stl";
            string Text2 = Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BD1.stl";
            for (short num = 1; num < BV.Length; num = (short)(num + 1))
            {
                V0.X = BV[num].P0.X - BV[num].PM.X;
                V0.Y = BV[num].P0.Y - BV[num].PM.Y;
                V0.Z = BV[num].P0.Z - BV[num].PM.Z;
                MW_DataGen.NormaliseVector(ref V0);
                // Both halves, P0 to PM and PM to P1, must pass CheckDrillVector; if either fails
                // the drill is skipped but still counted above.
                if (DrillDetailAx5.CheckDrillVector(ref V0) == 0)
                {
                    continue;
                }
                V0.X = BV[num].PM.X - BV[num].P1.X;
                V0.Y = BV[num].PM.Y - BV[num].P1.Y;
                V0.Z = BV[num].PM.Z - BV[num].P1.Z;
                MW_DataGen.NormaliseVector(ref V0);
                if (DrillDetailAx5.CheckDrillVector(ref V0) != 0)
                {
                    V0.X = BV[num].P0.X - BV[num].PM.X;
                    V0.Y = BV[num].P0.Y - BV[num].PM.Y;
                    V0.Z = BV[num].P0.Z - BV[num].PM.Z;
                    MW_DataGen.NormaliseVector(ref V0);
                    V1.X = BV[num].P0.X;
                    V1.Y = BV[num].P0.Y;
                    V1.Z = BV[num].P0.Z;
                    // Each accepted drill writes two direction vectors and two rings, one at P0
                    // into the BD0 file and one at P1 into the BD1 file, both using D0.
                    MW_DataGen.SaveVector(Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BV0_" + (num).ToString(), ref V0, "");
                    GenBNG(Text, num, ref V0, ref V1, BV[num].D0);
                    V0.X = BV[num].PM.X - BV[num].P1.X;
                    V0.Y = BV[num].PM.Y - BV[num].P1.Y;
                    V0.Z = BV[num].PM.Z - BV[num].P1.Z;
                    MW_DataGen.NormaliseVector(ref V0);
                    V1.X = BV[num].P1.X;
                    V1.Y = BV[num].P1.Y;
                    V1.Z = BV[num].P1.Z;
                    MW_DataGen.SaveVector(Utils.ApplicationInfo.UserDataPath + "\\tempFA\\W" + (W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)?.ToString()) + "BV1_" + (num).ToString(), ref V0, "");
                    GenBNG(Text2, num, ref V0, ref V1, BV[num].D0);
                }
            }
        }

        /// <summary>
        /// Makes a 180-segment ring of radius D0/2 around P, perpendicular to BV: the centre is
        /// tilted into a frame where BV points along Z, the ring is built flat there, then tilted
        /// back with the negated angles.
        /// </summary>
        private static void GenBNG(string FileName, short Bindex, ref P3D BV, ref P3D P, float D0)
        {
            float[,] RXY = null;
            float[,] RX = null;
            tdFe BG0;
            BG0 = default(tdFe);
            tdFe BBG;
            BBG = default(tdFe);
            // Angles come from atan(Y/Z) and atan(X/Z), so BV.Z of zero gives infinite or
            // undefined angles.
            Calc.GetRotationMatrix((float)(Math.Atan(BV.Y / BV.Z) * 1.0), ref RX);
            Calc.GetRotationMatrix((float)(Math.Atan(BV.X / BV.Z) * 1.0), ref RXY);
            BG0.Point1X = P.X;
            BG0.Point1Y = P.Y;
            BG0.Point1Z = P.Z;
            Calc.TiltDfE(ref RX, ref RXY, ref BG0, ref BBG);
            tdFe[] ring = new tdFe[181];
            float num = D0 / 2f;
            float num2 = 0f;
            for (short num3 = 1; num3 < ring.Length; num3 = (short)(num3 + 1))
            {
                float num4 = num2;
                // Step k spans angles (k-1)/180 and k/180 of a full turn, so 180 triangles close
                // the circle; index 0 stays empty.
                num2 = (float)((double)num3 / 180.0 * 2.0 * Calc.Pi());
                ring[num3].Point2X = BBG.Point1X;
                ring[num3].Point2Y = BBG.Point1Y;
                ring[num3].Point2Z = BBG.Point1Z;
                ring[num3].NormalZ = 1f;
                ring[num3].Point1X = (float)((double)ring[num3].Point2X + Math.Sin(num2) * (double)num);
                ring[num3].Point1Y = (float)((double)ring[num3].Point2Y + Math.Cos(num2) * (double)num);
                ring[num3].Point1Z = ring[num3].Point2Z;
                ring[num3].Point3X = (float)((double)ring[num3].Point2X + Math.Sin(num4) * (double)num);
                ring[num3].Point3Y = (float)((double)ring[num3].Point2Y + Math.Cos(num4) * (double)num);
                ring[num3].Point3Z = ring[num3].Point2Z;
            }
            Calc.GetRotationMatrix((float)(Math.Atan(BV.Y / BV.Z) * -1.0), ref RX);
            Calc.GetRotationMatrix((float)(Math.Atan(BV.X / BV.Z) * -1.0), ref RXY);
            tdFe[] array = new tdFe[ring.Length];
            for (short num5 = 1; num5 < ring.Length; num5 = (short)(num5 + 1))
            {
                Calc.TiltDfERev(ref RX, ref RXY, ref ring[num5], ref array[num5]);
                array[num5].Color = Bindex;
            }
            MW_DataGen.WriteSTL(FileName, tdFeUtils.ToMesh(array, false));
        }

        /// <summary>
        /// Reads blocks starting with "Diameter:" (value in characters 9 to 18) followed by three
        /// lines of three ';'-terminated numbers, stored in R rows 1 to 3.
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
                        float num = Convert.ToSingle(Main.CheckKomma(text.Substring(9, 10).Trim()));
                        for (byte b2 = 1; b2 < 4; b2 = (byte)(b2 + 1))
                        {
                            text = t.ReadLine();
                            // If the third point line is empty, the second point becomes the far
                            // end and the midpoint is averaged, e.g. ends (0,0,0) and (0,0,4) give
                            // PM (0,0,2).
                            if (string.IsNullOrEmpty(text) && b2 == 3)
                            {
                                for (byte b3 = 1; b3 < 4; b3 = (byte)(b3 + 1))
                                {
                                    R[b2, b3] = R[2, b3];
                                }
                                for (byte b4 = 1; b4 < 4; b4 = (byte)(b4 + 1))
                                {
                                    R[2, b4] = (R[1, b4] + R[3, b4]) / 2f;
                                }
                                continue;
                            }
                            for (byte b5 = 1; b5 < 4; b5 = (byte)(b5 + 1))
                            {
                                short num2 = (short)(text.IndexOf(";") + 1);
                                R[b2, b5] = Convert.ToSingle(Main.CheckKomma(text.Substring(0, num2 - 1).Trim()));
                                text = text.Substring(num2);
                            }
                        }
                        Array.Resize(ref b, b.Length + 1);
                        b[b.Length - 1].D0 = num;
                        b[b.Length - 1].D1 = num;
                        // Ends are ordered so P0 always has the higher Z of rows 1 and 3.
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
