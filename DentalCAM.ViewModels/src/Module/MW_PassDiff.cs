/*
 * Finds the cavity of a preparation in a triangle mesh and picks an insertion direction for it.
 * GetLocalAlignment takes the X/Y box of the preparation line. PreSelectSTL copies the triangles
 * under that box into a 1-based working array and picks a seed triangle. TryExtractCavityElements
 * marks triangles near the line and near drilling holes with colour 3 and runs a native flood from
 * the seed, and TrySaveSplitSTL writes the coloured result to files and returns the colour-1
 * triangles. OptimizeVector then tilts those triangles over a grid of angle pairs and keeps the
 * pair with the smallest marked area share from GetHSurface; triangle Color values carry the state
 * from step to step.
 */
namespace DentalCAM.ViewModels.Module
{
	using System.Collections.Generic;
	using System;
	using System.Runtime.InteropServices;
	using MeldeRix;
	using DentalCAM.Utils;
	using DentalCAM.ViewModels;

	public static class MW_PassDiff
    {
        /// <summary>
        /// Grid cell size for quantising coordinates in MarkAsPrepline; TrySaveSplitSTL also uses
        /// it as the minimum absolute NormalZ for a triangle to enter the CavSB file.
        /// </summary>
        const double GS_3D = 0.2;               //Relevant grid size for 3D detection
        /// <summary>
        /// Margin added on each side of the preparation line's X/Y box before preselection, e.g. a
        /// line spanning X -3..5 selects triangles with Point1X strictly between -4.8 and 6.8.
        /// </summary>
        const double GridAddition = 1.8;
        const double DfEcontact = 0.01;         //Tolerance for detecting contact between triangles
        /// <summary>
        /// Per-axis distance below which a triangle's first vertex counts as lying on a preparation
        /// line or drilling-hole point and is coloured 3.
        /// </summary>
        const double PreplineOffset = 0.5;      //Offset for comparing preparation lines to triangles
        //Variables GS_HS, Astep and Amax are used to determine parallel surface in optimization
        const double GS_HS = 0.06;              //Grid size to determine the vector parallel surface for passive fit
        /// <summary>
        /// Tilt angles in degrees: OptimizeVector tries every a and b from -Amax to Amax in steps
        /// of Astep, with these values 17 × 17 = 289 pairs.
        /// </summary>
        const short Astep = 1;
        const short Amax = 8;
        /// <summary>
        /// Tilted triangles with NormalZ above this value are marked directly in GetHSurface, and
        /// only their vertices enter its grid.
        /// </summary>
        const double gZhs = 0.09;               //Tolerance for angular corrections

        //Color of the Datafield
        public const short MW_C_FREE = 0;
        /// <summary>
        /// Fill marks triangles that belong to the cavity; CheckUmgebung also uses 2 for a triangle
        /// whose neighbours it has checked.
        /// </summary>
        public const short MW_C_FILL = 1;
        public const short MW_C_BLOCKADE = 3;
        //Warnings / Errors
        const short MW_STATUS_OK = 0;
        const short MW_STATUS_OUT_OF_MEMORY = -1;
        const short MW_STATUS_CANT_OPEN_INPUT_FILE = -2;
        const short MW_STATUS_UNEXPECTED_END_OF_FILE = -3;
        const short MW_STATUS_WRONG_FILE_FORMAT = -4;
        const short MW_STATUS_CANT_OPEN_OUTPUT_FILE = -5;
        const short MW_STATUS_ERROR_WRITING = -6;

        /// <summary>
        /// One cell of the GetHSurface grid: HS becomes 1 once a marked vertex falls into the cell,
        /// and Z holds the lowest such vertex height.
        /// </summary>
        struct GHS
        {
            public float Z;
            public float HS;
        }

        /// <summary>
        /// Triangle paired with integer grid coordinates, which CheckUmgebung and MarkAsPrepline
        /// compare cell by cell.
        /// </summary>
        struct G3D
        {
            public int X;
            public int Y;
            public int Z;
            public tdFe DfE;
        }
        /// <summary>
        /// Cavity triangle for the tilt search; index 0 of a Cavity array is not a triangle, and
        /// its Surface holds the total area set by PrepCavity.
        /// </summary>
        struct Cavity
        {
            public tdFe DfE; // Original pos
            public tdFe DfEk; // Positon after tilting
            public byte Undercut; // Marking whether the surface is undercut
            /// <summary>
            /// Triangle area from Calc.CalcDRF; it weights the triangle in the share that
            /// GetHSurface returns.
            /// </summary>
            public float Surface;
        }
		/// <summary>
		/// Result of one tilt trial: both angles in degrees and the marked area share that
		/// GetHSurface gave for them.
		/// </summary>
		struct ResAray
		{
			public float a;
			public float b;
			public float HSShare;
		}

