/*
 * Checks geometry helpers on meshes built by Squares. It covers ray hits through OctreeTri, mesh
 * comparison and centre translation of ColoredMeshf, and the Viewer matrix that maps three points
 * onto three others, together with its inverse. Float results of the transforms are compared
 * within the Near tolerance of 1e-4.
 */
using System;
using System.Collections.Generic;
using DentalCAM.Utils;
using MeldeRix;
using MeldeRix.CNCSim;
using Xunit;

namespace DentalCAM.Tests.Utils
{
    public class GeometryTests
    {
        /// <summary>Squares of two triangles each (x, y from 0 to 10), one per given height.</summary>
        private static ColoredMeshf Squares(params float[] heights)
        {
            var points = new List<Vectorf>();
            var triangles = new List<Trianglef>();
            foreach (float z in heights)
            {
                // i is the index of this square's first corner, so each square's two triangles use
                // its own four points. The tests expect triangle ids in creation order: 0 and 1
                // for the first height, 2 and 3 for the second.
                int i = points.Count;
                points.AddRange(new[] { new Vectorf(0, 0, z), new Vectorf(10, 0, z), new Vectorf(10, 10, z), new Vectorf(0, 10, z) });
                triangles.Add(new Trianglef(i, i + 1, i + 2, Vectorf.UnitZ));
                triangles.Add(new Trianglef(i, i + 2, i + 3, Vectorf.UnitZ));
            }
            return new ColoredMeshf(triangles, points, Unit.mm);
        }


        [Fact]
        public void OctreeFindsTheNearestAndTheLowestHit()
        {
            var octree = new OctreeTri(Squares(0, 5));
            var down = new Vectorf(0, 0, -1);

            // A ray straight down from z = 20 at (2, 7) first meets the square at z = 5. There y >
            // x, so the point lies in that square's second triangle, (0,0)-(10,10)-(0,10), which
            // has id 3.
            OctreeHitResult nearest = octree.GetHitTriangle(new Vectorf(2, 7, 20), down);
            Assert.Equal(3, nearest.Triangle.Id);
            Assert.Equal(new[] { 2f, 7f, 5f }, new[] { nearest.HitPoint.X, nearest.HitPoint.Y, nearest.HitPoint.Z });
            Assert.True(nearest.IsInternal);

            // With smallestZ the lowest hit is chosen instead. At (7, 2), where y < x, that is the
            // first triangle of the z = 0 square, id 0.
            OctreeHitResult lowest = octree.GetHitTriangle(new Vectorf(7, 2, 20), down, smallestZ: true);
            Assert.Equal(0, lowest.Triangle.Id);
            Assert.Equal(0f, lowest.HitPoint.Z);

            // x = 12 is outside both squares, so there is no hit. GetHitTriangle_2, cast downward
            // from below z = 0, also finds nothing and reports -1.
            Assert.Null(octree.GetHitTriangle(new Vectorf(12, 2, 20), down));
            Assert.Equal(-1, octree.GetHitTriangle_2(new Vectorf(2, 7, -20), down).First);
        }

        [Fact]
        public void MeshesCompareByTrianglePositionsAndGiveTheirCentreAsTranslation()
        {
            ColoredMeshf mesh = Squares(0, 4);
            // The order of the squares does not matter, but a height moved by 0.01 or a missing
            // square makes the meshes differ.
            Assert.True(mesh.IsEqual(Squares(4, 0)));
            Assert.False(mesh.IsEqual(Squares(0, 4.01f)));
            Assert.False(mesh.IsEqual(Squares(0)));

            float[,] m = mesh.GetTranslationMatrix();
            // The translation column holds the centre: x and y are 5, and z is 2, midway between 0
            // and 4.
            Assert.Equal(new[] { 5f, 5f, 2f, 1f }, new[] { m[0, 3], m[1, 3], m[2, 3], m[3, 3] });
        }

        [Fact]
        public void MapToXFormMatrixMapsThePointsAndGetInverseUndoesIt()
        {
            var p = new[] { new Point3d<float>(0, 0, 0), new Point3d<float>(5, 0, 0), new Point3d<float>(0, 0, 1) };
            var q = new[] { new Point3d<float>(10, 20, 30), new Point3d<float>(10, 25, 30), new Point3d<float>(10, 20, 31) };
            // p has a 5-unit edge along x and a 1-unit edge along z. q is the same frame moved to
            // (10, 20, 30) with the x edge turned onto y, so the map is a rotation plus a
            // translation.
            float[,] map = Viewer.MapToXFormMatrix(p[0], p[1], p[2], q[0], q[1], q[2]);

            for (int i = 0; i < 3; i++)
            {
                Vectorf moved = new Vectorf(p[i].X, p[i].Y, p[i].Z).TransformedPoint(map.ToMwMatrix());
                Assert.Equal(new[] { q[i].X, q[i].Y, q[i].Z }, new[] { moved.X, moved.Y, moved.Z }, new Near());
            }
            // The map times its inverse must be the identity within the tolerance.
            float[,] product = TransformationMatrixUtils.To4x4Array(map.ToMwMatrix() * Viewer.GetInverse(map).ToMwMatrix());
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(r == c ? 1f : 0f, product[r, c], new Near());
        }

        private class Near : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4f;
            /// <summary>
            /// Every float gets the same hash, so values that are equal within the tolerance never
            /// disagree on their hash.
            /// </summary>
            public int GetHashCode(float value) => 0;
        }
    }
}
