/*
 * Round-trips a box mesh through an STL file and splits it with a horizontal plane using
 * MeshToolkit.Operations. Box builds the mesh from eight corners and twelve triangles. The test
 * writes the box, reads it back and divides it at z = 5. It then checks the height range of each
 * part and the triangle and point counts of the two open halves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeRix;
using MeshToolkit;
using Xunit;

namespace DentalCAM.Tests.MeshToolkit
{
    public class OperationsTests
    {
        // closed 10 x 10 x 10 box standing on z = 0, outward winding
        private static Meshd Box()
        {
            var points = new List<Vectord>();
            foreach (var z in new[] { 0.0, 10.0 })
            {
                points.Add(new Vectord(0, 0, z)); points.Add(new Vectord(10, 0, z));
                points.Add(new Vectord(10, 10, z)); points.Add(new Vectord(0, 10, z));
            }
            // Three indices per triangle: two triangles for the bottom, two for the top, then two
            // for each of the four sides.
            int[] idx = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            var triangles = Enumerable.Range(0, 12).Select(i => new Triangled(idx[3 * i], idx[3 * i + 1], idx[3 * i + 2])).ToList();
            return new Meshd(triangles, points);
        }

        [Fact]
        public void ReadSTLThenDivideByPlaneReturnsUpperPartFirstAndLowerPartSecond()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".stl");
            try
            {
                // The MeshHandle is disposed right after writing, before the file is read back.
                using (var handle = new MeshHandle(Box())) handle.WriteSTL(file);
                using var box = Operations.ReadSTL(file);

                // The plane passes through z = 5 with an upward normal, which the height ranges
                // asserted below bear out.
                using var parts = Operations.DivideByPlane(box, 0.5, 5, new Vector3D(0, 0, 1), false, true);

                Assert.Equal(2, parts.MeshCount);
                var upper = parts.ExtractMWMesh();
                // ExtractMWMesh without an index gives part 0, which the test expects to be the
                // part above the plane.
                var lower = parts.ExtractMWMesh(1);
                Assert.All(upper.Points, p => Assert.InRange(p.Z, 5, 10));
                Assert.All(lower.Points, p => Assert.InRange(p.Z, 0, 5));
                // The cut leaves the box's top at 10 and bottom at 0 in the two parts.
                Assert.Equal(10.0, upper.Points.Max(p => p.Z));
                Assert.Equal(0.0, lower.Points.Min(p => p.Z));
                // open box: 2 cap triangles + 3 per side; 4 top corners + 8 cut points (4 corner edges, shared by two sides, 4 diagonals)
                Assert.Equal(14, upper.TriangleCount);
                Assert.Equal(12, upper.PointCount);
                Assert.Equal(14, lower.TriangleCount);
            }
            finally { File.Delete(file); }
        }
    }
}