		/// <summary>
		/// Native flood over a contiguous run of triangles: the reference to the first element is
		/// passed as the start of the run, together with the run length.
		/// </summary>
		[DllImport(@"mwMeshFlood.dll", EntryPoint = "MeshFlood")]
		static extern short MeshFlood(ref tdFe FirstTriangle, int TriangleCount);

		[DllImport(@"mwMeshFlood.dll", EntryPoint = "_MeshFloodFile@8")]
		private static extern short MeshFloodFile(string InFile, string OutFile);


        /// <summary>
        /// Returns false when fewer than ten cavity triangles are found; Vm is then left as passed
        /// in. On success Vm holds either the optimised direction or (0,0,1). PL is read from index
        /// 1, like the other triangle arrays here.
        /// </summary>
        public static bool GetLocalAlignment(Work work, tdFe[] W, Wimport.STLAdditionalInfo[] dZ, int preplineIndex, int cavityIndex, List<tdFe> PL, ref P3D Vm, string DDir, byte OptimizeInsert, MeldeRix.ColoredMeshf mesh, Blank blank = null)
        {
            // When no blank is passed, the one from Nesting is used; OptimizeVector reads its
            // material ID.
            if (blank == null)
            {
                blank = Nesting.GetBlank();
            }
            var maxXpl = 0f;
            var maxYpl = 0f;
            var minXpl = 0f;
            var minYpl = 0f;

            // Only Point1 of each line element counts. Index 0 is skipped and the i == 1 cases
            // seed the extremes, so with one element or none all four values stay 0.
            for (int i = 1; i < PL.Count; i++)
            {
                if (i == 1 || PL[i].Point1X < minXpl)
                    minXpl = PL[i].Point1X;
                if (i == 1 || PL[i].Point1Y < minYpl)
                    minYpl = PL[i].Point1Y;
                if (i == 1 || PL[i].Point1X > maxXpl)
                    maxXpl = PL[i].Point1X;
                if (i == 1 || PL[i].Point1Y > maxYpl)
                    maxYpl = PL[i].Point1Y;
            }

            // Writes the preparation line to PL.stl in the working directory before selection
            // starts.
            MW_DataGen.SaveFieldInFile(PL, DDir + "PL.stl", false);

            // WpUindex maps each selected triangle back to its index in W, which TrySaveSplitSTL
            // needs for tagging dZ.
            var cavityStartIndex = PreSelectSTL(W, out var WPU, out var WpUindex, (float)(minXpl - GridAddition), (float)(maxXpl + GridAddition), (float)(minYpl - GridAddition), (float)(maxYpl + GridAddition), mesh, DDir);
            var result = TryExtractCavityElements(work, WPU, WpUindex, dZ, preplineIndex, cavityIndex, PL, out MW_PassDiff.Cavity[] D, DDir, cavityStartIndex);

            // The direction is only optimised when a cavity was found; D is null otherwise.
            if (result)
                OptimizeVector(ref D, out Vm, OptimizeInsert, blank);
            return result;
        }

