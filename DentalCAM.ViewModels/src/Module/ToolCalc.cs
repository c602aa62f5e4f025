/*
 * Builds stencils of grid-cell offsets around a tool axis from the tool's parameters, then uses
 * them on a height grid to find the lowest Z the tool can take at a cell. GetToolArea3D fills a
 * ToolArea once, with CalcToolDZ giving the profile height at each offset. GetToolContactWork then
 * raises Z over the offset stencil, the protected shaft ring and the spindle limit. GetToolArea2D
 * and GetRing build flat disc, band or circle stencils. Each stencil keeps element 0 as a default
 * placeholder, and the loops here start at 1.
 */
using System;
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Mill;

namespace DentalCAM.ViewModels.Module
{
    public static class ToolCalc
    {
        /// <summary>
        /// One stencil cell: dX and dY are offsets in cells from the tool centre, and dZ is
        /// subtracted from the grid height there to give a candidate tool Z. RV, set only in
        /// RealTool, is a band from 1 to 3 of relative distance.
        /// </summary>
        public struct ToolAreaSet
        {
            public Int16 dX;
            public Int16 dY;
            public Single dZ;
            public byte RV;
        }

        public struct ToolArea
        {
            /// <summary>
            /// RealTool covers the tool radius and OffsetTool that radius widened by the contour
            /// offset. ProtectedSpace is a one-cell ring at the shaft radius whose dZ is LS.
            /// </summary>
            public ToolAreaSet[] RealTool;
            public ToolAreaSet[] OffsetTool;
            public ToolAreaSet[] ProtectedSpace;
            public Single LS;
        }

