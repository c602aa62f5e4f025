/*
 * Extension methods on MeldeRix meshes: an order-independent equality test on triangle centroids,
 * a translation matrix built from the bounding box center, and a Meshd-to-Meshf conversion
 * delegated to MeshHelper.
 */
using MeldeRix;
using System;
using System.Linq;

namespace DentalCAM.Utils
{
    /// <summary>
    /// Extension helpers for MeldeRix colored meshes.
    /// </summary>
    public static class MeshExtensions
    {
        /// <summary>
        /// Compare meshes based on their average triangle positions
        /// </summary>
        public static bool IsEqual(this ColoredMeshf mesh, ColoredMeshf mesh2)
        {
            bool equal = mesh.TriangleCount == mesh2.TriangleCount;
            if (equal)
            {
                string[] firstCenters = new string[mesh.TriangleCount];
                string[] secondCenters;
                for (int i = 0; i < mesh.TriangleCount; i++)
                {
                    Vectorf a = mesh.GetTriangleFirstVertexPosition(i);
                    Vectorf b = mesh.GetTriangleSecondVertexPosition(i);
                    Vectorf c = mesh.GetTriangleThirdVertexPosition(i);
                    // Each centroid is rounded to three decimals in the current culture, which is
                    // the same for both meshes, so the keys stay comparable. Vertex order within a
                    // triangle does not change the centroid, and colors are ignored.
                    firstCenters[i] = string.Format("{0:F3},{1:F3},{2:F3}", (a.X + b.X + c.X) / 3f, (a.Y + b.Y + c.Y) / 3f, (a.Z + b.Z + c.Z) / 3f);
                }
                // Sorting makes the result independent of triangle order. Centroids that round
                // alike count as equal, e.g. X values of 1.0004 and 1.0001 both become "1.000".
                Array.Sort(firstCenters);

                secondCenters = new string[mesh2.TriangleCount];
                for (int i = 0; i < mesh2.TriangleCount; i++)
                {
                    Vectorf a = mesh2.GetTriangleFirstVertexPosition(i);
                    Vectorf b = mesh2.GetTriangleSecondVertexPosition(i);
                    Vectorf c = mesh2.GetTriangleThirdVertexPosition(i);
                    secondCenters[i] = string.Format("{0:F3},{1:F3},{2:F3}", (a.X + b.X + c.X) / 3f, (a.Y + b.Y + c.Y) / 3f, (a.Z + b.Z + c.Z) / 3f);
                }
                Array.Sort(secondCenters);

                equal = firstCenters.SequenceEqual(secondCenters);
            }
            return equal;
        }

        public static float[,] GetTranslationMatrix(this ColoredMeshf mesh)
        {
            Vectorf center = mesh.BoundingBox.Center;
            // A row-major 4x4 matrix with the center in the last column. Multiplying a column
            // vector (x, y, z, 1) moves it by the center, so a center of (5, 0, -2) maps it to
            // (x+5, y, z-2).
            return new float[,]
            {
                { 1f, 0f, 0f, center.X },
                { 0f, 1f, 0f, center.Y },
                { 0f, 0f, 1f, center.Z },
                { 0f, 0f, 0f, 1f }
            };
        }

        public static Meshf ConvertMwMesh(this Meshd mesh)
        {
            return MeshHelper.Convert(mesh);
        }
    }
}
