// Stands in for the MeldeRix engine's (mwInterop) STL file translators: ColoredStlTranslatorf, MlshStlTranslatorf and
// MeshHelper.ReadSTLf / WriteSTL. Writes binary STL (80-byte header, count, 50 bytes per facet) with the triangle
// colour in the 16-bit attribute word; reads binary and ASCII STL. Every facet gets its own three points.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MeldeRix
{
    public static class ColoredStlTranslatorf
    {
        /// <summary>Replaces the mesh's contents with the file's facets and colours.</summary>
        public static void ReadStl(string fileName, ColoredMeshf mesh)
        {
            mesh.points.Clear(); mesh.triangles.Clear(); mesh.colors.Clear();
            StlFile.Read(fileName, mesh.AddTriangle);
        }

        public static void WriteStl(string fileName, ColoredMeshf mesh) => StlFile.Write(fileName, mesh, i => mesh.colors[i]);
    }

    public static class MlshStlTranslatorf
    {
        public static void WriteSTL(string fileName, Meshf mesh) => StlFile.Write(fileName, mesh, i => 0);
    }

    public static partial class MeshHelper
    {
        public static Meshf ReadSTLf(string fileName, Unit unit = Unit.mm)
        {
            var mesh = new Meshf { unit = unit };
            StlFile.Read(fileName, (a, b, c, n, color) => mesh.AddTriangle(a, b, c, n));
            return mesh;
        }

        public static void WriteSTL(Meshd mesh, string fileName) => StlFile.Write(fileName, Convert(mesh), i => 0);
    }

    internal static class StlFile
    {
        internal static void Write(string fileName, ReadonlyMeshf mesh, Func<int, short> color)
        {
            using var w = new BinaryWriter(File.Create(fileName));
            var header = new byte[80];
            Encoding.ASCII.GetBytes("binary STL", 0, 10, header, 0);
            w.Write(header);
            w.Write((uint)mesh.TriangleCount);
            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                foreach (var v in new[] { mesh.triangles[i].Normal, mesh.Vertex(i, 0), mesh.Vertex(i, 1), mesh.Vertex(i, 2) })
                {
                    w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
                }
                w.Write(color(i));
            }
        }

        internal delegate void FacetSink(Vectorf a, Vectorf b, Vectorf c, Vectorf normal, short color);

        internal static void Read(string fileName, FacetSink add)
        {
            byte[] data = File.ReadAllBytes(fileName);
            bool binary = data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length;
            if (binary)
            {
                using var r = new BinaryReader(new MemoryStream(data, 84, data.Length - 84));
                uint count = BitConverter.ToUInt32(data, 80);
                for (uint i = 0; i < count; i++)
                {
                    var n = ReadVector(r); var a = ReadVector(r); var b = ReadVector(r); var c = ReadVector(r);
                    add(a, b, c, n, r.ReadInt16());
                }
                return;
            }
            // ASCII: "facet normal nx ny nz / outer loop / vertex x y z (x3) / endloop / endfacet"
            Vectorf normal = null;
            var v = new Vectorf[3];
            int k = 0;
            foreach (var line in File.ReadLines(fileName))
            {
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 5 && t[0] == "facet")
                {
                    normal = ParseVector(t, 2); k = 0;
                }
                else if (t.Length >= 4 && t[0] == "vertex" && k < 3)
                {
                    v[k++] = ParseVector(t, 1);
                }
                else if (t.Length >= 1 && t[0] == "endfacet" && k == 3)
                {
                    add(v[0], v[1], v[2], normal, 0);
                }
            }
        }

        private static Vectorf ReadVector(BinaryReader r) => new Vectorf(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static Vectorf ParseVector(string[] t, int at) => new Vectorf(
            float.Parse(t[at], CultureInfo.InvariantCulture),
            float.Parse(t[at + 1], CultureInfo.InvariantCulture),
            float.Parse(t[at + 2], CultureInfo.InvariantCulture));
    }
}