        /// <summary>
        /// Scans a square of cells, rounds each cell's distance to whole cells and sorts the cell
        /// by radius into the three stencils, which grow one element at a time.
        /// </summary>
        public static void GetToolArea3D(ref Tool Tool, Single ContourOffset, Single GridStep, ref ToolArea TA, Int16 SkipPoints = 1, Single RadiusZ = 0, Single DReduced = 0)
        {

            Single Radius;
            Int32 dx;
            Int32 dy;
            ToolAreaSet[] TATemp;
            Int32 DReducedRaster;

            Single Rckradius = 0;

            TA.RealTool = new ToolAreaSet[1];
            TA.OffsetTool = new ToolAreaSet[1];
            TA.ProtectedSpace = new ToolAreaSet[1]; //For measurement reasons

            //Normalization to gridstep
            var DK = (Int32)Math.Round(Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) / 2f / GridStep);
            // Radii in cells: D 2, GridStep 0.1 and ContourOffset 0.1 give DK = round(1 / 0.1) =
            // 10 and DKS_offset = round(10 + 1) = 11. Math.Round takes halves to even, so 10.5
            // would become 10.
            var DKS_offset = (Int32)Math.Round(DK + ContourOffset / GridStep);
            var DS = (Int32)Math.Round(Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.DShaft)) / 2f / GridStep);
            var DS_offset = (Int32)Math.Round(DS + ContourOffset / GridStep);
            // CalcToolDZ treats shape 0 as flat, 1 as spherical and 2 as flat with a corner
            // radius, and gives dZ 0 for any other value.
            var WZGtyp = Convert.ToInt16(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.Typ));
            if (RadiusZ == 0)
                Radius = Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) / 2f;
            else
                Radius = RadiusZ;
            if (WZGtyp == 2)
                Rckradius = Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.CornerRadius));

            //Collitionrange to protect space above
            TA.LS = Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.lS));
            if (SkipPoints < 1)
                SkipPoints = 1;

            //Get collition area including offset for extra optimisation areas in Z dir
            var ScanRange = Math.Max(Math.Max(DS_offset, DKS_offset), DK);
            // The upper limit is ScanRange + SkipPoints so that coarse steps still sample the
            // positive edge. ScanRange 11 with SkipPoints 3 visits -11, -8, …, 10, 13, and cells
            // beyond every radius fail all three tests below.
            for (dx = -ScanRange; dx <= ScanRange + SkipPoints; dx += SkipPoints)
                for (dy = -ScanRange; dy <= ScanRange + SkipPoints; dy += SkipPoints)
                {
                    var R = (Single)Math.Round(Math.Pow(Math.Pow((dx), 2) + Math.Pow((dy), 2), 0.5), 0);

                    if (R <= DK)
                    {
                        Array.Resize(ref TA.RealTool, TA.RealTool.GetLength(0) + 1);
                        TA.RealTool[TA.RealTool.GetUpperBound(0)].dX = (short)dx;
                        TA.RealTool[TA.RealTool.GetUpperBound(0)].dY = (short)dy;
                        TA.RealTool[TA.RealTool.GetUpperBound(0)].dZ = CalcToolDZ(ContourOffset, R * GridStep, Radius, WZGtyp, Rckradius);
                        //Relative Value for Velocity optimisation
                        var RV = R / DK;

                        // With DK 10, R 3 gives RV 1, R 5 gives 2 and R 8 gives 3. If DK is 0, the
                        // centre cell gives 0/0 = NaN, which fails both tests and lands in band 3.
                        if (RV <= 1 / 3f)
                            TA.RealTool[TA.RealTool.GetUpperBound(0)].RV = 1;
                        else if (RV <= 2 / 3f)
                            TA.RealTool[TA.RealTool.GetUpperBound(0)].RV = 2;
                        else
                            TA.RealTool[TA.RealTool.GetUpperBound(0)].RV = 3;
                    }

                    if (R <= DKS_offset)
                    {
                        Array.Resize(ref TA.OffsetTool, TA.OffsetTool.GetLength(0) + 1);
                        TA.OffsetTool[TA.OffsetTool.GetUpperBound(0)].dX = (short)dx;
                        TA.OffsetTool[TA.OffsetTool.GetUpperBound(0)].dY = (short)dy;
                        TA.OffsetTool[TA.OffsetTool.GetUpperBound(0)].dZ = CalcToolDZ(ContourOffset, R * GridStep, Radius, WZGtyp, Rckradius);
                    }

                    // Only a shaft wider than the cutting part gets this ring. It takes cells
                    // whose rounded distance is DS or DS + 1, with LS as dZ instead of a profile
                    // height.
                    if (DK < DS && R >= DS && R <= DS + 1)
                    {
                        Array.Resize(ref TA.ProtectedSpace, TA.ProtectedSpace.GetLength(0) + 1);
                        TA.ProtectedSpace[TA.ProtectedSpace.GetUpperBound(0)].dX = (short)dx;
                        TA.ProtectedSpace[TA.ProtectedSpace.GetUpperBound(0)].dY = (short)dy;
                        TA.ProtectedSpace[TA.ProtectedSpace.GetUpperBound(0)].dZ = TA.LS;
                    }

                }

            // Trims RealTool to a smaller diameter using the unrounded distance. DReduced 1 with
            // GridStep 0.1 gives 5 cells, so (3, 4) at 5.0 stays and (4, 4) at 5.66 goes.
            // OffsetTool and ProtectedSpace are not changed.
            if (DReduced > 0)
            {
                DReducedRaster = (int)Math.Round(DReduced / 2 / GridStep);

                TATemp = new ToolAreaSet[1]; //new ToolArea
                for (var x = 1; x <= TA.RealTool.GetUpperBound(0); x++)
                    if (Math.Pow(Math.Pow(TA.RealTool[x].dX, 2) + Math.Pow(TA.RealTool[x].dY, 2), 0.5) <= DReducedRaster)
                    {
                        //generate new toolarea
                        Array.Resize(ref TATemp, TATemp.GetLength(0) + 1);
                        TATemp[TATemp.GetUpperBound(0)] = TA.RealTool[x];
                    }
                TA.RealTool = new ToolAreaSet[TATemp.GetLength(0)]; //new ToolArea
                for (var x = 1; x < TATemp.GetLength(0); x++)
                    TA.RealTool[x] = TATemp[x];

            }
        }        


        /// <summary>
        /// Returns the height of the tool surface above its tip at radial distance R, for radius
        /// Rwzg grown by ContourOffset. A flat tool, or the flat part of a corner tool, gives
        /// -ContourOffset.
        /// </summary>
        public static Single CalcToolDZ(Single ContourOffset, Single R, Single Rwzg, Int16 WZGtype, Single CornerRadius = 0)
        {
            //WZGtype: 0 Torus, 1 Ball, 2 Corner
            double S1;
            Single _Result = 0;

            switch (WZGtype)
            {
                case 0:
                    _Result = -1 * ContourOffset;
                    break;
                case 1:
                    // S1 is the vertical distance from the sphere centre to the offset surface at
                    // R, and Alpha is the angle from the axis. Rwzg 1, offset 0, R 0.6 give S1 0.8
                    // and a result of 0.2. R 0 with offset 0.1 gives -0.1. From R = Rwzg + offset
                    // on, S1 is 0 and the result is Rwzg + offset.
                    S1 = Math.Pow(Rwzg + ContourOffset, 2) - Math.Pow(R, 2);
                    if (S1 >= 0)
                        S1 = Math.Pow(S1, 0.5);
                    else
                        S1 = 0;
                    if (S1 > 0)
                    {
                        var Alpha = (Single)Math.Atan(R / S1);
                        _Result = (Single)(Rwzg + ContourOffset - S1 - ContourOffset * Math.Cos(Alpha));
                    }
                    else
                        _Result = (Single)(Rwzg + ContourOffset - S1);
                    break;
                case 2:
                    // Outside the flat bottom, R is shifted to the corner's own centre and the
                    // sphere formula runs with CornerRadius. Rwzg 1, CornerRadius 0.5 and R 0.8
                    // give R 0.3, S1 0.4 and a result of 0.1.
                    if (R > Rwzg - CornerRadius)
                    {
                        R = R - (Rwzg - CornerRadius);
                        S1 = Math.Pow(CornerRadius + ContourOffset, 2) - Math.Pow(R, 2);
                        if (S1 >= 0)
                            S1 = Math.Pow(S1, 0.5);
                        else
                            S1 = 0;
                        if (S1 > 0)
                        {
                            var Alpha = (Single)Math.Atan(R / S1);
                            _Result = (Single)(CornerRadius + ContourOffset - S1 - ContourOffset * Math.Cos(Alpha));
                        }
                        else
                            _Result = (Single)(CornerRadius + ContourOffset - S1);
                    }
                    else
                        _Result = -1 * ContourOffset;
                    break;
            }

            return _Result;
        }

        /// <summary>
        /// Raises Z so it is never more than 23 below ZSurface: ZSurface 10 and Z -20 give Z -13.
        /// </summary>
        public static void CheckSpindleCollision(Single ZSurface, ref Single Z)
        {

            if ((ZSurface - Z) > 23)
                Z = ZSurface - 23;

        }

        /// <summary>
        /// Each OffsetTool cell that lies in the grid and has a value on Side yields its grid Z
        /// minus dZ, and Z becomes the highest of these: the lowest tool height clearing every
        /// covered cell. The first hit replaces the caller's Z outright; later hits only raise it.
        /// The method returns 1 if any stencil, ring or material cell set Z. An exception is
        /// traced, and the Z reached so far is kept.
        /// </summary>
        public static byte GetToolContactWork(ref OffsetArray<Mill.GridValue> GD, Int32 X, Int32 Y, byte Side, ref ToolArea TA, ref Single Z, Single ZSurface, byte CheckMatKollision = 0)
        {
            byte _Result = 0;

            try
            {
                _Result = 0;

                for (var i = 1; i < TA.OffsetTool.GetLength(0); i++)
                    if (InRange(ref GD, X + TA.OffsetTool[i].dX, Y + TA.OffsetTool[i].dY) == 1)
                        if (GD[X + TA.OffsetTool[i].dX, Y + TA.OffsetTool[i].dY].Side[Side].HasValue == 1)
                        {
                            Single help = GD[X + TA.OffsetTool[i].dX, Y + TA.OffsetTool[i].dY].Side[Side].Z - TA.OffsetTool[i].dZ;
                            if ((help > Z) || (_Result == 0))
                                Z = help;

                            _Result = 1;
                        }

                if (_Result == 0)
                    Z = GD[X, Y].Side[Side].Z;

                //Protect Tool TA.LS above Surface
                if (Z + TA.LS < ZSurface)
                {
                    // This ring check runs only while Z + LS lies below ZSurface. Each in-range
                    // ring cell gives its Z minus LS, counts without a HasValue test and sets the
                    // flag only when it raises Z. CheckMatKollision 1 repeats the check against
                    // Z_Mat.
                    for (var i = 1; i < TA.ProtectedSpace.Length; i++)
                        if (InRange(ref GD, X + TA.ProtectedSpace[i].dX, Y + TA.ProtectedSpace[i].dY) == 1)
                        {
                            var help = GD[X + TA.ProtectedSpace[i].dX, Y + TA.ProtectedSpace[i].dY].Side[Side].Z - TA.ProtectedSpace[i].dZ;

                            if (help > Z)
                            {
                                Z = help;
                                _Result = 1;
                            }
                        }

                    if (CheckMatKollision == 1)
                        for (var i = 1; i < TA.ProtectedSpace.Length; i++)
                            if (InRange(ref GD, X + TA.ProtectedSpace[i].dX, Y + TA.ProtectedSpace[i].dY) == 1)
                            {
                                var help = GD[X + TA.ProtectedSpace[i].dX, Y + TA.ProtectedSpace[i].dY].Side[Side].Z_Mat - TA.ProtectedSpace[i].dZ;
                                if (help > Z)
                                {
                                    Z = help;
                                    _Result = 1;
                                }
                            }
                }

                CheckSpindleCollision(ZSurface, ref Z);
            }
            catch (Exception E)
            {
                ExceptionHandler.TraceException(E);
            }

            return _Result;
        }

        /// <summary>
        /// Runs the protected-ring pass alone: the first ring cell with a value replaces Z, and
        /// later cells only raise it. No InRange test is made, so callers keep the ring inside GD.
        /// </summary>
        public static byte GetToolSchutzraumKontaktWork(ref OffsetArray<Mill.GridValue> GD, Int32 X, Int32 Y, byte Side, ref ToolArea TA, ref Single Z)
        {
            byte _Result = 0;

            for (var i = 1; i < TA.ProtectedSpace.Length; i++)
                if (GD[X + TA.ProtectedSpace[i].dX, Y + TA.ProtectedSpace[i].dY].Side[Side].HasValue == 1)
                {
                    Single help = GD[X + TA.ProtectedSpace[i].dX, Y + TA.ProtectedSpace[i].dY].Side[Side].Z - TA.ProtectedSpace[i].dZ;
                    if ((help > Z) || (_Result == 0))
                    {
                        Z = help;
                        _Result = 1;
                    }
                }
            return _Result;
        }

        /// <summary>
        /// NG is the radius in cells; Trad 0.5 with GridStep 0.1 gives 5. FillArea 1 keeps every
        /// cell up to NG, forming a disc. Other values keep only rounded distances NG - 1 and NG, a
        /// band two cells wide. dZ and RV stay 0.
        /// </summary>
        public static void GetToolArea2D(Single Trad, Single GridStep, byte FillArea, ref ToolAreaSet[] ToolArea)
        {
            //Makes a toolarea from the offset contour
            //Works only on offset contours befor the calculation - no matrix-rings allowed because endless loop cannot be avoided

            Int16 NG = (Int16)Math.Round((Trad / GridStep));

            ToolArea = new ToolAreaSet[1];
            //Find all pixel within radius
            for (var dx = -NG; dx <= NG; dx++)
                for (var dy = -NG; dy <= NG; dy++)
                {
                    var R = (Single)Math.Round(Math.Pow(Math.Pow((dx), 2) + Math.Pow((dy), 2), 0.5), 0);
                    //All spots for fillarea set for outell - only border for contour
                    if (((R <= NG) && (FillArea == 1)) || ((R >= NG - 1) && (R <= NG)))
                    {
                        Array.Resize(ref ToolArea, ToolArea.Length + 1);
                        ToolArea[ToolArea.GetUpperBound(0)].dX = (Int16)dx;
                        ToolArea[ToolArea.GetUpperBound(0)].dY = (Int16)dy;
                    }
                }
        }

        /// <summary>
        /// Spreads SR points over a circle of NG cells. Because tr advances after each assignment,
        /// point 1 sits at angle 0, (0, NG), and point x at 2·Calc.Pi()·(x − 1)/SR. Rounding can
        /// map neighbouring points to the same cell, and SR 0 leaves only slot 0.
        /// </summary>
        public static void GetRing(Single Trad, Single GridStep, ref ToolAreaSet[] ToolArea)
        {
            Int16 SR;

            //No fillarea available - only contour generation possible
            SR = (short)Math.Round((Single)(Trad * 2f * Calc.Pi()) / GridStep); //Number of calculated points
            Single tr = 0;
            var NG = (short)Math.Round(Trad / GridStep);

            ToolArea = new ToolAreaSet[SR + 1];

            for (short x = 1; x <= SR; x++)
            {
                ToolArea[x].dX = (Int16)Math.Round(NG * Math.Sin(tr));
                ToolArea[x].dY = (Int16)Math.Round(NG * Math.Cos(tr));
                tr = Convert.ToSingle(2 * Calc.Pi() * x / SR);
            }
        }

        /// <summary>
        /// Returns 1 when (X, Y) lies within the inclusive bounds and 0 otherwise, including after
        /// a traced exception. All four bounds at 0, their default, make it read GD's own bounds,
        /// so bounds that really are all zero cannot be passed in.
        /// </summary>
        public static byte InRange(ref OffsetArray<Mill.GridValue> GD, Int32 X, Int32 Y, Int32 GD0LowerBound = 0, Int32 GD0UpperBound = 0, Int32 GD1LowerBound = 0, Int32 GD1UpperBound = 0)
        {
            byte _Result = 0;
            try
            {
                if ((GD0LowerBound == 0) && (GD0UpperBound == 0) && (GD1LowerBound == 0) && (GD1UpperBound == 0))
                {
                    GD0LowerBound = GD.GetLowerBound(0);
                    GD0UpperBound = GD.GetUpperBound(0);
                    GD1LowerBound = GD.GetLowerBound(1);
                    GD1UpperBound = GD.GetUpperBound(1);
                }
                if ((X >= GD0LowerBound) && (X <= GD0UpperBound) && (Y >= GD1LowerBound) && (Y <= GD1UpperBound))
                {
                    _Result = 1;
                }
            }
            catch (Exception E)
            {
                ExceptionHandler.TraceException(E);
            }
            return _Result;
        }
    }
}