        /// <summary>
        /// Copies the triangles whose first vertex lies strictly inside the box into WPU from index
        /// 1 and resets their Color to 0. Returns the WPU index of the seed for the flood.
        /// </summary>
        static int PreSelectSTL(tdFe[] W, out tdFe[] WPU, out int[] WpUindex, float minXpl, float maxXpl, float minYpl, float maxYpl, MeldeRix.ColoredMeshf mesh, string workDirectory)
        {
            tdFe DfE = new tdFe();
            int indexDfE = 0;
            float middleX = (minXpl + maxXpl) / 2;
            float middleY = (minYpl + maxYpl) / 2;
            // Starting height for the lowest-triangle search: only triangles with Point1Z below
            // 100 can become the seed here.
            DfE.Point1Z = 100;
            var arrayCurrentIndex = 0;

            const int initialArraySize = 1000;
            var arraySize = initialArraySize;

            // One extra slot because index 0 stays empty.
            WPU = new tdFe[arraySize + 1];
            WpUindex = new int[arraySize + 1];


            for (int i = 1; i < W.Length; i++)
            {
                // Only the first vertex is tested, with strict bounds, so a triangle crossing the
                // box edge is kept or dropped by that vertex alone.
                if (W[i].Point1X > minXpl && W[i].Point1X < maxXpl && W[i].Point1Y > minYpl && W[i].Point1Y < maxYpl)
                {
                    arrayCurrentIndex++;
                    // Capacity doubles when full (1000, 2000, 4000 …), so the arrays are copied
                    // only a few times even for large meshes.
                    if (arrayCurrentIndex > arraySize)
                    {
                        arraySize *= 2;
                        Array.Resize(ref WPU, arraySize + 1);
                        Array.Resize(ref WpUindex, arraySize + 1);
                    }
                    WPU[arrayCurrentIndex] = W[i];
                    WPU[arrayCurrentIndex].Color = 0;
                    WpUindex[arrayCurrentIndex] = i;
                    // Seed candidate: the lowest Point1Z among triangles within 0.4 of the box
                    // centre in X and Y.
                    if (Math.Abs(W[i].Point1X - middleX) < 0.4 && Math.Abs(W[i].Point1Y - middleY) < 0.4 && W[i].Point1Z < DfE.Point1Z)
                    {
                        DfE = W[i];
                        indexDfE = arrayCurrentIndex;
                    }
                }
            }

            // finally resize so that array has no unused element at the end
            Array.Resize(ref WPU, arrayCurrentIndex + 1);
            Array.Resize(ref WpUindex, arrayCurrentIndex + 1);

            // When no triangle lies that close to the centre, the search is repeated within 1.4 on
            // each axis among the selected triangles.
            if (indexDfE == 0)
            {
                for (int i = 1; i < WPU.Length; i++)
                {
                    if (Math.Abs(WPU[i].Point1X - middleX) < 1.4 && Math.Abs(WPU[i].Point1Y - middleY) < 1.4 && WPU[i].Point1Z < DfE.Point1Z)
                    {
                        DfE = WPU[i];
                        indexDfE = i;
                    }
                }
            }

            // The seed defaults to the lowest triangle near the centre, else the first selected
            // triangle; a ray hit on the mesh overrides it when one matches.
            var cavityStartIndex = indexDfE > 0 ? indexDfE : 1;
            // A ray is cast on the display mesh from Z -30 upward through the centre. After a
            // miss, up to five more rays are tried, each shifted by 2 in X, so the last one is at
            // centre X + 10.
            if (mesh != null)
            {
                var start = new MeldeRix.Vectorf(middleX, middleY, -30);
                var vec = new MeldeRix.Vectorf(0, 0, 1);
                var hit = Viewer.GetHitTriangle(start, vec, mesh);
                var dr = 5;
                while (dr > 0 && hit == null)
                {
                    middleX += 2f;
                    start = new MeldeRix.Vectorf(middleX, middleY, -30);
                    hit = Viewer.GetHitTriangle(start, vec, mesh);

                    --dr;
                }
                if (hit != null)
                {
                    var epsilon = 0.0001f;
                    // The hit triangle is matched to WPU by all nine vertex coordinates within
                    // 0.0001; without a match the seed stays at its default.
                    for (int i = 1; i < WPU.Length; ++i)
                    {
                        if (Math.Abs(WPU[i].Point1X - hit.P1.X) <= epsilon && Math.Abs(WPU[i].Point1Y - hit.P1.Y) <= epsilon && Math.Abs(WPU[i].Point1Z - hit.P1.Z) <= epsilon &&
                            Math.Abs(WPU[i].Point2X - hit.P2.X) <= epsilon && Math.Abs(WPU[i].Point2Y - hit.P2.Y) <= epsilon && Math.Abs(WPU[i].Point2Z - hit.P2.Z) <= epsilon &&
                            Math.Abs(WPU[i].Point3X - hit.P3.X) <= epsilon && Math.Abs(WPU[i].Point3Y - hit.P3.Y) <= epsilon && Math.Abs(WPU[i].Point3Z - hit.P3.Z) <= epsilon)
                        {
                            cavityStartIndex = i;
                            break;
                        }
                    }
                }
            }


            DfE.Color = 1;
            // Covers the case where nothing was selected: WPU then has only index 0, and the
            // default seed 1 is out of range.
            if (cavityStartIndex < WPU.Length)
                WPU[cavityStartIndex].Color = 1;

            return cavityStartIndex;
        }

