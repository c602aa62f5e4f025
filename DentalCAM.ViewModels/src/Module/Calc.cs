using System;

using MeldeRix;

namespace DentalCAM.ViewModels.Module
{
    public static class Calc
    {
        /// <summary>
        /// Returns the arcsine of X in radians, computed as atan(X / sqrt(1 - X²)). The result lies
        /// between -Pi/2 and Pi/2. Example: X = 0.5 gives atan(0.5 / 0.866), which is about 0.5236
        /// (30°).
        /// </summary>
        public static float ArcSin(float X)
        {
            //Hier wird der Arcussinuswert von X zurück gegeben.
            //Wertebereich: -Pi/2 <= Y <= Pi/2
            float ArcSin = (float)Math.Atan(X / Math.Sqrt(-X * X + 1.0f));
            return ArcSin;
        }

        #region Rotation
        /// <summary>
        /// Drehung der Z-Achse um x, und der Y-Achse um z
        /// //Hier wird der Punkt P um die Achsen (als Ax4.P aufgerufen) Neigung-Y und Rotation-Z gedreht.
        /// //Der gedrehte Punkt wird in "RotatedP" geliefert.
        /// </summary>
        public static void RotatePointInSpace(ref float[,] DMB, ref float[,] DMA, ref Ax4.PointInSpace P, ref Ax4.PointInSpace RotatedP)
        {
            //Dreht den Punkt um die Z-Achse
            Ax4.Rotation(ref DMB, P.X, P.Y, ref RotatedP.X, ref RotatedP.Y);
            // Jetzt um die Y-Achse
            Ax4.Rotation(ref DMA, RotatedP.Y, P.Z, ref RotatedP.Y, ref RotatedP.Z);
        }

        /// <summary>
        /// Drehung um der Y-Achse um x, und der Z-Achse um z
        /// </summary>
        public static void TiltPointInSpace(ref float[,] DMB, ref float[,] DMA, in Ax4.PointInSpace P, ref Ax4.PointInSpace RotatedP)
        {
            //Hier wird der Punkt um die Achsen (als Ax4.P aufgerufen) Neigung-Y und Rotation-Z gedreht.
            //Der gedrehte Punkt wird in "RotatedP" geliefert.
            //Dreht den Punkt um die Z-Achse
            Ax4.Rotation(ref DMB, P.X, P.Z, ref RotatedP.X, ref RotatedP.Z);
            // Y is copied before the second rotation, which reads RotatedP.Y as its input.
            RotatedP.Y = P.Y;
            // Jetzt um die Y-Achse
            Ax4.Rotation(ref DMA, RotatedP.Y, RotatedP.Z, ref RotatedP.Y, ref RotatedP.Z);
        }

        /// <summary>
        /// Dreieckspunkte drehen. DMA und DMB sind die Drehmatritzen.
        /// </summary>
        public static void TiltDfE(ref float[,] DMA, ref float[,] DMB, ref tdFe DfE, ref tdFe RotatedDFE)
        {
            // For each vertex the DMA step takes the Z already produced by the DMB step. This is
            // the reverse order of TiltDfERev, so the two methods are not interchangeable. The
            // normal is left untouched.
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point1X, DfE.Point1Z, ref RotatedDFE.Point1X, ref RotatedDFE.Point1Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point1Y, RotatedDFE.Point1Z, ref RotatedDFE.Point1Y, ref RotatedDFE.Point1Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point2X, DfE.Point2Z, ref RotatedDFE.Point2X, ref RotatedDFE.Point2Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point2Y, RotatedDFE.Point2Z, ref RotatedDFE.Point2Y, ref RotatedDFE.Point2Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point3X, DfE.Point3Z, ref RotatedDFE.Point3X, ref RotatedDFE.Point3Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point3Y, RotatedDFE.Point3Z, ref RotatedDFE.Point3Y, ref RotatedDFE.Point3Z);
        }

