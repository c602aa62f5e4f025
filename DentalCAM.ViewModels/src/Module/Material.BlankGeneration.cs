/*
 * Builds the STL meshes for a milling blank and computes several machining values that depend on
 * the material and the machine. GetZmultiColorBlank turns layer data into boundary heights in zL.
 * GenerateBlank uses zL, picks a template mesh from the BD folder by blank ID and writes
 * Blank.stl, flat layer planes (BlankML) and layer slices (BlankS) into the job folder. For
 * blocks, GenerateBlank places each block mesh at its reference point through
 * TransformDFeToRefPoint, then calls GenerateMultiLayerMeshesForBlocks, which reads those placed
 * files back. Facet arrays are indexed from 1 throughout, and slot 0 is left unused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeshToolkit;
using MeldeRix;
using DentalCAM.ViewModels.Module;
using DentalCAM.Utils;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels.Module
{
  public static partial class Material
  {
    #region GetZmultiColorBlank(int MatID, string dimension, float h, string color) 

    /// <summary>
    /// Fills zL with layer boundary heights. There is one row per shape, or a single row at index 1
    /// when shapes is null or empty, and index 0 of zL and of each row is unused. A multi-layer row
    /// holds the bottom at -height/2 in slot 1, followed by one cumulative boundary per layer, so
    /// its upper bound is the layer count plus 1. A single-layer row has length 2 with slot 1 set
    /// to 1; callers detect this case through GetUpperBound(0) being 1.
    /// </summary>
    public static void GetZmultiColorBlank(int MatID, string dimension, float h, string color, out float[][] zL,
      List<float> customMultiLayers, in List<Blank.Shape> shapes)
    {
      float Ub = 0;
      int NumberOfLayers = 1;

      if (shapes == null || shapes.Count == 0)
      {
        zL = new float[2][];
        // Without shapes, the layer count comes from customMultiLayers. Only row 1 exists in this
        // case, so the count is used just once.
        NumberOfLayers = customMultiLayers.Count();
      }

      else zL = new float[shapes.Count + 1][];
      List<float> givenLayers = customMultiLayers;

      for (int i = 1; i < zL.Count(); i++)
      {
        // Rows after the first start as single-layer and become multi-layer only through their
        // shape's own Layers list.
        if (i != 1) NumberOfLayers = 1;

        if (NumberOfLayers > 1 || (shapes != null && shapes.Any() && shapes[i - 1].Layers.Count > 1))
        {
          List<(int, float)> Layers;
          float Blankheight;

          if (shapes != null && shapes.Any() && shapes[i - 1].Layers.Count > 1)
            NumberOfLayers = shapes[i - 1].Layers.Count;

          if (shapes != null && shapes.Any())
          {
            Blankheight = shapes[i - 1].BlankHeight;
            Layers = GetMaterialLayers(shapes[i - 1].MaterialID, Blankheight + " mm", shapes[i - 1].Diameter,
              shapes[i - 1].Color);
          }
          else
          {
            Blankheight = h;
            Layers = GetMaterialLayers(MatID, Blankheight + " mm", dimension, color);
          }

          // Array.Resize allocates the row when it is still null. N layers need N+2 slots: the
          // unused slot 0, the bottom and N upper boundaries.
          Array.Resize(ref zL[i], NumberOfLayers + 2);

          // When the material table has one entry per layer, its fractions are applied from last
          // to first. For example, height 20 with fractions 0.3 and 0.7 gives -10, then -10+14=4,
          // then 4+6=10.
          if (NumberOfLayers == Layers.Count)
          {
            zL[i][1] = Blankheight / -2;

            for (short j = 2; j <= zL[i].GetUpperBound(0); j++)
            {
              Ub = Blankheight * Layers[Layers.Count - 1 - (j - 2)].Item2;
              zL[i][j] = zL[i][j - 1] + Ub;
            }
          }

          else
          {
            // givenLayers keeps the caller's original list, so a shape falls back to its own
            // Layers only when the caller passed no fractions.
            if (!givenLayers.Any())
            {
              customMultiLayers = shapes[i - 1].Layers;
            }

            if (customMultiLayers.Any())
            {
              Array.Resize(ref zL[i], NumberOfLayers + 2);
              zL[i][1] = Blankheight / -2;

              // This is the same cumulative walk as above, using plain fractions read from the end
              // of the list.
              for (short j = 2; j <= zL[i].GetUpperBound(0); j++)
              {
                Ub = Blankheight * customMultiLayers[customMultiLayers.Count - 1 - (j - 2)];
                zL[i][j] = zL[i][j - 1] + Ub;
              }
            }
            else
            {
              // With no fractions at all, the height is split evenly: height 20 over 4 layers
              // gives -10, -5, 0, 5, 10.
              for (short j = 1; j <= zL[i].GetUpperBound(0); j++)
              {
                zL[i][j] = Blankheight / -2 + (j - 1) * (Blankheight / NumberOfLayers);
              }
            }
          }
        }

        else
        {
          Array.Resize(ref zL[i], 2);
          zL[i][1] = 1;
        }
      }
    }

    #endregion

    /// <summary>
    /// Writes Block{blockPosition}.stl into outputDir. A position-specific template from BD is used
    /// at its own scale when it exists; otherwise the generic BlockVLG.stl is scaled to the blank
    /// size. Every facet is then shifted by zShift, and the result is saved over the copied file. T
    /// and D both end up holding the scaled facets.
    /// </summary>
    public static void GenerateBlock(string outputDir, short blankId, float height, float zShift, ref tdFe[] T,
      ref tdFe[] D, int freeBlockID, int blockPosition)
    {
      var Xw = 0f;
      var Yw = 0f;
      BlankIsMatrixBlank(0, blankId, ref Xw, ref Yw);
      var blockName = "Block_" + blockPosition + ".stl";

      var Xfactor = 0f;
      var Yfactor = 0f;
      var Zfactor = 0f;

      var dir = AppDomain.CurrentDomain.BaseDirectory;

      if (File.Exists(dir + @"BD\" + blockName))
      {
        Xfactor = 1f;
        Yfactor = 1f;
        Zfactor = 1f;
      }
      else
      {
        // The generic mesh is scaled by the target sizes divided by 12, 15 and 12, so an Xw of 18
        // gives an X factor of 1.5.
        Xfactor = Xw / 12;
        Yfactor = Yw / 15;
        Zfactor = height / 12;
        blockName = "BlockVLG.stl";
      }

      File.Copy(dir + @"\BD\" + blockName, outputDir + @"\Block" + blockPosition + ".stl", true);
      MW_DataGen.ReadSTL(outputDir + @"\Block" + blockPosition + ".stl", out T, out _, false);
      D = new tdFe[T.Length];

      // Facets start at index 1, so slot 0 of D keeps its default value.
      for (var j = 1; j < T.Length; j++)
      {
        Import.ScaleTranslateDfE(ref T[j], Xfactor, Yfactor, Zfactor, 0, 0, zShift);
        D[j] = T[j];
      }

      MW_DataGen.SaveFieldInFile(ref D, outputDir + @"\Block" + blockPosition + ".stl", false);
    }

    #region GenerateBlank(string Folname, int MatID, short ID, string dimension, float h) 

    /// <summary>
    /// Writes Blank.stl and the layer meshes into Folname for the blank kind chosen by ID. IDs
    /// below 10 and 5003 are discs, 100 to 199 are blocks, and 300 to 310, 401 and 402 use fixed
    /// templates. The method returns false only when more blocks are requested than there are
    /// reference points; every other path returns true.
    /// </summary>
    public static bool GenerateBlank(string Folname, int MatID, short ID, string dimension, float h, string color,
      List<Blank.Shape> shapes, List<float> layers, string blankName)
    {
      var tXLS = "";
      tdFe[] T = null;

      tdFe[] D;
      P3D[] RP = null;
      List<tdFe> DAll = null;

      float[][] zL;
      tdFe[] TAct;
      float Zshift;
      float[,] T30 = null;

      GetZmultiColorBlank(MatID, dimension, h, color, out zL, layers, in shapes);

      var dir = ApplicationInfo.GetDentalCAMPath() + "\\";

      // Boundaries are rounded to two decimals before they serve as clamp limits and cutting
      // planes.
      for (int i = 1; i < zL.Count(); i++)
      {
        for (int j = 1; j < zL[i].Count(); j++)
          zL[i][j] = (float)Math.Round(zL[i][j], 2);
      }

      if (ID < 10 | ID == 5003)
      {
        if (MaterialIsProteticDisk(MatID) == 1)
        {
          var aH = ProteticDiskAdhesiveBelt();

          if (ID == 5003)
            MW_DataGen.ReadSTL(dir + @"BD\5003.stl", out TAct, out _, false);
          else
            MW_DataGen.ReadSTL(dir + @"BD\PDG.stl", out TAct, out _, false);

          D = new tdFe[TAct.GetLength(0)];
          T = new tdFe[TAct.GetLength(0)];

          for (short i = 1; i <= TAct.GetUpperBound(0); i++)
          {
            T[i] = TAct[i];
          }

          // The three passes produce the full height, the lower part up to h/2 - aH, and the upper
          // band of height aH. For h 20 and aH 2, the Z ranges are -10..10, -10..8 and 8..10.
          for (short n = 0; n <= 2; n++) // 0==KOMPLETT, 1==EINTEIL.BASIS, 2==EINTEIL.DECKEL
          {
            float UpP;
            if (n == 0)
            {
              UpP = -h / 2;
              Zshift = h / 2;
            }

            else if (n == 1)
            {
              UpP = -h / 2;
              Zshift = h / 2 - aH;
            }

            else
            {
              UpP = h / 2 - aH;
              Zshift = h / 2;
            }

            // In each pass, D gets a fresh copy of TAct with every vertex clamped into [UpP,
            // Zshift]. T is flattened to one plane: at the bottom in pass 0, and at the upper
            // limit in passes 1 and 2.
            for (short i = 1; i <= TAct.GetUpperBound(0); i++)
            {
              D[i] = TAct[i];

              if (D[i].Point1Z < UpP)
                D[i].Point1Z = UpP;
              if (D[i].Point2Z < UpP)
                D[i].Point2Z = UpP;
              if (D[i].Point3Z < UpP)
                D[i].Point3Z = UpP;

              if (D[i].Point1Z > Zshift)
                D[i].Point1Z = Zshift;
              if (D[i].Point2Z > Zshift)
                D[i].Point2Z = Zshift;
              if (D[i].Point3Z > Zshift)
                D[i].Point3Z = Zshift;

              if (n == 0)
              {
                T[i].Point1Z = UpP;
                T[i].Point2Z = UpP;
                T[i].Point3Z = UpP;
              }
              else
              {
                T[i].Point1Z = Zshift;
                T[i].Point2Z = Zshift;
                T[i].Point3Z = Zshift;
              }
            }

            if (n == 0)
              MW_DataGen.SaveFieldInFile(ref D, Folname + @"\Blank.stl", false);
            else
              MW_DataGen.SaveFieldInFile(ref D, Folname + @"\BlankS" + n + ".stl", false);
            // The planes are saved as BlankML1 to BlankML3, one per pass.
            MW_DataGen.SaveFieldInFile(ref T, Folname + @"\BlankML" + (n + 1) + ".stl", false);
          }
        }

        else if (Caldefen.IsCaldefenDisk(MatID) == 1)
        {
          tXLS = "IVD.stl";
          File.Copy(dir + @"BD\" + tXLS, Folname + @"\Blank.stl", true);

          var ZHo = Caldefen.GetCaldefenRZForEngine();

          // The IVD mesh is rotated or placed by GetCaldefenRZForEngine around the origin before it
          // is saved back.
          World3D.Instance.GetTransMatrix(0, 0, 0, 0, 0, ZHo, ref T30);

          MW_DataGen.ReadSTL(Folname + @"\Blank.stl", out T, out _, false);

          for (var i = 1; i < T.GetLength(0); i++)
          {
            World3D.Instance.TransDfe3D(ref T[i], ref T30);
          }

          MW_DataGen.SaveFieldInFile(ref T, Folname + @"\Blank.stl", false);
        }

        else if (MaterialIsIOP((short)MatID) == 1)
        {
          tXLS = "IVO_BLT" + EngineSets.GetEngineTyp() + ".stl";
          File.Copy(dir + @"BD\IVO\" + tXLS, Folname + @"\Blank.stl", true);
        }

        else
        {
          // CheckT stretches the template. Vertices with a Z magnitude strictly between 8 and 11
          // move outward by h/2 - 10, so for h 25 a vertex at 10 moves to 12.5, while the middle
          // of the mesh stays in place.
          Zshift = (float)(h / 2 - 10);
          tXLS = "D98H20.stl";

          if (ID == 4)
            tXLS = "SK-V1.stl";

          File.Copy(dir + @"BD\" + tXLS, Folname + @"\Blank.stl", true);
          string tXLSname = Folname + @"\Blank.stl";

          MW_DataGen.ReadSTL(tXLSname, out T, out _, false);

          for (var i = 1; i < T.Length; i++)
          {
            T[i].Point1Z = CheckT(T[i].Point1Z, Zshift);
            T[i].Point2Z = CheckT(T[i].Point2Z, Zshift);
            T[i].Point3Z = CheckT(T[i].Point3Z, Zshift);
          }

          MW_DataGen.WriteSTL(tXLSname, T.ToMesh());

          // An upper bound above 1 means GetZmultiColorBlank produced layer boundaries for this
          // disc.
          if (zL[1].GetUpperBound(0) > 1) // Blankheight_1
          {
            // D98MLS.stl serves as a template: all its vertices are set to each boundary in turn.
            // This gives one flat BlankML{j} per boundary, starting with the bottom at j = 1.
            MW_DataGen.ReadSTL(dir + @"BD\D98MLS.stl", out D, out _, false);

            for (var j = 1; j <= zL[1].GetUpperBound(0); j++)
            {
              for (short i = 1; i <= D.GetUpperBound(0); i++)
              {
                D[i].Point1Z = zL[1][j];
                D[i].Point2Z = zL[1][j];
                D[i].Point3Z = zL[1][j];
              }

              MW_DataGen.SaveFieldInFile(ref D, Folname + @"\BlankML" + (j) + ".stl", false);
            }
          }
        }
      }

      else if (ID >= 100 & ID < 200)
      {
        // Without shapes, the one block is built from MatID, ID and h alone. It keeps
        // BlockPosition 0, the number the block preview writes its mesh under.
        if (shapes == null)
          GetRefPointsOfBlank(shapes = new List<Blank.Shape>() { new Blank.Shape() { MaterialID = MatID, BlankID = ID, BlankHeight = h } }, out RP);
        else
        {
          GetRefPointsOfBlank(shapes, out RP);

          // RP is indexed from 1, and reference point i decides the BlockPosition of shape i-1.
          for (int i = 1; i < RP.Length; i++)
          {
            shapes[i - 1].BlockPosition =
              GetBlockPositionForReferencePoint(RP[i], EngineSets.GetEngineTyp(), MatID);
          }
        }

        // RP.Length - 1 reference points are available. Any block count equal to or above
        // RP.Length is therefore rejected with an error dialog that names that limit.
        short NumberOfBlocks = Convert.ToInt16(Mediator.Instance.Send("BlockWorkflowGetNumberOfBlocks"));

        if (NumberOfBlocks >= RP.Length)
        {
          var title = Tx.T("Dialog.BlockLimitExceeded") + (RP.Length - 1);
          MessageWindowLogic.OpenDialog(title, MessageWindowLogic.Style.Error, ref tXLS, true,
            Tx.T("Dialog.TooManyBlocks"));
          return false;
        }

        DAll = new List<tdFe>();

        // Each block's mesh is read from the user data Blanks folder under its position, moved to
        // its reference point, and saved as Block{position}.stl in Folname. It is also added to
        // the combined Blank.stl, and the source file is then deleted.
        for (short i = 1; i <= NumberOfBlocks; i++)
        {
          var DTemp = new List<tdFe>();
          int BlockPosition = shapes[i - 1].BlockPosition;
          string path = Path.Combine(DentalCAM.Utils.ApplicationInfo.UserDataPath, "Blanks", $"Block{BlockPosition}.stl");
          MW_DataGen.ReadSTL(path, out T, out _, false);

          for (int j = 1; j <= T.GetUpperBound(0); j++)
          {
            tdFe Dt = T[j];
            TransformDFeToRefPoint(ref RP[i], ref T[j], ref Dt);
            DAll.Add(Dt);
            DTemp.Add(Dt);
          }

          MW_DataGen.SaveFieldInFile(DTemp, Folname + @"\Block" + BlockPosition + ".stl", false);
          File.Delete(path);
        }

        MW_DataGen.SaveFieldInFile(DAll, Folname + @"\Blank.stl", false);
        // This call reads the placed Block files back from Folname, so it must run after they are
        // written above.
        GenerateMultiLayerMeshesForBlocks(zL, NumberOfBlocks, shapes, Folname, RP);
      }

      else if (ID >= 300 & ID <= 310)
      {
        tXLS = "";
        
        // Only IDs 300 to 303 have a template; other IDs in this range leave Folname without a
        // Blank.stl.
        if (ID == 300)
          tXLS = "PCB_H.stl";

        if (ID == 301)
          tXLS = "PCB_F.stl";

        if (ID == 302)
          tXLS = "PCBMT_H.stl";

        if (ID == 303)
          tXLS = "PCBMT_F.stl";

        if (!String.IsNullOrEmpty(tXLS))
        {
          File.Copy(dir + @"BD\" + tXLS, Folname + @"\Blank.stl", true);
        }
      }

      else if (ID == 401 | ID == 402)
      {
        tXLS = "";

        if (ID == 401)
          tXLS = "B401.stl";

        if (ID == 402)
          tXLS = "B402.stl";

        // This uses the same CheckT stretch with an offset of h/2 - 9, so for h 22 a vertex at 9
        // moves to 11.
        Zshift = h / 2 - 9;
        File.Copy(dir + @"BD\" + tXLS, Folname + @"\Blank.stl", true);

        MW_DataGen.ReadSTL(Folname + @"\Blank.stl", out T, out _, false);

        for (var i = 1; i < T.Length; i++)
        {
          T[i].Point1Z = CheckT(T[i].Point1Z, Zshift);
          T[i].Point2Z = CheckT(T[i].Point2Z, Zshift);
          T[i].Point3Z = CheckT(T[i].Point3Z, Zshift);
        }

        MW_DataGen.WriteSTL(Folname + @"\Blank.stl", T.ToMesh());
      }

      // Disc layers are also cut into solid slices. The mesh in blankName is split by a horizontal
      // plane at each inner boundary, raised by the material Z shift.
      if (MaterialIsProteticDisk(MatID) == 0)
      {
        if (ID < 10 | ID == 5003)
        {
          MW_DataGen.ReadSTL(Folname + @"\" + blankName, out T, out var blankMesh, false);
          var mh = GetMaterialZShift(MatID, h);

          var meshWithoutLayers = MeshHelper.Convert(blankMesh);

          MeshHandle meshHandle = new MeshHandle();
          meshHandle.AddMesh(meshWithoutLayers);

          // The loop visits only the inner boundaries, skipping the bottom and the top. Part 1 of
          // each split is written as BlankS{i-1}, and part 0 is cut again. After the last cut, the
          // leftover is written too, so three layers give BlankS1 to BlankS3. A single-layer row
          // writes nothing.
          for (short i = 2; i < zL[1].GetUpperBound(0); i++)
          {
            MeshHandle divByPlaneMesh = 
              Operations.DivideByPlane(meshHandle, 0.5, zL[1][i] + mh, new Vector3D(0, 0, 1), false, true);

            meshHandle = new MeshHandle(new[] { divByPlaneMesh.ExtractMWMesh() });
            var meshWithLayer = divByPlaneMesh.ExtractMWMesh(1).ConvertMwMesh();
            MW_DataGen.WriteSTL(Folname + @"\BlankS" + (i - 1) + ".stl", meshWithLayer);

            if (i == zL[1].GetUpperBound(0) - 1)
            {
              var firstBlockMesh = 
                meshHandle.ExtractMWMesh().ConvertMwMesh();
              MW_DataGen.WriteSTL(Folname + @"\BlankS" + (i) + ".stl", firstBlockMesh);
            }
          }
        }
      }

      return true;
    }

    #endregion

    #region GenerateMultiLayerMeshesForBlocks(float[][] zL, int numberOfBlocks, List<Shape> shapes, string folderName) 

    /// <summary>
    /// For each boundary index and each block, writes a flat tile BlankML{k}{i} placed at the
    /// block's reference point. From the second boundary on, it also writes a slice BlankS{k}{i-1}
    /// of the placed block mesh, clamped between consecutive boundaries.
    /// </summary>
    public static void GenerateMultiLayerMeshesForBlocks(float[][] zL, int numberOfBlocks, List<Blank.Shape> shapes,
      string folderName, P3D[] RP)
    {
      var prefBlockNumber = 1;
      var numberOfLayers = 0;

      // The row with the most entries sets how many boundary indices are visited; shorter rows are
      // skipped by the Count check below.
      for (var i = 1; i < zL.Count(); i++)
      {
        if (zL[i].Count() > numberOfLayers)
        {
          numberOfLayers = zL[i].Count();
          prefBlockNumber = i;
        }
      }

      float xmD, ymD;
      xmD = ymD = 0;

      for (short i = 1; i <= zL[prefBlockNumber].GetUpperBound(0); i++)
      {
        for (short k = 1; k <= numberOfBlocks; k++)
        {
          // A single-layer row has length 2, so it produces only the tile at index 1, which sits
          // at 1 plus the material Z shift.
          if (zL[k].Count() > i)
          {
            var DTemp = new List<tdFe>();
            BlankIsMatrixBlank(shapes[k - 1].MaterialID, shapes[k - 1].BlankID, ref xmD, ref ymD);
            int BlockPosition = shapes[k - 1].BlockPosition;
            MW_DataGen.ReadSTL(folderName + @"\Block" + BlockPosition + ".stl", out tdFe[] T, out _, false);

            float mh = GetMaterialZShift(shapes[k - 1].MaterialID, shapes[k - 1].BlankHeight);

            tdFe[] AD = new tdFe[1]; // Layer-Tile
            // The tile is inset by 0.5 from the block footprint: X runs from -xmD/2+0.5 to
            // xmD/2-0.5, and Y from 0.5 to ymD-0.5.
            MW_DataGen.AddTile(-xmD / 2 + 0.5f, 0.5f, xmD / 2 - 0.5f, ymD - 0.5f,
              zL[k][i] + GetMaterialZShift(shapes[k - 1].MaterialID, shapes[k - 1].BlankHeight), ref AD);

            // One extra facet is appended: a copy of the last tile facet whose third point takes
            // the X of point 2 and the Y of point 1.
            Array.Resize(ref AD, AD.GetLength(0) + 1);
            AD[AD.GetUpperBound(0)] = AD[AD.GetUpperBound(0) - 1];
            AD[AD.GetUpperBound(0)].Point3X = AD[AD.GetUpperBound(0)].Point2X;
            AD[AD.GetUpperBound(0)].Point3Y = AD[AD.GetUpperBound(0)].Point1Y;

            for (var j = 1; j <= AD.GetUpperBound(0); j++)
            {
              tdFe Dt = AD[j];
              TransformDFeToRefPoint(ref RP[k], ref AD[j], ref Dt);
              DTemp.Add(Dt);
            }

            // The block mesh read here was already placed, so LB and UB are absolute heights.
            // Every vertex is clamped into [LB, UB], which are rounded to two decimals like zL.
            if (i > 1)
            {
              float LB = (float)Math.Round(zL[k][i - 1] + mh, 2);
              float UB = (float)Math.Round(zL[k][i] + mh, 2);

              tdFe[] AC = new tdFe[T.GetLength(0)];

              for (int j = 1; j <= T.GetUpperBound(0); j++)
              {
                AC[j] = T[j];
                if (AC[j].Point1Z < LB)
                  AC[j].Point1Z = LB;
                if (AC[j].Point2Z < LB)
                  AC[j].Point2Z = LB;
                if (AC[j].Point3Z < LB)
                  AC[j].Point3Z = LB;
                if (AC[j].Point1Z > UB)
                  AC[j].Point1Z = UB;
                if (AC[j].Point2Z > UB)
                  AC[j].Point2Z = UB;
                if (AC[j].Point3Z > UB)
                  AC[j].Point3Z = UB;
              }

              MW_DataGen.SaveFieldInFile(ref AC, folderName + @"\BlankS" + k + (i - 1) + ".stl", false);
            }

            MW_DataGen.SaveFieldInFile(DTemp, folderName + @"\BlankML" + k + i + ".stl", false);
          }

        }

      }
    }

    #endregion

    #region GetBlockPositionForReferencePoint(P3D referencePoint, int engineType) 

    /// <summary>
    /// Maps a reference point to a block position from the signs of its Y and X. Positive, zero and
    /// negative Y give rows 1, 2 and 3; the order is reversed for flip-side materials when the
    /// parallel axis turn is 1. Engines 5 and 9 add 3 for positive X, so X 4 and Y -2 on engine 5
    /// give 6. Material 262 follows its own table, and engines 6 and 10 give 1.
    /// </summary>
    public static short GetBlockPositionForReferencePoint(P3D referencePoint, int engineType, int materialID)
    {
      short blockPosition = 0;

      if (materialID == 262)
      {
        // For material 262, engine 3 has two rows, and engine 5 adds 2 for positive X, giving
        // positions 1 to 4.
        if (engineType == 3)
        {
          if (referencePoint.Y > 0) blockPosition = 1;
          else blockPosition = 2;
        }

        else if (engineType == 5)
        {
          if (referencePoint.Y > 0) blockPosition = 1;
          else blockPosition = 2;

          if (referencePoint.X > 0) blockPosition += 2;
        }

        else if (engineType == 6)
          blockPosition = 1;

        else if (engineType == 10)
          blockPosition = 1;

        else
        {
          if (referencePoint.Y > 0) blockPosition = 1;
          else if (referencePoint.Y == 0) blockPosition = 2;
          else blockPosition = 3;

          if (referencePoint.X > 0) blockPosition = (short)(blockPosition + 3);
        }
      }

      else if (engineType == 10 | engineType == 6)
      {
        blockPosition = 1;
      }

      else
      {
        if (MaterialFlipSide(materialID) == 1)
        {
          if (EngineSets.GetParalellAxisTurn() == 1)
          {
            if (referencePoint.Y > 0) blockPosition = 3;
            else if (referencePoint.Y == 0) blockPosition = 2;
            else blockPosition = 1;
          }
          else
          {
            if (referencePoint.Y > 0) blockPosition = 1;
            else if (referencePoint.Y == 0) blockPosition = 2;
            else blockPosition = 3;
          }
        }
        else
        {
          // Y == 0 is an exact float comparison, so only a point lying exactly on the axis gets
          // the middle row.
          if (referencePoint.Y > 0) blockPosition = 1;
          else if (referencePoint.Y == 0) blockPosition = 2;
          else blockPosition = 3;
        }

        if (engineType == 5 || engineType == 9)
        {
          if (referencePoint.X > 0) blockPosition = (short)(blockPosition + 3);
        }
      }

      return blockPosition;
    }

    #endregion

    /// <summary>
    /// Pushes Z outward by dH only when its magnitude lies strictly between 8 and 11; all other
    /// values are returned unchanged. With dH 2, a Z of 9.5 becomes 11.5 and -9 becomes -11.
    /// </summary>
    private static float CheckT(float Z, float dH)
    {
      if (Z > 8 & Z < 11)
        Z += dH;
      if (Z > -11 & Z < -8)
        Z -= dH;

      return Z;
    }

    #region [TransformDFeToRefPoint]

    /// <summary>
    /// Writes facet D into Dt, placed at RP's X and Y. RP.Z is an orientation code, not a height: 1
    /// translates, 2 turns by 90 degrees (x' = -y, y' = x), 3 mirrors Y, and any other value swaps
    /// X and Y. Vertex Z values are never written, so Dt must already carry them; callers pass a
    /// copy of D. Code 2 with point (2, 5) and RP (10, 20) gives (5, 22).
    /// </summary>
    public static void TransformDFeToRefPoint(ref P3D RP, ref tdFe D, ref tdFe Dt)
    {
      Dt.NormalZ = D.NormalZ;

      if (RP.Z == 1)
      {
        Dt.Point1X = D.Point1X + RP.X;
        Dt.Point2X = D.Point2X + RP.X;
        Dt.Point3X = D.Point3X + RP.X;

        Dt.Point1Y = D.Point1Y + RP.Y;
        Dt.Point2Y = D.Point2Y + RP.Y;
        Dt.Point3Y = D.Point3Y + RP.Y;

        Dt.NormalX = D.NormalX;
        Dt.NormalY = D.NormalY;
      }

      else if (RP.Z == 2)
      {
        Dt.Point1X = D.Point1Y * -1 + RP.X;
        Dt.Point2X = D.Point2Y * -1 + RP.X;
        Dt.Point3X = D.Point3Y * -1 + RP.X;

        Dt.Point1Y = D.Point1X + RP.Y;
        Dt.Point2Y = D.Point2X + RP.Y;
        Dt.Point3Y = D.Point3X + RP.Y;

        Dt.NormalX = D.NormalY * -1;
        Dt.NormalY = D.NormalX;
      }

      else if (RP.Z == 3)
      {
        Dt.Point1X = D.Point1X + RP.X;
        Dt.Point2X = D.Point2X + RP.X;
        Dt.Point3X = D.Point3X + RP.X;

        Dt.Point1Y = D.Point1Y * -1 + RP.Y;
        Dt.Point2Y = D.Point2Y * -1 + RP.Y;
        Dt.Point3Y = D.Point3Y * -1 + RP.Y;

        Dt.NormalX = D.NormalX;
        Dt.NormalY = D.NormalY * -1;
      }

      else
      {
        Dt.Point1X = D.Point1Y * 1 + RP.X;
        Dt.Point2X = D.Point2Y * 1 + RP.X;
        Dt.Point3X = D.Point3Y * 1 + RP.X;

        Dt.Point1Y = D.Point1X + RP.Y;
        Dt.Point2Y = D.Point2X + RP.Y;
        Dt.Point3Y = D.Point3X + RP.Y;

        Dt.NormalX = D.NormalY;
        Dt.NormalY = D.NormalX;
      }
    }

    #endregion

    #region GetStandardImageWide(int MatID) 

    /// <summary>
    /// Returns 90 for engine type 3, and 55 for types 6, 8 and 10 (85 for material 262). Every
    /// other engine gets 130 or 120.
    /// </summary>
    public static float GetStandardImageWide(int MatID, short calculationMachineCode = 0)
    {
      float StandardImageWide = 0;

      if (EngineSets.GetEngineTyp(calculationMachineCode) == 3)
        StandardImageWide = 90;

      else if (EngineSets.GetEngineTyp(calculationMachineCode) == 6 || EngineSets.GetEngineTyp(calculationMachineCode) == 8 || EngineSets.GetEngineTyp(calculationMachineCode) == 10)
      {
        StandardImageWide = 55;
        if (MatID == 262) StandardImageWide = 85;
      }
      else
      {
        StandardImageWide = 130;

        // && binds tighter than ||, so 120 is chosen for machine code 13, or for code 0 when the
        // global series parameter is 13.
        if (calculationMachineCode == 13 ||
            calculationMachineCode == 0 &&
            Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 13)
          StandardImageWide = 120;
      }

      return StandardImageWide;
    }

    #endregion

    /// <summary>
    /// Sets Z to a depth limit chosen by the CAM strategy of the current nesting material. For disc
    /// milling, Z is H/2 minus the tool's lS plus 1.5, but not below -H/2+2: H 20 and lS 12 give
    /// -0.5. The result is negated when X_Angle is 0.
    /// </summary>
    public static void CalcZLimitationsGrinding(ref Work W, ref FB fB, ref Tool Tool, float Blankheight, ref float Z,
      byte FullHeight)
    {
      short globalVMatIndex = GetMaterialIndex(Nesting.GetMaterialID((short)-1, true), -1);

      if (GetStrategieTyp(globalVMatIndex) == ParameterAddresses.CAMStrategyType.DiscMilling)
      {
        Z = Blankheight / 2 - Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.lS)) + 1.5f;
        if (Z < Blankheight / -2 + 2) Z = Blankheight / -2 + 2;

        // correct for M-angle
        if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
        {
          Z = Z * -1;
        }
      }

      else if (GetStrategieTyp(GetMaterialIndex(Nesting.GetMaterialID((short)-1, true), -1)) ==
               ParameterAddresses.CAMStrategyType.Prefab)
      {
        // For prefab, Z sits 1.5 above the bottom, so H 20 gives -8.5 before the angle correction.
        Z = (float)(Blankheight / -2 + 1.5);

        // correct for M-angle
        if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
        {
          Z = Z * -1;
        }
      }

      else
      {
        byte firstRun;

        // firstRun is 1 only when lS - 1 is at least the blank height.
        if (Blankheight > Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.lS)) - 1f)
          firstRun = 0;
        else firstRun = 1;

        // z3 is capped at H/2 + 1: lS 25 and H 20 give 13.5, which is capped to 11.
        var z3 = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.lS)) - Blankheight / 2 - 1.5f;
        Z = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_ZheightBLO0)) / 2 +
            Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));
        var z2 = Blankheight / 2 + 1;
        if (z3 > z2) z3 = z2;

        // correct for M-angle
        if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
        {
          // With X_Angle 1, the signs flip, Imp_Zposition is subtracted and the higher of z3 and Z
          // wins. On an unfinished first side with firstRun set, z3 is taken anyway, and
          // FullHeight 1 sets the shared Mill.mGS.FirstSideFinished flag for later calls.
          z3 *= -1;
          Z = Z * -1;
          Z = Z - Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_Zposition));
          if (z3 > Z)
          {
            Z = z3;
          }
          else
          {
            if (Mill.mGS.FirstSideFinished == 0 && firstRun == 1)
            {
              if (FullHeight == 1) Mill.mGS.FirstSideFinished = 1;
              Z = z3;
            }
          }
        }
        else
        {
          // On the other side, Imp_Zposition is added and the lower of z3 and Z wins, with the
          // same first-side rule.
          Z = Z + Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_Zposition));
          if (z3 < Z)
          {
            Z = z3;
            FullHeight = 0;
          }
          else
          {
            if (Mill.mGS.FirstSideFinished == 0 && firstRun == 1)
            {
              if (FullHeight == 1) Mill.mGS.FirstSideFinished = 1;
              Z = z3;
            }
          }
        }
      }
    }

    public static byte NewGrindingStrategy(int MatID)
    {
      // Returns 1 when the material uses the grinding strategy, otherwise 0.
      if (MaterialUseGrindingStrategy(MatID)) return 1;
      return 0;
    }

    /// <summary>
    /// Returns 1 for blank heights up to 13.9 and 0 above that, so H 12 gives 1. It also returns 0
    /// when the material's reduce-noise flag is 1 or the current nesting material ID is 134.
    /// </summary>
    public static byte RoughGrindingOnesided(float Blankheight, short materialIndex)
    {
      byte NewStrategy = 0;

      if (GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.ReduceNoiseOperation) == 1) return NewStrategy;

      if (Blankheight > 13.9)
        NewStrategy = 0;
      else NewStrategy = 1;

      if (Nesting.GetMaterialID((short)-1, true) == 134) NewStrategy = 0;

      return NewStrategy;
    }

    public static void GetMaterialIDForParameter(ref int MatID)
    {
      // MatID is replaced by its material's strategy ID only when that ID is positive; otherwise
      // it stays unchanged.
      var val = GetStrategieID(GetMaterialIndex(MatID));

      if (val > 0)
        MatID = val;
    }

    public static byte PrefabWithoutBar(int MatID)
    {
      // Returns 0 for every MatID.
      byte withoutBar = 0;
      return withoutBar;
    }

    public static float GeneralContourOffset(int MatID)
    {
      var genContOffs = 0f;
      if (MaterialIsHeavyMetal(MatID) == 1) genContOffs = 0;
      // The PreFabAb check runs last, so -0.02 applies whenever it matches; heavy metal leaves the
      // default of 0.
      if (MaterialIsPreFabAb(MatID) == 1) genContOffs = -0.02f;
      return genContOffs;
    }

    public static float GetOffsetToWorkspace(int MatID)
    {
      // Returns 0.1 for every MatID.
      var OffsetToWorkspace = .1f;
      short material = GetMaterialIndex(MatID);
      return OffsetToWorkspace;
    }

    public static float GetPreFinishingToolD(int MatID)
    {
      var preFinToolD = 0f;

      // The diameter is 2.4 for materials that use the grinding strategy, and 2 otherwise.
      if (MaterialUseGrindingStrategy(MatID))
        preFinToolD = 2.4f;
      else preFinToolD = 2;

      return preFinToolD;
    }
  }
}
