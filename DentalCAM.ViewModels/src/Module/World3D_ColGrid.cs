/*
 * Keeps a 0.2 mm collision grid over the machining plane and a coarser 10 mm grid of 3D warning
 * markers, and decides from them whether works, dead areas and the blank holder collide.
 * DefineColGrid sizes both grids on its first call, resets the cells, and marks the cells covered
 * by the blank according to the blank ID or material. It also writes boundary curves to XML and
 * creates or hides the markers, so it has to run before anything else touches CG or SG. Works and
 * dead areas then register collision points into cells through SetColPoint, each refresh first
 * removing that object's old entries. RefreshColControl scans the cells, sets the two crash flags
 * read by GetCrash and shows the marker nearest each collision, while AutoCalc mode turns several
 * of these methods into early returns.
 */
using DentalCAM.Utils;
using MeldeRix;
using MeldeRix.CNCSim;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// CG and SG are created once by DefineCF and then shared by every instance method. radiusSmall
    /// and radiusBig are static, so the static CreateAllowedAreaCurve can read whatever the last
    /// DefineColGrid call chose.
    /// </summary>
    public class World3D_ColGrid
    {
        /// <summary>
        /// One registration of an object in a grid cell. Wi is positive for a work and is the
        /// negated index for a dead area. It is workIndex * -100 or workIndex * -100 - 1 for the
        /// inside markers added by CheckForOpenArea and CheckForMeshInside. Typ holds one of the
        /// COLLISION_TYPE_* values.
        /// </summary>
        public struct ColAssignment
        {
            public short Wi;
            public byte Typ;
        }
        /// <summary>
        /// Edge length of one collision cell in mm. A coordinate becomes a cell index by dividing
        /// by it, so 10 mm maps to cell 50 and 46.5 mm to cell 232.5 before rounding.
        /// </summary>
        private const double CGS = 0.2;
        /// <summary>
        /// Edge length of one marker cell, 50 collision cells wide. Marker k sits at k * 10 mm on
        /// each axis.
        /// </summary>
        private const short SGS = 10;
        /// <summary>
        /// Values stored in ColAssignment.Typ. RefreshWorkColPoints assigns WORKSPACE, OPEN_AREA
        /// and WORK by STL file name, and RefreshDeadAreaCollisions uses DEAD_AREA.
        /// </summary>
        private const short COLLISION_TYPE_WORKSPACE = 1;
        private const short COLLISION_TYPE_WORK = 2;
        /// <summary>
        /// OPEN_AREA entries never raise either crash flag in RefreshColControl: the blank test
        /// excludes them and the work test only counts WORK entries.
        /// </summary>
        private const short COLLISION_TYPE_OPEN_AREA = 3;
        private const short COLLISION_TYPE_DEAD_AREA = 4;
        /// <summary>
        /// IsBlank is 1 where the blank's material area covers the cell and 0 elsewhere. C keeps
        /// the registrations from index 1 on, with slot 0 as a placeholder. A length of 1 therefore
        /// means an empty cell, and a length above 2 means at least two objects share it.
        /// </summary>
        public struct ColGrid
        {
            public byte IsBlank;
            public ColAssignment[] C;
        }
        /// <summary>
        /// SignalVisible mirrors the marker's last set visibility so SetVisPoint can skip redundant
        /// calls. The value 2 matches neither 0 nor 1 and forces the next call to act.
        /// SignalObjectID is the handle returned by Add3Delement.
        /// </summary>
        private struct SignalGrid
        {
            public byte SignalVisible;
            public short SignalObjectID;
        }
        /// <summary>
        /// Height at which the collision marker objects are placed in the 3D view.
        /// </summary>
        private const short Zsignal = 16;
        /// <summary>
        /// Cell indices are symmetric around 0, so a world point (X, Y) in mm is looked up as
        /// CG[round(X / CGS), round(Y / CGS)].
        /// </summary>
        private OffsetArray<ColGrid> CG;
        /// <summary>
        /// Marker cell (i, j) is created at (i * SGS, j * SGS). Collision cells are mapped to it by
        /// shifting x by +SGS/2 and y by -SGS/2 before dividing and rounding.
        /// </summary>
        private OffsetArray<SignalGrid> SG;
        /// <summary>
        /// Set by RefreshColControl when an object sits on a cell outside the blank area under the
        /// rules there. It is reset at the start of each scan.
        /// </summary>
        private byte _crashB;
        /// <summary>
        /// Set by RefreshColControl when a WORK entry shares a cell with at least one other
        /// registration.
        /// </summary>
        private byte _crashW;
        /// <summary>
        /// Stays 0 until DefineColGrid has created the marker objects. Later calls only hide the
        /// existing markers instead of adding new ones.
        /// </summary>
        private byte m3Ddone;
        /// <summary>
        /// Radii in mm of the two halves of the allowed-area curve, set by DefineColGrid for round
        /// blanks. A crescent holder on engine 5 or 9 raises radiusBig to 49, so the curve gets a
        /// step between its halves.
        /// </summary>
        private static float radiusBig;
        private static float radiusSmall;
        private const float NOX = 0.0F;
        private const float NOY = 0.0F;

        /// <summary>
        /// Gives callers the same mm-per-cell step used internally, so they can convert between
        /// coordinates and cell indices.
        /// </summary>
        public float GetColGridStep ()
        {
            return (float)CGS;
        }


        /// <summary>
        /// Returns 0 for no collision, 1 for a blank collision and 2 for a collision between
        /// objects. The work flag is tested last, so 2 wins when both are set. In AutoCalc mode the
        /// flags are not read and 0 is returned.
        /// </summary>
        public byte GetCrash ()
        {
            byte crash = 0;
            if (GlobalV.AutoCalc == 1)
            {
                return crash;
            }
            if (_crashB == 1)
            {
                crash = 1;
            }
            if (_crashW == 1)
            {
                crash = 2;
            }
            return crash;
        }

        /// <summary>
        /// Creates the grids only when CG is still null, so later calls keep the first bounds even
        /// if Radius differs. Example: Radius 58 gives CG indices -290..290 and SG indices -6..6,
        /// because 58 / 10 = 5.8 rounds to 6.
        /// </summary>
        private void DefineCF (float Radius)
        {
            if (CG == null)
            {
                CG = new OffsetArray<ColGrid>((long)Math.Round(-1.0F * Radius / CGS), (long)Math.Round(Radius / CGS), (long)Math.Round(-1.0F * Radius / CGS), (long)Math.Round(Radius / CGS));
                SG = new OffsetArray<SignalGrid>((long)Math.Round(-1.0F * Radius / SGS), (long)Math.Round(Radius / SGS), (long)Math.Round(-1.0F * Radius / SGS), (long)Math.Round(Radius / SGS));
            }
        }

        /// <summary>
        /// Rebuilds the grid for blank in a fixed order: size the grids, reset the cells, mark the
        /// blank area per blank ID (bI) or material (rN), write boundary files, then create or hide
        /// markers. The reset drops all registrations, so works and dead areas have to be
        /// registered again afterwards.
        /// </summary>
        public void DefineColGrid (Blank blank)
        {
            // Shape 0 supplies the material and blank ID that choose the branch below.
            Blank.Shape shape = blank.GetShape(0);
            int rN = shape.MaterialID;
            short bI = shape.BlankID;
            // Scratch Work passed only to FP.MWwvShaft when the block rectangles are placed.
            Work W = new Work();
            if (GlobalV.AutoCalc == 1)
            {
                return;
            }
            var isExtendedMillingRangeOn = EngineSets.IsExtendedMillingRangeOn(blank);
            // Falls back to the nesting height when blank is null.
            float blankHeight = blank?.GetShape(0).BlankHeight ?? Nesting.GetHeight();
            // radiusReduction is 2 for blanks taller than 10 mm without extended milling range,
            // otherwise 0. The grid radius 50 (60 for series 13) is then reduced by it. Example: a
            // 14 mm blank on series 13 without extended range gives 60 - 2 = 58 mm.
            float radiusReduction = -((blankHeight > 10f && isExtendedMillingRangeOn == false ? -2f : 0f));
            // Base grid radius in mm before radiusReduction is applied; series 13 starts at 60
            // instead.
            float gridRadius = 50f;
            if (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 13)
            {
                gridRadius = 60f;
            }
            gridRadius -= radiusReduction;
            // Only the first call actually sizes the grids (see DefineCF), so a later blank with a
            // smaller radius reuses the larger grid.
            DefineCF(gridRadius);
            // Resets every cell to an empty list (just the placeholder slot) and to outside-blank.
            // Assignments left from a previous blank or from works are lost here.
            for (int x = CG.GetLowerBound(0); x < CG.GetLength(0); x++)
            {
                for (int Y = CG.GetLowerBound(1); Y < CG.GetLength(1); Y++)
                {
                    ColGrid cell = CG[x, Y];

                    cell.C = new ColAssignment[1];
                    cell.IsBlank = 0;

                    CG[x, Y] = cell;
                }
            }
            // Transform built with all offsets and angles at 0. It is applied later to move block
            // rectangles into world space.
            float[,] fgMatrix = null;
            World3D.Instance.GetTransMatrix(0.0F, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F, ref fgMatrix, 0);
            // Blank IDs below 10 are round discs. A circle of blank cells is centred on the
            // origin, with its diameter chosen by ID and height, followed by holder extras, IOP
            // strips and the allowed-area curve.
            if (bI < 10)
            {
                if (bI == 4)
                {
                    // ID 4 uses a 109 mm disc whose columns are limited to |x| ≤ 49 mm, i.e. cells
                    // -245..245, through the minX/maxX arguments.
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 109.0F, 1, -49.0F, 49.0F, 0.0F, 0.0F, 0.0F);
                    radiusSmall = 54.5F;
                    radiusBig = 54.5F;
                }
                else if (bI == 3)
                {
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 91.0F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                    radiusSmall = 45.5F;
                    radiusBig = 45.5F;
                }
                else if (radiusReduction == 0.0F && blankHeight > 10.0F)
                {
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 93.1F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                    radiusSmall = 46.5F;
                    radiusBig = 46.5F;
                }
                else if (blankHeight == 10.0F && EngineSets.CanEngineHaveExtendedMillingRange(blank))
                {
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 94.0F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                    radiusSmall = 47.0F;
                    radiusBig = 47.0F;
                }
                else
                {
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 93.1F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                    radiusSmall = 46.5F;
                    radiusBig = 46.5F;
                }
                // Holder settings mark more cells around the disc. Engine 9 with the Aiditehalter
                // setting at 1 grows the area to 100 mm, and engine 4 with CrescentHolder4 grows
                // it to 92.5 mm. Only one of these holder branches runs.
                if (EngineSets.GetEngineTyp(0) == 9 && Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Aiditehalter].GetVal()) == 1.0)
                {
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 100.0F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                }
                else if (EngineSets.GetEngineTyp(0) == 4 && Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder4].GetVal()) == 1.0)
                {
                    CG_AddBlankAreaCircle(0.0F, 0.0F, 92.5F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                }
                else
                {
                    // Engine 5 crescent holder, except for materials 200 and 159;
                    // ShouldCompareWorkWithBlank exempts the same two materials on engines 4 and
                    // 9. Setting radiusBig to 49 widens the second half of the curve written by
                    // CreateAllowedAreaCurve.
                    if (EngineSets.GetEngineTyp(0) == 5 && Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder5].GetVal()) == 1.0 && rN != 200 && rN != 159)
                    {
                        CG_AddBlankAreaCircle(0.0F, 0.0F, 92.5F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                        radiusBig = 49.0F;
                    }
                    else if (EngineSets.GetEngineTyp(0) == 9 && Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder9].GetVal()) == 1.0)
                    {
                        CG_AddBlankAreaCircle(0.0F, 0.0F, 92.5F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                        // Direction 3 selects the part of the 92.5 mm disc below y = -5 mm.
                        CG_AddBlankAreaCrescent(92.5F, 3);
                        radiusBig = 49.0F;
                    }
                }
                // IOP materials get strips of cells set back to outside-blank. The strip is a
                // 160-point line at y = 42 mm from x = -20 to 19.75 mm in 0.25 mm steps, with slot
                // 0 left unused. It is rotated by three angles chosen per engine type.
                if (Material.MaterialIsIOP(0, blank) == 1)
                {
                    tdFe[] linePoints = new tdFe[161];
                    tdFe[] rotatedPoints = new tdFe[161];
                    linePoints[1].Point1Y = 42.0F;
                    linePoints[1].Point1X = -20.0F;
                    for (long pointIdx = 2L; pointIdx <= linePoints.Length - 1L; pointIdx++)
                    {
                        linePoints[(int)pointIdx].Point1Y = linePoints[(int)pointIdx - 1].Point1Y;
                        linePoints[(int)pointIdx].Point1X = linePoints[(int)pointIdx - 1].Point1X + 0.25f;
                    }
                    // Angles per pass: engine 4 uses 0, 90 and 270 degrees; engine 5 uses 135 and
                    // then 45 for both later passes; other engines use 90, 180 and 270.
                    for (int rotationIdx = 1; rotationIdx <= 3; rotationIdx++)
                    {
                        float angleDeg;
                        if (EngineSets.GetEngineTyp(0) == 4)
                        {
                            if (rotationIdx == 1)
                            {
                                angleDeg = 0.0F;
                            }
                            else if (rotationIdx == 2)
                            {
                                angleDeg = 90.0F;
                            }
                            else
                            {
                                angleDeg = 270.0F;
                            }
                        }
                        else if (EngineSets.GetEngineTyp(0) == 5)
                        {
                            if (rotationIdx == 1)
                            {
                                angleDeg = 135.0F;
                            }
                            else
                            {
                                angleDeg = 45.0F;
                            }
                        }
                        else if (rotationIdx == 1)
                        {
                            angleDeg = 90.0F;
                        }
                        else if (rotationIdx == 2)
                        {
                            angleDeg = 180.0F;
                        }
                        else
                        {
                            angleDeg = 270.0F;
                        }
                        float[,] rotationMatrix = null;
                        // Degrees are converted to radians and passed as the last angle with zero
                        // offsets, so only this rotation is applied.
                        World3D.Instance.GetTransMatrix(0.0F, 0.0F, 0.0F, 0.0F, 0.0F, (float)(angleDeg * 3.1415926535897931 / 180.0), ref rotationMatrix, 0);
                        for (long pointIdx = 1L; pointIdx <= linePoints.Length - 1L; pointIdx++)
                        {
                            // Each point is copied before being transformed in place, which leaves
                            // linePoints unrotated for the next angle.
                            rotatedPoints[(int)pointIdx] = linePoints[(int)pointIdx];
                            World3D.Instance.TransDfe3D(ref rotatedPoints[(int)pointIdx], ref rotationMatrix);
                            for (int index2 = 1; index2 <= rotatedPoints.Length - 1; index2++)
                            {
                                // The cell index truncates toward zero instead of rounding.
                                // Example: (-20, 42) at 0 degrees gives cell (-100, 210), and x =
                                // -0.3 mm gives -1.5, which becomes cell -1.
                                int cellX = (int)(rotatedPoints[(int)pointIdx].Point1X / CGS);
                                int cellY = (int)(rotatedPoints[(int)pointIdx].Point1Y / CGS);
                                ColGrid cell = CG[cellX, cellY];
                                cell.IsBlank = 0;
                                CG[cellX, cellY] = cell;
                            }
                        }
                    }
                }
                // Called after the disc and holder extras so it uses the radiusSmall and radiusBig
                // chosen above.
                CreateAllowedAreaCurve(blank);
            }
            else if (bI >= 100 && bI < 200)
            {
                // Block blanks (IDs 100..199): each shape is a rectangle of blank cells placed at
                // its reference point, and its outline goes to its own boundary file. Blocks
                // reported by the block workflow take precedence; if it returns none, the blank's
                // own shapes are used.
                var blankShapes = Mediator.Instance.Send("BlockWorkflowGetBlocks", null) as List<Blank.Shape>;
                if (blankShapes.Count == 0)
                {
                    blankShapes = blank.GetShapes();
                }
                for (int shapeIdx = 0; shapeIdx < blankShapes.Count; ++shapeIdx)
                {
                    if (!blankShapes[shapeIdx].IsDeleted)
                    {
                        Material.GetBlockNestingOffsets((short)blankShapes[shapeIdx].MaterialID, out _, out _);
                        float blockWidth = 0.0F;
                        float blockLength = 0.0F;
                        Material.BlankIsMatrixBlank(0, blankShapes[shapeIdx].BlankID, ref blockWidth, ref blockLength);
                        P3D[] refPoints;
                        // intact tells the reference-point lookup whether the calculated jobs
                        // directory is missing.
                        bool intact = !Directory.Exists(blank.GetCalculatedJobsDirectory());
                        Material.GetRefPointsOfBlank(blankShapes, out refPoints, (byte)0, 0.0F, blank.MachineIndex, intact);
                        // Engines 6 and 8 cap the block length at 40 mm.
                        if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8)
                        {
                            if (blockLength > 40.0F)
                                blockLength = 40f;
                        }
                        tdFe blockRect = default(tdFe);
                        // Block rectangle in local coordinates. It is centred on x with width
                        // blockWidth and starts 0.8 mm above the shaft value. It is then moved to the
                        // shape's reference point, which is shapeIdx + 1 because reference points
                        // are 1-based, and into world space.
                        blockRect.Point1X = -0.5f * blockWidth;
                        blockRect.Point1Y = FP.MWwvShaft(ref W, blank) + 0.8f;
                        blockRect.Point2X = 0.5f * blockWidth;
                        blockRect.Point2Y = blockLength;
                        // Sized from the reference point count, but only the current shape's slot
                        // is filled in each pass.
                        Polyline2df[] outlines = new Polyline2df[refPoints.Length - 1];
                        float GS = MW_DataGen.GetMW_GS(blank);
                        tdFe TDOld = default(tdFe);
                        Material.TransformDFeToRefPoint(ref refPoints[shapeIdx + 1], ref blockRect, ref TDOld);
                        World3D.Instance.TransDfe3D(ref TDOld, ref fgMatrix);
                        // CG_AddBlankBlock receives the corners by ref and sorts them, so
                        // afterwards TDOld.Point1 holds the minimum and Point2 the maximum. The
                        // outline loops below rely on that order.
                        CG_AddBlankBlock(ref TDOld.Point1X, ref TDOld.Point1Y, ref TDOld.Point2X, ref TDOld.Point2Y);
                        outlines[shapeIdx] = new Polyline2df();
                        // Walks the rectangle once: bottom edge left to right, right edge up, top
                        // edge right to left, left edge down, with a point every GS mm. Each edge
                        // starts at its corner; whether it also reaches the next corner depends on
                        // float rounding of the steps.
                        for (float x = TDOld.Point1X; x <= TDOld.Point2X; x += GS)
                        {
                            outlines[shapeIdx].AddPoint(new Point2d<float>(x, TDOld.Point1Y));
                        }
                        for (float Y = TDOld.Point1Y; Y <= TDOld.Point2Y; Y += GS)
                        {
                            outlines[shapeIdx].AddPoint(new Point2d<float>(TDOld.Point2X, Y));
                        }
                        for (float x = TDOld.Point2X; x >= TDOld.Point1X; x -= GS)
                        {
                            outlines[shapeIdx].AddPoint(new Point2d<float>(x, TDOld.Point2Y));
                        }
                        for (float Y = TDOld.Point2Y; Y >= TDOld.Point1Y; Y -= GS)
                        {
                            outlines[shapeIdx].AddPoint(new Point2d<float>(TDOld.Point1X, Y));
                        }
                        using XMLStreamWriter xmlStreamWriter = IOStreamHelper.CreateXMLWriter(
                            File.Open(blank.FolderName + "\\BlankBoundary" + (shapeIdx + 1) + ".xml", FileMode.Create, FileAccess.Write, FileShare.Write));

                        // The file opened above is overwritten (FileMode.Create) and closed when
                        // this block ends. Its number is 1-based, so shape 0 writes
                        // BlankBoundary1.xml. The min/max start at opposite extremes so the first
                        // point sets them.
                        float minX = float.MaxValue;
                        float maxX = float.MinValue;
                        float minY = float.MaxValue;
                        float maxY = float.MinValue;
                        var coordinates = outlines[shapeIdx].GetPoints();
                        // Same RhinoDoc/Curve/Points layout as CreateAllowedAreaCurve.
                        // InvariantCulture keeps '.' as the decimal separator whatever the user
                        // locale.
                        xmlStreamWriter.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        xmlStreamWriter.WriteLine("<RhinoDoc>");
                        xmlStreamWriter.WriteLine(MWtemplate.AddTab(1) + "<Curve>");
                        xmlStreamWriter.WriteLine(MWtemplate.AddTab(2) + "<Points>");
                        foreach (var coordinate in coordinates)
                        {
                            xmlStreamWriter.WriteLine(MWtemplate.AddTab(3) + "<Point x=\"" + coordinate.X.ToString(CultureInfo.InvariantCulture) + "\" y=\"" +
                                                      coordinate.Y.ToString(CultureInfo.InvariantCulture) + "\" z=\"0\" />");

                            if (minX > coordinate.X)
                                minX = coordinate.X;
                            if (minY > coordinate.Y)
                                minY = coordinate.Y;
                            if (maxX < coordinate.X)
                                maxX = coordinate.X;
                            if (maxY < coordinate.Y)
                                maxY = coordinate.Y;
                        }

                        xmlStreamWriter.WriteLine(MWtemplate.AddTab(2) + "</Points>");
                        xmlStreamWriter.WriteLine(MWtemplate.AddTab(1) + "</Curve>");
                        xmlStreamWriter.WriteLine("</RhinoDoc>");
                        // The bounding box of the outline in world mm is stored back on the shape
                        // with the same index.
                        blank.SetShapeBoundingBox(shapeIdx, minX, minY, maxX, maxY);
                    }
                }
            }
            else if (bI == 401 || bI == 402)
            {
                // Blank IDs 401 and 402 mark eight round pockets instead of a single disc.
                DefineOricon(bI);
            }
            else if (bI == 5003)
            {
                // Blank ID 5003 uses an 86.5 mm disc with matching radii for the allowed-area
                // curve.
                CG_AddBlankAreaCircle(0.0F, 0.0F, 86.5F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                radiusSmall = 43.25F;
                radiusBig = 43.25F;
            }
            else if (Material.MaterialIsPreFabAb(rN) == 1)
            {
                // Prefab materials get a 91 mm disc, then a vertical column of cells is cleared
                // for each reference point from index 1. A Z of 2 shifts the column 2.6 mm left
                // and a Z of 4 shifts it 2.6 mm right. Example: point (10, 5) with Z 2 gives x 7.4
                // mm, so cellX is 37 and cellY runs from round(25 - 75) = -50 to round(25 + 75) =
                // 100, which is 151 cells, about 30 mm.
                Material.GetRefPointsOfBlank(blank.GetShapes(), out P3D[] refPoints, (byte)0, 0.0F, 0, true);
                CG_AddBlankAreaCircle(0.0F, 0.0F, 91.0F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
                for (int refPointIdx = 1; refPointIdx < refPoints.Length; ++refPointIdx)
                {
                    float columnX = refPoints[refPointIdx].X;
                    if (refPoints[refPointIdx].Z == 2.0)
                    {
                        columnX -= 2.6f;
                    }
                    else if (refPoints[refPointIdx].Z == 4.0)
                    {
                        columnX += 2.6f;
                    }
                    var cellX = (int)Math.Round(columnX / CGS);
                    for (var cellY = (int)Math.Round(refPoints[refPointIdx].Y / CGS - 75.0); cellY <= (int)Math.Round(refPoints[refPointIdx].Y / CGS + 75.0); ++cellY)
                    {
                        var cell = CG[cellX, cellY];
                        cell.IsBlank = 0;
                        CG[cellX, cellY] = cell;
                    }
                }
            }
            else if (rN == 23 || rN >= 338 && rN <= 341)
            {
                // && binds tighter than ||, so this is material 23 or any material from 338 to
                // 341, each getting a 98 mm disc.
                CG_AddBlankAreaCircle(0.0F, 0.0F, 98.0F, 1, 0.0F, 0.0F, 0.0F, 0.0F, 0.0F);
            }
            // Markers are added to and moved in the main simulator obtained through the mediator.
            var mainSimulator = Mediator.Instance.Send("MainGetMainSimulator", null) as Simulator;
            for (int sgX = SG.GetLowerBound(0); sgX < SG.GetLength(0); ++sgX)
            {
                for (int sgY = SG.GetLowerBound(1); sgY < SG.GetLength(1); ++sgY)
                {
                    // Marker objects are created once per grid lifetime, at (sgX * SGS, sgY * SGS,
                    // Zsignal). Example: sgX 2, sgY -3 gives (20, -30, 16).
                    if (m3Ddone == 0)
                    {
                        float[,] markerMatrix = null;
                        World3D.Instance.GetTransMatrix(sgX * SGS, sgY * SGS, Zsignal, 0.0F, 0.0F, 0.0F, ref markerMatrix);
                        SignalGrid signal = SG[sgX, sgY];
                        signal.SignalObjectID = World3D.Instance.Add3Delement(mainSimulator, ApplicationInfo.GetDentalCAMPath() + "\\GE\\ColSig.stl",
                            World3D.Instance.Typ3D.CollisionSignal, blank.GetShape(0));
                        SG[sgX, sgY] = signal;
                        World3D.Instance.TransFormGE(mainSimulator, markerMatrix, 0, SG[sgX, sgY].SignalObjectID);
                    }
                    SignalGrid signalGrid = SG[sgX, sgY];
                    // Storing 2 before calling SetVisPoint with 0 makes the stored state differ.
                    // The marker is therefore really hidden and 0 is recorded, even for markers
                    // that were already hidden.
                    signalGrid.SignalVisible = 2;
                    SG[sgX, sgY] = signalGrid;
                    SetVisPoint(sgX, sgY, 0, 0, 0.0F, 0.0F);
                }
            }
            // Later DefineColGrid calls skip marker creation and reuse the stored object IDs.
            m3Ddone = 1;
        }

        /// <summary>
        /// Eight pockets, each 45° apart on a 32.75 mm circle. sqrt2 is √2, so the diagonal pockets
        /// sit at 32.75 / √2 ≈ 23.16 mm per axis. Example: ID 401 gives pocket diameter 16 - 2 = 14
        /// mm and cuts cells beyond 32.75 + 8 - 2 = 38.75 mm from the centre.
        /// </summary>
        private void DefineOricon (short bI)
        {
            float nominalDiameter = 0.0F;
            float pocketX = 0.0F;
            float pocketY = 0.0F;
            float sqrt2 = (float)Math.Pow(2.0, 0.5);
            float circleRadius = 32.75F;
            if (bI == 401)
                nominalDiameter = 16f;
            if (bI == 402)
                nominalDiameter = 20f;
            // Cells farther than maxRadius from the centre are never marked, which clips the outer
            // side of each pocket. ID 402 gives 32.75 + 10 - 2 = 40.75 mm and 18 mm pockets.
            float maxRadius = (float)((double)circleRadius + (double)nominalDiameter / 2.0 - 2.0);
            float pocketDiameter = nominalDiameter - 2.0f;
            // Pockets run clockwise from +y with y pointing up: 1 at (0, r), 3 at (r, 0), 5 at (0,
            // -r) and 7 at (-r, 0). The even indices lie on the diagonals between them.
            for (short pocketIdx = 1; pocketIdx <= 8; ++pocketIdx)
            {
                if (pocketIdx == 1)
                {
                    pocketX = 0.0F;
                    pocketY = circleRadius;
                }
                else if (pocketIdx == 2)
                {
                    pocketX = circleRadius / sqrt2;
                    pocketY = circleRadius / sqrt2;
                }
                else if (pocketIdx == 3)
                {
                    pocketX = circleRadius;
                    pocketY = 0.0F;
                }
                else if (pocketIdx == 4)
                {
                    pocketX = circleRadius / sqrt2;
                    pocketY = -1f * circleRadius / sqrt2;
                }
                else if (pocketIdx == 5)
                {
                    pocketX = 0.0F;
                    pocketY = circleRadius * -1f;
                }
                else if (pocketIdx == 6)
                {
                    pocketX = -1f * circleRadius / sqrt2;
                    pocketY = -1f * circleRadius / sqrt2;
                }
                else if (pocketIdx == 7)
                {
                    pocketX = -1f * circleRadius;
                    pocketY = 0.0F;
                }
                else if (pocketIdx == 8)
                {
                    pocketX = -1f * circleRadius / sqrt2;
                    pocketY = circleRadius / sqrt2;
                }
                CG_AddBlankAreaOricon(pocketX, pocketY, pocketDiameter, maxRadius);
            }
        }


        /// <summary>
        /// Writes BlankBoundary.xml into the blank's folder, or the nesting folder when blank is
        /// null. It reads the static radii from the last DefineColGrid call; before any call both
        /// are 0 and no arc points are produced. Engines 5 and 9 get two half arcs of radiusSmall
        /// and radiusBig joined by straight connectors, and other engines get one full circle of
        /// radiusSmall.
        /// </summary>
        public static void CreateAllowedAreaCurve (Blank blank = null)
        {
            float GS = MW_DataGen.GetMW_GS(blank);
            float startAngle;
            float midAngle;
            float endAngle;
            // Engine 5: the small arc covers -π/2..π/2 (the x ≥ 0 half) and the big arc π/2..3π/2.
            // Engine 9: the small arc covers -π..0 (the y ≤ 0 half) and the big arc 0..π. Other
            // engines use a full 0..2π circle; their endAngle is not read because the second arc
            // is built only for engines 5 and 9.
            if (EngineSets.GetEngineTyp(0) == 5)
            {
                startAngle = -1.570796f;
                midAngle = 1.570796f;
                endAngle = 4.712389f;
            }
            else
            {
                if (EngineSets.GetEngineTyp(0) == 9)
                {
                    startAngle = -3.141593f;
                    midAngle = 0.0F;
                    endAngle = 3.141593f;
                }
                else
                {
                    startAngle = 0.0F;
                    midAngle = 6.283185f;
                    endAngle = 0.0F;
                }
            }
            // The point count is arc length divided by GS, so points are roughly GS apart.
            // Example: a full circle of radius 46.5 with GS 0.5 gives 2π * 46.5 / 0.5 ≈ 584
            // points. Points start at startAngle and stop one step short of midAngle.
            int smallArcPointCount = (int)(Math.Abs(midAngle - startAngle) * radiusSmall / GS);
            // Holds the latest arc point, which is where each following connector starts.
            Point2d<float> lastPoint = null;
            Polyline2df polyline2dfList = new Polyline2df();
            for (int index = 0; index < smallArcPointCount; ++index)
            {
                float angle = startAngle + index * (midAngle - startAngle) / smallArcPointCount;
                float x = (float)(radiusSmall * Math.Cos(angle));
                float Y1 = (float)(radiusSmall * Math.Sin(angle));
                lastPoint = new Point2d<float>(x, Y1);
                polyline2dfList.AddPoint(lastPoint);
            }
            if (EngineSets.GetEngineTyp(0) == 5 || EngineSets.GetEngineTyp(0) == 9)
            {
                float X = (float)(radiusBig * Math.Cos(midAngle));
                float Y = (float)(radiusBig * Math.Sin(midAngle));
                int connectorSteps;
                if (EngineSets.GetEngineTyp(0) == 5)
                {
                    // The connector runs from the last small-arc point toward the first big-arc
                    // point, in GS steps and excluding both ends. It is vertical on engine 5 and
                    // horizontal on engine 9. If the radii are equal, connectorSteps is at most 0
                    // and nothing is added.
                    connectorSteps = (int)((Y - lastPoint.Y) / GS);
                    float y = lastPoint.Y;
                    for (int index = 1; index < connectorSteps; ++index)
                    {
                        float connectorCoord = y + index * GS;
                        polyline2dfList.AddPoint(new Point2d<float>(lastPoint.X, connectorCoord));
                    }
                }
                else
                {
                    connectorSteps = (int)((X - lastPoint.X) / GS);
                    float x = lastPoint.X;
                    for (int index = 1; index < connectorSteps; ++index)
                    {
                        float connectorCoord = x + index * GS;
                        polyline2dfList.AddPoint(new Point2d<float>(connectorCoord, lastPoint.Y));
                    }
                }
                // The second arc continues from midAngle to endAngle on radiusBig. Its last point
                // is the start of the closing connector back to radiusSmall.
                int bigArcPointCount = (int)(Math.Abs(endAngle - midAngle) * radiusBig / GS);
                for (int index = 0; index < bigArcPointCount; ++index)
                {
                    float angle = midAngle + index * (endAngle - midAngle) / bigArcPointCount;
                    float x = (float)(radiusBig * Math.Cos(angle));
                    float Y1 = (float)(radiusBig * Math.Sin(angle));
                    lastPoint = new Point2d<float>(x, Y1);
                    polyline2dfList.AddPoint(lastPoint);
                }
                // The closing connector aims at radiusSmall at endAngle, which is the same point
                // where the small arc began (3π/2 and -π/2, or π and -π), so the curve closes.
                X = (float)(radiusSmall * Math.Cos(endAngle));
                Y = (float)(radiusSmall * Math.Sin(endAngle));
                if (EngineSets.GetEngineTyp(0) == 5)
                {
                    connectorSteps = (int)((Y - lastPoint.Y) / GS);
                    float y = lastPoint.Y;
                    for (int index = 1; index < connectorSteps; ++index)
                    {
                        float connectorCoord = y + index * GS;
                        polyline2dfList.AddPoint(new Point2d<float>(lastPoint.X, connectorCoord));
                    }
                }
                else
                {
                    connectorSteps = (int)((X - lastPoint.X) / GS);
                    float x = lastPoint.X;
                    for (int index = 1; index < connectorSteps; ++index)
                    {
                        float connectorCoord = x + index * GS;
                        polyline2dfList.AddPoint(new Point2d<float>(connectorCoord, lastPoint.Y));
                    }
                }
            }
            // Written in the same RhinoDoc layout as the block outlines, with z fixed at 0.
            List<Point2d<float>> points = polyline2dfList.GetPoints();
            using XMLStreamWriter xmlStreamWriter = IOStreamHelper.CreateXMLWriter(
                File.Open((blank?.FolderName ?? Nesting.GetFolderName()) + "\\BlankBoundary.xml", FileMode.Create, FileAccess.Write, FileShare.Write));

            xmlStreamWriter.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xmlStreamWriter.WriteLine("<RhinoDoc>");
            xmlStreamWriter.WriteLine(MWtemplate.AddTab(1) + "<Curve>");
            xmlStreamWriter.WriteLine(MWtemplate.AddTab(2) + "<Points>");
            for (int index = 0; index < points.Count; ++index)
            {
                xmlStreamWriter.WriteLine(MWtemplate.AddTab(3) + "<Point x=\"" + points[index].X.ToString(CultureInfo.InvariantCulture) + "\" y=\"" +
                                          points[index].Y.ToString(CultureInfo.InvariantCulture) + "\" z=\"0\" />");
            }
            xmlStreamWriter.WriteLine(MWtemplate.AddTab(2) + "</Points>");
            xmlStreamWriter.WriteLine(MWtemplate.AddTab(1) + "</Curve>");
            xmlStreamWriter.WriteLine("</RhinoDoc>");

        }

        /// <summary>
        /// Sets marker (x, Y) to Vis, 0 hidden or 1 shown, only when the stored state differs;
        /// indices outside SG do nothing. Exceptions are traced and swallowed, so one failing
        /// marker does not stop a full-grid scan.
        /// </summary>
        private void SetVisPoint (int x, int Y, byte Vis, byte SkipSetZS, float SPX, float SPY)
        {
            float[,] fgMatrix = null;
            try
            {
                if (x < SG.GetLowerBound(0) || x > SG.GetUpperBound(0) || Y < SG.GetLowerBound(1) || Y > SG.GetUpperBound(1))
                {
                    return;
                }
                if (SG[x, Y].SignalVisible != Vis)
                {
                    // Showing moves the marker to (SPX, SPY, Zsignal), the collision's real
                    // position rather than its grid point. When several collisions map to one
                    // marker, the first shows and moves it and the later ones find it visible and
                    // skip, so it stays at the first.
                    if (Vis == 1)
                    {
                        World3D.Instance.GetTransMatrix(SPX, SPY, Zsignal, 0.0F, 0.0F, 0.0F, ref fgMatrix);
                        World3D.Instance.TransFormGE(Mediator.Instance.Send("MainGetMainSimulator", null) as Simulator, fgMatrix, 0, SG[x, Y].SignalObjectID);
                    }
                    World3D.Instance.Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator", null) as Simulator, SG[x, Y].SignalObjectID, Vis);
                    // A non-zero SkipSetZS changes visibility without recording it, so the next
                    // call with the same Vis acts again.
                    if (SkipSetZS == 0)
                    {
                        SignalGrid signalGrid = SG[x, Y];
                        signalGrid.SignalVisible = Vis;
                        SG[x, Y] = signalGrid;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Sets IsBlank to RemoveOrAdd for cells whose rounded distance from the centre is at most
        /// D/2 in cells. The min/max limits are in mm, and a limit of 0 means no limit on that
        /// side. Rmax excludes distances of Rmax or more. Every caller passes centre (0, 0), so the
        /// scan covers -cellRadius..cellRadius on both axes. Example: D 93.1 gives cellRadius
        /// round(232.75) = 233, about 46.6 mm.
        /// </summary>
        private void CG_AddBlankAreaCircle (float mX, float mY, float D, byte RemoveOrAdd = 1, float minX = 0.0F, float maxX = 0.0F, float minY = 0.0F, float maxY = 0.0F, float Rmax = 0.0F)
        {
            int minCellX = (int)Math.Round(minX / CGS);
            int maxCellX = (int)Math.Round(maxX / CGS);
            int minCellY = (int)Math.Round(minY / CGS);
            int maxCellY = (int)Math.Round(maxY / CGS);
            int maxCellRadius = (int)Math.Round(Rmax / CGS);
            int cellRadius = (int)Math.Round(D / 2.0F / CGS);
            for (int cellX = (int)Math.Round(mY - cellRadius); cellX <= Math.Round(mX + cellRadius); ++cellX)
            {
                for (int cellY = (int)Math.Round(mY - cellRadius); cellY <= Math.Round(mY + cellRadius); ++cellY)
                {
                    int cellDistance = (int)Math.Round(Math.Pow(Math.Pow(cellX - mX, 2.0) + Math.Pow(cellY - mY, 2.0), 0.5));
                    // The grid's outermost row and column are excluded, as they are in the other
                    // area helpers.
                    if (cellDistance <= cellRadius && (cellX >= minCellX || minCellX == 0) && (cellX <= maxCellX || maxCellX == 0) && (cellY >= minCellY || minCellY == 0) && (cellY <= maxCellY || maxCellY == 0) && (cellDistance < maxCellRadius || maxCellRadius == 0) && (cellX > CG.GetLowerBound(0) && cellX < CG.GetLength(0) - 1 && (cellY > CG.GetLowerBound(1) && cellY < CG.GetLength(1) - 1)))
                    {
                        ColGrid cell = CG[cellX, cellY];
                        cell.IsBlank = RemoveOrAdd;
                        CG[cellX, cellY] = cell;
                    }
                }
            }
        }

        /// <summary>
        /// Marks a round pocket whose centre is given in mm. Cells are kept only when they lie
        /// within the pocket radius and closer than Rmax to the grid origin. Example: ID 401,
        /// pocket 1 centre (0, 32.75) becomes cell (0, 164), cellRadius is round(35) = 35 and
        /// maxCellRadius is round(193.75) = 194, so the pocket's top rows up to 199 are cut at 194.
        /// </summary>
        private void CG_AddBlankAreaOricon (float mX, float mY, float D, float Rmax)
        {
            int centerX = (int)Math.Round(mX / CGS);
            int centerY = (int)Math.Round(mY / CGS);
            int maxCellRadius = (int)Math.Round(Rmax / CGS);
            int cellRadius = (int)Math.Round(D / 2.0F / CGS);
            for (int x = centerX - cellRadius; x <= centerX + cellRadius; ++x)
            {
                for (int Y = centerY - cellRadius; Y <= centerY + cellRadius; ++Y)
                {
                    if ((int)Math.Round(Math.Pow(Math.Pow(x - centerX, 2.0) + Math.Pow(Y - centerY, 2.0), 0.5)) <= cellRadius && (int)Math.Round(Math.Pow(Math.Pow(x, 2.0) + Math.Pow(Y, 2.0), 0.5)) < maxCellRadius && (x > CG.GetLowerBound(0) && x < CG.GetLength(0) - 1 && (Y > CG.GetLowerBound(1) && Y < CG.GetLength(1) - 1)))
                    {
                        ColGrid cell = CG[x, Y];
                        cell.IsBlank = 1;
                        CG[x, Y] = cell;
                    }
                }
            }
        }

        /// <summary>
        /// Marks part of a disc of diameter D around the origin. Direction 1 keeps cells above y =
        /// -2 mm, 3 keeps cells below y = -5 mm and 4 keeps cells left of x = -2 mm; any other
        /// value marks nothing.
        /// </summary>
        private void CG_AddBlankAreaCrescent (float D, byte Direction)
        {
            int cellRadius = (int)Math.Round(D / 2.0F / CGS);
            for (int x = -1 * cellRadius; x <= cellRadius; ++x)
            {
                for (int Y = -1 * cellRadius; Y <= cellRadius; ++Y)
                {
                    if ((int)Math.Round(Math.Pow(Math.Pow(x, 2.0) + Math.Pow(Y, 2.0), 0.5)) <= cellRadius && (x > CG.GetLowerBound(0) && x < CG.GetLength(0) - 1 && (Y > CG.GetLowerBound(1) && Y < CG.GetLength(1) - 1)))
                    {
                        if (Direction == 1)
                        {
                            if (Y * CGS > -2.0F)
                            {
                                ColGrid cell = CG[x, Y];
                                cell.IsBlank = 1;
                                CG[x, Y] = cell;
                            }
                        }
                        else if (Direction == 3)
                        {
                            if (Y * CGS < -5.0F)
                            {
                                ColGrid cell = CG[x, Y];
                                cell.IsBlank = 1;
                                CG[x, Y] = cell;
                            }
                        }
                        else if (Direction == 4 && x * CGS < -2.0F)
                        {
                            ColGrid cell = CG[x, Y];
                            cell.IsBlank = 1;
                            CG[x, Y] = cell;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the corners so X1 ≤ X2 and Y1 ≤ Y2, and because they are ref parameters the caller
        /// sees the sorted values. It then marks cells from 2 cells (0.4 mm) inside each edge.
        /// Example: X from 0 to 10 mm marks columns 2..48.
        /// </summary>
        private void CG_AddBlankBlock (ref float X1, ref float Y1, ref float X2, ref float Y2)
        {
            if (Y2 < Y1)
            {
                float swap = Y1;
                Y1 = Y2;
                Y2 = swap;
            }
            if (X2 < X1)
            {
                float swap = X1;
                X1 = X2;
                X2 = swap;
            }
            for (int cellX = (int)Math.Round(X1 / CGS + 2.0); cellX <= Math.Round(X2 / CGS - 2.0); ++cellX)
            {
                for (int cellY = (int)Math.Round(Y1 / CGS + 2.0); cellY <= Math.Round(Y2 / CGS - 2.0); ++cellY)
                {
                    ColGrid cell = CG[cellX, cellY];
                    cell.IsBlank = 1;
                    CG[cellX, cellY] = cell;
                }
            }
        }

        /// <summary>
        /// Rebuilds the work's collision point list from STL files in the work folder, using the
        /// nesting blank and the work's own folder when none are given. Existing points are cleared
        /// first, so a material that skips collision control ends up with no points at all.
        /// </summary>
        public void RefreshWorkColPoints (ref Work work, string workFolder = null, Blank blank = null)
        {
            if (GlobalV.AutoCalc == 1)
            {
                return;
            }
            // The loop below filters by array position: entries 2, 3 and 4 (WV, WVsb, WVsbHole)
            // are always read. The workspace and open-area files are read only when the material
            // reports workspace collisions outside the blank. Reordering this array changes which
            // files are filtered.
            var stlFilesToProcess = new[] { ("WS.stl", COLLISION_TYPE_WORKSPACE), ("blank_collcheck_closed.stl", COLLISION_TYPE_OPEN_AREA), ("WV.stl", COLLISION_TYPE_WORK), ("WVsb.stl", COLLISION_TYPE_WORK), ("WVsbHole.stl", COLLISION_TYPE_WORK), ("WSsbHole.stl", COLLISION_TYPE_WORKSPACE) };
            blank = blank ?? Nesting.GetBlank();
            workFolder = workFolder ?? blank.GetWFolname(work).ToString();
            work.ClearColPoints();
            if (Material.SkipColControl(blank.GetMaterialID(-1, true)) == 1)
            {
                return;
            }

            var workOutsideBlank = Material.WorkSpaceCollisionOutsideBlank(blank.GetMaterialID(-1, true)) == 1;
            for (var i = 0; i < stlFilesToProcess.Length; i++)
            {
                if (!workOutsideBlank && i != 2 && i != 3 && i != 4)
                    continue;
                var stl = Path.Combine(workFolder, stlFilesToProcess[i].Item1);
                AddCollPointsFromStl(ref work, stl, stlFilesToProcess[i].Item2);
            }
        }

        /// <summary>
        /// Adds both endpoints of entries 1 to round((Length - 1) / 2) as collision points of the
        /// given type. A missing or unreadable file adds nothing. Example: 11 entries give 5 read
        /// entries and 10 points; Math.Round turns 5.5 into 6.
        /// </summary>
        protected void AddCollPointsFromStl(ref Work work, string stlFile, short collisionType)
        {
            if (!File.Exists(stlFile))
                return;
            if (MW_DataGen.TryReadStl(stlFile, out var stlContent, out _, false))
            {
                for (int elementIdx = 1; elementIdx <= (int)Math.Round((stlContent.Length - 1) / 2.0); ++elementIdx)
                {
                    work.AddColPoint(stlContent[elementIdx].Point1X, stlContent[elementIdx].Point1Y, stlContent[elementIdx].Point1Z, (byte)collisionType);
                    work.AddColPoint(stlContent[elementIdx].Point2X, stlContent[elementIdx].Point2Y, stlContent[elementIdx].Point2Z, (byte)collisionType);
                }
            }
        }

        /// <summary>
        /// Only hides the markers. The crash flags keep their values, so GetCrash still reports the
        /// last scan.
        /// </summary>
        public void HideCollisionMarks()
        {
            for (int sgX = SG.GetLowerBound(0); sgX < SG.GetLength(0); ++sgX)
            {
                for (int sgY = SG.GetLowerBound(1); sgY < SG.GetLength(1); ++sgY)
                {
                    SetVisPoint(sgX, sgY, 0, 0, 0.0F, 0.0F);
                }
            }
        }

        public void RemoveDeadAreaFromColGrid (short deadAreaIdx)
        {
            // Dead areas are registered under their negated index, so the sign is flipped before
            // removal.
            RemoveWorkOrDeadAreaFromColGrid((short)-deadAreaIdx);
        }

        public void RemoveWorkFromColGrid (short workIdx)
        {
            RemoveWorkOrDeadAreaFromColGrid(workIdx);
        }

        /// <summary>
        /// Removes from every cell the entries for index and for the inside markers index * -100
        /// and index * -100 - 1; for index 3 that is 3, -300 and -301. A removal shifts the later
        /// entries down and shrinks the array by one, since GetUpperBound equals Length - 1.
        /// Because i is not advanced then, the shifted entry is checked next and duplicates are
        /// removed as well.
        /// </summary>
        public void RemoveWorkOrDeadAreaFromColGrid (short index)
        {
            if (GlobalV.AutoCalc == 1)
            {
                return;
            }
            for (int x = CG.GetLowerBound(0); x < CG.GetLength(0); ++x)
            {
                for (int Y = CG.GetLowerBound(1); Y < CG.GetLength(1); ++Y)
                {
                    // Starts at 1 to skip the placeholder slot.
                    short i = 1;
                    while (i < CG[x, Y].C.Length)
                    {
                        if (CG[x, Y].C[i].Wi == index || CG[x, Y].C[i].Wi == index * -100 || CG[x, Y].C[i].Wi == index * -100 - 1)
                        {
                            for (short j = i; j < CG[x, Y].C.Length - 1; ++j)
                            {
                                CG[x, Y].C[j] = CG[x, Y].C[j + 1];
                            }
                            // Array.Resize replaces the array, so the cell copy holding it must be
                            // written back into CG.
                            ColGrid cell = CG[x, Y];
                            Array.Resize(ref cell.C, CG[x, Y].C.GetUpperBound(0));
                            CG[x, Y] = cell;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when any cell carrying an entry for workIndex maps to a marker that the
        /// last RefreshColControl scan left visible.
        /// </summary>
        public bool IsCollisionVisibleForWork(int workIndex)
        {
            for (int i = CG.GetLowerBound(0); i < CG.GetLength(0); i++)
            {
                for (int j = CG.GetLowerBound(1); j < CG.GetLength(1); j++)
                {
                    // Same cell-to-marker mapping as RefreshColControl. Example: cell (100, 50) is
                    // (20, 10) mm, so sgX = round(2.5) = 2 and sgY = round(0.5) = 0, because
                    // Math.Round rounds halves to even.
                    var sgX = (int)Math.Round((i * CGS + SGS / 2.0) / SGS);
                    var sgY = (int)Math.Round((j * CGS - SGS / 2.0) / SGS);
                    if (sgX >= SG.GetLowerBound(0) && sgX <= SG.GetUpperBound(0) &&
                        sgY >= SG.GetLowerBound(1) && sgY <= SG.GetUpperBound(1))
                    {
                        var sg = SG[sgX, sgY];
                        if (sg.SignalVisible == 1 && CG[i, j].C.Length > 1)
                        {
                            var cc = CG[i, j].C;
                            for (var k = 0; k < cc.Length; k++)
                            {
                                var assignment = cc[k];
                                if (assignment.Wi == workIndex) { return true; }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A negative index stands for a dead area and is routed there. For a work, the old entries
        /// are removed, then each collision point is transformed into world space and registered in
        /// its nearest cell, the open-area check runs, and the whole grid is rescanned. Example: a
        /// world point (10.32, -3.08) lands in cell (52, -15).
        /// </summary>
        public void RefreshWorkCollisions (short workIdx, Blank blank = null)
        {
            if (GlobalV.AutoCalc == 1)
            {
                return;
            }
            if (workIdx < 0)
            {
                RefreshDeadAreaCollisions((short)-workIdx, blank);
                return;
            }
            float[,] fgMatrix = null;
            Work work = GlobalV.Mp.SendWork(workIdx);
            work.SendTransMatrix(ref fgMatrix);
            RemoveWorkFromColGrid(workIdx);
            // Works whose Nest_MMill parameter is 3 only lose their old entries; no new points or
            // open-area markers are added.
            if (Convert.ToDouble(work.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) != 3.0)
            {
                for (int colPointIdx = 1; colPointIdx <= work.NumColPoints(); ++colPointIdx)
                {
                    float X = 0.0F;
                    float Y = 0.0F;
                    float Z = 0.0F;
                    byte Typ = 0;
                    work.SendColPoint(colPointIdx, ref X, ref Y, ref Z, ref Typ);
                    // The work's matrix is passed together with its translation column.
                    World3D.Instance.TransformPoint(ref X, ref Y, ref Z, ref fgMatrix, fgMatrix[0, 3], fgMatrix[1, 3], fgMatrix[2, 3]);
                    SetColPoint((int)Math.Round(X / CGS), (int)Math.Round(Y / CGS), workIdx, Typ);
                }
                CheckForOpenArea(workIdx);
            }
            RefreshColControl(blank);
        }

        /// <summary>
        /// Dead-area collision points come as cell indices already. They are registered only where
        /// the cell lies inside the blank area. A deleted dead area just has its entries removed
        /// before the rescan.
        /// </summary>
        public void RefreshDeadAreaCollisions (short deadAreaIdx, Blank blank = null)
        {
            if (GlobalV.AutoCalc == 1)
            {
                return;
            }
            RemoveDeadAreaFromColGrid(deadAreaIdx);
            if (!DeadArea.DeadAreas.TF_IsDeleted(deadAreaIdx))
            {
                for (int colPointIdx = 1; colPointIdx <= DeadArea.DeadAreas.TF_ACP(deadAreaIdx); ++colPointIdx)
                {
                    int CPXr = 0;
                    int CPYr = 0;
                    DeadArea.DeadAreas.TF_SendCP(deadAreaIdx, colPointIdx, ref CPXr, ref CPYr);
                    if (CPXr >= CG.GetLowerBound(0) && CPXr <= CG.GetUpperBound(0) && (CPYr >= CG.GetLowerBound(1) && CPYr <= CG.GetUpperBound(1)) && CG[CPXr, CPYr].IsBlank == 1)
                    {
                        SetColPoint(CPXr, CPYr, (short)-deadAreaIdx, (byte)COLLISION_TYPE_DEAD_AREA);
                    }
                }
            }
            RefreshColControl(blank);
        }

        /// <summary>
        /// Recomputes both crash flags from scratch: hides every marker, then rescans every cell
        /// and shows the marker for each collision found.
        /// </summary>
        public void RefreshColControl (Blank blank = null)
        {
            blank = blank ?? Nesting.GetBlank();
            _crashB = 0;
            _crashW = 0;
            for (int sgX = SG.GetLowerBound(0); sgX < SG.GetLength(0); ++sgX)
            {
                for (int sgY = SG.GetLowerBound(1); sgY < SG.GetLength(1); ++sgY)
                {
                    SetVisPoint(sgX, sgY, 0, 0, 0.0F, 0.0F);
                }
            }
            // Extended milling range switches the blank test to the side-specific rules below.
            var isExtendedMillingRangeOn = EngineSets.IsExtendedMillingRangeOn(blank);
            for (int cellX = CG.GetLowerBound(0); cellX < CG.GetLength(0); ++cellX)
            {
                for (int cellY = CG.GetLowerBound(1); cellY < CG.GetLength(1); ++cellY)
                {
                    // Cells whose entries beyond slot 0 all have negative Wi, meaning only dead
                    // areas or inside markers, raise no flag. Empty cells are skipped too, because
                    // All is true for an empty sequence.
                    if (!CG[cellX, cellY].C.Skip(1).All(colPoint => colPoint.Wi < 0))
                    {
                        if (CG[cellX, cellY].IsBlank == 0 && CG[cellX, cellY].C.Length > 1)
                        {
                            for (short assignmentIdx = 1; assignmentIdx < CG[cellX, cellY].C.Length; ++assignmentIdx)
                            {
                                float realX = (float)(cellX * CGS);
                                float realY = (float)(cellY * CGS);
                                // Without extended range, any entry other than OPEN_AREA outside
                                // the blank is a blank crash. With it, a WORK entry counts only in
                                // the ShouldCompareWorkWithBlank zone, and an entry other than
                                // OPEN_AREA counts only in the
                                // ShouldCompareCoordinateWithBlankHolder zone. Marker example:
                                // cell (-60, 25) is (-12, 5) mm, so sgX = round(-0.7) = -1 and sgY
                                // = round(0) = 0.
                                if (
                                    isExtendedMillingRangeOn && CG[cellX, cellY].C[assignmentIdx].Typ == COLLISION_TYPE_WORK && ShouldCompareWorkWithBlank(realX, realY)
                                    || (!isExtendedMillingRangeOn || ShouldCompareCoordinateWithBlankHolder(realX, realY)) && CG[cellX, cellY].C[assignmentIdx].Typ != COLLISION_TYPE_OPEN_AREA
                                )
                                {
                                    _crashB = 1;
                                    SetVisPoint((int)Math.Round((cellX * CGS + SGS / 2.0) / SGS), (int)Math.Round((cellY * CGS - SGS / 2.0) / SGS), 1, 0, realX, realY);
                                }
                            }
                        }
                        else if (CG[cellX, cellY].C.Length > 2)
                        {
                            // Reached for cells inside the blank, or for empty outside cells. At
                            // least two entries are needed, and each WORK entry then sets the work
                            // flag, so a work overlapping a dead area also counts.
                            for (int assignmentIdx = 1; assignmentIdx < CG[cellX, cellY].C.Length; ++assignmentIdx)
                            {
                                if (CG[cellX, cellY].C[assignmentIdx].Typ == COLLISION_TYPE_WORK)
                                {
                                    _crashW = 1;
                                    SetVisPoint((int)Math.Round((cellX * CGS + SGS / 2.0) / SGS), (int)Math.Round((cellY * CGS - SGS / 2.0) / SGS), 1, 0,
                                        (float)(cellX * CGS), (float)(cellY * CGS));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holder side of the blank: y &lt; 0 on engine 9, y &gt; 22.5 on engine 4 and x &gt; 0 on
        /// engine 5; other engines return false. On engines 5 and 9 this is the same half that the
        /// small arc of the allowed-area curve covers.
        /// </summary>
        private bool ShouldCompareCoordinateWithBlankHolder(float realX, float realY)
        {
            var isC5EngineType = EngineSets.GetEngineTyp(0) == 5;
            var isC9EngineType = EngineSets.GetEngineTyp(0) == 9;
            var isC4EngineType = EngineSets.GetEngineTyp(0) == 4;
            return (isC9EngineType && realY < 0)
                        || (isC4EngineType && realY > 22.5)
                        || (isC5EngineType && realX > 0)
                        ;
        }

        /// <summary>
        /// The opposite sides from ShouldCompareCoordinateWithBlankHolder. Because &amp;&amp; binds
        /// tighter than ||, the exemption of materials 159 and 200 applies only to engines 9 and 4,
        /// and engine 5 counts x &lt; 0 regardless of material. The call in RefreshColControl
        /// passes no blank, so the nesting blank is used.
        /// </summary>
        private bool ShouldCompareWorkWithBlank(float realX, float realY, Blank blank = null)
        {
            var isC5EngineType = EngineSets.GetEngineTyp(0) == 5;
            var isC9EngineType = EngineSets.GetEngineTyp(0) == 9;
            var isC4EngineType = EngineSets.GetEngineTyp(0) == 4;

            blank = blank != null ? blank : Nesting.GetBlank();
            return ((isC9EngineType && realY > 0)
                    || (isC4EngineType && realY < 22.5))
                    && blank.GetMaterialID(-1, true) != 159
                    && blank.GetMaterialID(-1, true) != 200
                    || (isC5EngineType && realX < 0);
        }

        /// <summary>
        /// Tests whether the work's outline lies inside another work's or a dead area's outline. If
        /// so, it registers two inside markers at the cell of the work's first path-1 point.
        /// </summary>
        private void CheckForMeshInside (short workIndex)
        {
            short workCount = GlobalV.Mp.CountWorks();
            int objectCount = workCount + DeadArea.DeadAreas.GetDeadAreaCount();
            float[,] fgMatrix1 = null;
            float X1 = 0.0F;
            float Y1 = 0.0F;
            float Z1 = 0.0F;
            byte Typ1 = 0;
            Work work1 = GlobalV.Mp.SendWork(workIndex);
            work1.SendTransMatrix(ref fgMatrix1);
            if (work1.NumPathElements(1) == 0)
            {
                return;
            }
            // Samples path 1 at the quarter points 1, n/4 + 1, n/2 + 1 and 3n/4 + 1 with integer
            // division. For n = 10 that is points 1, 3, 6 and 8.
            Point2d<float>[] samplePoints = new Point2d<float>[4];
            for (int sampleIdx = 0; sampleIdx < samplePoints.Length; ++sampleIdx)
            {
                work1.SendPathPoint(1, sampleIdx * work1.NumPathElements(1) / 4 + 1, ref X1, ref Y1, ref Z1, ref Typ1);
                World3D.Instance.TransformPoint(ref X1, ref Y1, ref Z1, ref fgMatrix1, fgMatrix1[0, 3], fgMatrix1[1, 3], fgMatrix1[2, 3]);
                samplePoints[sampleIdx] = new Point2d<float>(X1, Y1);
            }
            // Crossings are counted on the segment from each sample to (-55, 0), not on an
            // infinite ray. An odd count means inside only if that end point lies outside the
            // tested outline.
            Point2d<float> rayEnd = new Point2d<float>(-55f, 0.0F);
            for (short otherIdx = 1; otherIdx <= objectCount; ++otherIdx)
            {
                Work work2 = null;
                float[,] fgMatrix2 = null;
                if (otherIdx <= workCount)
                {
                    work2 = GlobalV.Mp.SendWork(otherIdx);
                    work2.SendTransMatrix(ref fgMatrix2);
                }
                // Skips the work itself and works whose Nest_MMill is 3. Dead areas, where work2
                // stays null, are always tested.
                if (work2 == null || otherIdx != workIndex && Convert.ToInt32(work2.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) != 3)
                {
                    Polyline2df polyline2dfList = new Polyline2df();
                    float X2 = 0.0f;
                    float Y2 = 0.0f;
                    float Z2 = 0.0f;
                    byte Typ2 = 0;
                    bool bPtOnSeg = false;
                    bool bIntersect = false;
                    if (work2 != null)
                    {
                        for (int elementIdx = 1; elementIdx <= work2.NumPathElements(1); ++elementIdx)
                        {
                            work2.SendPathPoint(1, elementIdx, ref X2, ref Y2, ref Z2, ref Typ2);
                            World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix2, fgMatrix2[0, 3], fgMatrix2[1, 3], fgMatrix2[2, 3]);
                            polyline2dfList.AddPoint(new Point2d<float>(X2, Y2));
                        }
                    }
                    else
                    {
                        // Dead-area curves are 0-based, so object number workCount + 1 is curve 0.
                        polyline2dfList = DeadArea.DeadAreas.WorkSpaceCurves[otherIdx - workCount - 1];
                    }
                    List<Point2d<float>> points = polyline2dfList.GetPoints();
                    bool allInside = true;
                    for (int sampleIdx = 0; sampleIdx < samplePoints.Length; ++sampleIdx)
                    {
                        int crossings = 0;
                        for (int segmentIdx = 0; segmentIdx < points.Count; ++segmentIdx)
                        {
                            Point2d<float> segmentPointStart = points[segmentIdx];
                            // The modulo joins the last point back to the first, closing the
                            // outline.
                            Point2d<float> segmentPointEnd = points[(segmentIdx + 1) % points.Count];
                            Nesting.FindIntersection(samplePoints[sampleIdx], rayEnd, segmentPointStart, segmentPointEnd,
                                out bPtOnSeg, out bIntersect, out _);
                            if (bIntersect)
                            {
                                ++crossings;
                            }
                        }
                        // An even count puts this sample outside, and one outside sample rejects
                        // the whole object.
                        if (crossings % 2 == 0)
                        {
                            allInside = false;
                            break;
                        }
                    }
                    // Both markers are WORK entries under workIndex * -100 and workIndex * -100 -
                    // 1, which RemoveWorkOrDeadAreaFromColGrid matches when the work is refreshed.
                    if (allInside)
                    {
                        work1.SendPathPoint(1, 1, ref X1, ref Y1, ref Z1, ref Typ1);
                        World3D.Instance.TransformPoint(ref X1, ref Y1, ref Z1, ref fgMatrix1, fgMatrix1[0, 3], fgMatrix1[1, 3], fgMatrix1[2, 3]);
                        SetColPoint((int)Math.Round(X1 / CGS), (int)Math.Round(Y1 / CGS), (short)(workIndex * -100), (byte)COLLISION_TYPE_WORK);
                        SetColPoint((int)Math.Round(X1 / CGS), (int)Math.Round(Y1 / CGS), (short)(workIndex * -100 - 1), (byte)COLLISION_TYPE_WORK);
                    }
                }
            }
        }

        /// <summary>
        /// Same four-sample crossing test as CheckForMeshInside, but against several outlines per
        /// object. When a match is found, the inside markers go at the first point of the work's
        /// path 2. RefreshWorkCollisions calls it after registering the work's own points.
        /// </summary>
        private void CheckForOpenArea (short workIndex)
        {
            short workCount = GlobalV.Mp.CountWorks();
            int objectCount = workCount + DeadArea.DeadAreas.GetDeadAreaCount();
            float[,] fgMatrix1 = null;
            float X1 = 0.0F;
            float Y1 = 0.0F;
            float Z1 = 0.0F;
            byte Typ1 = 0;
            Work work1 = GlobalV.Mp.SendWork(workIndex);
            work1.SendTransMatrix(ref fgMatrix1);
            if (work1.NumPathElements(1) == 0)
            {
                return;
            }
            Point2d<float>[] samplePoints = new Point2d<float>[4];
            for (int sampleIdx = 0; sampleIdx < samplePoints.Length; ++sampleIdx)
            {
                work1.SendPathPoint(1, sampleIdx * work1.NumPathElements(1) / 4 + 1, ref X1, ref Y1, ref Z1, ref Typ1);
                World3D.Instance.TransformPoint(ref X1, ref Y1, ref Z1, ref fgMatrix1, fgMatrix1[0, 3], fgMatrix1[1, 3], fgMatrix1[2, 3]);
                samplePoints[sampleIdx] = new Point2d<float>(X1, Y1);
            }
            Point2d<float> rayEnd = new Point2d<float>(-55f, 0.0F);
            for (short otherIdx = 1; otherIdx <= objectCount; ++otherIdx)
            {
                Work work2 = null;
                float[,] fgMatrix2 = null;
                if (otherIdx <= workCount)
                {
                    work2 = GlobalV.Mp.SendWork(otherIdx);
                    work2.SendTransMatrix(ref fgMatrix2);
                }
                if (work2 == null || otherIdx != workIndex && Convert.ToInt32(work2.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) != 3)
                {
                    Polyline2df polyline2dfList1 = new Polyline2df();
                    Polyline2df polyline2dfList2 = new Polyline2df();
                    Polyline2df polyline2dfList3 = new Polyline2df();
                    float X2 = 0.0f;
                    float Y2 = 0.0f;
                    float Z2 = 0.0f;
                    byte Typ2 = 0;
                    bool bPtOnSeg = false;
                    bool bIntersect = false;
                    // For another work, three outlines are built: path 3, the path-1 points of
                    // type 11, and the remaining path-1 points. For a dead area, its workspace
                    // curve takes the path-3 role and deleted dead areas are skipped.
                    if (work2 != null)
                    {
                        for (int elementIdx = 1; elementIdx <= work2.NumPathElements(3); ++elementIdx)
                        {
                            work2.SendPathPoint(3, elementIdx, ref X2, ref Y2, ref Z2, ref Typ2);
                            World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix2, fgMatrix2[0, 3], fgMatrix2[1, 3], fgMatrix2[2, 3]);
                            polyline2dfList1.AddPoint(new Point2d<float>(X2, Y2));
                        }
                        for (int elementIdx = 1; elementIdx <= work2.NumPathElements(1); ++elementIdx)
                        {
                            work2.SendPathPoint(1, elementIdx, ref X2, ref Y2, ref Z2, ref Typ2);
                            if (Typ2 == 11)
                            {
                                World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix2, fgMatrix2[0, 3], fgMatrix2[1, 3], fgMatrix2[2, 3]);
                                polyline2dfList3.AddPoint(new Point2d<float>(X2, Y2));
                            }
                            else
                            {
                                World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix2, fgMatrix2[0, 3], fgMatrix2[1, 3], fgMatrix2[2, 3]);
                                polyline2dfList2.AddPoint(new Point2d<float>(X2, Y2));
                            }
                        }
                    }
                    else
                    {
                        if (DeadArea.DeadAreas.TF_IsDeleted((short)(otherIdx - workCount)))
                        {
                            continue;
                        }
                        polyline2dfList1 = DeadArea.DeadAreas.WorkSpaceCurves[otherIdx - workCount - 1];
                    }
                    // points2 holds the type-11 points and points3 the rest of path 1.
                    List<Point2d<float>> points1 = polyline2dfList1.GetPoints();
                    List<Point2d<float>> points2 = polyline2dfList3.GetPoints();
                    List<Point2d<float>> points3 = polyline2dfList2.GetPoints();
                    bool[] sampleInside = new bool[4];
                    for (int sampleIdx = 0; sampleIdx < samplePoints.Length; ++sampleIdx)
                    {
                        int path3Crossings = 0;
                        int path1Crossings = 0;
                        int type11Crossings = 0;
                        // The path-3 outline counts only for dead areas, or for works whose
                        // MinCClampPointX parameter parses as a float.
                        if (work2 == null || float.TryParse(work2.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out _))
                        {
                            for (int segmentIdx = 0; segmentIdx < points1.Count; ++segmentIdx)
                            {
                                Point2d<float> segmentPointStart = points1[segmentIdx];
                                Point2d<float> segmentPointEnd = points1[(segmentIdx + 1) % points1.Count];
                                Nesting.FindIntersection(samplePoints[sampleIdx], rayEnd, segmentPointStart, segmentPointEnd,
                                    out bPtOnSeg, out bIntersect, out _);
                                if (bIntersect)
                                {
                                    ++path3Crossings;
                                }
                            }
                        }
                        for (int segmentIdx = 0; segmentIdx < points3.Count; ++segmentIdx)
                        {
                            Point2d<float> segmentPointStart = points3[segmentIdx];
                            Point2d<float> segmentPointEnd = points3[(segmentIdx + 1) % points3.Count];
                            Nesting.FindIntersection(samplePoints[sampleIdx], rayEnd, segmentPointStart, segmentPointEnd,
                                out bPtOnSeg, out bIntersect, out _);
                            if (bIntersect)
                            {
                                ++path1Crossings;
                            }
                        }
                        for (int segmentIdx = 0; segmentIdx < points2.Count; ++segmentIdx)
                        {
                            Point2d<float> segmentPointStart = points2[segmentIdx];
                            Point2d<float> segmentPointEnd = points2[(segmentIdx + 1) % points2.Count];
                            Nesting.FindIntersection(samplePoints[sampleIdx], rayEnd, segmentPointStart, segmentPointEnd,
                                out bPtOnSeg, out bIntersect, out _);
                            if (bIntersect)
                            {
                                ++type11Crossings;
                            }
                        }
                        // A sample is inside when it is inside the path-3 outline or the other
                        // path-1 outline, and outside the type-11 outline. Example: 3 path-3
                        // crossings and no others is inside, while 1 path-3 crossing with 1
                        // type-11 crossing is outside.
                        sampleInside[sampleIdx] = ((path3Crossings % 2 == 1 || path1Crossings % 2 == 1) && type11Crossings % 2 == 0);
                        // The decision is taken after the fourth sample; sampleInside is rebuilt
                        // for each other object.
                        if (sampleIdx == samplePoints.Length - 1)
                        {
                            bool allInside = true;
                            for (int checkIdx = 0; checkIdx < sampleInside.Length; ++checkIdx)
                            {
                                if (!sampleInside[checkIdx])
                                {
                                    allInside = false;
                                    break;
                                }
                            }
                            if (allInside)
                            {
                                // Markers are placed at the cell of the first point of this work's
                                // path 2.
                                work1.SendPathPoint(2, 1, ref X1, ref Y1, ref Z1, ref Typ1);
                                World3D.Instance.TransformPoint(ref X1, ref Y1, ref Z1, ref fgMatrix1, fgMatrix1[0, 3], fgMatrix1[1, 3], fgMatrix1[2, 3]);
                                SetColPoint((int)Math.Round(X1 / CGS), (int)Math.Round(Y1 / CGS), (short)(workIndex * -100), (byte)COLLISION_TYPE_WORK);
                                SetColPoint((int)Math.Round(X1 / CGS), (int)Math.Round(Y1 / CGS), (short)(workIndex * -100 - 1), (byte)COLLISION_TYPE_WORK);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each work, writes its path-1 points other than type 11 to A.txt and its path-2
        /// points to B.txt in the user data folder. For every other work it writes that work's path
        /// 2 to C.txt and counts crossings against the first work's path 1. When any exist, it
        /// collects the start points of the first work's path-2 segments that cross the other path
        /// 2. The files are overwritten on each pass.
        /// </summary>
        private void FindIntersection ()
        {
            short workCount = GlobalV.Mp.CountWorks();
            int objectCount = workCount + DeadArea.DeadAreas.GetDeadAreaCount();
            float[,] fgMatrix = null;
            for (short nr = 1; nr <= objectCount; ++nr)
            {
                Work workref = null;
                if (nr <= workCount)
                {
                    workref = GlobalV.Mp.SendWork(nr);
                    workref.SendTransMatrix(ref fgMatrix);
                }
                float X2 = 0.0f;
                float Y2 = 0.0f;
                float Z2 = 0.0f;
                byte Typ2 = 0;
                bool bPtOnSeg = false;
                bool bIntersect = false;
                Point2d<float> crossingPoint = null;
                List<Point2d<float>> intersectionPoints = new List<Point2d<float>>();
                int intersetionPointsNumber = 0;
                Polyline2df polyline2dfList = new Polyline2df();
                Polyline2df polyline2dfList2 = new Polyline2df();
                if (workref != null)
                {
                    for (int elementIdx = 1; elementIdx <= workref.NumPathElements(1); ++elementIdx)
                    {
                        workref.SendPathPoint(1, elementIdx, ref X2, ref Y2, ref Z2, ref Typ2);
                        World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix, fgMatrix[0, 3], fgMatrix[1, 3],
                            fgMatrix[2, 3]);
                        if (Typ2 != 11)
                        {
                            polyline2dfList.AddPoint(new Point2d<float>(X2, Y2));
                        }
                    }
                    for (int elementIdx = 1; elementIdx <= workref.NumPathElements(2); ++elementIdx)
                    {
                        workref.SendPathPoint(2, elementIdx, ref X2, ref Y2, ref Z2, ref Typ2);
                        World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix, fgMatrix[0, 3], fgMatrix[1, 3], fgMatrix[2, 3]);
                        polyline2dfList2.AddPoint(new Point2d<float>(X2, Y2));
                    }
                }
                var points1 = polyline2dfList.GetPoints();
                var points2 = polyline2dfList2.GetPoints();

                if (File.Exists(ApplicationInfo.UserDataPath + "\\A.txt")) { File.Delete(ApplicationInfo.UserDataPath + "\\A.txt"); }
                if (File.Exists(ApplicationInfo.UserDataPath + "\\B.txt")) { File.Delete(ApplicationInfo.UserDataPath + "\\B.txt"); }
                using (var fw = new StreamWriter(File.Open(ApplicationInfo.UserDataPath + "\\A.txt", FileMode.Create, FileAccess.Write)))
                {
                    for (var pointIdx = 0; pointIdx < points1.Count; ++pointIdx)
                    {
                        fw.WriteLine(points1[pointIdx].X + " " + points1[pointIdx].Y);
                    }
                }
                using (var fw = new StreamWriter(File.Open(ApplicationInfo.UserDataPath + "\\B.txt", FileMode.Create, FileAccess.Write)))
                {
                    for (var pointIdx = 0; pointIdx < points2.Count; ++pointIdx)
                    {
                        fw.WriteLine(points2[pointIdx].X + " " + points2[pointIdx].Y);
                    }
                }

                for (short nr2 = 1; nr2 <= objectCount; ++nr2)
                {
                    if (nr2 != nr)
                    {
                        float[,] fgMatrix2 = null;
                        // If dead areas exist, the first nr2 past the work count returns from the
                        // whole method, which also ends the outer loop.
                        if (nr2 > GlobalV.Mp.CountWorks()) { return; }
                        Work work2 = GlobalV.Mp.SendWork(nr2);
                        Polyline2df polyline2dfList3 = new Polyline2df();
                        work2.SendTransMatrix(ref fgMatrix2);
                        for (int elementIdx = 1; elementIdx <= work2.NumPathElements(2); ++elementIdx)
                        {
                            work2.SendPathPoint(2, elementIdx, ref X2, ref Y2, ref Z2, ref Typ2);
                            World3D.Instance.TransformPoint(ref X2, ref Y2, ref Z2, ref fgMatrix2, fgMatrix2[0, 3], fgMatrix2[1, 3], fgMatrix2[2, 3]);
                            polyline2dfList3.AddPoint(new Point2d<float>(X2, Y2));
                        }
                        intersetionPointsNumber = 0;
                        var points3 = polyline2dfList3.GetPoints();
                        if (File.Exists(ApplicationInfo.UserDataPath + "\\C.txt")) { File.Delete(ApplicationInfo.UserDataPath + "\\C.txt"); }
                        using (var fw = new StreamWriter(File.Open(ApplicationInfo.UserDataPath + "\\C.txt", FileMode.Create, FileAccess.Write)))
                        {
                            for (var pointIdx = 0; pointIdx < points3.Count; ++pointIdx)
                            {
                                fw.WriteLine(points3[pointIdx].X + " " + points3[pointIdx].Y);
                            }
                        }
                        for (var segmentIdx = 0; segmentIdx < points1.Count; ++segmentIdx)
                        {
                            var points_1A = points1[segmentIdx];
                            var points_1B = points1[(segmentIdx + 1) % points1.Count];
                            for (var otherSegmentIdx = 0; otherSegmentIdx < points3.Count; ++otherSegmentIdx)
                            {
                                var point4A = points3[otherSegmentIdx];
                                var point4B = points3[(otherSegmentIdx + 1) % points3.Count];
                                Nesting.FindIntersection(points_1A, points_1B, point4A, point4B, out bPtOnSeg, out bIntersect, out crossingPoint);
                                if (bIntersect)
                                {
                                    intersetionPointsNumber++;
                                }
                            }
                        }
                        // intersectionPoints is not cleared between nr2 passes, so each
                        // GenerateCollisionArea call gets the points gathered so far for this nr.
                        if (intersetionPointsNumber > 0)
                        {
                            for (var segmentIdx = 0; segmentIdx < points2.Count; ++segmentIdx)
                            {
                                var point3A = points2[segmentIdx];
                                var point3B = points2[(segmentIdx + 1) % points2.Count];
                                for (var otherSegmentIdx = 0; otherSegmentIdx < points3.Count; ++otherSegmentIdx)
                                {
                                    var point4A = points3[otherSegmentIdx];
                                    var point4B = points3[(otherSegmentIdx + 1) % points3.Count];
                                    Nesting.FindIntersection(point3A, point3B, point4A, point4B, out bPtOnSeg, out bIntersect, out crossingPoint);
                                    if (bIntersect) { intersectionPoints.Add(point3A); }
                                }
                            }
                        }
                        GenerateCollisionArea(intersectionPoints, workref);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a closed outline from pairs of intersection points. Each point p is paired with
        /// its nearest PE point e, giving the list p0, e0, p1, e1 and so on, which is read in
        /// groups of four. A group's outline runs along PS from p0 toward p1, then on a straight
        /// line from p1 to e1, along PE from e1 toward e0, and back on a straight line from e0 to
        /// p0. The group indexing needs an even number of intersection points.
        /// </summary>
        private void GenerateCollisionArea (List<Point2d<float>> intersectionPoints, Work W)
        {
            Polyline2df polyline2dfList = new Polyline2df();
            List<Point2d<float>> pairedPoints = new List<Point2d<float>>();
            for (int index = 0; index < intersectionPoints.Count; ++index)
            {
                pairedPoints.Add(intersectionPoints[index]);
                int onPath = StegUtils.FindOnPath(intersectionPoints[index].X, intersectionPoints[index].Y, ref W.WP.PE);
                pairedPoints.Add(new Point2d<float>(W.WP.PE[onPath].X, W.WP.PE[onPath].Y));
            }
            for (int index = 0; index < pairedPoints.Count; index += 4)
            {
                // The walk stops as soon as either the X or the Y of the current PS point equals
                // the target's, because the test joins the two inequalities with &&.
                for (int pathPointIdx = GetNextPathPoint(ref W.WP.PS, pairedPoints[index].X, pairedPoints[index].Y); (W.WP.PS[pathPointIdx].X != pairedPoints[index + 2].X && W.WP.PS[pathPointIdx].Y != pairedPoints[index + 2].Y);
                     pathPointIdx = GetNextPathPoint(ref W.WP.PS, W.WP.PS[pathPointIdx].X, W.WP.PS[pathPointIdx].Y))
                {
                    polyline2dfList.AddPoint(new Point2d<float>(W.WP.PS[pathPointIdx].X, W.WP.PS[pathPointIdx].Y));
                }
                var interpolatedPointsForSectionStartBorder = InterpolateLine(pairedPoints[index + 2], pairedPoints[index + 3], 0.05f);
                foreach (var point in interpolatedPointsForSectionStartBorder)
                {
                    polyline2dfList.AddPoint(point);
                }
                for (int pathPointIdx = GetNextPathPoint(ref W.WP.PE, pairedPoints[index + 3].X, pairedPoints[index + 3].Y); (W.WP.PE[pathPointIdx].X != pairedPoints[index + 1].X && W.WP.PE[pathPointIdx].Y != pairedPoints[index + 1].Y);
                     pathPointIdx = GetNextPathPoint(ref W.WP.PE, W.WP.PE[pathPointIdx].X, W.WP.PE[pathPointIdx].Y))
                {
                    polyline2dfList.AddPoint(new Point2d<float>(W.WP.PE[pathPointIdx].X, W.WP.PE[pathPointIdx].Y));
                }
                var interpolatedPointsForSectionEndBorder = InterpolateLine(pairedPoints[index + 1], pairedPoints[index], 0.05f);
                foreach (var point in interpolatedPointsForSectionEndBorder)
                {
                    polyline2dfList.AddPoint(point);
                }
            }
        }

        /// <summary>
        /// Lazily yields points from point3 toward point4 at step fractions of the line. t
        /// accumulates in float, so whether the point at t = 1 is yielded depends on rounding.
        /// </summary>
        public static IEnumerable<Point2d<float>> InterpolateLine(Point2d<float> point3, Point2d<float> point4, float step)
        {
            for (var t = 0f; t <= 1.0f; t += step)
            {
                var x = (1 - t) * point3.X + t * point4.X;
                var y = (1 - t) * point3.Y + t * point4.Y;
                yield return new Point2d<float>(x, y);
            }
        }


        /// <summary>
        /// Returns the index, from 1 upward, of the path point nearest (X, Y); a path holding only
        /// slot 0 gives 0. Distances are converted to int, rounding halves to even, so close
        /// candidates tie and the lower index wins. Example: distances 2.4 and 1.6 both become 2.
        /// </summary>
        private static int GetNextPathPoint (ref Work.PathPoint[] Path, float X, float Y)
        {
            int nearestIdx = 0;
            int nearestDist = 0;
            for (int index = 1; index < Path.Length; ++index)
            {
                int dist = Convert.ToInt32(STLprep_Sintersteg.CalcDist(Path[index].X, Path[index].Y, X, Y));
                if (index == 1 || dist < nearestDist)
                {
                    nearestIdx = index;
                    nearestDist = dist;
                }
            }
            return nearestIdx;
        }

        /// <summary>
        /// Appends (Wi, Typ) to cell (x, Y). Cells outside CG are ignored, and a Wi already in the
        /// cell is not added again, so the first Typ stays. Example: an empty cell of length 1 ends
        /// with slotIdx 1, is resized to length 2 and gets slot 1 filled.
        /// </summary>
        private void SetColPoint (int x, int Y, short Wi, byte Typ)
        {
            if (GlobalV.AutoCalc == 1)
            {
                return;
            }
            if (x < CG.GetLowerBound(0) || x > CG.GetUpperBound(0) || Y < CG.GetLowerBound(1) || Y > CG.GetUpperBound(1))
            {
                return;
            }
            short slotIdx = 1;
            while (slotIdx < CG[x, Y].C.Length)
            {
                if (CG[x, Y].C[slotIdx].Wi == Wi) { return; }
                ++slotIdx;
            }
            ColGrid cell = CG[x, Y];
            // Resize replaces the array, so the cell is stored back first. Writing through CG[x,
            // Y].C then reaches that stored array even though ColGrid is a struct.
            Array.Resize(ref cell.C, slotIdx + 1);
            CG[x, Y] = cell;
            CG[x, Y].C[slotIdx].Wi = Wi;
            CG[x, Y].C[slotIdx].Typ = Typ;
        }
    }
}
