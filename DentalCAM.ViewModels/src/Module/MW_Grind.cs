/*
 * Writes grinding tool paths as plain text to a StreamWriter. Each path section opens with a
 * START_C line, lists one "X Y 0" point per line formatted by MW_DataGen.MWN, and closes with an
 * END_C line. GenerateGrindingPath reads the FB X_PathStyle parameter and picks the generator: 0
 * hands off to GrindBlankRough and then counts the side in Mill.mGS.GrindedSide, 2 writes zigzag
 * roughing sections, and 1 writes nested U-shaped passes. The U-shaped generator builds a
 * quarter-circle point set and reuses it for both rounded corners of every pass, rebuilding it
 * only when a pass gets too narrow for the current radius.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using System;
using System.IO;
using System.Numerics;

namespace DentalCAM.ViewModels.Module
{
    public static class MW_Grind
    {

        public static void GenerateGrindingPath(StreamWriter writer, ref Work W, ref FB FB, ref Tool Tool)
        {
            // The style parameter is read and converted again for each test. A style other than 0,
            // 1 or 2 writes nothing to the writer.
            if (Convert.ToDouble(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 0.0)
            {
                GrindBlankRough.GenGrindPathRawRough(writer, ref W, ref FB, ref Tool);
                Mill.mGS.GrindedSide += 1;
            }
            else if (Convert.ToDouble(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 2.0)
            {
                GenerateBlankRough(writer, ref W, ref FB, ref Tool);
            }
            else if (Convert.ToDouble(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 1.0)
            {
                GenUShapePath(ref FB, ref Tool, writer);

            }
        }

        /// <summary>
        /// Writes two or three zigzag sections, one per range of the work. For each section it sets
        /// a start point Points[1], an end point Points[2], a Length to cover across the passes and
        /// a step sign dxMin. Element 0 of Points is never used.
        /// </summary>
        public static void GenerateBlankRough(StreamWriter writer, ref Work W, ref FB FB, ref Tool Tool)
        {
            var Points = new P3D[3];
            short Spaces;
            var dxMin = (short)0;
            var Length = 0f;
            var WR = 0f;
            var dWY = 0f;
            var MaterialDepth = 0f;
            var Ya = 0f;
            var Za = 0f;
            var X1 = 0f;
            var X2 = 0f;
            var Y1 = 0f;
            var Y2 = 0f;
            var Z1 = 0f;
            var Z2 = 0f;
            var rngUsed = (byte)0;
            var WertEinlesenObenundUnten = (byte)0;
            float[] StlExtension = null;
            var Clear = 1f;
            // X1 and Y2 are passed by ref to more than one of these three calls, so the values
            // used below depend on this call order.
            Material.GetGrindBarGeo(ref Z2, ref Y2, ref W);
            W.GetGrindBarNode(ref Ya, ref X1, ref X2, ref WertEinlesenObenundUnten);
            Material.GetUShapeGeo(ref W, Convert.ToInt16(Nesting.GetBlankID()), ref MaterialDepth, ref X1, ref Z1, ref Y1, ref Y2);
            // dWY is the spacing between neighbouring passes. It must be positive, because it
            // divides Length to give the pass count.
            dWY = Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            Za = Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_StopmassZigZag));
            // Entries 2, 3 and 4 of StlExtension place the far ends of the passes in the
            // two-section cases.
            MW_DataGen.GetSTLExtension(MW_DataGen.GetInDir_MW() + "StegG.stl", out StlExtension);
            // Style 0 gives three sections in range order 2, 1, 3, and any other style gives two.
            // When GenerateGrindingPath calls this method the style is 2, so two sections are
            // written.
            if (Convert.ToDouble(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 0.0)
            {
                Spaces = (short)3;
            }
            else
            {
                Spaces = (short)2;
            }

            for (short Space = 1; Space <= Spaces; Space++)
            {
                if (Spaces == 3)
                {
                    if (Space == 1)
                        rngUsed = (byte)2;
                    else if (Space == 2)
                        rngUsed = (byte)1;
                    else if (Space == 3)
                        rngUsed = (byte)3;
                    // WR, the boundary of the current range, is set only in the three-section
                    // case, and only that case measures Length against it.
                    WR = MW_DataGen.GetWorkBoundary(ref W, rngUsed);
                }
                else if (WertEinlesenObenundUnten == 1 | WertEinlesenObenundUnten == 3)
                {
                    if (Space == 1)
                        rngUsed = (byte)2;
                    else if (Space == 2)
                        rngUsed = (byte)4;
                }
                else
                {
                    if (Space == 1)
                        rngUsed = (byte)1;
                    if (Space == 2)
                        rngUsed = (byte)3;
                }

                if (Spaces == 3)
                {
                    if (rngUsed == (byte)1)
                    {
                        // In the three-section case, range 1 passes run along X from boundary 4
                        // (pulled in by D + 0.6) to boundary 2. They start at Y1 + Y2/2 + D/2 +
                        // 0.4 and step toward lower Y (dxMin -1) over the distance to WR + D/2.
                        Points[1].X = (float)(MW_DataGen.GetWorkBoundary(ref W, (byte)4) - (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) + 0.6));
                        Points[1].Y = (float)(Y1 + (Y2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0) + 0.4);
                        Points[2].X = MW_DataGen.GetWorkBoundary(ref W, (byte)2);
                        Points[2].Y = Points[1].Y;
                        Length = (float)Math.Abs(Points[1].Y - (WR + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0));
                        dxMin = (short)-1;
                    }
                    else if (rngUsed == (byte)2)
                    {
                        // Range 2 is a single line along Y spanning Y1 ± Y2/2, at X = Z1 + D/2 +
                        // 0.4. Because rngUsed is 2, each step moves X by -dWY.
                        Points[1].X = (float)(Z1 + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.4);
                        Points[1].Y = Y1 - Y2 / 2f;
                        Points[2].X = Points[1].X;
                        Points[2].Y = Y1 + Y2 / 2f;
                        Length = (float)Math.Abs(Points[1].X - (WR + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0));
                        dxMin = (short)-1;
                    }
                    else if (rngUsed == (byte)3)
                    {
                        // Range 3 mirrors range 1 below the bar: it starts at Y1 - Y2/2 - D/2 -
                        // 0.4 and steps toward higher Y (dxMin +1) up to WR - D/2.
                        Points[1].X = (float)(MW_DataGen.GetWorkBoundary(ref W, (byte)4) - (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) + 0.6));
                        Points[1].Y = (float)(Y1 - (Y2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0) - 0.4);
                        Points[2].X = MW_DataGen.GetWorkBoundary(ref W, (byte)2);
                        Points[2].Y = Points[1].Y;
                        Length = (float)Math.Abs(Points[1].Y - (WR - Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0));
                        dxMin = (short)1;
                    }
                }
                else if (rngUsed == (byte)1)
                {
                    if (WertEinlesenObenundUnten == 2)
                    {
                        // Node value 2 swaps the pass ends: the pass starts at StlExtension[4] -
                        // 0.4 and ends at Ya + D/2 + Clear. Only this first end point is offset by
                        // Za/2 in Y, because every step resets Points[2].Y to Points[1].Y.
                        // Example: with X1 0, Z2 4 and D 2, the start Y is 3.2, so Length is 3.2.
                        Points[1].X = (float)(StlExtension[4] - 0.4);
                        Points[1].Y = (float)(X1 + (Z2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.2));
                        Points[2].X = (float)(Ya + (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + Clear));
                        Points[2].Y = Points[1].Y + Za / 2f;
                        Length = Math.Abs(Points[1].Y - X1);
                        dxMin = (short)-1;
                    }
                    else
                    {
                        Points[1].X = (float)(Ya - (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + Clear));
                        Points[1].Y = (float)(X1 + (Z2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.2));
                        Points[2].X = (float)(StlExtension[2] + 0.4);
                        Points[2].Y = Points[1].Y + Za / 2f;
                        Length = Math.Abs(Points[1].Y - X1);
                        dxMin = (short)-1;
                    }
                }
                else if (rngUsed == (byte)3)
                {
                    if (WertEinlesenObenundUnten == 2)
                    {
                        // Range 3 mirrors range 1 below X1: the start Y is X1 minus the same
                        // margin, the first end point sits Za/2 lower, and the passes step upward
                        // (dxMin +1).
                        Points[1].X = (float)(StlExtension[4] - 0.4);
                        Points[1].Y = (float)(X1 - (Z2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.2));
                        Points[2].X = (float)(Ya + (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + Clear));
                        Points[2].Y = Points[1].Y - Za / 2f;
                        Length = Math.Abs(Points[1].Y - X1);
                        dxMin = (short)1;
                    }
                    else
                    {
                        Points[1].X = (float)(Ya - (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + Clear));
                        Points[1].Y = (float)(X1 - (Z2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.2));
                        Points[2].X = (float)(StlExtension[2] + 0.4);
                        Points[2].Y = Points[1].Y - Za / 2f;
                        Length = Math.Abs(Points[1].Y - X1);
                        dxMin = (short)1;
                    }
                }
                else if (rngUsed == (byte)2)
                {
                    // Points[2].X is set to Ya only so that Length can be measured from the start
                    // X to Ya. It is then reset to Points[1].X, so the pass runs along Y from X1 +
                    // D/2 + Clear to StlExtension[3] - 0.4.
                    Points[1].X = (float)(Ya + (Z2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.2));
                    Points[1].Y = (float)(X1 + (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + Clear));
                    Points[2].X = Ya;
                    Points[2].Y = (float)(StlExtension[3] - 0.4);
                    Length = Math.Abs(Points[1].X - Points[2].X);
                    Points[2].X = Points[1].X;
                    dxMin = (short)-1;
                }
                else if (rngUsed == (byte)4)
                {
                    // Range 4 mirrors range 2 on the low side of Ya and steps X upward (dxMin +1).
                    Points[1].X = (float)(Ya - (Z2 / 2f + Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + 0.2));
                    Points[1].Y = (float)(X1 + (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2.0 + Clear));
                    Points[2].X = Ya;
                    Points[2].Y = (float)(StlExtension[3] - 0.4);
                    Length = Math.Abs(Points[1].X - Points[2].X);
                    Points[2].X = Points[1].X;
                    dxMin = (short)1;
                }
                // The pass count is Length / dWY, truncated. For example, Length 3.2 with dWY 0.5
                // gives 6 passes. A Length shorter than dWY gives 0 passes, and the section then
                // holds only its start point.
                var toAdd = (int)(Length / dWY);
                var dyMin = 0f;
                writer.WriteLine("START_C" + Space);
                byte PointNo = 1;
                // The start point is written once here. Together with the loop, a section writes 2
                // × toAdd points; for example, 6 passes give 12 points.
                writer.WriteLine(MW_DataGen.MWN(Points[PointNo].X) + " " + MW_DataGen.MWN(Points[PointNo].Y) + " " + 0);
                for (int toadd = 1; toadd <= toAdd; toadd++)
                {
                    // PointNo flips on every pass, so the tool runs Points[1] to Points[2] and
                    // then back, which traces the zigzag.
                    if (PointNo != 1)
                        PointNo = 1;
                    else
                    {
                        PointNo = 2;
                        if (rngUsed == 1 | rngUsed == 3)
                            Points[1].X = Points[1].X + dyMin;
                        if (rngUsed == 2 | rngUsed == 4)
                            Points[1].Y = Points[1].Y + dyMin;
                    }

                    writer.WriteLine(MW_DataGen.MWN(Points[PointNo].X) + " " + MW_DataGen.MWN(Points[PointNo].Y) + " " + 0);
                    // Between passes, both points move by dxMin × dWY on the stepping axis (Y for
                    // ranges 1 and 3, X for ranges 2 and 4). The current end point is then written
                    // again at its new offset, forming the link move. No step follows the last
                    // pass.
                    if (toadd != toAdd)
                    {
                        if (rngUsed == 1 | rngUsed == 3)
                        {
                            Points[1].Y = Points[1].Y + dxMin * dWY;
                            Points[2].Y = Points[1].Y;
                        }
                        else
                        {
                            Points[1].X = Points[1].X + dxMin * dWY;
                            Points[2].X = Points[1].X;
                        }

                        writer.WriteLine(MW_DataGen.MWN(Points[PointNo].X) + " " + MW_DataGen.MWN(Points[PointNo].Y) + " " + 0);
                    }
                }

                writer.WriteLine("END_C" + Space);
            }
        }

        /// <summary>
        /// Writes one section of nested U-shaped passes that open toward X1. Each pass runs along
        /// Y2 to the X2 side, rounds both X2 corners with radius R, and returns along Y1, with the
        /// direction alternating between passes. After each pass X2 and Y2 move in and Y1 moves up
        /// by dWY, while X1 stays fixed. Example: a widened box 10 high with R 1, dWY 1 and Za 2
        /// shrinks in height 8, 6, 4, 2, so four passes are written.
        /// </summary>
        public static void GenUShapePath(ref FB FB, ref Tool Tool, StreamWriter writer)
        {
            P3D[] CornerArch = null;

            var X1 = 0f;
            var X2 = 0f;
            var Y1 = 0f;
            var Y2 = 0f;
            var Dy = 0f;
            byte zz;
            var R = System.Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f;
            var dWY = System.Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            var Za = System.Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_StopmassZigZag));

            // The work extents are widened by R + 0.3 on three sides and by 2R + 0.2 on the open
            // X1 side.
            MW_DataGen.GetWorkExpansion(ref X1, ref X2, ref Y1, ref Y2);
            GenerateCornerArch(R, ref CornerArch);

            X1 = (float)((double)X1 - ((2.0 * R) + 0.2));
            X2 = (float)((double)X2 + ((1.0 * R) + 0.3));
            Y1 = (float)((double)Y1 - ((1.0 * R) + 0.3));
            Y2 = (float)((double)Y2 + ((1.0 * R) + 0.3));
            zz = 0;
            writer.WriteLine("START_C" + 1.ToString());

            // This is a do-while, so at least one U pass is written even if the box is already no
            // larger than Za. The loop stops once the smaller of width and height is not above Za.
            do
            {
                // zz = 0 runs from (X1, Y2) around to (X1, Y1), and zz = 1 runs the reverse way.
                // Each pass therefore starts at the X1 end where the last one stopped, shifted
                // only by the dWY step.
                if (zz == 0)
                {
                    writer.WriteLine(MW_DataGen.MWN(X1) + " " + MW_DataGen.MWN(Y2) + " " + 0.ToString());
                    // Corner 1 is the X2/Y2 corner and corner 2 is the X2/Y1 corner. Both centres
                    // lie R inside the box, so the arcs meet the straight runs on its edges.
                    AddCornerArch(writer, ref CornerArch, X2 - R, Y2 - R, (byte)1, (short)1);
                    AddCornerArch(writer, ref CornerArch, X2 - R, Y1 + R, (byte)2, (short)1);
                    writer.WriteLine(MW_DataGen.MWN(X1) + " " + MW_DataGen.MWN(Y1) + " " + 0.ToString());
                    zz = (byte)1;
                }
                else
                {
                    writer.WriteLine(MW_DataGen.MWN(X1) + " " + MW_DataGen.MWN(Y1) + " " + 0.ToString());
                    AddCornerArch(writer, ref CornerArch, X2 - R, Y1 + R, (byte)2, (short)2);
                    AddCornerArch(writer, ref CornerArch, X2 - R, Y2 - R, (byte)1, (short)2);
                    writer.WriteLine(MW_DataGen.MWN(X1) + " " + MW_DataGen.MWN(Y2) + " " + 0.ToString());
                    zz = (byte)0;
                }

                // dWY must be positive; otherwise the box never shrinks and the loop does not end.
                X2 -= dWY;
                Y2 -= dWY;
                Y1 += dWY;

                Dy = X2 - X1;
                if ((double)(Y2 - Y1) < (double)Dy)
                    Dy = Y2 - Y1;
                // When the pass gets narrower than the arc diameter, R drops to half of Dy and the
                // arc points are rebuilt, so both corners still fit inside the pass.
                if ((double)Dy < (double)R * 2.0)
                {
                    R = Dy / 2f;
                    GenerateCornerArch(R, ref CornerArch);
                }
            }
            while ((double)Dy > (double)Za);
            writer.WriteLine("END_C" + 1.ToString());
        }

        /// <summary>
        /// Replaces b with 9 points (Steps 8, indices 0 to 8) on an arc of radius R about the
        /// origin. Point i lies at angle i/8 of Calc.Pi()/2, with X = sin × R and Y = cos × R, so
        /// b[0] is (0, R).
        /// </summary>
        static void GenerateCornerArch(float R, ref P3D[] b)
        {
            short Steps = 8;
            b = new P3D[Steps + 1];

            for (short i = 0; i <= Steps; i++)
            {
                float Angle = (float)(Calc.Pi() / 2.0 * ((double)i / (double)Steps));
                b[i].X = (float)(Math.Sin(Angle) * R);
                b[i].Y = (float)(Math.Cos(Angle) * R);
            }
        }

        /// <summary>
        /// Writes the arc points b shifted to centre (Xm, Ym). Corner 1 uses b as is, so b[0] lands
        /// at (Xm, Ym + R). Corner 2 swaps the axes and negates Y, so b[0] lands at (Xm + R, Ym).
        /// Dir 1 walks b from first to last, and any other Dir walks from last to first, which lets
        /// one arc set serve both pass directions.
        /// </summary>
        static void AddCornerArch(StreamWriter writer, ref P3D[] b, float Xm, float Ym, byte Corner, short Dir)
        {
            if (Dir == 1)
            {
                if (Corner == 1)
                {
                    for (short i = 0; i < b.Length; i++)
                    {
                        writer.WriteLine(MW_DataGen.MWN(b[i].X + Xm) + " " + MW_DataGen.MWN(b[i].Y + Ym) + " " + 0.ToString());
                    }
                }
                else
                {
                    for (short i = 0; i < b.Length; i++)
                    {
                        writer.WriteLine(MW_DataGen.MWN(b[i].Y + Xm) + " " + MW_DataGen.MWN(Ym - b[i].X) + " " + 0.ToString());
                    }
                }
            }
            else if (Corner == 1)
            {
                for (short i = (short)(b.Length - 1); i >= 0; i--)
                {
                    writer.WriteLine(MW_DataGen.MWN(b[i].X + Xm) + " " + MW_DataGen.MWN(b[i].Y + Ym) + " " + 0.ToString());
                }
            }
            else
            {
                for (short i = (short)(b.Length - 1); i >= 0; i--)
                {
                    writer.WriteLine(MW_DataGen.MWN(b[i].Y + Xm) + " " + MW_DataGen.MWN(Ym - b[i].X) + " " + 0.ToString());
                }
            }
        }
    }
}
