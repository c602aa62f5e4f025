/*
 * Moves triangle facets (tdFe, each with three points, a normal and a Color) in space, and
 * projects points onto a byte grid. TransformBar and TiltSTL_BLO rotate facets from index 1 upward
 * using matrices from Ax4 or Calc. TransformDfE_mw provides the plain translation that TiltSTL_BLO
 * uses to recentre a mesh. TiltSTL_BLO works on STL files: it reads FNS, writes the tilted mesh to
 * FND and, when asked, writes a centred copy back over FNS. SetProjektionspunkt marks the tool
 * footprint in WV where a ray meets a given Z level.
 */
using DentalCAM.Utils;
using System;
using System.Reflection;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
    public static class MW_Math
    {
        /// <summary>
        /// Fills a new BarK with each Bar facet rotated and then shifted by (VX, VY, VZ); element 0
        /// is left at its default. Each point's X/Z pair is rotated with RMXY first. The rotated X
        /// and the original Y are then rotated with RMXZ, so these two steps must run in this
        /// order. Only the points and Color of BarK are set.
        /// </summary>
        public static void TransformBar(ref float[,] RMXY, ref float[,] RMXZ, float VX, float VY, float VZ, ref tdFe[] Bar, ref tdFe[] BarK)
        {
            BarK = new tdFe[Bar.Length];
            for (int i = 1; i < Bar.Length; i++)
            {
                Ax4.RotationAsSingleValue(ref RMXY, Bar[i].Point1X, Bar[i].Point1Z, ref BarK[i].Point1X, ref BarK[i].Point1Z);
                Ax4.RotationAsSingleValue(ref RMXY, Bar[i].Point2X, Bar[i].Point2Z, ref BarK[i].Point2X, ref BarK[i].Point2Z);
                Ax4.RotationAsSingleValue(ref RMXY, Bar[i].Point3X, Bar[i].Point3Z, ref BarK[i].Point3X, ref BarK[i].Point3Z);
                Ax4.RotationAsSingleValue(ref RMXZ, BarK[i].Point1X, Bar[i].Point1Y, ref BarK[i].Point1X, ref BarK[i].Point1Y);
                Ax4.RotationAsSingleValue(ref RMXZ, BarK[i].Point2X, Bar[i].Point2Y, ref BarK[i].Point2X, ref BarK[i].Point2Y);
                Ax4.RotationAsSingleValue(ref RMXZ, BarK[i].Point3X, Bar[i].Point3Y, ref BarK[i].Point3X, ref BarK[i].Point3Y);
                BarK[i].Point1X = BarK[i].Point1X + VX;
                BarK[i].Point2X = BarK[i].Point2X + VX;
                BarK[i].Point3X = BarK[i].Point3X + VX;
                BarK[i].Point1Y = BarK[i].Point1Y + VY;
                BarK[i].Point2Y = BarK[i].Point2Y + VY;
                BarK[i].Point3Y = BarK[i].Point3Y + VY;
                BarK[i].Point1Z = BarK[i].Point1Z + VZ;
                BarK[i].Point2Z = BarK[i].Point2Z + VZ;
                BarK[i].Point3Z = BarK[i].Point3Z + VZ;
                BarK[i].Color = Bar[i].Color;
            }
        }

        /// <summary>
        /// FND is deleted and then rewritten with the tilted facets. With ReCenter 1, the vZ
        /// outputs receive the negated midpoint of the tilted bounding box, and FNS is rewritten
        /// shifted by them. With any other ReCenter value, the vZ arguments are left unchanged and
        /// FNS is not touched.
        /// </summary>
        public static void TiltSTL_BLO(string FNS, string FND, float a, float b, byte ReCenter, ref float vZX, ref float vZY, ref float vZZ)
        {

            float[,] RM = null;
            float[,] RY = null;
            tdFe[] Bar = null;
            tdFe IstEcke;
            IstEcke = new tdFe();
            var MinX = 0f;
            var MaxX = 0f;
            var MinY = 0f;
            var MaxY = 0f;
            var MinZ = 0f;
            var MaxZ = 0f;


            Calc.GetRotationMatrix(a, ref RM);
            Calc.GetRotationMatrix(b, ref RY);
            Transfer.KillFile(FND);
            MW_DataGen.ReadSTL(FNS, out Bar, out MeldeRix.ColoredMeshf mesh, false);
            for (int i = 1; i < Bar.Length; i++)
            {
                Calc.TiltDfE(ref RM, ref RY, ref Bar[i], ref IstEcke);
                // The normals come from the source facet, not from the tilted one.
                IstEcke.NormalX = Bar[i].NormalX;
                IstEcke.NormalY = Bar[i].NormalY;
                IstEcke.NormalZ = Bar[i].NormalZ;
                IstEcke.Color = Bar[i].Color;
                // The box uses only each facet's first point, and its Z limits skip facets
                // coloured SInBar. The first facet seeds all six limits regardless of its colour.
                if (ReCenter == 1)
                {
                    if (i == 1)
                    {
                        MinX = IstEcke.Point1X;
                        MaxX = IstEcke.Point1X;
                        MinY = IstEcke.Point1Y;
                        MaxY = IstEcke.Point1Y;
                        MinZ = IstEcke.Point1Z;
                        MaxZ = IstEcke.Point1Z;
                    }
                    else
                    {
                        if (MinX > IstEcke.Point1X)
                            MinX = IstEcke.Point1X;
                        if (MinY > IstEcke.Point1Y)
                            MinY = IstEcke.Point1Y;
                        if (Bar[i].Color != ParameterAddresses.DfEcode.SInBar && MinZ > IstEcke.Point1Z)
                            MinZ = IstEcke.Point1Z;
                        if (MaxX < IstEcke.Point1X)
                            MaxX = IstEcke.Point1X;
                        if (MaxY < IstEcke.Point1Y)
                            MaxY = IstEcke.Point1Y;
                        if (Bar[i].Color != ParameterAddresses.DfEcode.SInBar && MaxZ < IstEcke.Point1Z)
                            MaxZ = IstEcke.Point1Z;
                    }
                }
                // The tilted facet replaces the source, so FND receives the tilted mesh.
                Bar[i] = IstEcke;
            }

            // Written once, after every facet has been tilted.
            MW_DataGen.WriteSTL(FND, tdFeUtils.ToMesh(Bar, false));

            if (ReCenter == 1)
            {
                // Each offset is the negated midpoint of its axis. For example, MinX 2 and MaxX 10
                // give vZX -6, which moves the box centre to X = 0.
                vZX = (MinX + MaxX) / -2f;
                vZY = (MinY + MaxY) / -2f;
                vZZ = (MinZ + MaxZ) / -2f;

                // FNS is rebuilt from FND, so afterwards FNS holds the tilted, centred mesh and
                // FND holds the tilted, uncentred one.
                Transfer.KillFile(FNS);
                MW_DataGen.ReadSTL(FND, out Bar, out MeldeRix.ColoredMeshf mesh2, false);

                for (int Punkt = 1; Punkt < Bar.Length; Punkt++)
                {
                    TransformDfE_mw(ref Bar[Punkt], vZX, vZY, vZZ);
                }

                MW_DataGen.WriteSTL(FNS, tdFeUtils.ToMesh(Bar, false));
            }
        }

        /// <summary>
        /// Shifts all three points of one facet by (VX, VY, VZ). The normal is left as it is, since
        /// a shift does not change a facet's direction.
        /// </summary>
        public static void TransformDfE_mw(ref tdFe DfE, float VX, float VY, float VZ)
        {
            float Vector = VX;
            DfE.Point1X = DfE.Point1X + Vector;
            DfE.Point2X = DfE.Point2X + Vector;
            DfE.Point3X = DfE.Point3X + Vector;
            Vector = VY;
            DfE.Point1Y = DfE.Point1Y + Vector;
            DfE.Point2Y = DfE.Point2Y + Vector;
            DfE.Point3Y = DfE.Point3Y + Vector;
            Vector = VZ;
            DfE.Point1Z = DfE.Point1Z + Vector;
            DfE.Point2Z = DfE.Point2Z + Vector;
            DfE.Point3Z = DfE.Point3Z + Vector;
        }



        /// <summary>
        /// Follows direction V from (Px, Py, Pz) to the level Z = Ze, then sets WV to 1 at every
        /// tool-area offset around the rounded hit point. Example: P (10, 4, 0), V (1, 0, 2) and Ze
        /// 5 give Factor 2.5, Xp = Math.Round(12.5) = 12 under its default round-half-to-even rule,
        /// and Yp = 4.
        /// </summary>
        public static void SetProjektionspunkt(int Px, int Py, int Pz, ref P3D V, int Ze, ref OffsetArray<byte> WV)
        {
            ToolCalc.ToolAreaSet[] aTool = null;

            try
            {
                ToolCalc.GetToolArea2D(0.5f, MW_DataGen.GetMW_GS(), 1, ref aTool);
                double Factor = (Ze - Pz) / V.Z;
                var Xp = (int)Math.Round(Px + Factor * V.X);
                var Yp = (int)Math.Round(Py + Factor * V.Y);
                for (var i = 1; i < aTool.Length; i++)
                    WV[(long)(Xp + aTool[i].dX), (long)(Yp + aTool[i].dY)] = (byte)1;
            }
            catch (Exception ex)
            {
                // Any exception raised while projecting or marking is traced and not rethrown, so
                // cells set before it stay set.
                ExceptionHandler.TraceException(ex);
            }
        }
    }
}
