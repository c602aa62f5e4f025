/*
 * Builds, trims and measures triangle meshes for milling preparation, and reads STL files into
 * triangle arrays. Meshes are held as tdFe arrays that are 1-based: slot 0 stays unused, loops
 * start at 1, and AddToDFE grows an array by one slot at a time. Geometry generated on a height
 * grid (OffsetArray<GridValue>) turns grid indices into coordinates by multiplying them by MW_GS.
 * Data passes between steps through STL files in the GetInDir_MW() directory. For example, WV.stl
 * is read back by GetWorkExpansion and GetPath, and GenFixBar, GetWorkBoundary and CheckWithPL
 * depend on those readers.
 */
using DentalCAM.Utils;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using static DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;
using static DentalCAM.ViewModels.Module.Mill;
using MeldeRix;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using System.Reflection;
using Svg;
using Text = System.Text;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {

        /// <summary>
        /// Writes a double-pyramid marker along V. Four triangles run from an apex at 10·V to the
        /// edges of a 1×1 square centred on the origin at Z = 0, and four more do the same from an
        /// apex at -10·V. For V = (0,0,1) the apexes are at (0,0,10) and (0,0,-10). DestDir falls
        /// back to GetInDir_MW(), and ".stl" is appended to Filename.
        /// </summary>
        public static void SaveVector(string Filename, ref P3D V, string DestDir = "")
        {
            tdFe T;
            T = new tdFe();
            if (string.IsNullOrEmpty(DestDir)) DestDir = GetInDir_MW();
            // This is a 0-based list, unlike the 1-based tdFe arrays used elsewhere in this class.
            // T is reused between Adds, and each entry keeps its own corners because tdFe behaves
            // as a value type (GenFixBar writes fields of a fresh tdFe array directly).
            List<tdFe> DFE = new List<tdFe>();
            T.Point1X = V.X * 10.0F;
            T.Point1Y = V.Y * 10.0F;
            T.Point1Z = V.Z * 10.0F;
            // Base corners get only X and Y values, so their Z stays at the default of 0.
            T.NormalZ = 1;
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = 0.5f;
            DFE.Add(T);
            T.Point2X = 0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = -0.5F;
            DFE.Add(T);
            T.Point2X = 0.5F;
            T.Point2Y = -0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE.Add(T);
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE.Add(T);
            // Only the apex changes for the second pyramid; the base edges are the same four as
            // above.
            T.Point1X = V.X * -10.0F;
            T.Point1Y = V.Y * -10.0F;
            T.Point1Z = V.Z * -10.0F;
            T.NormalZ = 1;
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = 0.5f;
            DFE.Add(T);
            T.Point2X = 0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = -0.5F;
            DFE.Add(T);
            T.Point2X = 0.5F;
            T.Point2Y = -0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE.Add(T);
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE.Add(T);
            MW_DataGen.WriteSTL(DestDir + Filename + ".stl", tdFeUtils.ToMesh(DFE, false));
        }

        /// <summary>
        /// Builds the same double-pyramid marker as SaveVector, but in a 1-based array, and moves
        /// it to SP. The whole marker is also lifted 10 units along Z when Side is 0, or lowered 10
        /// units otherwise. For example, with V = (0,0,1), SP = (2,3,4) and Side 0, the upper apex
        /// lands at (2,3,24) and the base square at Z = 14.
        /// </summary>
        public static void SaveInsertionDirection(string FN, ref P3D V, ref P3D SP, byte Side)
        {
            tdFe T;
            T = new tdFe();
            float sp;
            if (Side == 0)
                sp = 10F;
            else
                sp = -10F;
            int j, Max;
            Max = 8;
            tdFe[] DFE = new tdFe[Max + 1];
            T.Point1X = V.X * 10.0F;
            T.Point1Y = V.Y * 10.0F;
            T.Point1Z = V.Z * 10.0F;
            T.NormalZ = 1;
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = 0.5f;
            DFE[1] = T;
            T.Point2X = 0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = -0.5F;
            DFE[2] = T;
            T.Point2X = 0.5F;
            T.Point2Y = -0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE[3] = T;
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE[4] = T;
            T.Point1X = V.X * -10.0F;
            T.Point1Y = V.Y * -10.0F;
            T.Point1Z = V.Z * -10.0F;
            T.NormalZ = 1;
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = 0.5f;
            DFE[5] = T;
            T.Point2X = 0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = 0.5f;
            T.Point3Y = -0.5F;
            DFE[6] = T;
            T.Point2X = 0.5F;
            T.Point2Y = -0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE[7] = T;
            T.Point2X = -0.5F;
            T.Point2Y = 0.5f;
            T.Point3X = -0.5f;
            T.Point3Y = -0.5F;
            DFE[8] = T;
            // Starts at 1 because slot 0 of the array is never filled. Every vertex is translated
            // by SP, plus the extra Z offset sp.
            for (j = 1; j < DFE.Length; j++)
            {
                DFE[j].Point1X = DFE[j].Point1X + SP.X;
                DFE[j].Point2X = DFE[j].Point2X + SP.X;
                DFE[j].Point3X = DFE[j].Point3X + SP.X;
                DFE[j].Point1Y = DFE[j].Point1Y + SP.Y;
                DFE[j].Point2Y = DFE[j].Point2Y + SP.Y;
                DFE[j].Point3Y = DFE[j].Point3Y + SP.Y;
                DFE[j].Point1Z = DFE[j].Point1Z + SP.Z + sp;
                DFE[j].Point2Z = DFE[j].Point2Z + SP.Z + sp;
                DFE[j].Point3Z = DFE[j].Point3Z + SP.Z + sp;
            }

            // FN is passed on as the complete path; no directory is prepended here.
            MW_DataGen.SaveFieldInFile(ref DFE, FN, false);
        }

        /// <summary>
        /// Maps the type value 6 to surface kind 2; every other value maps to 1.
        /// </summary>
        private static byte GetWingSurfaceTyp(Int16 WTyp)
        {
            if (WTyp == 6)
                return 2;
            return 1;
        }

        /// <summary>
        /// Closes gaps in one side S of the height grid by adding quads. It walks column pairs X
        /// and X+4, stepping through Y by 4. Y2 remembers the last row where both columns have a
        /// value, and Y1 the latest row since then where both are empty. When both columns have
        /// values again, the rows from Y2 to the current Y are bridged, so all four corners of each
        /// quad have values. Rows where only one column has a value change neither marker.
        /// </summary>
        private static void GenClosedWingsurface(ref OffsetArray<GridValue> GD, byte S, ref tdFe[] W)
        {
            int X, Y;
            int Y2, Y1;
            Int16 D = 4;

            for (X = GD.GetLowerBound(0); X < GD.GetLength(0) - D; X += D)
            {
                Y2 = 0;
                Y1 = 0;
                for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1) - D; Y += D)
                {
                    if (GD[X, Y].Side[S].HasValue == 0 && GD[X + D, Y].Side[S].HasValue == 0)
                        Y1 = Y;
                    else
                        if (GD[X, Y].Side[S].HasValue == 1 && GD[X + D, Y].Side[S].HasValue == 1)
                    {
                        // Zero doubles as "not set" for Y1 and Y2, so a grid row at index 0 can
                        // neither start nor close a gap.
                        if (Y1 != 0 && Y2 != 0)
                        {
                            if (Y2 < Y1)
                            {
                                Y1 = Y;
                                // Example with D = 4: rows 8 valued, 12 and 16 empty, 20 valued.
                                // This gives Y2 = 8 and Y1 = 16, and at row 20 a quad spanning
                                // grid (X,8) to (X+4,20) is added.
                                AddRectangle(X, Y2, X + D, Y1, ref GD, S, ref W);
                            }
                        }
                        // The current valued row becomes the new start of any later gap, and the
                        // empty-row marker is reset.
                        Y2 = Y;
                        Y1 = 0;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Appends two triangles covering the grid rectangle (X1,Y1)–(X2,Y2). The triangles are
        /// (X1,Y1)(X1,Y2)(X2,Y2) and (X1,Y1)(X2,Y2)(X2,Y1). Heights come from side S of the four
        /// corner cells, and normals are left at their default.
        /// </summary>
        private static void AddRectangle(int X1, int Y1, int X2, int Y2, ref OffsetArray<GridValue> GD, byte S, ref tdFe[] W)
        {
            float sp;
            // For every side other than 0, heights are negated, which places that surface mirrored
            // below Z = 0.
            if (S == 0)
                sp = 1;
            else
                sp = -1;
            int NT = AddToDFE(ref W);
            W[NT].Point1X = (float)(X1 * MW_GS);
            W[NT].Point1Y = (float)(Y1 * MW_GS);
            W[NT].Point1Z = (float)(GD[X1, Y1].Side[S].Z) * sp;
            W[NT].Point2X = (float)(X1 * MW_GS);
            W[NT].Point2Y = (float)(Y2 * MW_GS);
            W[NT].Point2Z = (float)(GD[X1, Y2].Side[S].Z) * sp;
            W[NT].Point3X = (float)(X2 * MW_GS);
            W[NT].Point3Y = (float)(Y2 * MW_GS);
            W[NT].Point3Z = (float)(GD[X2, Y2].Side[S].Z) * sp;
            NT = AddToDFE(ref W);
            W[NT].Point1X = (float)(X1 * MW_GS);
            W[NT].Point1Y = (float)(Y1 * MW_GS);
            W[NT].Point1Z = (float)(GD[X1, Y1].Side[S].Z) * sp;
            W[NT].Point2X = (float)(X2 * MW_GS);
            W[NT].Point2Y = (float)(Y2 * MW_GS);
            W[NT].Point2Z = (float)(GD[X2, Y2].Side[S].Z) * sp;
            W[NT].Point3X = (float)(X2 * MW_GS);
            W[NT].Point3Y = (float)(Y1 * MW_GS);
            W[NT].Point3Z = (float)(GD[X2, Y1].Side[S].Z) * sp;
        }

        /// <summary>
        /// Grows the array by one element and returns the index of the new slot, which is the old
        /// length. With the 1-based convention, a fresh new tdFe[1] gets index 1 on the first call,
        /// then 2, and so on.
        /// </summary>
        private static int AddToDFE(ref tdFe[] W)
        {

            int WL;
            WL = W.Length;
            Array.Resize(ref W, WL + 1);
            return WL;
        }

        /// <summary>
        /// Lifts PK in Z wherever it comes closer than StegRad + 0.2 to any point read from PEV.stl
        /// by GetPath. The points are checked in order, so each check uses the Z raised by the
        /// earlier ones.
        /// </summary>
        private static void CheckWithPL(ref P3D PK, float StegRad)
        {
            P3D[] Z = null;
            GetPath(ref Z, "PEV.stl");
            for (int j = 1; j < Z.Length; j++)
            {
                float D = (float)Math.Pow(Math.Pow((double)(PK.X - Z[j].X), 2) + Math.Pow((double)(PK.Y - Z[j].Y), 2) + Math.Pow((double)(PK.Z - Z[j].Z), 2), 0.5);
                // The lift equals the shortfall. For example, with StegRad 1 and a distance of
                // 0.7, PK.Z rises by 1.2 − 0.7 = 0.5.
                if (D < StegRad + 0.2)
                    PK.Z = (float)(PK.Z + StegRad + 0.2 - D);
            }
        }

        /// <summary>
        /// Builds the remaining-blank surface and writes it to RestBlank.stl. Interior tiles of
        /// 10×10 grid cells at height Zmat are generated unless the indication type is 6. After
        /// that, four frame strips, each 600 cells wide, always surround the whole grid. Every tile
        /// has a top at +Zmat and a bottom at −Zmat (see GenTile).
        /// </summary>
        private static void GenSurface(ref Work W, ref OffsetArray<GridValue> GD, float Zmat)
        {
            byte Draft;
            short Rest = 10;
            int TSize = 600;
            tdFe[] DFE = new tdFe[1];

            if (Convert.ToDouble(W.GetParameter(Imp_IndicationType)) != 6)
            {
                for (int j = GD.GetLowerBound(0) + Rest; j < GD.GetLength(0) - Rest; j += Rest)
                {
                    for (int k = GD.GetLowerBound(1) + Rest; k < GD.GetLength(1) - Rest; k += Rest)
                    {
                        Draft = 0;
                        // A tile is a candidate only if all four diagonal neighbours, one step of
                        // 10 away, carry Marker 0 on side 0.
                        if (GD[j - Rest, k - Rest].Side[0].Marker == 0 && GD[j + Rest, k - Rest].Side[0].Marker == 0 && GD[j - Rest, k + Rest].Side[0].Marker == 0 && GD[j + Rest, k + Rest].Side[0].Marker == 0)
                        {
                            Draft = 1;
                            // Farther inside the grid, with a margin of 40 cells, the candidate is
                            // dropped if any diagonal cell 40 away has a value on side 0.
                            // Candidates nearer the border skip this test and are kept.
                            if (j > GD.GetLowerBound(0) + 4 * Rest && j < GD.GetLength(0) - 1 - 4 * Rest && k > GD.GetLowerBound(1) + 4 * Rest && k < GD.GetLength(1) - 4 * Rest)


                            {
                                if (GD[j - 4 * Rest, k - 4 * Rest].Side[0].HasValue == 1 || GD[j + 4 * Rest, k - 4 * Rest].Side[0].HasValue == 1 || GD[j - 4 * Rest, k + 4 * Rest].Side[0].HasValue == 1 || GD[j + 4 * Rest, k + 4 * Rest].Side[0].HasValue == 1)
                                    Draft = 0;
                            }

                            if (Draft == 1)
                                GenTile(ref DFE, j, k, j + Rest, k + Rest, Zmat);
                        }
                    }
                }
            }
            // The four strips cover, in order: the region left of the grid over the fully extended
            // Y range, the region below it, the region to its right over the fully extended Y
            // range, and the region above it.
            GenTile(ref DFE, GD.GetLowerBound(0) - TSize, GD.GetLowerBound(1) - TSize, GD.GetLowerBound(0), GD.GetLength(1) + TSize - 1, Zmat);
            GenTile(ref DFE, GD.GetLowerBound(0), GD.GetLowerBound(1) - TSize, GD.GetLength(0) - 1, GD.GetLowerBound(1), Zmat);
            GenTile(ref DFE, GD.GetLength(0) - 1, GD.GetLowerBound(1) - TSize, GD.GetLength(0) + TSize - 1, GD.GetLength(1) + TSize - 1, Zmat);
            GenTile(ref DFE, GD.GetLowerBound(0), GD.GetLength(1) - 1, GD.GetLength(0) - 1, GD.GetLength(1) + TSize - 1, Zmat);
            MW_DataGen.SaveFieldInFile(ref DFE, GetInDir_MW() + "RestBlank.stl", false);


        }

        /// <summary>
        /// Appends four triangles that cover the rectangle from grid (X1,Y1) to (X2,Y2), scaled by
        /// MW_GS. Two triangles form a top face at Z with normal +1, and two form a bottom face at
        /// −Z with normal −1. No side walls are made. For example, X1 = Y1 = 0 and X2 = Y2 = 10
        /// give a square of 10·MW_GS per side.
        /// </summary>
        public static void GenTile(ref tdFe[] DfE, int X1, int Y1, int X2, int Y2, float Z)
        {
            tdFe T;
            T = new tdFe();
            T.Point1X = (float)(X1 * MW_GS);
            T.Point1Y = (float)(Y1 * MW_GS);
            T.Point2X = (float)(X1 * MW_GS);
            T.Point2Y = (float)(Y2 * MW_GS);
            T.Point3X = (float)(X2 * MW_GS);
            T.Point3Y = (float)(Y2 * MW_GS);
            T.Point1Z = Z;
            T.Point2Z = Z;
            T.Point3Z = Z;
            T.NormalZ = 1;
            int NT = AddToDFE(ref DfE);
            DfE[NT] = T;
            // The first triangle (X1,Y1)(X1,Y2)(X2,Y2) is repeated at −Z.
            T.Point1Z = Z * (-1);
            T.Point2Z = Z * (-1);
            T.Point3Z = Z * (-1);
            T.NormalZ = -1;
            NT = AddToDFE(ref DfE);
            DfE[NT] = T;
            // Point 2 moves to (X2,Y1), giving the other half of the rectangle. It is stored first
            // at −Z, then at +Z.
            T.Point2X = (float)(X2 * MW_GS);
            T.Point2Y = (float)(Y1 * MW_GS);
            NT = AddToDFE(ref DfE);
            DfE[NT] = T;
            T.Point1Z = Z;
            T.Point2Z = Z;
            T.Point3Z = Z;
            T.NormalZ = 1;
            NT = AddToDFE(ref DfE);
            DfE[NT] = T;
        }


        /// <summary>
        /// Clips every vertex of Drops.stl that lies at or above the height ZM back down to ZM.
        /// Each such vertex slides along the direction taken from the "HESV" vector pair, and the
        /// file is then overwritten. Nothing happens when there are no drops or the work is not
        /// tilted.
        /// </summary>
        private static void TrimDrops(ref Work W)
        {

            tdFe[] DFE = null;
            P3D V, P;
            V = new P3D();
            P = new P3D();
            if (W.DropCount() == 0)
                return;
            if (Convert.ToDouble(W.GetParameter(Imp_IsWorkTilted)) == 0)
                return;
            // ZM is half of the nesting height plus the material tolerance, plus 0.5.
            float ZM = (Nesting.GetHeight() + FP.GetGeneralParameters(HK.FbGeneralMW.MaterialTolerance)) / 2 + 0.5F;
            string PK = "HESV";
            MW_Curves.GetVector(ref PK, ref V, ref P);
            // The direction used for sliding is the second point minus the first.
            V.X = P.X - V.X;
            V.Y = P.Y - V.Y;
            V.Z = P.Z - V.Z;

            ColoredMeshf meshNeu;
            // Reads from InDir, whereas most other files in this class use GetInDir_MW().
            ReadSTL(InDir +"Drops.stl", out DFE, out meshNeu, false);
            for (int j = 1; j < DFE.Length; j++)
            {
                TrimDropPoint(ref DFE[j].Point1X, ref DFE[j].Point1Y, ref DFE[j].Point1Z, ref V, ZM);
                TrimDropPoint(ref DFE[j].Point2X, ref DFE[j].Point2Y, ref DFE[j].Point2Z, ref V, ZM);
                TrimDropPoint(ref DFE[j].Point3X, ref DFE[j].Point3Y, ref DFE[j].Point3Z, ref V, ZM);
            }
            WriteSTL(InDir +"Drops.stl", tdFeUtils.ToMesh(DFE, false));

        }
        /// <summary>
        /// Moves a vertex with Pz ≥ ZM along V until it reaches Z = ZM; lower vertices are
        /// untouched. For example, P = (1,2,5), ZM = 4 and V = (1,0,2) give D = −0.5 and a new
        /// position of (0.5,2,4).
        /// </summary>
        private static void TrimDropPoint(ref float Px, ref float Py, ref float Pz, ref P3D V, float ZM)
        {
            float D;
            if (Pz < ZM)
                return;
            D = (ZM - Pz) / V.Z;
            Px = Px + D * V.X;
            Py = Py + D * V.Y;
            Pz = Pz + D * V.Z;
        }
        /// <summary>
        /// Returns one side of the work outline read from WV.stl. Annaehrung 1 gives the largest Y,
        /// 2 the largest X, 3 the smallest Y and 4 the smallest X. Any other value returns 0.
        /// </summary>
        public static float GetWorkBoundary(ref Work W, byte Annaehrung)
        {
            float BR = 0;
            float X0, X1, Y0, Y1;
            X0 = 0;
            X1 = 0;
            Y0 = 0;
            Y1 = 0;
            GetWorkExpansion(ref X0, ref X1, ref Y0, ref Y1);

            if (Annaehrung == 1)
                BR = Y1;
            else
                if (Annaehrung == 2)
                BR = X1;
            else
                    if (Annaehrung == 3)
                BR = Y0;
            else
                        if (Annaehrung == 4)
                BR = X0;
            return BR;
        }

        /// <summary>
        /// Computes the X and Y range of the first vertex of each triangle in WV.stl. If the file
        /// holds no triangles, the ref values are returned unchanged.
        /// </summary>
        public static void GetWorkExpansion(ref float X0, ref float X1, ref float Y0, ref float Y1)
        {
            tdFe[] DFE = null;

            ColoredMeshf meshNeu;
            ReadSTL(GetInDir_MW() + "WV.stl", out DFE, out meshNeu, false);

            for (int j = 1; j < DFE.Length; j++)
            {
                // Both sides of | are evaluated, which has no effect here. The test j == 1 seeds
                // each bound from the first triangle whatever the caller passed in.
                if (j == 1 | X0 > DFE[j].Point1X)
                    X0 = DFE[j].Point1X;
                if (j == 1 | X1 < DFE[j].Point1X)
                    X1 = DFE[j].Point1X;
                if (j == 1 | Y0 > DFE[j].Point1Y)
                    Y0 = DFE[j].Point1Y;
                if (j == 1 | Y1 < DFE[j].Point1Y)
                    Y1 = DFE[j].Point1Y;
            }
        }
        /// <summary>
        /// Computes the X and Y range over all three vertices of every triangle in D, and the Z
        /// range ZB to Zt from the first vertices only. The bounds are seeded from triangle 1, and
        /// when D holds only slot 0 the ref values are left unchanged.
        /// </summary>
        public static void GetMeshExpansion(ref tdFe[] D, ref float X0, ref float X1, ref float Y0, ref float Y1, ref float ZB, ref float Zt)
        {

            for (int j = 1; j < D.Length; j++)
            {
                if (j == 1 || X0 > D[j].Point1X)
                    X0 = D[j].Point1X;
                if (j == 1 || X1 < D[j].Point1X)
                    X1 = D[j].Point1X;
                if (j == 1 || Y0 > D[j].Point1Y)
                    Y0 = D[j].Point1Y;
                if (j == 1 || Y1 < D[j].Point1Y)
                    Y1 = D[j].Point1Y;
                if (j == 1 || ZB > D[j].Point1Z)
                    ZB = D[j].Point1Z;
                if (j == 1 || Zt < D[j].Point1Z)
                    Zt = D[j].Point1Z;

                // No j == 1 test is needed here, because the first vertex has already seeded the
                // bounds for this triangle.
                if (X0 > D[j].Point2X)
                    X0 = D[j].Point2X;
                if (X1 < D[j].Point2X)
                    X1 = D[j].Point2X;
                if (Y0 > D[j].Point2Y)
                    Y0 = D[j].Point2Y;
                if (Y1 < D[j].Point2Y)
                    Y1 = D[j].Point2Y;
                if (X0 > D[j].Point3X)
                    X0 = D[j].Point3X;
                if (X1 < D[j].Point3X)
                    X1 = D[j].Point3X;
                if (Y0 > D[j].Point3Y)
                    Y0 = D[j].Point3Y;
                if (Y1 < D[j].Point3Y)
                    Y1 = D[j].Point3Y;
            }
        }


        /// <summary>
        /// Generates the fixation-bar meshes. GenUShapeBG runs first, and then the bar node is
        /// placed at the largest X of the work outline from WV.stl. From there the method writes,
        /// in order: Wsr.stl (the shelter around the bar), Steg1.stl (the bar widened by the wall
        /// strength), PreIH.stl (a narrower bar), SRMred.stl (a removal curve), and Bbgr.stl and
        /// BbgrR.stl (a wedge beside the node).
        /// </summary>
        public static void GenFixBar(ref Work W, ref OffsetArray<GridValue> GD, ref float Zmat)
        {
            P3D P;
            P = new P3D();
            tdFe[] DFE = null;
            tdFe[] DFE2 = null;
            float[,] A = new float[3, 3];
            float[,] ADR = new float[3, 3];
            float X0, X1, Y0, Y1;
            X0 = 0; X1 = 0; Y0 = 0; Y1 = 0;
            float Sd;
            tdFe[] DFEZ = null;
            P3D PZ;
            PZ = new P3D();
            tdFe[] DFEWsr = null;
            GenUShapeBG(ref W, ref GD);


            GetWorkExpansion(ref X0, ref X1, ref Y0, ref Y1);

            P.X = 0;
            P.Y = 0;
            P.Z = 0;

            // The bar node is (X1, 0, 0), so it lies on the X axis; the later Y/Z scaling about
            // the origin relies on this.
            P.X = X1;
            PZ.X = X0;
            PZ.Y = 0;
            PZ.Z = 0;

            W.SetGrindBarNode(P.X, P.Y, P.Z, Convert.ToSingle(W.GetParameter(C_GrindBarNode)));
            // The shelter diameter is the abutment shelter parameter plus twice the material's
            // protective coating.
            float WS = Convert.ToSingle(W.GetParameter(Imp_AbutDShelter)) + Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), HK.Set.MS.ProtectiveCoatPraefab) * 2;
            GenBarTemplate(ref W, ref DFE, 72, WS, 0, 0, -3.0F, 0);
            // For material 51, with engine type neither 3 nor 6 and a positive second diameter, a
            // second shelter bar is built and appended to DFE.
            if (Nesting.GetMaterialID(-1, true) == 51 && EngineSets.GetEngineTyp(0) != 3 && EngineSets.GetEngineTyp(0) != 6 && Convert.ToDouble(W.GetParameter(Imp_AbutDs2)) > 0)
            {
                WS = Convert.ToSingle(W.GetParameter(Imp_AbutDs2));
                GenBarTemplate(ref W, ref DFEZ, 72, WS, 0, 0, -3.0F, Convert.ToSingle(W.GetParameter(Imp_AbutXDs2)));
                // l is the last used index. Example: DFE length 5 (4 triangles) and DFEZ length 4
                // (3 triangles) give a new length of 8, and DFEZ[1..3] fill DFE[5..7].
                int l = DFE.Length - 1;
                Array.Resize(ref DFE, DFE.Length + DFEZ.Length - 1);
                for (int j = 1; j < DFEZ.Length; j++)
                {
                    DFE[j + l] = DFEZ[j];
                }
            }
            SaveFieldInFile(ref DFE, GetInDir_MW() + "Wsr.stl", false);


            // The bar diameter is the drill diameter plus 0.1, never less than 1.
            float Wws = Convert.ToSingle(W.GetParameter(Imp_AbutDDrill)) + 0.1F;
            if (Wws < 1)
                Wws = 1;
            // Sd is the ratio of the walled diameter to the bar diameter. For example, Wws = 2 and
            // a wall strength of 0.5 give Sd = (2 + 1 − 0.1) / 2 = 1.45.
            Sd = (Wws + (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1), HK.Set.MS.BarWallStrength) * 2 - 0.1F)) / Wws;

            GenBarTemplate(ref W, ref DFE, 24, Wws, 0, 0, 0, 0);
            GenBarTemplate(ref W, ref DFEZ, 24, Wws, 0, 0, 0, 0);
            // With an angle of 0, both 1-based 2×2 blocks are identity matrices, so TransformBar
            // only places the bar at P.
            A[1, 1] = (float)Math.Cos(0);
            A[2, 1] = (float)(Math.Sin(0) * -1);
            A[1, 2] = (float)Math.Sin(0);
            A[2, 2] = (float)Math.Cos(0);
            ADR[1, 1] = (float)Math.Cos(0);
            ADR[2, 1] = (float)(Math.Sin(0) * -1);
            ADR[1, 2] = (float)Math.Sin(0);
            ADR[2, 2] = (float)Math.Cos(0);
            MW_Math.TransformBar(ref A, ref ADR, P.X, P.Y, P.Z, ref DFE, ref DFEWsr);
            TrimStegWork(ref DFEWsr, ref GD, 24);
            // Only Y and Z are scaled, about the origin, so the bar cross-section around the X
            // axis widens by Sd while X positions stay the same.
            for (int j = 1; j < DFEWsr.Length; j++)
            {
                DFEWsr[j].Point1Y = DFEWsr[j].Point1Y * Sd;
                DFEWsr[j].Point2Y = DFEWsr[j].Point2Y * Sd;
                DFEWsr[j].Point3Y = DFEWsr[j].Point3Y * Sd;
                DFEWsr[j].Point1Z = DFEWsr[j].Point1Z * Sd;
                DFEWsr[j].Point2Z = DFEWsr[j].Point2Z * Sd;
                DFEWsr[j].Point3Z = DFEWsr[j].Point3Z * Sd;
            }
            SaveFieldInFile(ref DFEWsr, GetInDir_MW() + "Steg1.stl", false);

            MW_Math.TransformBar(ref A, ref ADR, P.X, P.Y, P.Z, ref DFEZ, ref DFE2);
            TrimStegWork(ref DFE2, ref GD, 24);
            for (int j = 1; j < DFE2.Length; j++)
            {
                DFE2[j].Point1Y = DFE2[j].Point1Y * Sd;
                DFE2[j].Point2Y = DFE2[j].Point2Y * Sd;
                DFE2[j].Point3Y = DFE2[j].Point3Y * Sd;
                DFE2[j].Point1Z = DFE2[j].Point1Z * Sd;
                DFE2[j].Point2Z = DFE2[j].Point2Z * Sd;
                DFE2[j].Point3Z = DFE2[j].Point3Z * Sd;
            }

            // This bar uses the drill diameter minus 0.6 and is saved without the Sd scaling.
            GenBarTemplate(ref W, ref DFE, 24, Convert.ToSingle(W.GetParameter(Imp_AbutDDrill)) - 0.6F, 0, 0, 0, 0);
            MW_Math.TransformBar(ref A, ref ADR, P.X, P.Y, P.Z, ref DFE, ref DFE2);
            TrimStegWork(ref DFE2, ref GD, 24);
            SaveFieldInFile(ref DFE2, GetInDir_MW() + "PreIH.stl", false);
            tdFe[] DFEMessHilfe;

            DFEMessHilfe = new tdFe[1];
            GenBarRemoveCurve(ref DFEMessHilfe, 1, P.X, P.Y, 0, WS / 2);
            SaveFieldInFile(ref DFEMessHilfe, GetInDir_MW() + "SRMred.stl", false);

            // Four triangles forming a V-shaped wedge along Y from −10 to 10. Its edge is at X =
            // P.X + 2.3 and Z = 0, and it opens to X + 0.6 at Z = ±(Zmat + 0.5).
            DFEMessHilfe = new tdFe[5];
            DFEMessHilfe[1].Point1X = P.X + 2.3F;
            DFEMessHilfe[1].Point1Y = 10;
            DFEMessHilfe[1].Point1Z = 0;
            DFEMessHilfe[1].Point2X = DFEMessHilfe[1].Point1X;
            DFEMessHilfe[1].Point2Y = -10;
            DFEMessHilfe[1].Point2Z = 0;
            DFEMessHilfe[1].Point3X = DFEMessHilfe[1].Point1X + 0.6F;
            DFEMessHilfe[1].Point3Y = DFEMessHilfe[1].Point1Y;
            DFEMessHilfe[1].Point3Z = Zmat + 0.5F;
            // Triangle 2 completes the upper sloped quad: the X values are swapped to the far edge
            // and Y is mirrored.
            DFEMessHilfe[2] = DFEMessHilfe[1];
            DFEMessHilfe[2].Point1X = DFEMessHilfe[1].Point3X;
            DFEMessHilfe[2].Point2X = DFEMessHilfe[1].Point3X;
            DFEMessHilfe[2].Point3X = DFEMessHilfe[1].Point1X;
            DFEMessHilfe[2].Point1Y = DFEMessHilfe[2].Point1Y * -1;
            DFEMessHilfe[2].Point2Y = DFEMessHilfe[2].Point2Y * -1;
            DFEMessHilfe[2].Point3Y = DFEMessHilfe[2].Point3Y * -1;
            DFEMessHilfe[2].Point1Z = Zmat + 0.5F;
            DFEMessHilfe[2].Point2Z = Zmat + 0.5F;
            DFEMessHilfe[2].Point3Z = 0;
            DFEMessHilfe[3] = DFEMessHilfe[1];
            DFEMessHilfe[4] = DFEMessHilfe[2];
            // Triangles 3 and 4 mirror the upper quad below Z = 0.
            for (int j = 3; j <= 4; j++)
            {
                DFEMessHilfe[j].Point1Z = DFEMessHilfe[j].Point1Z * -1;
                DFEMessHilfe[j].Point2Z = DFEMessHilfe[j].Point2Z * -1;
                DFEMessHilfe[j].Point3Z = DFEMessHilfe[j].Point3Z * -1;
            }
            SaveFieldInFile(ref DFEMessHilfe, GetInDir_MW() + "Bbgr.stl", false);
            // The same wedge is passed through Calc.TransDfE with 0.2, 0, 0 and written as
            // BbgrR.stl.
            for (int j = 1; j < DFEMessHilfe.Length; j++)
            {
                Calc.TransDfE(ref DFEMessHilfe[j], 0.2, 0, 0);
            }
            SaveFieldInFile(ref DFEMessHilfe, GetInDir_MW() + "BbgrR.stl", false);

        }

        /// <summary>
        /// Returns the first vertex of each triangle of FN (WV.stl by default) as a 1-based point
        /// array. P[0] stays at its default value.
        /// </summary>
        public static void GetPath(ref P3D[] P, string FN = "")
        {
            tdFe[] DFE = null;
            if (string.IsNullOrEmpty(FN))
                FN = "WV.stl";
            ColoredMeshf meshNeu;
            ReadSTL(GetInDir_MW() + FN, out DFE, out meshNeu, false);
            P = new P3D[DFE.Length];
            for (int j = 1; j < DFE.Length; j++)
            {
                P[j].X = DFE[j].Point1X;
                P[j].Y = DFE[j].Point1Y;
                P[j].Z = DFE[j].Point1Z;
            }
        }

        /// <summary>
        /// Reads an STL file and hands it to the array overload. If reading throws, the exception
        /// is traced and Extension stays the all-zero array created here.
        /// </summary>
        public static void GetSTLExtension(string FileName, out float[] Extension)
        {
            Extension = null;
            try
            {
                Extension = new float[7];
                tdFe[] triangleData;
                ColoredMeshf meshf;
                MW_DataGen.ReadSTL(FileName, out triangleData, out meshf, false);
                GetSTLExtension(triangleData, out Extension);
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Fills a 7-slot array from the first vertex of each triangle. Slot 1 gets the largest Y,
        /// 2 the largest X, 3 the smallest Y, 4 the smallest X, 5 the smallest Z and 6 the largest
        /// Z; slot 0 is unused. A null or empty input leaves every slot at 0.
        /// </summary>
        public static void GetSTLExtension(tdFe[] triangleData, out float[] Extension)
        {
            Extension = new float[7];
            if (triangleData == null)
                return;
            for (int j = 1; j < triangleData.Length; j++)
            {
                if (j == 1 | triangleData[j].Point1X < Extension[4])
                    Extension[4] = triangleData[j].Point1X;
                if (j == 1 | triangleData[j].Point1Y < Extension[3])
                    Extension[3] = triangleData[j].Point1Y;
                if (j == 1 | triangleData[j].Point1X > Extension[2])
                    Extension[2] = triangleData[j].Point1X;
                if (j == 1 | triangleData[j].Point1Y > Extension[1])
                    Extension[1] = triangleData[j].Point1Y;
                if (j == 1 || triangleData[j].Point1Z > Extension[6])
                    Extension[6] = triangleData[j].Point1Z;
                if (j == 1 || triangleData[j].Point1Z < Extension[5])
                    Extension[5] = triangleData[j].Point1Z;
            }
        }

        /// <summary>
        /// Reads an STL file in millimetres into the mesh and into a 1-based triangle array, where
        /// triangle t is stored at index t + 1. Each entry carries its vertices, normal and colour.
        /// If the file is missing, the method returns false or throws, depending on
        /// ignoreFileNotFound. That check runs before the try block, so the FileNotFoundException
        /// is not caught here.
        /// </summary>
        public static bool TryReadStl(string fileName, out tdFe[] triangles, out ColoredMeshf mesh, bool ignoreFileNotFound = false)
        {
            triangles = null;
            mesh = new ColoredMeshf(Unit.Millimeter);

            if (!File.Exists(fileName))
            {
                if (ignoreFileNotFound)
                    return false;
                else
                    throw new FileNotFoundException(fileName);
            }

            try
            {
                ColoredStlTranslatorf.ReadStl(fileName, mesh);
                // One extra slot keeps index 0 unused, so triangle indices match the 1-based loops
                // elsewhere.
                triangles = new tdFe[mesh.TriangleCount + 1];
                for (int tcount = 0; tcount < mesh.TriangleCount; tcount++)
                {
                    Vectorf vectorOne = mesh.GetTriangleFirstVertexPosition(tcount);
                    Vectorf vectorTwo = mesh.GetTriangleSecondVertexPosition(tcount);
                    Vectorf vectorThree = mesh.GetTriangleThirdVertexPosition(tcount);
                    Vectorf normalVector = mesh.GetTriangle(tcount).Normal;
                    Int16 Colour = mesh.GetTriangleColor(tcount);
                    triangles[tcount + 1] = new tdFe
                    {
                        Point1X = vectorOne.X,
                        Point1Y = vectorOne.Y,
                        Point1Z = vectorOne.Z,
                        Point2X = vectorTwo.X,
                        Point2Y = vectorTwo.Y,
                        Point2Z = vectorTwo.Z,
                        Point3X = vectorThree.X,
                        Point3Y = vectorThree.Y,
                        Point3Z = vectorThree.Z,
                        NormalX = normalVector.X,
                        NormalY = normalVector.Y,
                        NormalZ = normalVector.Z,
                        Color = Colour
                    };
                }
                return true;
            }
            catch (Exception ex)
            {
                // On a read error, false is returned. triangles may still be null, or partly
                // filled if the failure came after allocation.
                Utils.ExceptionHandler.TraceException(ex);
            }
            return false;
        }
        /// <summary>
        /// Wraps TryReadStl and returns 1 on success or 0 on failure. readRGB decides whether
        /// triangle colours survive.
        /// </summary>
        public static Byte ReadSTL(String FN, out tdFe[] D, out ColoredMeshf mesh, bool ignoreFileNotFound = false, bool readRGB = true)
        {
            if (!TryReadStl(FN, out D, out mesh, ignoreFileNotFound))

                return 0;
            // Without readRGB the triangles keep no colour from the file.
            if (!readRGB)
                for (int i = 1; i < D.Length; i++) D[i].Color = 0;

            return 1;
        }
    }
}
