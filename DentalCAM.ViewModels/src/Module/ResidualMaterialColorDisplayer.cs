/*
 * Prepares residual-material files for one work by copying the work's STL and bitmap into a
 * ResidualMaterial folder under the calculated blank's work folder. When the CNC output also has
 * FT.stl, that file is split into one mesh per facet color. SplitMe writes an intermediate file
 * per color, then passes the files in ascending color order through mesh optimization into
 * numbered FTS_ files, deleting the intermediates and the source. GetColForDev maps an index to a
 * color between green and red.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DentalCAM.ViewModels.Module
{
    public static class ResidualMaterialColorDisplayer
    {
        public static void STLProt(ref Work W, short WNr, string BlankID, object CNCfolder, string currentlyCalculatedBlankDirectoryAbs)
        {
            float[] cp = null;

            try
            {
                Main.DCCP(CNCfolder.ToString(), "STLProt W" + WNr.ToString());

                // The target folder is blank directory, then work folder name, then
                // ResidualMaterial; CreateDirectory leaves an existing folder in place.
                string newParth = Path.Combine(currentlyCalculatedBlankDirectoryAbs, W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName).ToString(), "ResidualMaterial");
                Directory.CreateDirectory(newParth);

                File.Copy(MW_DataGen.GetMWDir() + @"Input" + WNr.ToString() + @"\W.stl", newParth + @"\W.stl", true);
                File.Copy(Nesting.GetFolderName() + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName) + @"\PmVS.bmp", newParth +
                                                                                                               @"\W.bmp", true);

                // Splitting happens only when the CNC output folder holds FT.stl for this work;
                // otherwise only the work STL and bitmap are copied.
                if (File.Exists(CNCfolder + @"\" + @"Output_W" + WNr.ToString() + @"\FT.stl"))
                {
                    File.Copy(CNCfolder + @"\" + @"Output_W" + WNr.ToString() + @"\FT.stl", newParth + @"\FT.stl", true);
                    SplitMe(newParth + @"\FT.stl");
                }

                MW_DataGen.GetSTLExtension(MW_DataGen.GetMWDir() + @"Input" + WNr.ToString() + @"\" + @"WV.stl", out cp);
            }
            catch (Exception ex)
            {
                // Any failure while copying or splitting is traced and swallowed, leaving whatever
                // files were already written.
                ExceptionHandler.TraceException(ex);
            }
        }

        private static void SplitMe(string FN)
        {
            OffsetArray<byte> PG = null;
            tdFe[] FM;
            // PG is indexed by facet color and holds that color's group number, with 0 meaning the
            // color has not been seen yet.
            PG = new OffsetArray<byte>(-999999, 999999);

            byte[] Used;
            int[] LN = new int[1];
            int[] LFs = new int[1];
            string[] FNs = new string[1];

            MeldeRix.ColoredMeshf Matrix;

            MW_DataGen.ReadSTL(FN, out FM, out Matrix, false);
            LN[0] = FM.Length - 1;

            List<List<tdFe>> FMs = new List<List<tdFe>>() { new List<tdFe>() };

            // Facets are read from index 1. The first facet of a new color gets the next group
            // number (1, 2, …), and LN, LFs, FNs and FMs grow so that slot exists. LFs keeps the
            // color and FNs the per-color file name.
            for (int i = 1; i < FM.Length; i++)
            {
                if (PG[FM[i].Color] == 0)
                {
                    PG[FM[i].Color] = (byte)LN.Length;
                    Array.Resize(ref LN, PG[FM[i].Color] + 1);
                    Array.Resize(ref LFs, PG[FM[i].Color] + 1);
                    Array.Resize(ref FNs, PG[FM[i].Color] + 1);

                    while (FMs.Count() != PG[FM[i].Color] + 1)
                    {
                        FMs.Add(new List<tdFe>());
                    }

                    LFs[PG[FM[i].Color]] = FM[i].Color;
                    // The name is the source path without its four-character extension, plus "_",
                    // the color passed through Format.fctAddZeros with 6, and ".stl".
                    FNs[PG[FM[i].Color]] = FN.Substring(0, FN.Length - 4) + "_" +
                                           Format.fctAddZeros(FM[i].Color.ToString(), 6) + ".stl";
                }

                LN[PG[FM[i].Color]]++;
                FMs[PG[FM[i].Color]].Add(FM[i]);
            }

            for (int i = 1; i < FNs.Length; i++)
            {
                MW_DataGen.WriteSTL(FNs[i], tdFeUtils.ToMesh(FMs[i]));
            }

            Used = new byte[LN.Length];

            string PathAndFileStart = FN.Substring(0, FN.LastIndexOf('\\') + 1);
            byte counter = 0;

            // Groups are taken in ascending color order: each pass picks the unused group with the
            // smallest color. The SmallestNotUsedNr == 0 test seeds the choice with the first
            // unused group, because slot 0 is a placeholder with color 0. For example, facets of
            // colors 7, 3 and 5 form groups 1, 2 and 3 and become FTS_01 from color 3, FTS_02 from
            // 5 and FTS_03 from 7.
            for (short i = 1; i < LFs.Length; i++)
            {
                short SmallestNotUsedNr = 0;

                for (int y = 1; y < LFs.Length; y++)
                {
                    if (Used[y] == 0)
                    {
                        if (LFs[y] < LFs[SmallestNotUsedNr] || SmallestNotUsedNr == 0)
                        {
                            SmallestNotUsedNr = (short)y;
                        }
                    }
                }

                Used[SmallestNotUsedNr] = 1;
                counter++;

                MW_MeshOptimation.OptiMesh(FNs[SmallestNotUsedNr],
                    PathAndFileStart + @"FTS_" + Format.fctAddZeros(counter.ToString(), 2) + @".stl",
                    0.03f, ApplicationInfo.UserDataPath + @"\moC", false);
                // Each per-color intermediate file is deleted once it has been optimized, and the
                // FT.stl copy is deleted after the loop.
                Transfer.KillFile(FNs[SmallestNotUsedNr]);
            }

            Transfer.KillFile(FN);
        }

        public static int GetColForDev(short Index, int AnzSF)
        {
            // Wert1 darf maximal 255 sein, wert2 berechnet sich immer 255-wert1 und ist nur so groß um den rotanteil zusammen mit dem grünen wert
            // zu 255 zu machen

            short wert1;

            // Index 1 gives 0, a pure green. Index 6 with AnzSF 10 gives 127.5, which Math.Round
            // takes to 128 (red 128, green 127). Values under 50 snap to 0 and values over 255 are
            // clamped, so Index 2 of 10 (26) is still pure green. The result has full alpha.
            wert1 = (short)Math.Round((double)(Index - 1) / AnzSF * 255.0);

            if (wert1 > 255)
                wert1 = 255;

            if (wert1 < 50)
                wert1 = 0;

            short wert2 = (short)(255 - wert1);

            return Color.FromArgb(wert1, wert2, 0).ToArgb();
        }
    }
}
