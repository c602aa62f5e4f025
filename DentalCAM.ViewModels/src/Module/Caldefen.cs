/*
 * Supplies fixed Caldefen machine values: rough sizes, a disk test on material ID 200, and a Z
 * rotation that depends on the engine type. It also prepares an imported encrypted file for the
 * STLimp folder. PrepCaldefenSTL decrypts a copy in the Caldefen working folder and hands it to
 * IVOS.CeckIVOFile3Shape; only when that does not return 1 does it merge the extracted STL files
 * itself.
 */
using DentalCAM.Utils;
using MeldeRix;
using System;
using System.Collections.Generic;
using System.IO;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.ViewModels.Module
{
  using static Language;
  using static ParameterAddresses;

  // machine specific methods
  // ========================
  public static class Caldefen
  {
    //=============================================================================================
    public static float GetIVZ_RoughArea()
    {
      return 4f;
    }

    //=============================================================================================
    public static float GetCaldefenRoughCircleRade()
    {
      return 48f;
    }

    //=============================================================================================
    public static byte IsCaldefenDisk(int MaterialID = 0)
    {
      byte funR = 0;
      // A MaterialID of 0 means none was given, so the current one is fetched from Nesting; any
      // other value is tested as given.
      if (MaterialID == 0) MaterialID = Nesting.GetMaterialID(-1, true);
      funR = 0;
      if (MaterialID == 200) funR = 1;
      return funR;
    }

    //=============================================================================================
    public static float GetCaldefenRZForEngine()
    {
      float funR = (float) Math.PI / 2; // Standard: Rotation around Z of 90°
      // Engine type 4 gets a further half turn: π/2 + π = 3π/2, so 270° instead of 90°.
      if (EngineSets.GetEngineTyp() == 4)
      {
        funR += (float) Math.PI;
      }

      return funR;
    }

    //=============================================================================================
    public static void PrepCaldefenSTL(string FN, object[] iP)
    {
      int prei;
      tdFe[] normTri = null;
      int Count;
      float[,] transMatrix = null;

      string p = DentalCAM.Utils.ApplicationInfo.UserDataPath + "\\";

      // Delete files from previous tries
      Transfer.KillFile(p + "Caldefen" + "\\STLvs.cam5zip");
      Transfer.KillFile(p + "Caldefen" + "\\STLvs.stl");
      Transfer.KillFolder(p + "Caldefen" + "\\STLvs");

      // Copy Original STL File
      File.Copy(FN, p + "Caldefen" + "\\STLvs.cam5zip", true);

      // Decrypt the .cam5zip file
      MW_Shell.ShellWait(Path.Combine(ApplicationInfo.GetDentalCAMPath(), "Caldefen", "CAMDecryptor.exe"), "\"" + p + "Caldefen" + "\\STLvs.cam5zip\"", p + "Caldefen");

      // Extract the .zip-file and adjust the mesh files to machine specifications
      if (IVOS.CeckIVOFile3Shape(iP) != 1)
      {
        // Reached when CeckIVOFile3Shape returns 0, i.e. the name has no "_oversize" after its
        // last hyphen; the matrix built from six zero arguments is applied to every triangle.
        World3D.Instance.GetTransMatrix(0, 0, 0, 0, 0, 0, ref transMatrix);

        string stlPath = p + "Caldefen" + "\\STLvs.stl";
        prei = 0;

        string[] trgPaths = Directory.GetFiles(p + "Caldefen" + "\\STLvs\\", "*.stl", SearchOption.AllDirectories);
        List<ColoredMeshf> outMesh = new List<ColoredMeshf>();

        for (var i1 = 0; i1 < trgPaths.Length; i1++)
        {
          // Files whose ReadSTL result is not 1 are skipped, so that part is dropped instead of
          // stopping the import.
          if (MW_DataGen.ReadSTL(trgPaths[i1], out normTri, out var trans, false) == 1) // file might be not yet ready
          {
            // Triangle arrays are used from index 1; element 0 is not transformed.
            for (Count = 1; Count < normTri.GetLength(0); Count++)
            {
              prei += 1;
              World3D.Instance.TransDfe3D(ref normTri[Count], ref transMatrix);
            }
            outMesh.Add(tdFeUtils.ToMesh(normTri));
          }
        }
        MW_DataGen.MergeMeshesIntoSTL(stlPath, outMesh.ToArray());
        // IVO-Brückenstruktur
        File.Copy(p + "Caldefen" + "\\STLvs.stl", ApplicationInfo.UserDataPath + "\\STLimp" + "\\STLvs.stl", true);
      }

      // Delete files from previous tries
      Transfer.KillFile(p + "Caldefen" + "\\STLvs.cam5zip");
      // The working copies are removed on both paths; afterwards the results exist only in the
      // STLimp folder.
      Transfer.KillFile(p + "Caldefen" + "\\STLvs.stl");
      Transfer.KillFolder(p + "Caldefen" + "\\STLvs");
    }
  }
}
