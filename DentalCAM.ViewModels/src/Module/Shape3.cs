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
            // FileName must contain a backslash. Without one, LastIndexOf returns -1 and Substring
            // throws.
            String PathName = FileName.Substring(0, FileName.LastIndexOf("\\"));
            String MergeFile = ApplicationInfo.UserDataPath + "\\STLimp\\STLvs.stl";

            using (StreamReader Layer = new StreamReader(File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                LayerChars = "3Shape";
                using (BinaryWriter STLfile = new BinaryWriter(File.Open(MergeFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
                    {
                    int TotalFacets = 0;
                    STLfile.Write(System.Text.Encoding.ASCII.GetBytes(LayerChars.PadRight(80)));
                    // This is a placeholder count, because the total is known only after every
                    // part has been copied.
                    STLfile.Write(TotalFacets);
                    while (!Layer.EndOfStream)
                    {
                        String str= Layer.ReadLine();
                        // The comparison is ordinal and case-sensitive, so part.stl is merged
                        // while part_E.stl and part.STL are not.
                        if (str.EndsWith(".stl", StringComparison.Ordinal)
                            && !str.EndsWith("_E.stl", StringComparison.Ordinal)
                            && !str.EndsWith("_H.stl", StringComparison.Ordinal))
                            CopySTL(PathName + "\\" + str, MergeFile, ref TotalFacets);
                    }
                    // Offset 80 is the 4-byte facet count right after the 80-byte header.
                    STLfile.Seek(80, SeekOrigin.Begin);
                    STLfile.Write(TotalFacets);
                }
            }
        }

        private static void CopySTL(String STLname, String fileName, ref int C)
        {
            tdFe[] STLList;
            MeldeRix.ColoredMeshf STLMesh;
            List<tdFe> list = new List<tdFe>();

            MW_DataGen.ReadSTL(STLname, out STLList, out STLMesh, false);

            // first is unused
            for (int index = 1; index < STLList.Length; index++){
                // Facets whose first point has X and Y both zero are dropped and not counted in C.
                if (STLList[index].Point1X != 0 || STLList[index].Point1Y != 0)
                {
                    list.Add(STLList[index]);
                    C++;
                }
            }

            MW_DataGen.WriteSTL(fileName, tdFeUtils.ToMesh(list, false));
        }
    }
}