        /// <summary>
        /// Colours the preselected triangles for the flood, runs the flood from the seed and passes
        /// the colours on to TrySaveSplitSTL; WPU is changed in place.
        /// </summary>
        static bool TryExtractCavityElements(Work W, tdFe[] WPU, int[] WpUindex, Wimport.STLAdditionalInfo[] dZ, int preplineIndex, int cavityIndex, List<tdFe> PL, out Cavity[] D, string DDir, int cavityStartIndex)
        {
            tdFe[] value = null;


            // Check whether the finish line is contained in the whole selection and mark it (Blockade)
            for (int i = 1; i < PL.Count; i++)
            {
                // Every line point is compared with every selected triangle, so the cost grows
                // with the product of both counts.
                for (int j = 1; j < WPU.Length; j++)
                {
                    // 0.5 used to account for numerical inaccuracies
                    if (Math.Abs(PL[i].Point1X - WPU[j].Point1X) < PreplineOffset && Math.Abs(PL[i].Point1Y - WPU[j].Point1Y) < PreplineOffset && Math.Abs(PL[i].Point1Z - WPU[j].Point1Z) < PreplineOffset)
                    {
                        WPU[j].Color = 3;
                    }
                }
            }
            // Drilling holes are read from BD1.stl to BDn.stl in DDir, with n taken from the work
            // parameter; a file whose read does not return 1 is skipped.
            int drillCount = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings));
            // Check whether the fixing drilling holes are contained in the whole selection and mark them

            for (int i = 1; i <= drillCount; i++)
            {
                if (MW_DataGen.ReadSTL(DDir + "BD" + i.ToString() + ".stl", out value, out ColoredMeshf _, false) == 1)
                {
                    for (int j = 1; j < value.Length; j++)
                    {
                        // 0.5 used to account for numerical inaccuracies
                        for (int k = 1; k < WPU.Length; k++)
                        {
                            if (Math.Abs(value[j].Point1X - WPU[k].Point1X) < PreplineOffset && Math.Abs(value[j].Point1Y - WPU[k].Point1Y) < PreplineOffset && Math.Abs(value[j].Point1Z - WPU[k].Point1Z) < PreplineOffset)
                            {
                                WPU[k].Color = 3;
                            }
                        }
                    }
                }
            }

            // The seed is swapped to index 1 because MeshFlood starts at the element passed by
            // reference; the count leaves out the empty index 0.
            if (WPU.Length > 1)
            {
                var first = WPU[1];
                WPU[1] = WPU[cavityStartIndex];
                WPU[cavityStartIndex] = first;
                MeshFlood(ref WPU[1], WPU.Length - 1);
                WPU[cavityStartIndex].Color = 1;
            }

