/*
 * Turns CAD output for denture and bridge jobs into a fixed STL set under UserDataPath\STLimp
 * (STLvs, STL_IOT0/1, STL_IOB0/1, STL_IOBKA) and traces regions for cutting from an STL_IOBKA
 * file. CheckIVOFileExocad collects the parts by file-name suffix next to the imported file.
 * CeckIVOFile3Shape merges the Surface_* files that Caldefen.PrepCaldefenSTL unpacks into
 * Caldefen\STLvs. Both rely on CeckIVOFile, which copies without overwrite, and on MergeIOFile,
 * which concatenates triangles through CopySTL. IVOS_ExtractKF reads STL_IOBKA from a work folder,
 * rasterizes it and writes one CavC/CavI pair per traced region, storing the count in C_NumFits.
 */
using DentalCAM.Utils;
using MeldeRix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalCAM.ViewModels.Module;
using DentalCAM.Localization;

namespace DentalCAM.ViewModels.Module
{
    using static ParameterAddresses;

  // Caldefen specific methods
  // ========================
  public static class IVOS
  {
    //=============================================================================================
    public static int GetIVOCircelFirstStep2()
    {
      return 12;
    }

    //=============================================================================================
    public static void IVOS_ExtractKF(Work W, OffsetArray<Mill.GridValue> GD)
    {
      tdFe[] DfE;
      P3D vWayS;
      
      // fn is joined directly to file names, so every input and output lives at fn plus a name
      // such as CavC + running number.
      string fn = Nesting.GetWFolname(W).ToString();
      // vWayS (0, 0, 1) is saved unchanged as the CavI vector of every region.
      vWayS.X = 0;
      vWayS.Y = 0;
      vWayS.Z = 1;

      tdFe[] DfEa;
      ToolCalc.ToolAreaSet[] toolArea;
      toolArea = new ToolCalc.ToolAreaSet[1];
      // Footprint offsets (dX, dY) in grid cells for the value 0.5 at the MW grid spacing; they
      // are stamped around cells below.
      ToolCalc.GetToolArea2D(0.5f, MW_DataGen.GetMW_GS(null), 1, ref toolArea);

      DfEa = new tdFe[1];
      // Scratch grid with GD's bounds; GD supplies only the bounds, and all marks go into tempGd.
      OffsetArray<Mill.GridValue> tempGd = new OffsetArray<Mill.GridValue>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
      ColoredMeshf trans; // not used
      MW_DataGen.ReadSTL(fn + "STL_IOBKA.stl", out DfE, out trans, false);
      // Each triangle from index 1 on is rasterized into tempGd, giving Side[0] values wherever
      // the mesh covers a cell.
      for (int i1 = 1; i1 <= DfE.GetUpperBound(0); i1++)
      {
        Mill.SetDfeInGrid(ref DfE[i1], ref tempGd, MW_DataGen.GetMW_GS(null), 1, 0.0f);
      }

      // The 50-cell margin leaves room for adding footprint offsets to x and y as long as no
      // offset exceeds 50 cells; every covered cell marks its whole footprint in Side[0].
      for (int x = tempGd.GetLowerBound(0) + 50; x <= tempGd.GetUpperBound(0) - 50; x++)
      {
        for (int y = tempGd.GetLowerBound(1) + 50; y <= tempGd.GetUpperBound(1) - 50; y++)
        {
          if (tempGd[x, y].Side[0].HasValue == 1) // Overwrite all other values
          {
            for (int i1 = 0; i1 <= toolArea.GetUpperBound(0); i1++)
            {
              tempGd[x + toolArea[i1].dX, y + toolArea[i1].dY].Side[0].Marker = 1;  // Marker to be calculated
            }
          }
        }
      }
      int outCount = 0;
      byte moreDo;
      // Each pass scans from the start for one untraced edge cell, traces it and restarts; the
      // loop ends after a full scan finds none. Example: two separate marked islands give passes
      // writing CavC1.stl/CavI1 and CavC2.stl/CavI2, then a third pass finding nothing, so
      // C_NumFits becomes 2.
      do
      {
        moreDo = 0;
        bool rowMoreDo = false;
        for (int x = tempGd.GetLowerBound(0); x <= tempGd.GetUpperBound(0); x++)
        {
          if (rowMoreDo) break;
          // y starts one above the lower bound so y - 1 stays inside the grid; a start cell is
          // marked in Side[0], has an unmarked neighbour at y - 1 and is not yet covered in
          // Side[1].
          for (int y = tempGd.GetLowerBound(1) + 1; y <= tempGd.GetUpperBound(1); y++)
          {
            if ((tempGd[x, y].Side[0].Marker == 1) && (tempGd[x, y - 1].Side[0].Marker == 0) && (tempGd[x, y].Side[1].Marker == 0))
            {
              PathSets[] pathSets = new PathSets[1];
              FBC.CPA(ref tempGd, 0, ref pathSets, 1, x, y, 0);

              // pathSets is used from index 1; stamping the footprint into Side[1] along the path
              // is what keeps later passes from starting inside a region already traced.
              for (int i1 = 1; i1 < pathSets.Length; i1++)
              {
                for (int i2 = 0; i2 <= toolArea.GetUpperBound(0); i2++)
                {
                  tempGd[pathSets[i1].X + toolArea[i2].dX, pathSets[i1].Y + toolArea[i2].dY].Side[1].Marker = 1;
                }
              }

              outCount += 1;

              // Mesh for this path, built with the value 15.0 and saved as CavC plus the current
              // count.
              Wimport.GenWSgrafic(ref pathSets, 15.0f, ref DfEa, MW_DataGen.GetMW_GS(null));
              MW_DataGen.SaveFieldInFile(ref DfEa, fn + "CavC" + outCount.ToString() + ".stl", false);
              MW_DataGen.SaveVector(fn + "CavI" + outCount.ToString(), ref vWayS);

              moreDo = 1;
              // Both breaks end the scan so the next pass restarts at the lower bounds.
              rowMoreDo = true;
              break;
            }
          }
        }
      } while (moreDo != 0);
      W.SetParameter(ParameterAddresses.WorkConstants.C_NumFits, Convert.ToDouble(outCount));
    }

