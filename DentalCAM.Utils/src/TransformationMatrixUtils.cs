using System;
using MeldeRix;

namespace DentalCAM.Utils
{
    /// <summary>
    /// Converts the project's float[4,4] matrices ([row, column], column 3 = translation) to and
    /// from the engine's matrix.
    /// </summary>
    public static class TransformationMatrixUtils
    {
        public static TransformationMatrixManaged ToMwMatrix(this float[,] matrix)
        {
            float[] data = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    data[r * 4 + c] = matrix[r, c];
            return new TransformationMatrixManaged(data);
        }

        public static float[,] To4x4Array(TransformationMatrixManaged matrix)
        {
            return matrix.To4x4Array();
        }

        /// <summary>
        /// True when every entry is within 1e-6 of the identity.
        /// </summary>
        public static bool IsUnitMatrix(float[,] matrix)
        {
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if (Math.Abs(matrix[r, c] - (r == c ? 1f : 0f)) > 1e-6f)
                        return false;
            return true;
        }
    }
}