            return TrySaveSplitSTL(W, preplineIndex, cavityIndex, WPU, out D, DDir, dZ, WpUindex);
        }
        /// <summary>
        /// Exports every triangle with a non-zero colour to Cav&lt;index&gt;.stl and tags it in dZ
        /// as part of this cavity, while only colour-1 triangles go into D.
        /// </summary>
        static bool TrySaveSplitSTL(Work W, int preplineIndex, int cavityIndex, tdFe[] WPU, out Cavity[] D, string DDir, Wimport.STLAdditionalInfo[] dZ, int[] WpUindex)
        {
            byte actualColor;
            var sbTop = 0f;
            var sbBottom = 0f;
            var exportList = new List<tdFe>();
            // The old cavity file is deleted first, so after a failed search no Cav file for this
            // index is left from an earlier run.
            Transfer.KillFile(DDir + "Cav" + cavityIndex.ToString() + ".stl");
            // D starts with only index 0 and grows by one element per colour-1 triangle.
            D = new Cavity[1];

            int DPos = 0;
            for (int i = 1; i < WPU.Length; i++)
            {
                actualColor = (byte)WPU[i].Color;
                if (actualColor != 0)
                {
                    exportList.Add(WPU[i]);

                    if (actualColor == 1)
                    {
                        DPos++;
                        Array.Resize(ref D, DPos + 1);
                        D[DPos].DfE = WPU[i];
                    }
                    // The tag in dZ goes through WpUindex, so it addresses the triangle's index in
                    // the full mesh W.
                    dZ[WpUindex[i]].Typ = Wimport.STLtyp.Cavity;
                    dZ[WpUindex[i]].Index = (byte)cavityIndex;
                }
            }

            // Fewer than ten colour-1 triangles count as no cavity: D becomes null and false is
            // returned, though the dZ tags set above remain.
            if (DPos < 10)
            {
                D = null;
                return false;
            }
            var mesh = tdFeUtils.ToMesh(exportList);
            MW_DataGen.WriteSTL(DDir + "Cav" + cavityIndex.ToString() + ".stl", mesh);

            // For indication type 13 a second file, CavSB<index>.stl, is written from colour-1
            // triangles whose absolute NormalZ is above 0.2.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 13)
            {
                tdFe[] SB = new tdFe[1];
                DPos = 0;
                for (int i = 1; i < WPU.Length; i++)
                {
                    actualColor = (byte)WPU[i].Color;
                    if (actualColor == 1)
                    {
                        if (Math.Abs(WPU[i].NormalZ) > GS_3D)
                        {
                            DPos++;
                            Array.Resize(ref SB, DPos + 1);
                            SB[DPos] = WPU[i];
                        }
                    }
                }
                float minx = 0, miny = 0, maxx = 0, maxy = 0;
                // Fills the X/Y extents and the top and bottom Z of SB; only the two Z values are
                // used below.
                MW_DataGen.GetMeshExpansion(ref SB, ref minx, ref miny, ref maxx, ref maxy, ref sbTop, ref sbBottom);
                // Mid height between top and bottom, e.g. top 8 and bottom 2 give 5; triangles
                // whose first vertex lies below it get Color -1 before saving.
                float value = (sbTop + sbBottom) / 2;
                for (int i = 1; i < SB.Length; i++)
                {
                    if (SB[i].Point1Z < value)
                    {
                        SB[i].Color = -1;
                    }
                }
                MW_DataGen.SaveFieldInFile(ref SB, DDir + "CavSB" + cavityIndex.ToString() + ".stl", false);
            }
            return true;
        }
        /// <summary>
        /// Returns the first index from 1 whose triangle has the fill colour, or 0 when no triangle
        /// has it.
        /// </summary>
        static int OptimizeVector(ref G3D[] P)
        {
            for (int i = 1; i < P.Length; i++)
            {
                if (P[i].DfE.Color == MW_C_FILL)
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// Triangles that are still free and lie less than two grid cells from P[i] on every axis
        /// take the fill colour if they share an exact vertex with P[i]. P[i] is then set to 2, so
        /// the fill search in OptimizeVector no longer returns it.
        /// </summary>
        static void CheckUmgebung(ref G3D[] P, ref int i)
        {
            for (int j = 1; j < P.Length; j++)
            {
                if (P[j].DfE.Color == MW_C_FREE && Math.Abs(P[j].X - P[i].X) < 2 && Math.Abs(P[j].Y - P[i].Y) < 2 && Math.Abs(P[j].Z - P[i].Z) < 2)
                    P[j].DfE.Color = CheckDfEcontakt(ref P[j].DfE, ref P[i].DfE);
            }
            P[i].DfE.Color = 2;
        }

        /// <summary>
        /// Returns fill when any of the nine vertex pairs of the two triangles match exactly in all
        /// three coordinates, else free. No tolerance is applied, so vertices that differ only by
        /// rounding count as apart.
        /// </summary>
        static byte CheckDfEcontakt(ref tdFe dFe1, ref tdFe dFe2)
        {
            if (dFe1.Point1X == dFe2.Point1X && dFe1.Point1Y == dFe2.Point1Y && dFe1.Point1Z == dFe2.Point1Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point2X == dFe2.Point1X && dFe1.Point2Y == dFe2.Point1Y && dFe1.Point2Z == dFe2.Point1Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point3X == dFe2.Point1X && dFe1.Point3Y == dFe2.Point1Y && dFe1.Point3Z == dFe2.Point1Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point1X == dFe2.Point2X && dFe1.Point1Y == dFe2.Point2Y && dFe1.Point1Z == dFe2.Point2Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point2X == dFe2.Point2X && dFe1.Point2Y == dFe2.Point2Y && dFe1.Point2Z == dFe2.Point2Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point3X == dFe2.Point2X && dFe1.Point3Y == dFe2.Point2Y && dFe1.Point3Z == dFe2.Point2Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point1X == dFe2.Point3X && dFe1.Point1Y == dFe2.Point3Y && dFe1.Point1Z == dFe2.Point3Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point2X == dFe2.Point3X && dFe1.Point2Y == dFe2.Point3Y && dFe1.Point2Z == dFe2.Point3Z)
                return (byte)MW_C_FILL;
            else if (dFe1.Point3X == dFe2.Point3X && dFe1.Point3Y == dFe2.Point3Y && dFe1.Point3Z == dFe2.Point3Z)
                return (byte)MW_C_FILL;
            else
                return (byte)MW_C_FREE;
        }

        static void MarkAsPrepline(ref tdFe PL, ref G3D[] P)
        {
            var i = 0;
            // The line point is quantised to GS_3D cells, e.g. X 1.03 gives 1.03 / 0.2 = 5.15,
            // which is cell 5.
            var x = (int)Math.Round(PL.Point1X / GS_3D);
            var y = (int)Math.Round(PL.Point1Y / GS_3D);
            var z = (int)Math.Round(PL.Point1Z / GS_3D);
            // Math.Round rounds halves to even by default, so r is 4 and cells up to three apart
            // on each axis pass the check.
            var r = (short)Math.Round(4.5);

            for (i = 1; i < P.Length; i++)
            {
                // The cell test is a cheap prefilter; a triangle is blocked only if one of its
                // vertices lies within 0.5 of the line point on every axis.
                if (Math.Abs(P[i].X - x) < r && Math.Abs(P[i].Y - y) < r && Math.Abs(P[i].Z - z) < r)
                {
                    // 0.5 used to account for numerical inaccuracies
                    if (Math.Abs(P[i].DfE.Point1X - PL.Point1X) < 0.5 && Math.Abs(P[i].DfE.Point1Y - PL.Point1Y) < 0.5 && Math.Abs(P[i].DfE.Point1Z - PL.Point1Z) < 0.5)
                        P[i].DfE.Color = MW_C_BLOCKADE;
                    else if (Math.Abs(P[i].DfE.Point2X - PL.Point1X) < 0.5 && Math.Abs(P[i].DfE.Point2Y - PL.Point1Y) < 0.5 && Math.Abs(P[i].DfE.Point2Z - PL.Point1Z) < 0.5)
                        P[i].DfE.Color = MW_C_BLOCKADE;
                    else if (Math.Abs(P[i].DfE.Point3X - PL.Point1X) < 0.5 && Math.Abs(P[i].DfE.Point3Y - PL.Point1Y) < 0.5 && Math.Abs(P[i].DfE.Point3Z - PL.Point1Z) < 0.5)
                        P[i].DfE.Color = MW_C_BLOCKADE;
                }
            }
        }

        /// <summary>
        /// Tries tilts only when OptimizeInsert is set, the blank's material allows it and a 5-axis
        /// engine is active. Otherwise, or after any exception, V is (0,0,1).
        /// </summary>
        static void OptimizeVector(ref Cavity[] D, out P3D V, byte OptimizeInsert, Blank blank)
        {
            try
            {
                if (OptimizeInsert != 0 && Material.MaterialAllowPassDiff(blank.GetMaterialID()) != 0 && EngineSets.Is5AxEngine())
                {
                    // Areas must exist before the trials, because GetHSurface divides by the total
                    // stored in D[0].
                    PrepCavity(ref D);

                    // (8·2/1 + 1)² + 1 = 290 slots: 289 trials from index 1, plus the empty index
                    // 0.
                    var Res = new ResAray[((Amax * 2 / Astep + 1) * (Amax * 2 / Astep + 1)) + 1];
                    float a;
                    float b;
                    var pos = 0;
                    for (a = -Amax; a <= Amax; a += Astep)
                    {
                        for (b = -Amax; b <= Amax; b += Astep)
                        {
                            TiltCavity(a, b, ref D);

                            pos++;
                            if (pos >= Res.Length)
                                Array.Resize(ref Res, pos + 1);

                            Res[pos].a = a;
                            Res[pos].b = b;
                            Res[pos].HSShare = GetHSurface(ref D);
                        }
                    }
                    if ((pos + 1) < Res.Length)
                        Array.Resize(ref Res, pos + 1);

                    var BestRes = (short)0;

                    // Keeps the trial with the smallest share; i == 1 is taken without comparison
                    // because BestRes starts at the empty slot 0.
                    for (int i = 1; i < Res.Length; i++)
                    {
                        if (i == 1 || Res[BestRes].HSShare > Res[i].HSShare)
                            BestRes = (short)i;
                        // On an equal share a later trial wins only if both its |a| and |b| are
                        // strictly smaller, e.g. (1,1) replaces (3,2) but (0,4) does not.
                        if (Res[i].HSShare == Res[BestRes].HSShare && Math.Abs(Res[i].a) < Math.Abs(Res[BestRes].a) && Math.Abs(Res[i].b) < Math.Abs(Res[BestRes].b))
                            BestRes = (short)i;
                    }
                    // Converts the chosen angles into the direction returned as V.
                    GetVector(Res[BestRes].a, Res[BestRes].b, out V);

                    return;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            V.X = 0;
            V.Y = 0;
            V.Z = 1;
        }


        /// <summary>
        /// Each call starts again from the untilted DfE, so tilts do not add up across the trial
        /// loop.
        /// </summary>
        static void TiltCavity(float a, float b, ref Cavity[] D)
        {
            float[,] MTrans = null;
            // Both angles are converted from degrees to radians for the matrix; the first three
            // arguments are 0.
            World3D.Instance.GetTransMatrix(0f, 0f, 0f, (float)(a * Calc.Pi() / 180), (float)(b * Calc.Pi() / 180), 0, ref MTrans);
            for (int i = 1; i < D.Length; i++)
            {
                D[i].DfEk = D[i].DfE;
                World3D.Instance.TransDfe3D(ref D[i].DfEk, ref MTrans);
            }
        }

        /// <summary>
        /// Transforms the unit segment from (0,0,0) to (0,0,1) and takes its end minus its start as
        /// V, which makes V the image of the Z axis under the matrix. This call passes a trailing 1
        /// that the call in TiltCavity does not.
        /// </summary>
        static void GetVector(float a, float b, out P3D V)
        {
            tdFe DfEp = new tdFe();
            DfEp.Point1X = 0; DfEp.Point1Y = 0; DfEp.Point1Z = 0;
            DfEp.Point2X = 0; DfEp.Point2Y = 0; DfEp.Point2Z = 1;
            float[,] MTrans = null;
            World3D.Instance.GetTransMatrix(0f, 0f, 0f, (float)(a * Calc.Pi() / 180), (float)(b * Calc.Pi() / 180), 0, ref MTrans, 1);
            World3D.Instance.TransDfe3D(ref DfEp, ref MTrans);
            V.X = DfEp.Point2X - DfEp.Point1X;
            V.Y = DfEp.Point2Y - DfEp.Point1Y;
            V.Z = DfEp.Point2Z - DfEp.Point1Z;
        }

        /// <summary>
        /// Stores each triangle's area and sums all of them into D[0].Surface, which later serves
        /// as the denominator.
        /// </summary>
        static void PrepCavity(ref Cavity[] D)
        {
            D[0].Surface = 0;
            for (int i = 1; i < D.Length; i++)
            {
                D[i].Surface = (float)Calc.CalcDRF(D[i].DfE);
                D[0].Surface += D[i].Surface;
            }
        }

        /// <summary>
        /// Returns the area share of tilted triangles that face up past gZhs, plus those whose
        /// centroid lies higher than the lowest marked vertex in its grid cell. It reads DfEk, so
        /// TiltCavity must have run first.
        /// </summary>
        static float GetHSurface(ref Cavity[] D)
        {
            int i;
            float minx = 0, maxx = 0, miny = 0, maxy = 0;
            for (i = 1; i < D.Length; i++)
            {
                //Mark all surfaces that have a normal vector pointing towards the preparation
                if (D[i].DfEk.NormalZ > gZhs)
                    D[i].Undercut = 1;
                else
                    D[i].Undercut = 0;

                //Save minimum and maximum coordinates for x and y
                if (i == 1 || minx > D[i].DfEk.Point1X)
                    minx = D[i].DfEk.Point1X;
                if (i == 1 || maxx < D[i].DfEk.Point1X)
                    maxx = D[i].DfEk.Point1X;
                if (i == 1 || miny > D[i].DfEk.Point1Y)
                    miny = D[i].DfEk.Point1Y;
                if (i == 1 || maxy < D[i].DfEk.Point1Y)
                    maxy = D[i].DfEk.Point1Y;
            }

            //Maximum/Minimum Plus a 0.5mm tolerance
            minx -= 0.5f;
            maxx += 0.5f;
            miny -= 0.5f;
            maxy += 0.5f;

            //Setup grid
            var GHS = new OffsetArray<GHS>((int)Math.Round(minx / GS_HS), (int)Math.Round(maxx / GS_HS), (int)Math.Round(miny / GS_HS), (int)Math.Round(maxy / GS_HS));

            float tZ;

            //Entering the corners of all marked facets into the array
            for (i = 1; i < D.Length; i++)
            {
                // Only vertices of upward-facing triangles enter the grid; SetInGrid keeps the
                // lowest Z per cell.
                if (D[i].Undercut == 1)
                    SetInGrid(ref GHS, ref D[i].DfEk);
            }

            //Mark all surfaces that are undercut
            for (i = 1; i < D.Length; i++)
            {
                if (D[i].Undercut == 0)
                {
                    // Each remaining triangle's centroid is looked up in the grid, and the
                    // triangle is marked when its cell holds a marked vertex lower than the
                    // centroid.
                    var x = (int)Math.Round(((D[i].DfEk.Point1X + D[i].DfEk.Point2X + D[i].DfEk.Point3X) / 3) / GS_HS);
                    var y = (int)Math.Round(((D[i].DfEk.Point1Y + D[i].DfEk.Point2Y + D[i].DfEk.Point3Y) / 3) / GS_HS);
                    tZ = (D[i].DfEk.Point1Z + D[i].DfEk.Point2Z + D[i].DfEk.Point3Z) / 3;
                    if ((GHS[x, y].HS == 1) && (GHS[x, y].Z < tZ))
                        D[i].Undercut = 1; // Undercut is marked
                }
            }

            // The result is the marked area divided by the total from PrepCavity, e.g. 3 mm²
            // marked of 12 mm² gives 0.25.
            tZ = 0;
            for (i = 1; i < D.Length; i++)
            {
                if (D[i].Undercut == 1)
                    tZ += D[i].Surface;
            }
            return (tZ / D[0].Surface);
        }
        /// <summary>
        /// Enters each vertex of the triangle into the cell it rounds to and keeps the lowest Z. A
        /// vertex outside the grid ends the call, so the vertices after it are not entered either.
        /// </summary>
        static void SetInGrid(ref OffsetArray<GHS> G, ref tdFe DfE)
        {

            try
            {
                var x = (int)Math.Round(DfE.Point1X / GS_HS);
                var y = (int)Math.Round(DfE.Point1Y / GS_HS);
                if (!G.ContainsPoint(x, y))
                    return;

                if (G[x, y].HS == 0 || (G[x, y].HS == 1 && (G[x, y].Z > DfE.Point1Z)))
                {
                    // GHS is a struct, so the cell is copied, changed and written back; a field
                    // assignment through the indexer would not reach the stored cell.
                    var tG = G[x, y];
                    tG.HS = 1;
                    tG.Z = DfE.Point1Z;
                    G[x, y] = tG;
                }

                x = (int)Math.Round(DfE.Point2X / GS_HS);
                y = (int)Math.Round(DfE.Point2Y / GS_HS);
                if (!G.ContainsPoint(x, y))
                    return;

                if (G[x, y].HS == 0 || (G[x, y].HS == 1 && (G[x, y].Z > DfE.Point2Z)))
                {
                    var tG = G[x, y];
                    tG.HS = 1;
                    tG.Z = DfE.Point2Z;
                    G[x, y] = tG;
                }

                x = (int)Math.Round(DfE.Point3X / GS_HS);
                y = (int)Math.Round(DfE.Point3Y / GS_HS);
                if (!G.ContainsPoint(x, y))
                    return;

                if (G[x, y].HS == 0 || (G[x, y].HS == 1 && (G[x, y].Z > DfE.Point3Z)))
                {
                    var tG = G[x, y];
                    tG.HS = 1;
                    tG.Z = DfE.Point3Z;
                    G[x, y] = tG;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }
    }
}