    //=============================================================================================
    public static int CheckIVOFileExocad(string OriginalSTLname)
    {
      long LI;
      string subName;
      tdFe[] DfE = null;
      // Returns 1 when the needed parts were found and copied into STLimp, otherwise -1. subName
      // is the imported name up to its last hyphen, e.g. C:\x\case-bridge_slm_cad.stl gives
      // C:\x\case, and each part is looked up as subName plus a fixed suffix.
      if ((LI = OriginalSTLname.LastIndexOf("-")) == -1)
      {
        return -1;
      }
      subName = OriginalSTLname.Substring(0, (int)LI);
      // The first existing one of the two teeth files becomes STL_IOT0; if neither exists the
      // import fails.
      if (CeckIVOFile(subName + "-bridge_slm_cad.stl", ApplicationInfo.UserDataPath + "\\STLimp\\STL_IOT0.stl") < 1
        && CeckIVOFile(subName + "-bridge_cad_correctsize_teeth.stl", ApplicationInfo.UserDataPath + "\\STLimp\\STL_IOT0.stl") < 1
        )
      {
        return -1;
      }
      ColoredMeshf trans; // not used
      MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\STLimp\\STL_IOT0.stl", out DfE, out trans, false);
      // Every triangle from index 1 on is recoloured to 1 and the file is saved in place.
      for (LI = 1; LI < DfE.Length; LI++)
      {
        DfE[LI].Color = 1;
      }
      MW_DataGen.SaveFieldInFile(ref DfE, ApplicationInfo.UserDataPath + "\\STLimp\\STL_IOT0.stl", false);

      // Without an oversize-teeth file next to the import, one is assembled from same-directory
      // files that carry the same ID in their name.
      if (CeckIVOFile(subName + "-bridge_slm_cad_oversize_teeth.stl", Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOT1.stl")) < 1)
      {
        //Load all file names from the directory
        string[] files = Directory.GetFiles(OriginalSTLname.Substring(0, OriginalSTLname.LastIndexOf(@"\")), "*-bridge_slm_cad_oversize_teeth.stl");

        List<string> correcFileNames = new List<string>(); // Check for Exocad file name

        foreach (var file in files)
        {
          // fileName keeps the leading backslash; the ID is the text between the fourth and the
          // last hyphen. Example: \A-B-C-D-1234-bridge_slm_cad_oversize_teeth.stl gives 1234,
          // which is then searched for anywhere in the imported path.
          string fileName = file.Substring(file.LastIndexOf(@"\"));

          // 4th occurrence
          int indexHyphen = 0;
          for (int i = 0; i < 4; i++)
          {
            indexHyphen = fileName.IndexOf("-", indexHyphen + 1);
          }

          // last occurrence
          var indexHyphenLast = fileName.LastIndexOf("-");

          string patientID = (fileName.Substring(indexHyphen + 1, indexHyphenLast - indexHyphen - 1));

          if (OriginalSTLname.IndexOf(patientID) != -1)
          {
            correcFileNames.Add(file);
          }
        }

        string DFN = OriginalSTLname.Substring(0, OriginalSTLname.LastIndexOf('-')) + "-bridge_slm_cad_oversize_teeth.stl";

        // At least three matches are needed; only the first three are merged into DFN beside the
        // imported file, and that file then becomes STL_IOT1.
        if (correcFileNames.Count < 3)
        {
          return -1;
        }
        else
        {
          List<string> mergeFiles = new List<string> { correcFileNames[0], correcFileNames[1], correcFileNames[2], };

          MergeIOFile(DFN, mergeFiles);

          if (CeckIVOFile(DFN, Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOT1.stl")) < 1)
          {
            return -1;
          }
        }
      }

      // These two copy results are not checked, so missing base files do not fail the import here.
      CeckIVOFile(subName + "-prostheticbase_cad.stl", Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOB0.stl"));
      CeckIVOFile(subName + "-prostheticbase_cad_oversize_base.stl", Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOB1.stl"));

      // For a bridge import, STLvs.stl is the merge of the plain and oversize bridge files, and
      // the base is not split.
      if (OriginalSTLname.Contains("-bridge_slm_cad"))
      {
        List<string> files = new List<string>
        {
          subName + "-bridge_slm_cad.stl",
          subName + "-bridge_slm_cad_oversize_teeth.stl"
        };
        MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STLvs.stl"), files);
        return 1;
      }

      // Otherwise the base file becomes STLvs.stl, and STL_IOB0 is split into STL_IOBKA.
      if (CeckIVOFile(subName + "-prostheticbase_cad.stl", Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STLvs.stl")) < 1)
      {
        return -1;
      }
      SplitIVOMesh(Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOB0.stl"), Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOBKA.stl"));
      return 1;
    }

    //=============================================================================================
    private static void SplitIVOMesh(string FNS, string FND)
      // Find color regions in IVOS STL file and find out of base, ...
      // SuOb: 0, KfOb: 1, RaOb, KfIn: 2, SiOb: 3, SuIn: 4, RaIn: 5, SiIn: 6
    {

      tdFe[] DfE;
      ColoredMeshf trans; // not used
      MW_DataGen.ReadSTL(FNS, out DfE, out trans, false);

      // Only triangles with colour 15360 or 15872 get -1; all others keep their colour, and the
      // result goes to FND.
      for (int cCount = 1; cCount < DfE.Length; cCount++)
      {
        if (DfE[cCount].Color == 15360)
        {
          DfE[cCount].Color = -1; // SuIn
        }
        if (DfE[cCount].Color == 15872)
        {
          DfE[cCount].Color = -1; // RaIn
        }
      }
      MW_DataGen.SaveFieldInFile(ref DfE, FND, false);
    }

    //=============================================================================================
    public static void MergeIOFile(string DF, List<string> filenames, bool isStegWork = false)
    {
      List<tdFe> tempDfE = new List<tdFe>();

      // iCount is shared across CopySTL calls and raised once per file before use. With isStegWork
      // and three files the colours are 1, 3 and 4: the first file is passed false and gets 1
      // while iCount moves to 2, and the next two get 3 and 4.
      int iCount = 1;

      for (int Count = 0; Count < filenames.Count; Count++)
      {
        CopySTL(filenames[Count], tempDfE, isStegWork && Count != 0, ref iCount);
      }

      // Triangles are written in file order as one mesh to DF.
      MW_DataGen.WriteSTL(DF, tdFeUtils.ToMesh(tempDfE));
    }

    //=============================================================================================
    private static void CopySTL(string STLname, List<tdFe> tempDfE, bool isStegWork, ref int barCount)
    {
      tdFe[] tempDfE2;
      ColoredMeshf trans; // not used now

      MW_DataGen.ReadSTL(STLname, out tempDfE2, out trans, true);
      barCount++;

      // A null array compares false against Count, so a file yielding no triangles adds nothing;
      // index 0 is skipped, as are triangles whose first point has X and Y both 0.
      for (int Count = 1; Count < tempDfE2?.Length; Count++)
      {
        if (((tempDfE2[Count].Point1X != 0) || (tempDfE2[Count].Point1Y != 0)))
        {
          if (isStegWork)
          {
            tempDfE2[Count].Color = (short)barCount;
          }
          else
          {
            // Neccessary for IOS dentures
            tempDfE2[Count].Color = 1;
          }
          tempDfE.Add(tempDfE2[Count]);
        }
      }
    }

    //=============================================================================================
    private static int CeckIVOFile(string FN, string DFN)
    {
      // Returns 1 after copying FN to DFN and -1 when FN is missing; File.Copy without overwrite
      // throws if DFN already exists, so the STLimp targets must be gone before an import.
      int funR1 = -1;
      if (File.Exists(FN))
      {
        File.Copy(FN, DFN);
        funR1 = 1;
      }
      return funR1;
    }

    //=============================================================================================
    // 3Shape denture 
    public static int CeckIVOFile3Shape(object[] iP)
    {
      // Check if it is denture structure w/ oversize
      int funR1 = 1;
      // Returns 0 unless "_oversize" appears after the last hyphen of the import name:
      // case-denture_oversize.stl passes, case_oversize-base.stl does not.
      int fDR = iP[(int)WorkConstants.Imp_STLFileName].ToString().LastIndexOf("-");

      if (fDR == -1 || iP[(int)WorkConstants.Imp_STLFileName].ToString().IndexOf("_oversize", fDR) == -1)
      {
        return 0;
      }

      // Base Block

      List<string> filenames = new List<string>
      {
        ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_A.stl",
        ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_G.stl",
        ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_D.stl"
      };

      // Base files: STL_IOB0 is merged from A, G and D; replacing the first entry gives STL_IOB1
      // from I, G and D; D alone is copied to STL_IOBKA.
      MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOB0.stl"), filenames);

      filenames[0] = ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_I.stl";

      MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOB1.stl"), filenames);

      File.Copy(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_D.stl", Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOBKA.stl"));

      // Ausgangsblock
      if (iP[(int)WorkConstants.Imp_STLFileName].ToString().IndexOf("-denture_oversize") != -1)
      {
        // Denture oversize: STL_IOT0 is merged from F and J, and STL_IOT1 from F, J and D.
        filenames.Clear();
        filenames.Add(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_F.stl");
        filenames.Add(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_J.stl");

        MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOT0.stl"), filenames);

        filenames.Add(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_D.stl");
        MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOT1.stl"), filenames);
      }
      else
      {
        // Other oversize names: STL_IOT0 is merged from F and A, and STL_IOT1 is a copy of I.
        filenames.Clear();
        filenames.Add(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_F.stl");
        filenames.Add(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_A.stl");

        MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOT0.stl"), filenames);

        File.Copy(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_I.stl", Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOT1.stl"));
      }

      // Abutments
      filenames.Clear();
      filenames.Add(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STL_IOB0.stl"));
      filenames.Add(ApplicationInfo.UserDataPath + "\\Caldefen\\STLvs\\Surface_I.stl");

      MergeIOFile(Path.Combine(ApplicationInfo.UserDataPath, "STLimp\\STLvs.stl"), filenames);

      // all tied in -> set iP[(int)WorkConstants.Imp_CADxmlTyp] for multi writing
      iP[(int)WorkConstants.Imp_CADxmlTyp] = Convert.ToInt32(iP[(int)WorkConstants.Imp_CADxmlTyp]) + 10;

      // Besides the files, the caller's iP changes: Imp_CADxmlTyp rises by 10 on each successful
      // call, so two calls add 20.
      return funR1;
    }

    //=============================================================================================
    // Read Caldefen information from Caldefen XML
    public static int IVOS_ReadInfos(string XMLname, string STLname, string OriginalSTLname, int Typ, object[] iP)
    {
      int outF; // To define if something has been found
      string buffer;

      outF = 0;
      buffer = "";
      XML.Instance.FindXML("ProstheticBaseIsUnderBridgeAndWasAdapted", ref outF, ref buffer, ">", "<");

      return -1;
    }
  }
}
