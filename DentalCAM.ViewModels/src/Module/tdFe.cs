/*
 * Models one binary STL triangle record: a normal, three vertices and a 16-bit attribute kept as
 * Color. Helpers give a text form of the vertices, tolerant and exact vertex comparisons, a read
 * of one record by index from an STL file and a text dump with bounds. tdFeUtils.ToMesh turns a
 * sequence of records into a colored mesh and copies each Color onto its triangle. It drops an
 * all-default first element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeRix;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Field order and sizes follow an STL record: twelve floats and a 2-byte attribute, 50 bytes
    /// in all, which GetdFeFromFile reads in this order.
    /// </summary>
    [Serializable]
    public struct tdFe
    {
        public float NormalX;		    
        public float NormalY;
        public float NormalZ;
        public float Point1X;
        public float Point1Y;
        public float Point1Z;
        public float Point2X;
        public float Point2Y;
        public float Point2Z;
        public float Point3X;
        public float Point3Y;
        public float Point3Z;
        public Int16 Color;

        /// <summary>
        /// Joins the nine vertex coordinates with ';', leaving out the normal and Color.
        /// float.ToString follows the current culture, so the decimal separator varies with it.
        /// </summary>
        public static string PointsToString(tdFe input)
        {
            return (input.Point1X.ToString() + ";" + input.Point1Y.ToString() + ";" + input.Point1Z.ToString() +
                ";" + input.Point2X.ToString() + ";" + input.Point2Y.ToString() + ";" + input.Point2Z.ToString() +
                ";" + input.Point3X.ToString() + ";" + input.Point3Y.ToString() + ";" + input.Point3Z.ToString());
        }

        /// <summary>
        /// Vertices are compared pairwise in stored order, within 0.001 per coordinate, so the same
        /// triangle with rotated vertex order gives false.
        /// </summary>
        public static bool haveSamePoints(tdFe input1, tdFe input2)
        {
            // returns true if the traingles have slightly different coordinates but are in fact the same
            float tolerance = (float) 0.001;
            return (Math.Abs(input1.Point1X - input2.Point1X) <= tolerance && Math.Abs(input1.Point1Y - input2.Point1Y) <= tolerance && Math.Abs(input1.Point1Z - input2.Point1Z) <= tolerance &&
                Math.Abs(input1.Point2X - input2.Point2X) <= tolerance && Math.Abs(input1.Point2Y - input2.Point2Y) <= tolerance && Math.Abs(input1.Point2Z - input2.Point2Z) <= tolerance &&
                Math.Abs(input1.Point3X - input2.Point3X) <= tolerance && Math.Abs(input1.Point3Y - input2.Point3Y) <= tolerance && Math.Abs(input1.Point3Z - input2.Point3Z) <= tolerance);
        }

        /// <summary>
        /// Uses exact float equality, so only vertices that coincide exactly give false; nearly
        /// equal or collinear vertices pass.
        /// </summary>
        public static bool isValid(tdFe input)
        {
            //A triangle might contain the same coordinates for two points making it invalid
            return !(input.Point1X == input.Point2X && input.Point1Y == input.Point2Y && input.Point1Z == input.Point2Z ||
                input.Point1X == input.Point3X && input.Point1Y == input.Point3Y && input.Point1Z == input.Point3Z ||
                input.Point3X == input.Point2X && input.Point3Y == input.Point2Y && input.Point3Z == input.Point2Z);
        }

        /// <summary>
        /// Gets the Triangle tterData to with the index <param name="stlIndex"> from an STL file</param> 
        /// </summary>
        /// <param name="file">The path of the STL file</param>
        /// <param name="stlIndex">The index of the triangle</param>
        /// <param name="res">The resulting Triangle</param>
        /// <returns>True if result is valid</returns>
        public static bool GetdFeFromFile(string file, int stlIndex, out tdFe res)
        {
            // res is set first so it has a value on the false path. False comes only from a null
            // or empty path or from index -1. After the 84-byte header, index 3 starts at byte
            // 234. An index past the last record makes the reads throw EndOfStreamException
            // instead of returning false.
            res = new tdFe();
            if (!string.IsNullOrEmpty(file) && stlIndex != -1)
            {
                using (var reader = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    //Go to beginning of right Triangle; 84 is the starting position + triangle index * size of one triangle
                    reader.BaseStream.Seek(84 + 50 * stlIndex, SeekOrigin.Begin);
                    //This representation is the same as in the STL file.
                    res.NormalX = reader.ReadSingle();
                    res.NormalY = reader.ReadSingle();
                    res.NormalZ = reader.ReadSingle();
                    res.Point1X = reader.ReadSingle();
                    res.Point1Y = reader.ReadSingle();
                    res.Point1Z = reader.ReadSingle();
                    res.Point2X = reader.ReadSingle();
                    res.Point2Y = reader.ReadSingle();
                    res.Point2Z = reader.ReadSingle();
                    res.Point3X = reader.ReadSingle();
                    res.Point3Y = reader.ReadSingle();
                    res.Point3Z = reader.ReadSingle();
                    // The record's 2-byte attribute word becomes Color.
                    res.Color = reader.ReadInt16();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes one line of vertices per triangle, then one line of bounds. FileMode.OpenOrCreate
        /// does not truncate, so shorter text leaves an existing file's old tail, and null or empty
        /// input leaves it as it was. The bounds start at 0 and so always include 0: X values
        /// between 5 and 9 report xMin 0.
        /// </summary>
        public static void WriteFeToFile(string file, tdFe[] fe)
        {
            int counter = 0;
            using (var writer = new StreamWriter(File.Open(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                float xMax = 0;
                float xMin = 0;
                float yMax = 0;
                float yMin = 0;
                float zMax = 0;
                float zMin = 0;

                if (fe != null && fe.Length > 0)
                {
                    foreach (tdFe triangle in fe)
                    {
                        // The normal and Color are not written.
                        writer.Write("Point1X: " + triangle.Point1X.ToString() + ", ");
                        writer.Write("Point1Y: " + triangle.Point1Y.ToString() + ", ");
                        writer.Write("Point1Z: " + triangle.Point1Z.ToString() + ", ");
                        writer.Write("Point2X: " + triangle.Point2X.ToString() + ", ");
                        writer.Write("Point2Y: " + triangle.Point2Y.ToString() + ", ");
                        writer.Write("Point2Z: " + triangle.Point2Z.ToString() + ", ");
                        writer.Write("Point3X: " + triangle.Point3X.ToString() + ", ");
                        writer.Write("Point3Y: " + triangle.Point3Y.ToString() + ", ");
                        writer.Write("Point3Z: " + triangle.Point3Z.ToString() + ", ");
                        writer.Write("\r\n");
                        if (triangle.Point1X > xMax)
                            xMax = triangle.Point1X;
                        if (triangle.Point2X > xMax)
                            xMax = triangle.Point2X;
                        if (triangle.Point3X > xMax)
                            xMax = triangle.Point3X;
                        if (triangle.Point1X < xMin)
                            xMin = triangle.Point1X;
                        if (triangle.Point2X < xMin)
                            xMin = triangle.Point2X;
                        if (triangle.Point3X < xMin)
                            xMin = triangle.Point3X;
                        if (triangle.Point1Y > yMax)
                            yMax = triangle.Point1Y;
                        if (triangle.Point2Y > yMax)
                            yMax = triangle.Point2Y;
                        if (triangle.Point3Y > yMax)
                            yMax = triangle.Point3Y;
                        if (triangle.Point1Y < yMin)
                            yMin = triangle.Point1Y;
                        if (triangle.Point2Y < yMin)
                            yMin = triangle.Point2Y;
                        if (triangle.Point3Y < yMin)
                            yMin = triangle.Point3Y;
                        if (triangle.Point1Z > zMax)
                            zMax = triangle.Point1Z;
                        if (triangle.Point2Z > zMax)
                            zMax = triangle.Point2Z;
                        if (triangle.Point3Z > zMax)
                            zMax = triangle.Point3Z;
                        if (triangle.Point1Z < zMin)
                            zMin = triangle.Point1Z;
                        if (triangle.Point2Z < zMin)
                            zMin = triangle.Point2Z;
                        if (triangle.Point3Z < zMin)
                            zMin = triangle.Point3Z;
                        if (triangle.Point1X < 0)
                            counter++;
                    }
                    writer.Write("xMax: " + xMax.ToString() + ", ");
                    writer.Write("xMin: " + xMin.ToString() + ", ");
                    writer.Write("yMax: " + yMax.ToString() + ", ");
                    writer.Write("yMin: " + yMin.ToString() + ", ");
                    writer.Write("zMax: " + zMax.ToString() + ", ");
                    writer.Write("zMin: " + zMin.ToString() + ", ");
                    writer.Write("\r\n");
                }
            }
        }
    }

    public static class tdFeUtils
    {
        /// <param name="recomputeNormals">
        /// If true, new normals for the triangles are computed. This operation takes some time, because the normals for all the triangles are calculated. If this parameter
        /// is not set to true, the normals given by triangleData are used. You only have to set recomputeNormals to true, when
        /// the existing normals are incorrect.
        /// </param>
        public static ColoredMeshf ToMesh(this IEnumerable<tdFe> triangleData, bool recomputeNormals = false)
        {
            // Each record adds four entries to points: its three vertices, then its normal. The
            // Trianglef gets the three vertex indices and the normal vector itself, so the second
            // record used takes points 4 to 7, with vertices 4, 5, 6 and normal points[7].
            var points = new List<Vectorf>();
            var triangles = new List<Trianglef>();
            var firstTriangle = 0;
            // A first record equal to the default tdFe, all zeros, is treated as an unused slot 0
            // and skipped. A real all-zero record in that place is dropped too.
            if (triangleData.Count() > 0 && triangleData.First().Equals(new tdFe()))
            {
                firstTriangle = 1;
            }
            // Count() and ElementAt() index directly on arrays and lists, but other sequences are
            // enumerated again on every call.
            for (var i = firstTriangle; i < triangleData.Count(); i++)
            {
                points.Add(new Vectorf( triangleData.ElementAt(i).Point1X,
                                        triangleData.ElementAt(i).Point1Y,
                                        triangleData.ElementAt(i).Point1Z));
                points.Add(new Vectorf( triangleData.ElementAt(i).Point2X,
                                        triangleData.ElementAt(i).Point2Y,
                                        triangleData.ElementAt(i).Point2Z));
                points.Add(new Vectorf( triangleData.ElementAt(i).Point3X,
                                        triangleData.ElementAt(i).Point3Y,
                                        triangleData.ElementAt(i).Point3Z));
                points.Add(new Vectorf( triangleData.ElementAt(i).NormalX,
                                        triangleData.ElementAt(i).NormalY,
                                        triangleData.ElementAt(i).NormalZ));

                var numOfPoints = points.Count();
                triangles.Add(new Trianglef(numOfPoints - 4, numOfPoints - 3, numOfPoints - 2, points[numOfPoints - 1]));
            }
            var mesh = new ColoredMeshf(triangles, points, Unit.MM);
            for (var i = firstTriangle; i < triangleData.Count(); i++)
            {
                // When slot 0 was skipped, mesh triangle indices lag record indices by one.
                if (firstTriangle == 1)
                {
                    mesh.SetTriangleColor(i - 1, triangleData.ElementAt(i).Color);
                }
                else
                {
                    mesh.SetTriangleColor(i, triangleData.ElementAt(i).Color);
                }
                
            }
            // Without this call, the normals stored in the records are kept.
            if (recomputeNormals)
            {
                mesh.RecomputeNormals();
            }
            return mesh;
        }
    }
}
