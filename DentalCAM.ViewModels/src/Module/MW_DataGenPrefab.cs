/*
 * Builds prefab milling boundary meshes from the shared height grid GD and writes them as STL
 * files into the MW input directory; it also turns a pre-rough STL back into binary NC records.
 * Both public generators follow the same order: mark the work volume, optionally fill the bar
 * cylinder, clear markers left of an X offset, contour with FBC.CPA, mesh with MW_DataGen.GenWV
 * and save. They then widen the marked area into a roughing region, call MW_DataGen_Wing.GenWS,
 * and trim each side's markers where the surface falls away before saving WV0Prefab/WV1Prefab. GD
 * is changed in place, including a sign flip of side 1 Z values, so a grid should go through only
 * one generator call. Arrays are used from index 1; index 0 is skipped throughout.
 */
using DentalCAM.ViewModels.Module;
using DentalCAM.Utils;
using MeldeRix;
using Svg;
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdaRa;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Static helpers with no instance state; the only shared field is OffSetFBG.
    /// </summary>
    public static class MW_DataGenPrefab
    {
        /// <summary>
        /// Written by both generators from Imp_AbutXoffSetMill and copied into their local XTop
        /// straight away, so its value is the one from the last call.
        /// </summary>
        private static float OffSetFBG;

        /// <summary>
        /// HSC variant: writes WV.stl, PSK.stl, WVRough.stl and WV0Prefab.stl/WV1Prefab.stl, and GD
        /// is left with the trimmed markers and negated side 1 Z values.
        /// </summary>
        public static void GenBegrenzungsflaechenPreFab_HSC(ref Work W,ref OffsetArray<Mill.GridValue> GD, float Zmat, ref byte[] MyWV, short AnzStege)
        {

            int i;
            PathSets[] MyBFlaeche = null;
            PathSets[] MyBFlaeche1 = null;
            int j;
            tdFe[] Teile = null;
            tdFe[] Teile1 = null;
            PathSets[] MyBegZyl;

            float BlankDurchmesser = 0, BlankHoehe = 0;
            int x, y, DX;
            float WZlaenge = 0;
            float WSD, WAD;
            float XTop;
            byte NoBar;
            byte ok;
            float BlankSize, Scale;
         
            OffSetFBG = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_AbutXoffSetMill));

            // Caps the offset at -1, so the cleared band always reaches at least 1 mm left of
            // zero; a parameter of 0.5 becomes -1, while -2 stays -2.
            if (OffSetFBG > -1)
                OffSetFBG = -1;

            XTop = OffSetFBG;

            float pZmat;
            byte side;
            int x1;
            float MaxZZ = -1;
            pZmat = Zmat;

            FBC.MarkWorkVolume(ref GD, 0, 1, 0);

            int startx;
            // Bar case: WAD is the drill diameter plus twice the bar wall strength, and DX is its
            // half-width in grid cells; WSD 2, wall 1 and cell size 0.1 give WAD 4 and DX 20.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0)
            {
                WSD = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_AbutDDrill));
                WAD = WSD + (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1), -1), ParameterAddresses.HK.Set.MS.BarWallStrength) * 2);

                DX = (int)Math.Round((WAD / 2) / MW_DataGen.GetMW_GS());

                // Scans columns from the highest x down for the first one with data inside the ±DX
                // band; if none has data the loop ends at x = -1, and the fill below then does
                // nothing.
                for (x = GD.GetLength(0) - 1; x >= 0; x += -1)
                {
                    NoBar = 0;
                    for (y = -DX; y <= DX; y++)
                    {
                        if (GD[x, y].Side[0].HasValue == 1)
                        {
                            NoBar = 1;
                            break;
                        }
                    }

                    if (NoBar == 1)
                        break;
                }

                startx = x;
                WZlaenge = startx * MW_DataGen.GetMW_GS();

                // Every cell of columns 0..startx inside the band is flagged as having data,
                // marked and NoBar, so the bar cylinder is contoured as solid material.
                for (x = 0; x <= startx; x++)
                {
                    for (y = -DX; y <= DX; y++)
                    {
                        GD[x, y].Side[0].HasValue = 1;
                        GD[x, y].Side[0].Marker = 1;
                        GD[x, y].Side[0].NoBar = 1;
                    }
                }
            }

            int xt;

            // XTop is at most -1, so xt is a negative index (-1 mm with cell size 0.1 gives -10);
            // GD is an OffsetArray whose lower bound can be negative.
            xt = (int)Math.Round(XTop / MW_DataGen.GetMW_GS());

            for (x = GD.GetLowerBound(0); x <= xt; x++)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    GD[x, y].Side[0].Marker = 0;
                }
            }

            CalcMonitor.ShowGrid(ref GD,-10,10);
            // Contours the side 0 markers into MyBFlaeche, which GenWV turns into triangles at
            // height pZmat for WV.stl.
            FBC.CPA(ref GD, 0, ref MyBFlaeche, 0,0,0,0);

            MW_DataGen.GenWV(ref MyBFlaeche, pZmat, ref Teile, 0, MW_DataGen.GetMW_GS());
            MW_DataGen.SaveFieldInFile(ref Teile, MW_DataGen.GetInDir_MW() + "WV.stl");

            Material.BlankIsMatrixBlank(Nesting.GetMaterialID(-1), Convert.ToInt16(Nesting.GetBlankID()), ref BlankDurchmesser, ref BlankHoehe);
            BlankSize = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_BlankSize));

            // A positive Imp_BlankSize overrides the diameter taken from the material and blank
            // tables; the value is then halved to a radius.
            if (BlankSize > 0)
                BlankDurchmesser = BlankSize;
					
            BlankDurchmesser /= 2;
            DX = (int)Math.Round(BlankDurchmesser / MW_DataGen.GetMW_GS());

            for (x = GD.GetLength(0) - 1; x >= 0; x += -1)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    if (GD[x, y].Side[0].HasValue == 1)
                    {
                        startx = x;
                        goto weiter;
                    }
                }
            }

           // The roughing region ends 1.7 mm past the bar length; WZlaenge 5 with cell size 0.1
           // gives startx round(67) = 67.
           weiter: startx = (int)Math.Round((WZlaenge + 1.7) / MW_DataGen.GetMW_GS());



            // Marks the roughing band from the offset column to startx across the blank radius.
            for (x = xt; x <= startx; x++)
            {
                for (j = -DX; j <= DX; j++)
                {
                    GD[x, j].Side[0].Marker = 1;
                }
            }

            

            ColoredMeshf Me;
            // The PSK template mesh is scaled by (radius + 0.3) / 5 and shifted by WZlaenge + 2.3
            // through the two ScaleDfE calls; a radius of 5 gives a scale of 1.06.
            MW_DataGen.ReadSTL(ApplicationInfo.GetDentalCAMPath() + "\\BD\\PSK.stl", out Teile, out Me);
            Scale = (float)((BlankDurchmesser + 0.3) / 5);

            for (i = 1; i <= Teile.Length - 1; i++)
            {
                Import.ScaleDfE(ref Teile[i], 1, Scale, Scale, 0, 0, 0);
                Import.ScaleDfE(ref Teile[i], 1, 1, 1, WZlaenge + 2.3f, 0, 0);
            }

            MW_DataGen.SaveFieldInFile(ref Teile, MW_DataGen.GetInDir_MW() + "PSK.stl");

            // Clears markers left of -1 mm, which is the -1 clamp value used for XTop.
            xt = (int)Math.Round(-1f / MW_DataGen.GetMW_GS());

            for (x = GD.GetLowerBound(0); x <= xt; x++)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    GD[x, y].Side[0].Marker = 0;
                }
            }

            CalcMonitor.ShowGrid(ref GD,-10,10);
            FBC.CPA(ref GD, 0, ref MyBFlaeche1, 0,0,0,0);
            // Meshes the roughing contour 0.5 above Zmat for WVRough.stl.
            MW_DataGen.GenWV(ref MyBFlaeche1, Zmat + 0.5f, ref Teile1, 0, MW_DataGen.GetMW_GS());

            MW_DataGen.SaveFieldInFile(ref Teile1, MW_DataGen.GetInDir_MW() + "WVRough.stl");
            // Teile is reallocated to Teile1's length before it is reused for the per-side meshes
            // below.
            Teile = new tdFe[Teile1.Length];


            MyBegZyl = new PathSets[1];
            // AnzStege is passed on as the number of bars for GenWS, together with the roughing
            // contour and a one-slot MyBegZyl array.
            MW_DataGen_Wing.GenWS(ref W, ref GD, AnzStege, ref MyBFlaeche1, ref MyBegZyl);

            // Re-marks the work volume on both sides, replacing the markers used for the roughing
            // mesh.
            FBC.MarkWorkVolume(ref GD, 0, 1, 0);
            FBC.MarkWorkVolume(ref GD, 1, 1, 0);

            xt = (int)Math.Round(XTop / MW_DataGen.GetMW_GS());


            // After the shift by 2 the clear loop stops at xt - 1; XTop -1 with cell size 0.1
            // gives xt -12 and clears every column up to -13.
            xt -= 2;

            for (x = GD.GetLowerBound(0); x <= xt - 1; x++)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    GD[x, y].Side[0].Marker = 0;
                    GD[x, y].Side[1].Marker = 0;

                }
            }

            // Per side and per row, markers are kept from the first marked column only while Z
            // stays close to its running maximum.
            for (side = 0; side <= 1; side++)
            {

                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {

                    // Side 1 Z values are negated in place from xt onward, so both sides are
                    // compared in the same sense; a second pass over the same GD would flip them
                    // back.
                    if (side == 1)
                    {
                        for (x = xt; x < GD.GetLength(0); x++)
                        {
                            GD[x, y].Side[side].Z = GD[x, y].Side[side].Z * -1;
                        }
                    }
                    ok = 0;

                    // The first marked column in the row sets the starting MaxZZ.
                    for (x1 = xt; x1 < GD.GetLength(0); x1++)
                    {
                        if (GD[x1, y].Side[side].Marker == 1)
                        {
                            ok = 1;
                            MaxZZ = GD[x1, y].Side[side].Z;
                            CalcMonitor.PrintPoint(side, x1, y, 0, 255, 0, 2);
                            break;

                        }
                    }


                    if (ok == 1)
                    {
                        // Walks the row in steps of 2 and stops at an unmarked cell or at a Z more
                        // than 0.15 below the running maximum; with MaxZZ 3.0, a Z of 2.9 passes
                        // and 2.8 stops, since it is below 2.85.
                        for (x1 = x1 + 2; x1 < GD.GetLength(0) - 4; x1 += 2)
                        {
                            if (GD[x1, y].Side[side].Marker == 0)
                            {
                                ok = 2;
                                break;
                            }

                            if (GD[x1, y].Side[side].Z < MaxZZ - 0.15)
                            {
                                ok = 2;
                                break;
                            }
                            if (MaxZZ < GD[x1, y].Side[side].Z)
                                MaxZZ = GD[x1, y].Side[side].Z;
                        }

                        CalcMonitor.PrintPoint(side, x1, y, 255, 0, 0, 2);
                        // Only a stop sets ok to 2; a row that reaches the scan limit keeps all of
                        // its markers.
                        if (ok == 2)
                        {
                            // Clears the rest of the row from the stop column.
                            for (; x1 < GD.GetLength(0); x1++)
                            {
                                GD[x1, y].Side[side].Marker = 0;
                            }
                        }

                    }
                }

                // Contours and meshes each side separately, giving WV0Prefab.stl and
                // WV1Prefab.stl.
                FBC.CPA(ref GD, side, ref MyBFlaeche, 0,0,0,0);

                MW_DataGen.GenWV(ref MyBFlaeche, pZmat, ref Teile, 0, MW_DataGen.GetMW_GS());

                MW_DataGen.SaveFieldInFile(ref Teile, MW_DataGen.GetInDir_MW() + "WV" + side.ToString() + "Prefab.stl");


            }
         
        }

        /// <summary>
        /// Variant with a tool-dilated roughing region, per-layer pre-mill Y limits and clamped
        /// rough meshes WVRough1..n; it follows the same bar fill and per-side trimming as the HSC
        /// variant.
        /// </summary>
        public static void GenerateLimitingSurfacesPreFab(ref Work W,ref OffsetArray<Mill.GridValue> GD, float Zmat, ref OffsetArray<byte> MyWV, short NumBars)
        {
            int i;
            PathSets[] MyBFlaeche = null;
            PathSets[] MyBFlaeche1 = null;
            int j, k;
            ToolCalc.ToolAreaSet[] AreaQ = null;
            tdFe[] Teile = null, Teile1 = null;
            float WSD, WAD;
            int x1;
            int x, y, that, DX;
            float BSD = 0, BHD = 0;
            float XTop;
            int XH = 0;
            short direction = 0;
            float WZlaenge = 0;
            float MaxZ = 0;
            int DX1;
            float pZmat;
            float OffsetBohrer = -0.6f;
            float EP;
            float BlankSize;

            // EP is the margin subtracted from the blank radius for the partial-roughing band;
            // material ID 103 uses -1, which widens the band by 1 mm instead.
            EP = 1.4f;

            if (Nesting.GetMaterialID(-1) == 103)
            {
                EP = -1f;
            }
            OffSetFBG = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_AbutXoffSetMill));
            // Unlike the HSC variant, the offset is not capped at -1 here.
            XTop = OffSetFBG;

            pZmat = Zmat;
            FBC.MarkWorkVolume(ref GD, 0, 1, 0);

            int startx;

            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0)
            {
                WSD = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_AbutDDrill));
                WAD = WSD + (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1), -1), ParameterAddresses.HK.Set.MS.BarWallStrength) * 2);

                DX = (int)Math.Round((WAD / 2) / MW_DataGen.GetMW_GS());

                for (x = GD.GetLength(0) - 1; x >= 0; x += -1)
                {
                    byte NoBar = 0;
                    for (y = -DX; y <= DX; y++)
                    {
                        if (GD[x, y].Side[0].HasValue == 1)
                        {
                            NoBar = 1;
                            break;
                        }
                    }

                    if (NoBar == 1)
                        break;
                }

                startx = x;
                WZlaenge = startx * MW_DataGen.GetMW_GS();

                for (x = 0; x <= startx; x++)
                {
                    for (y = -DX; y <= DX; y++)
                    {
                        GD[x, y].Side[0].HasValue = 1;
                        GD[x, y].Side[0].Marker = 1;
                        GD[x, y].Side[0].NoBar = 1;
                    }
                }
            }

            int xt;

            xt = (int)Math.Round(XTop / MW_DataGen.GetMW_GS());

            for (x = GD.GetLowerBound(0); x <= xt; x++)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    GD[x, y].Side[0].Marker = 0;
                }
            }

            CalcMonitor.ShowGrid(ref GD,-10, 10);
            FBC.CPA(ref GD, 0, ref MyBFlaeche,0,0,0,0);
            MW_DataGen.GenWV(ref MyBFlaeche, pZmat, ref Teile, 0, MW_DataGen.GetMW_GS());
            MW_DataGen.SaveFieldInFile(ref Teile, MW_DataGen.GetInDir_MW() + "WV.stl");

            // Widens the markers by a 2.5 tool area placed around every contour point of
            // MyBFlaeche.
            ToolCalc.GetToolArea2D(2.5f, MW_DataGen.GetMW_GS(), 1, ref AreaQ);
            for (i = 1; i <= MyBFlaeche.Length - 1; i++)
            {
                for (j = 1; j <= AreaQ.Length - 1; j++)
                {

                    x = (MyBFlaeche[i].X + AreaQ[j].dX);
                    y = (MyBFlaeche[i].Y + AreaQ[j].dY);
                    GD[x, y].Side[0].Marker = 1;
                }
            }

         
            // Copies the marker column at the bar end into the columns 3 mm past it; WZlaenge 5
            // with cell size 0.1 fills columns 50..80 from column 50.
            for (x = (int)Math.Round(WZlaenge / MW_DataGen.GetMW_GS()); x <= Math.Round((WZlaenge + 3) / MW_DataGen.GetMW_GS()); x++)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    GD[x, y].Side[0].Marker = GD[(int)Math.Round(WZlaenge / MW_DataGen.GetMW_GS()), y].Side[0].Marker;

                }
            }

            
            Material.BlankIsMatrixBlank(Nesting.GetMaterialID(-1), Convert.ToInt16(Nesting.GetBlankID()), ref BSD, ref BHD);
            BlankSize = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_BlankSize));

            if (BlankSize > 0)
                BSD = BlankSize;

            float min;
            float acc;



            // The blank radius is split into PreMillM.Length - 1 equal Z steps, one for each
            // pre-mill layer l starting at 1.
            min = BSD / 2 / (Mill.mGS.PreMillM.Length - 1);


            acc = 1f;
            for (int l = 1; l <= Mill.mGS.PreMillM.Length - 1; l++)
            {

                // Layer l starts one step lower than layer l - 1, and YBrough is the tool-widened
                // half-chord at the layer's bottom.
                Mill.mGS.PreMillM[l].Zstart = (BSD / 2) - (l - 1) * min;
                Mill.mGS.PreMillM[l].YBrough = CalcDY(BSD / 2, Mill.mGS.PreMillM[l].Zstart - min, 1);

                // The extra margin depends on how deep the layer is: -0.2 in the first 30 %, +0.8
                // below 60 %, +1.2 otherwise, and the floor is 2.5; blank 10 with six slots gives
                // 3.117, 5.272, 6.396 for layers 1 to 3 and 7.2 for layer 5.
                if (((double)l / (Mill.mGS.PreMillM.Length - 1)) < 0.3)
                    Mill.mGS.PreMillM[l].YBrough = Mill.mGS.PreMillM[l].YBrough - 0.2f;
                else if (((double)l / (Mill.mGS.PreMillM.Length - 1)) < 0.6)
                    Mill.mGS.PreMillM[l].YBrough = Mill.mGS.PreMillM[l].YBrough + (acc * 0.8f);
                else
                    Mill.mGS.PreMillM[l].YBrough = Mill.mGS.PreMillM[l].YBrough + acc + 0.2f;
                

                if (Mill.mGS.PreMillM[l].YBrough < 2 * acc + 0.5)
                    Mill.mGS.PreMillM[l].YBrough = 2 * acc + 0.5f;
            }

            // DX1 is the blank radius plus 1.2 in cells, and it is how far the partial band is
            // filled.
            DX1 = (int)Math.Round((BSD / 2 + 1.2) / MW_DataGen.GetMW_GS());

            if (Material.PrefabFullRoughing(Nesting.GetMaterialID(-1)) == 0)
            {
                // Partial roughing: DX is the row at the radius minus EP; blank 10, EP 1.4 and
                // cell size 0.1 give DX 36 and DX1 62.
                BSD /= 2;

                BSD -= EP;

                DX = (int)Math.Round(BSD / MW_DataGen.GetMW_GS());

                for (k = 1; k <= 2; k++)
                {
                    if (k == 1)
                    {
                        direction = 1;
                    }

                    if (k == 2)
                    {
                        direction = -1;
                    }
                    byte xok = 0;

                    // Multiplying by direction flips DX and DX1 to negative only on the second
                    // pass, because the first pass multiplies by 1.
                    DX *= direction;
                    DX1 *= direction;

                    // From the highest x down, once the boundary row has a marked cell, every
                    // column below it is marked from the centre row out to DX1 on that side.
                    for (x = GD.GetLength(0) - 1; x >= GD.GetLowerBound(0); x += -1)
                    {
                        if (GD[x, DX].Side[0].Marker == 1)
                            xok = 1;

                        if (xok == 1)
                        {
                            for (y = 0; (direction >= 0) ? y <= DX1 : y >= DX1; y += direction)
                            {
                                GD[x, y].Side[0].Marker = 1;
                            }
                        }
                    }
                }
            }
            else
            {
                // Full roughing: the whole width of radius + 0.3 is marked from column 0 to 3.4 mm
                // past the last column with data; XH stays 0 if no cell has data.
                BSD = (BSD / 2) + 0.3f;
                DX1 = (int)Math.Round(BSD / MW_DataGen.GetMW_GS());

                for (x = GD.GetLength(0) - 1; x >= 0; x += -1)
                {
                    for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                    {
                        if (GD[x, y].Side[0].HasValue == 1)
                        {
                            XH = x;
                            goto weiter;
                        }
                    }
                }

               weiter: XH += (int)Math.Round((3.4) / MW_DataGen.GetMW_GS());

                for (x = 0; x <= XH; x++)
                {
                    for (y = -DX1; y <= DX1; y++)
                    {
                        GD[x, y].Side[0].Marker = 1;
                    }
                }
            }

            // Clears markers left of -0.6 mm, which is -6 cells at cell size 0.1.
            that = (int)Math.Round(OffsetBohrer / MW_DataGen.GetMW_GS());

            for (int xs = GD.GetLowerBound(0); xs <= that; xs++)
            {
                for (int ys = GD.GetLowerBound(1); ys < GD.GetLength(1); ys++)
                {
                    GD[xs, ys].Side[0].Marker = 0;
                }
            }
            CalcMonitor.ShowGrid(ref GD,-10, 10);
			FBC.CPA(ref GD, 0, ref MyBFlaeche1,0,0,0,0);
            // The roughing contour is meshed 0.5 above Zmat for WVRough.stl.
            MW_DataGen.GenWV(ref MyBFlaeche1, Zmat + 0.5f, ref Teile1, 0, MW_DataGen.GetMW_GS());

            MW_DataGen.SaveFieldInFile(ref Teile1, MW_DataGen.GetInDir_MW() + "WVRough.stl");
            Teile = new tdFe[Teile1.Length];

            // For each pre-mill layer, copies the rough triangles, clamps every Y into ±YBrough of
            // that layer, then pushes nonzero Y outward by ad (0.4 to 0.1 for layers 2 to 5,
            // otherwise 0) before saving WVRough<layer>.stl.
            for (x = 1; x <= Mill.mGS.PreMillM.Length - 1; x++)
            {
                float ad = 0;

                if (x == 2)
                    ad = 0.4f;

                if (x == 3)
                    ad = 0.3f;

                if (x == 4)
                    ad = 0.2f;

                if (x == 5)
                    ad = 0.1f;

                for (y = 1; y <= Teile.Length - 1; y++)
                {
                    Teile[y] = Teile1[y];

                    if (Teile[y].Point1Y > Mill.mGS.PreMillM[x].YBrough)
                        Teile[y].Point1Y = (Mill.mGS.PreMillM[x].YBrough);
                    if (Teile[y].Point2Y > Mill.mGS.PreMillM[x].YBrough)
                        Teile[y].Point2Y = (Mill.mGS.PreMillM[x].YBrough);
                    if (Teile[y].Point3Y > Mill.mGS.PreMillM[x].YBrough)
                        Teile[y].Point3Y = (Mill.mGS.PreMillM[x].YBrough);

                    if (Teile[y].Point1Y < Mill.mGS.PreMillM[x].YBrough * -1)
                        Teile[y].Point1Y = (Mill.mGS.PreMillM[x].YBrough * -1);
                    if (Teile[y].Point2Y < Mill.mGS.PreMillM[x].YBrough * -1)
                        Teile[y].Point2Y = (Mill.mGS.PreMillM[x].YBrough * -1);
                    if (Teile[y].Point3Y < Mill.mGS.PreMillM[x].YBrough * -1)
                        Teile[y].Point3Y = (Mill.mGS.PreMillM[x].YBrough * -1);

                    if (Teile[y].Point1Y > 0)
                        Teile[y].Point1Y += ad;
                    if (Teile[y].Point2Y > 0)
                        Teile[y].Point2Y += ad;
                    if (Teile[y].Point3Y > 0)
                        Teile[y].Point3Y += ad;

                    if (Teile[y].Point1Y < 0)
                        Teile[y].Point1Y -= ad;
                    if (Teile[y].Point2Y < 0)
                        Teile[y].Point2Y -= ad;
                    if (Teile[y].Point3Y < 0)
                        Teile[y].Point3Y -= ad;
                }
                MW_DataGen.SaveFieldInFile(ref Teile, MW_DataGen.GetInDir_MW() + "WVRough" + x.ToString() + ".stl");
            }
            // Teile1 is saved a second time as WVColcheck.stl.
            MW_DataGen.SaveFieldInFile(ref Teile1, MW_DataGen.GetInDir_MW() + "WVColcheck.stl");

            PathSets[] MyBegZyl = new PathSets[1];

            MW_DataGen_Wing.GenWS(ref W, ref GD, NumBars, ref MyBFlaeche1, ref MyBegZyl);

            FBC.MarkWorkVolume(ref GD, 0, 1, 0);
            FBC.MarkWorkVolume(ref GD, 1, 1, 0);


            // Clears markers from two cells left of the drill-offset column outward, as in the HSC
            // variant.
            xt = that - 2;

            for (x = GD.GetLowerBound(0); x <= xt - 1; x++)
            {
                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {
                    GD[x, y].Side[0].Marker = 0;
                    GD[x, y].Side[1].Marker = 0;

                }
            }

            // Same per-row trimming as in the HSC variant, including the in-place negation of side
            // 1 Z values.
            for (byte side = 0; side <= 1; side++)
            {

                for (y = GD.GetLowerBound(1); y < GD.GetLength(1); y++)
                {

                    if (side == 1)
                    {
                        for (x = xt; x < GD.GetLength(0); x++)
                        {
                            GD[x, y].Side[side].Z = GD[x, y].Side[side].Z * -1;
                        }
                    }
                    byte ok = 0;

                    for (x1 = xt; x1 < GD.GetLength(0); x1++)
                    {
                        if (GD[x1, y].Side[side].Marker == 1)
                        {
                            ok = 1;
                            MaxZ = GD[x1, y].Side[side].Z;
                            CalcMonitor.PrintPoint(side, x1, y, 0, 255, 0, 2);
                            break;

                        }
                    }


                    if (ok == 1)
                    {
                        for (x1 = x1 + 2; x1 < GD.GetLength(0) - 4; x1 += 2)
                        {
                            if (GD[x1, y].Side[side].Marker == 0)
                            {
                                ok = 2;
                                break;
                            }
                            if (GD[x1, y].Side[side].Z < MaxZ - 0.15)
                            {
                                ok = 2;
                                break;
                            }
                            if (MaxZ < GD[x1, y].Side[side].Z)
                                MaxZ = GD[x1, y].Side[side].Z;
                        }

                        CalcMonitor.PrintPoint(side, x1, y, 255, 0, 0, 2);
                        if (ok == 2)
                        {
                            for (; x1 < GD.GetLength(0); x1++)
                            {
                                GD[x1, y].Side[side].Marker = 0;
                            }
                        }

                    }
                }
				FBC.CPA(ref GD, side, ref MyBFlaeche,0,0,0,0);
                MW_DataGen.GenWV(ref MyBFlaeche, pZmat, ref Teile, 0, MW_DataGen.GetMW_GS());

                MW_DataGen.SaveFieldInFile(ref Teile, MW_DataGen.GetInDir_MW() + "WV" + side.ToString() + "Prefab.stl");


            }
        }

        /// <summary>
        /// Returns 1 for side 0 and -1 for side 1; each engine-type branch sets the same base value
        /// of 1.
        /// </summary>
        private static short GetDirection(byte Side)
        {
            short erg;

            if (EngineSets.GetEngineTyp(0) == 2)
            {
                erg = 1;
            }
            else if (EngineSets.GetEngineTyp(0) == 3)
            {
                erg = 1;
            }
            else
            {
                erg = 1;
            }

            if (Side == 1)
                erg *= -1;

            return erg;
        }

        /// <summary>
        /// Appends every arc point of Ci, shifted by (Xm, Ym), at height Z with color C; a
        /// Direction other than 1 walks the arc in reverse.
        /// </summary>
        private static void AddBogen(ref P3D[] Ci, float Xm, float Ym, float Z, short C, ref tdFe[] D, short Direction)
        {
            if (Direction == 1)
            {
                for (int i = 0; i < Ci.Length; i++)
                {
                    AddPoint(ref D, Xm + Ci[i].X, Ym + Ci[i].Y, Z, C);
                }
            }
            else
            {
                for (int i = Ci.Length - 1; i >= 0; i += -1)
                {
                    AddPoint(ref D, Xm + Ci[i].X, Ym + Ci[i].Y, Z, C);
                }
            }
        }

        /// <summary>
        /// Fills Ci with 25 points of a quarter circle of radius R, running from (0, R) to (R, 0)
        /// before rotation; at i = 12 the angle is π/4 and both parts are about 0.707 R.
        /// </summary>
        private static void CalcCircle(float R, ref byte Ecke, ref P3D[] Ci, short Direction)
        {
            Ci = new P3D[25];
            short i;
            float M;
            P3D[] CC = new P3D[25];

            // For Direction -1 the corner is mirrored (1↔4, 2↔3), and through ref the caller sees
            // the new corner.
            if (Direction == -1)
            {
                if (Ecke == 1)
                {
                    Ecke = 4;
                }
                else if (Ecke == 2)
                {
                    Ecke = 3;
                }
                else if (Ecke == 3)
                {
                    Ecke = 2;
                }
                else if (Ecke == 4)
                {
                    Ecke = 1;
                }
            }

            for (i = 0; i <= (short)Ci.Length - 1; i++)
            {
                M = (float)((i / (float)(Ci.Length - 1)) * 2 * Calc.Pi() / 4);
                CC[i].X = (float)(Math.Sin(M) * R);
                CC[i].Y = (float)(Math.Cos(M) * R);

                // The corner picks the quadrant: 2 keeps the points, 1 turns them by +90°, 3 by
                // -90°, and any other value by 180°.
                if (Ecke == 1)
                {
                    Ci[i].X = (CC[i].Y * -1);
                    Ci[i].Y = (CC[i].X);
                }
                else if (Ecke == 2)
                {
                    Ci[i].X = (CC[i].X);
                    Ci[i].Y = (CC[i].Y);
                }
                else if (Ecke == 3)
                {
                    Ci[i].X = (CC[i].Y);
                    Ci[i].Y = (CC[i].X * -1);
                }
                else
                {
                    Ci[i].X = (CC[i].X * -1);
                    Ci[i].Y = (CC[i].Y * -1);
                }
            }
        }
        /// <summary>
        /// Grows D by one element on each call and stores the point as a tiny triangle with corners
        /// at (X, Y), (X + 0.05, Y + 0.05) and (X + 0.05, Y), all at Z, carrying color C.
        /// </summary>
        private static void AddPoint(ref tdFe[] D, float X, float Y, float Z, short C)
        {
            Array.Resize<tdFe>(ref D, D.Length + 1);

            D[D.Length - 1].Color = C;

            D[D.Length - 1].Point1X = X;
            D[D.Length - 1].Point1Y = Y;
            D[D.Length - 1].Point1Z = Z;


            D[D.Length - 1].Point2X = D[D.Length - 1].Point1X + 0.05f;
            D[D.Length - 1].Point2Y = D[D.Length - 1].Point1Y + 0.05f;
            D[D.Length - 1].Point2Z = D[D.Length - 1].Point1Z;


            D[D.Length - 1].Point3X = D[D.Length - 1].Point1X + 0.05f;
            D[D.Length - 1].Point3Y = D[D.Length - 1].Point1Y;
            D[D.Length - 1].Point3Z = D[D.Length - 1].Point1Z;
        }

        /// <summary>
        /// Reads PreRough_&lt;Side&gt;.stl and writes one NC record for each triangle, using only
        /// its first point; color 0 gives a GA move, and any other color gives a PA move with MP[0]
        /// set to the full-cut feed times 1000.
        /// </summary>
        public static void ReImpPreRough(ref FB fB, System.IO.BinaryWriter binaryWriter, string InPath, byte Side)
        {
            tdFe[] MyPo = null;
            OutPut.NCdataSet DS = new OutPut.NCdataSet();
            int VS = 0;
            ColoredMeshf MM;
            MW_DataGen.ReadSTL(InPath + "\\PreRough_" + Side.ToString() + ".stl", out MyPo, out MM);

            DS.Style = OutPut.CNC.GA;

            for (int i = 1; i <= MyPo.Length - 1; i++)
            {
                SetXYZ(MyPo[i].Point1X, MyPo[i].Point1Y, MyPo[i].Point1Z, Side, ref DS);

                if (MyPo[i].Color == 0)
                {
                    DS.Style = OutPut.CNC.GA;
                }
                else
                {
                    DS.Style = OutPut.CNC.PA;
                    DS.MP[0] = (int)Math.Round(Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS_FullCut)) * 1000);
                }

                // A feed change writes a GetVSorder record before the move; this check is skipped
                // for the first triangle, so no feed order ever comes before it.
                if (i > 1)
                {
                    if (VS != DS.MP[0])
                    {
                        OutPut.NCdataSet DS1 = OutPut.GetVSorder(DS.MP[0]);
                        binaryWriter.Write(DS1.Style);
                        for (int j = 0; j <= DS1.MP.Length - 1; j++)
                        {
                            binaryWriter.Write(DS1.MP[j]);
                        }
                        VS = (int)DS.MP[0];
                    }
                }

                // Each record is the style followed by every MP entry in index order.
                binaryWriter.Write(DS.Style);
                for (int j = 0; j <= DS.MP.Length - 1; j++)
                {
                    binaryWriter.Write(DS.MP[j]);
                }
            }
        }

        /// <summary>
        /// Converts millimetres to thousandths, with axis signs that depend on the engine type, and
        /// puts 0 or 180000 in MP[4] for side 0 or 1; on the default engine X 1.5, Y -2, Z 3 on
        /// side 1 give 1500, 2000, -3000 and 180000.
        /// </summary>
        private static void SetXYZ(float X, float Y, float Z, byte Side, ref OutPut.NCdataSet DS)
        {
            DS.MP[4] = Side * 180000;

            if (EngineSets.GetEngineTyp(0) == 2)
            {
                DS.MP[1] = Convert.ToInt32(X * -1000);
                DS.MP[2] = Convert.ToInt32(Y * -1000);
                DS.MP[3] = Convert.ToInt32(Z * -1000);

                if (Side == 1)
                    DS.MP[1] = DS.MP[1] * -1;
            }
            else if (EngineSets.GetEngineTyp(0) == 3)
            {
                DS.MP[1] = Convert.ToInt32(X * 1000);
                DS.MP[2] = Convert.ToInt32(Y * -1000);
                DS.MP[3] = Convert.ToInt32(Z * -1000);

                if (Side == 1)
                    DS.MP[2] = DS.MP[2] * -1;
            }
            else
            {
                DS.MP[1] = Convert.ToInt32(X * 1000);
                DS.MP[2] = Convert.ToInt32(Y * 1000);
                DS.MP[3] = Convert.ToInt32(Z * -1000);

                if (Side == 1)
                    DS.MP[2] = DS.MP[2] * -1;
            }
        }


        /// <summary>
        /// Half-chord of a circle of radius RR + RTool at height Z + RTool, with a floor of 0.5; RR
        /// 5, Z 3 and RTool 1 give sqrt(36 - 16) ≈ 4.472.
        /// </summary>
        private static float CalcDY(float RR, float Z, float RTool)
        {
            float erg;
            float ctmp;

            // A Z at or below 0 gives the full widened radius, and a Z at or above RR gives 0,
            // which the floor then raises to 0.5.
            if (Z <= 0)
            {
                erg = RR + RTool;
            }
            else
            {
                if (Z < RR)
                {
                    ctmp = Z + RTool;
                    erg = (float)Math.Pow(Math.Pow(RR + RTool, 2) - Math.Pow(ctmp, 2), 0.5);
                }
                else
                    erg = 0;
            }

            if (erg < 0.5)
                erg = 0.5f;


            return erg;
        }



    }
}