        /// <summary>
        /// calculate the centroid of a mesh.
        /// </summary>
        /// <param name="mesh">mesh</param>
        /// <returns>centroid location as Vectorf</returns>
        public static Vectorf ComputeCentroid(tdFe[] mesh)
        {
            // Averages all vertices, counting each triangle corner separately, so a vertex shared
            // by several triangles is weighted once per triangle.
            float sumX = 0.0f;
            float sumY = 0.0f;
            float sumZ = 0.0f;
            int count = 0;

            // The loop starts at index 1, so mesh[0] never contributes to the sums or the count.
            for (int i = 1; i < mesh.Length; i++)
            {
                var triangle = mesh[i];
                sumX += triangle.Point1X + triangle.Point2X + triangle.Point3X;
                sumY += triangle.Point1Y + triangle.Point2Y + triangle.Point3Y;
                sumZ += triangle.Point1Z + triangle.Point2Z + triangle.Point3Z;
                count += 3;
            }

            // A mesh with fewer than two elements yields the origin instead of dividing by zero.
            if (count == 0)
                return new Vectorf(0, 0, 0);

            return new Vectorf(sumX / count, sumY / count, sumZ / count);
        }

        /// <summary>
        /// Dreieckspunkte in umgekehrter Reihenfolge drehen. DMA und DMB sind die Drehmatritzen.
        /// </summary>
        public static void TiltDfERev(ref float[,] DMA, ref float[,] DMB, ref tdFe DfE, ref tdFe RotatedDFE)
        {
            // Applies DMA in the Y/Z plane first and then DMB in the X/Z plane, feeding it the Z
            // from the first step. This is the opposite order to TiltDfE.
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point1Y, DfE.Point1Z, ref RotatedDFE.Point1Y, ref RotatedDFE.Point1Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point1X, RotatedDFE.Point1Z, ref RotatedDFE.Point1X, ref RotatedDFE.Point1Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point2Y, DfE.Point2Z, ref RotatedDFE.Point2Y, ref RotatedDFE.Point2Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point2X, RotatedDFE.Point2Z, ref RotatedDFE.Point2X, ref RotatedDFE.Point2Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point3Y, DfE.Point3Z, ref RotatedDFE.Point3Y, ref RotatedDFE.Point3Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point3X, RotatedDFE.Point3Z, ref RotatedDFE.Point3X, ref RotatedDFE.Point3Z);
        }

        /// <summary>
        /// Builds a matrix that turns the direction of from onto the direction of to. Both vectors
        /// are normalized in place first, so their lengths do not matter.
        /// </summary>
        public static TransformationMatrixManaged CreateRotationMatrixBetweenVectors(Vectorf from, Vectorf to)
        {
            from.Normalize();
            to.Normalize();

            // After normalizing, the dot product is the cosine of the angle between the vectors.
            // Example: perpendicular vectors give 0, which leads to an angle of Pi/2.
            float dot = (float)(from * to);

            // Wenn die Vektoren identisch sind, ist keine Rotation nötig
            if (Math.Abs(dot - 1.0f) < 1e-6f)
                return new TransformationMatrixManaged(true); // Einheitsmatrix

            // Wenn die Vektoren entgegengesetzt sind, ist eine 180°-Drehung nötig
            if (Math.Abs(dot - (-1.0f)) < 1e-6f)
            {
                // Finde eine orthogonale Achse zur Rotation
                Vectorf orthogonal = Vectorf.CrossProduct(from, Vectorf.UnitX);
                // If from is parallel to X, the cross product with UnitX is nearly zero. UnitY is
                // used instead, so a valid axis for the 180° turn always exists.
                if (orthogonal.Length < 1e-6f)
                    orthogonal = Vectorf.CrossProduct(from, Vectorf.UnitY);

                orthogonal.Normalize();
                return TransformationMatrixManaged.Create3dRotation(orthogonal, (float)Math.PI, AngleUnit.Radiant);
            }

            // Berechne die Kreuzprodukt-Achse und den Winkel
            Vectorf axis = Vectorf.CrossProduct(from, to);
            // The parallel and opposite cases return earlier, so the cross product axis here has a
            // nonzero length and can be normalized.
            float angle = (float)Math.Acos(dot);

            // Erstelle die Drehmatrix
            return TransformationMatrixManaged.Create3dRotation(axis.Normalized(), angle, AngleUnit.Radiant);
        }
        #endregion

        /// <summary>
        /// Drehung um die Z-Achse
        /// </summary>
        public static void RotateDfE(ref tdFe DfE, ref float[,] RotatedMatrix)
        {
            //Position drehen
            RotatePoint(ref RotatedMatrix, ref DfE.Point1X, ref DfE.Point1Y);
            RotatePoint(ref RotatedMatrix, ref DfE.Point2X, ref DfE.Point2Y);
            RotatePoint(ref RotatedMatrix, ref DfE.Point3X, ref DfE.Point3Y);
            //Normalrichtung auch drehen
            RotatePoint(ref RotatedMatrix, ref DfE.NormalX, ref DfE.NormalY);
        }

        /// <summary>
        /// Hier wird auf der Basis des Drehwinkels in Radiant eine Drehmatrix berechnet.
        /// "RM" wird für die Rotation des Dreiecks benötigt.
        /// </summary>
        /// <param name="a">Winkel in Radiant (im Uhrzeigersinn)</param>
        public static void GetRotationMatrix(float a, ref float[,] RM)
        {
            // Only indices 1 and 2 are filled; row and column 0 stay zero. RotatePoint reads
            // exactly these four cells. Example: a = Pi/2 gives RM[1,1] = 0, RM[2,1] = -1, RM[1,2]
            // = 1 and RM[2,2] = 0.
            RM = new float[3, 3];
            RM[1, 1] = (float)Math.Cos(a);
            RM[2, 1] = (float)Math.Sin(a) * -1.0f;//mit -1.0f ergibt Drehung um die Z-Achse im UZS
            RM[1, 2] = (float)Math.Sin(a);
            RM[2, 2] = (float)Math.Cos(a);
        }

        /// <summary>
        /// Shifts X and Z by the offsets, but mirrors Y before shifting it. Example: Y = 2 with VY
        /// = 10 becomes 8.
        /// </summary>
        public static void TransDfE(ref tdFe DfE, double VX, double VY, float VZ = 0f)
        {
            //Dreiecke transformieren
            DfE.Point1X += (float)VX;
            DfE.Point2X += (float)VX;
            DfE.Point3X += (float)VX;
            DfE.Point1Y = (float)(-1f * DfE.Point1Y + VY);
            DfE.Point2Y = (float)(-1f * DfE.Point2Y + VY);
            DfE.Point3Y = (float)(-1f * DfE.Point3Y + VY);
            DfE.Point1Z += VZ;
            DfE.Point2Z += VZ;
            DfE.Point3Z += VZ;
        }

        /// <summary>
        /// Hier wird mit menschlichem Wissen die Rotationsmatrix in einer Ebene angewendet.
        /// </summary>
        public static void RotatePoint(ref float[,] RotatedMatrix, ref float X, ref float Y)
        {
            // The old X is kept because the new Y still needs it after X has been overwritten.
            float dummy = X;
            // New X = X·cos(a) − Y·sin(a) and new Y = X·sin(a) + Y·cos(a), using the cells
            // GetRotationMatrix fills. Example: with a = Pi/2, the point (1, 0) becomes (0, 1).
            X = (float)(X * RotatedMatrix[1, 1] + Y * RotatedMatrix[2, 1]);
            Y = (float)(dummy * RotatedMatrix[1, 2] + Y * RotatedMatrix[2, 2]);
        }

        /// <summary>
        ///  Gibt die Kreiszahl Pi mit 14 Nachkommastellen zurück.
        /// </summary>
        /// <returns>Pi - Double</returns>
        public static double Pi()
        {
            return 3.14159265358979;
        }

        /// <summary>
        /// Liefert die Fläche des Dreiecks (Heronsche Formel)
        /// </summary>
        public static double CalcDRF(tdFe DfE)
        {
            // Heron's formula: the side lengths a, b and c give the semi-perimeter d, and the area
            // is sqrt(d(d−a)(d−b)(d−c)). Example: sides 3, 4 and 5 give d = 6 and an area of 6.
            double DRF = 0;
            try
            {
                float a = (float)Math.Pow(Math.Pow((double)(DfE.Point2X - DfE.Point1X), 2d) + Math.Pow((double)(DfE.Point2Y - DfE.Point1Y), 2d) + Math.Pow((double)(DfE.Point2Z - DfE.Point1Z), 2d), 0.5d);
                float b = (float)Math.Pow(Math.Pow((double)(DfE.Point3X - DfE.Point2X), 2d) + Math.Pow((double)(DfE.Point3Y - DfE.Point2Y), 2d) + Math.Pow((double)(DfE.Point3Z - DfE.Point2Z), 2d), 0.5d);
                float c = (float)Math.Pow(Math.Pow((double)(DfE.Point3X - DfE.Point1X), 2d) + Math.Pow((double)(DfE.Point3Y - DfE.Point1Y), 2d) + Math.Pow((double)(DfE.Point3Z - DfE.Point1Z), 2d), 0.5d);
                float d = (a + b + c) / 2f;
                DRF = Math.Pow((double)(d * (d - a) * (d - b) * (d - c)), 0.5d);
                // For a degenerate triangle, float rounding can make the product slightly
                // negative, and its square root is NaN. That result is reported as area 0.
                if (double.IsNaN(DRF)) DRF = 0;
            }
            catch (Exception ex)
            {
                DentalCAM.Utils.ExceptionHandler.TraceException(ex);
            }
            return DRF;
        }

        public static double Hypot(double x, double y)
        {
            return Math.Sqrt(x * x + y * y);
        }

    }

    internal static class CalcMonitor
    {
        private static float[] minZ = new float[2];
        private static float[] maxZ = new float[2];

        public static void ShowGrid(ref Utils.OffsetArray<Mill.GridValue> GD, float Zmin = -10, float Zmax = 10)
        {
        }

        public static void ShowMatGrid(ref Utils.OffsetArray<Mill.GridValue> GD, byte Side)
        {
        }

        /// <summary>
        /// Maps Z linearly onto a grey ARGB value. Z at Zmin gives black and Zmin+RZ gives white;
        /// values outside that range are clamped. An RZ of zero or less is replaced by 1 through
        /// the ref parameter, which also changes the caller's value.
        /// </summary>
        private static int GetMatColIndex(float Z, float Zmin, ref float RZ)
        {
            int Col = 0;
            try
            {
                if (RZ <= 0) RZ = 1;  //Massstab
                float iFactor = (Z - Zmin) / RZ;
                if (iFactor < 0) iFactor = 0;
                if (iFactor > 1) iFactor = 1;
                Col = System.Drawing.Color.FromArgb((int)Math.Round(255 * iFactor), (int)Math.Round(255 * iFactor), (int)Math.Round(255 * iFactor)).ToArgb();
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.TraceException(ex);
            }
            return Col;
        }

        public static void RefreshMG(ref Mill.GridValue[] GD, short Side, int X, int Y, ref ToolCalc.ToolAreaSet[] TA, float GridStep)
        {

        }

        public static void PrintPath(ref byte Side, ref PathSets[] p)
        {
        }

        public static void PrintPathSonderGrid(byte Side, ref PathSets[] p, float GSsonder)
        {
        }

        private static int GetCI(float cF)
        {
            int CI = 0;
            try
            {
                // Red and green reach at most 100 while blue reaches 255. A cF above 1 or below 0
                // makes FromArgb throw; the exception is traced and the method returns 0.
                CI = System.Drawing.Color.FromArgb((int)(100 * cF), (int)(100 * cF), (int)(cF * 255)).ToArgb();
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.TraceException(ex);
            }
            return CI;
        }

        public static void SaveSTL(ref Mill.GridValue[] GD, ref byte Side, ref float GS, ref byte Work1Mat2)
        {
        }

        public static void PrintLF(ref Linie2D[] Lf, byte Side)
        {

        }

        public struct Linie2D
        {
            public short AnzLagen;
            public Point2D P1;
            public Point2D P2;
            public Point2D[] FP;
            public byte Done;
        }

        public struct Fit
        {
            public Int32 X;
            public Int32 Y;
        }

        public struct Point2D
        {
            public Int32 X;
            public Int32 Y;
            public float zW;
            public float ZM;
            public float zMill;
            public short AnzLagen;
        }

        public static void PrintL(ref Linie2D L, byte Side, byte R = 255, byte G = 255, byte b = 255)
        {
        }

        public static void PrintSL(ref P3D[] SL, byte Side, byte R = 255, byte G = 255, byte b = 255)
        {
        }

        public static void PrintPrepline(ref Fit PL, byte Side)
        {
        }

        public static void PrintPoint(byte Side, int X, int Y, int R, int G, int b, short DW = 2)
        {
        }

        public static void PrintEbene(ref BLO.LevelSet E, ref int CI)
        {
        }
    }
}
