/*
 * Merges the STL parts named in a text list into one binary STL at UserDataPath\STLimp\STLvs.stl.
 * MergeFile writes an 80-byte header and a zero facet count, then has CopySTL append each listed
 * part's facets while adding to a shared running count. It then seeks back and overwrites the
 * count with the total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeRix;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static class Shape3
    {
        public static void MergeFile(String FileName)
        {
            String LayerChars = new System.String(' ', 80);
            // The list's folder, which the part names in the list are relative to. FileName needs
            // a backslash: with none, LastIndexOf gives -1 and Substring throws.
            String PathName = FileName.Substring(0, FileName.LastIndexOf("\\"));
            String MergeFile = ApplicationInfo.UserDataPath + "\\STLimp\\STLvs.stl";

            using (StreamReader Layer = new StreamReader(File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                LayerChars = "3Shape";
                using (BinaryWriter STLfile = new BinaryWriter(File.Open(MergeFile, FileMode.Create, FileAccess.Write, FileShare.Write)))
                    {
                    int TotalFacets = 0;
                    STLfile.Write(System.Text.Encoding.ASCII.GetBytes(LayerChars.PadRight(80)));
                    STLfile.Write(TotalFacets);
                    while (!Layer.EndOfStream)
                    {
                        String str= Layer.ReadLine();
                        // Ordinal, so case-sensitive: "a.stl" is merged, while "a_E.stl",
                        // "a_H.stl" and "a.STL" are not.
                        if (str.EndsWith(".stl", StringComparison.Ordinal)
                            && !str.EndsWith("_E.stl", StringComparison.Ordinal)
                            && !str.EndsWith("_H.stl", StringComparison.Ordinal))
                            CopySTL(PathName + "\\" + str, STLfile, ref TotalFacets);
                    }
                    // The count sits right after the 80-byte header; with parts of 100 and 50 kept
                    // facets it becomes 150.
                    STLfile.Seek(80, SeekOrigin.Begin);
                    STLfile.Write(TotalFacets);
                }
            }
        }

        private static void CopySTL(String STLname, BinaryWriter STLfile, ref int C)
        {
            tdFe[] STLList;
            MeldeRix.ColoredMeshf STLMesh;
            List<tdFe> list = new List<tdFe>();

            MW_DataGen.ReadSTL(STLname, out STLList, out STLMesh, false);

            // first is unused
            for (int index = 1; index < STLList.Length; index++){
                // A facet whose first vertex has X and Y both 0 is dropped and not counted.
                if (STLList[index].Point1X != 0 || STLList[index].Point1Y != 0)
                {
                    list.Add(STLList[index]);
                    C++;
                }
            }

            // The facets go into the merge file the caller holds open, after those of the parts before.
            foreach (tdFe fe in list)
            {
                foreach (float value in new[] { fe.NormalX, fe.NormalY, fe.NormalZ, fe.Point1X, fe.Point1Y, fe.Point1Z, fe.Point2X, fe.Point2Y, fe.Point2Z, fe.Point3X, fe.Point3Y, fe.Point3Z })
                    STLfile.Write(value);
                STLfile.Write(fe.Color);
            }
        }
    }
}
