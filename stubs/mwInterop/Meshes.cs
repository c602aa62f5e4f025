// Stands in for the MeldeRix engine's (mwInterop) mesh containers ReadonlyMeshf, ColoredMeshf, Meshf, Meshd and the
// conversions of MeshHelper. Real data: a point list, triangles indexing into it (with facet normals), and for
// ColoredMeshf one colour (short) per triangle. The Unit only labels a mesh; coordinates are kept as given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    public class ReadonlyMeshf
    {
        internal List<Vectorf> points = new List<Vectorf>();
        internal List<Trianglef> triangles = new List<Trianglef>();
        internal Unit unit = Unit.mm;

        /// <summary>Box around the points, null for an empty mesh.</summary>
        public BoundingBoxf BoundingBox => BoundingBoxf.Of(points);
        public IEnumerable<Vectorf> Points => points;
        public IEnumerable<Trianglef> Triangles => triangles;
        public int TriangleCount => triangles.Count;

        internal void CopyFrom(ReadonlyMeshf m)
        {
            points = m.points.Select(p => new Vectorf(p)).ToList();
            triangles = m.triangles.Select(t => new Trianglef(t.Idx1, t.Idx2, t.Idx3, t.Normal)).ToList();
            unit = m.unit;
        }

        internal Vectorf Vertex(int triangle, int corner)
        {
            var t = triangles[triangle];
            return new Vectorf(points[corner == 0 ? t.Idx1 : corner == 1 ? t.Idx2 : t.Idx3]);
        }

        /// <summary>Appends a triangle with its own three points; the normal is computed when none is given.</summary>
        internal void AddTriangle(Vectorf a, Vectorf b, Vectorf c, Vectorf normal = null)
        {
            int i = points.Count;
            points.Add(new Vectorf(a)); points.Add(new Vectorf(b)); points.Add(new Vectorf(c));
            triangles.Add(new Trianglef(i, i + 1, i + 2, normal ?? FacetNormal(a, b, c)));
        }

        internal static Vectorf FacetNormal(Vectorf a, Vectorf b, Vectorf c) => Vectorf.CrossProduct(b - a, c - a).Normalized();

        internal void TransformPoints(TransformationMatrixManaged m)
        {
            points = points.Select(p => p.TransformedPoint(m)).ToList();
            foreach (var t in triangles) t.Normal = t.Normal.TransformedVector(m).Normalized();
        }
    }

    public class ColoredMeshf : ReadonlyMeshf
    {
        internal List<short> colors = new List<short>();

        public ColoredMeshf() { }
        public ColoredMeshf(Unit unit) { this.unit = unit; }

        /// <summary>Triangles index into the points; both lists are copied. Colours start at 0.</summary>
        public ColoredMeshf(List<Trianglef> triangles, List<Vectorf> points, Unit unit)
        {
            CopyFrom(new ReadonlyMeshf { points = points, triangles = triangles, unit = unit });
            colors = Enumerable.Repeat((short)0, triangles.Count).ToList();
        }

        public ColoredMeshf(Meshf mesh)
        {
            CopyFrom(mesh);
            colors = Enumerable.Repeat((short)0, TriangleCount).ToList();
        }

        public ColoredMeshf(ColoredMeshf mesh)
        {
            CopyFrom(mesh);
            colors = new List<short>(mesh.colors);
        }

        /// <summary>Appends the other mesh's points, triangles and colours.</summary>
        public void AddMesh(ColoredMeshf mesh)
        {
            var copy = new ColoredMeshf(mesh);
            int offset = points.Count;
            points.AddRange(copy.points);
            triangles.AddRange(copy.triangles.Select(t => new Trianglef(t.Idx1 + offset, t.Idx2 + offset, t.Idx3 + offset, t.Normal)));
            colors.AddRange(copy.colors);
        }

        public Trianglef GetTriangle(int index) => triangles[index];
        public short GetTriangleColor(int index) => colors[index];
        public void SetTriangleColor(int index, short color) => colors[index] = color;
        public Vectorf GetTriangleFirstVertexPosition(int index) => Vertex(index, 0);
        public Vectorf GetTriangleSecondVertexPosition(int index) => Vertex(index, 1);
        public Vectorf GetTriangleThirdVertexPosition(int index) => Vertex(index, 2);

        /// <summary>Sets every facet normal from its vertices (right-hand rule).</summary>
        public void RecomputeNormals()
        {
            for (int i = 0; i < TriangleCount; i++)
                triangles[i].Normal = FacetNormal(Vertex(i, 0), Vertex(i, 1), Vertex(i, 2));
        }

        public void Transform(TransformationMatrixManaged m) => TransformPoints(m);

        internal void AddTriangle(Vectorf a, Vectorf b, Vectorf c, Vectorf normal, short color)
        {
            AddTriangle(a, b, c, normal);
            colors.Add(color);
        }
    }

    public class Meshf : ReadonlyMeshf, IDisposable
    {
        internal Meshf() { }
        public Meshf(ColoredMeshf mesh) { CopyFrom(mesh); }

        public void Transform(TransformationMatrixManaged m) => TransformPoints(m);
        public void Dispose() { }
    }

    /// <summary>Double-precision mesh; triangles carry no normals.</summary>
    public class Meshd
    {
        public Meshd() { }
        public Meshd(Unit unit) { }
        public Meshd(List<Triangled> triangles, List<Vectord> points)
        {
            Triangles = new List<Triangled>(triangles);
            Points = points.Select(p => new Vectord(p.X, p.Y, p.Z)).ToList();
        }

        public List<Triangled> Triangles { get; } = new List<Triangled>();
        public List<Vectord> Points { get; } = new List<Vectord>();
        public int TriangleCount => Triangles.Count;
        public int PointCount => Points.Count;

        /// <summary>Box around the points, null for an empty mesh.</summary>
        public BoundingBoxd BoundingBox
        {
            get
            {
                if (Points.Count == 0) return null;
                return new BoundingBoxd(
                    new Vectord(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z)),
                    new Vectord(Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z)));
            }
        }

        public void Move(Vectord offset)
        {
            foreach (var p in Points) { p.X += offset.X; p.Y += offset.Y; p.Z += offset.Z; }
        }
    }

    public static partial class MeshHelper
    {
        /// <summary>Same points and triangles in double precision; colours and normals are dropped.</summary>
        public static Meshd Convert(ColoredMeshf mesh)
        {
            return new Meshd(
                mesh.triangles.Select(t => new Triangled(t.Idx1, t.Idx2, t.Idx3)).ToList(),
                mesh.points.Select(p => new Vectord(p.X, p.Y, p.Z)).ToList());
        }

        /// <summary>Same points and triangles in single precision, with facet normals computed from the vertices.</summary>
        public static Meshf Convert(Meshd mesh)
        {
            var m = new Meshf();
            m.points = mesh.Points.Select(p => new Vectorf((float)p.X, (float)p.Y, (float)p.Z)).ToList();
            foreach (var t in mesh.Triangles)
                m.triangles.Add(new Trianglef(t.Idx1, t.Idx2, t.Idx3, ReadonlyMeshf.FacetNormal(m.points[t.Idx1], m.points[t.Idx2], m.points[t.Idx3])));
            return m;
        }
    }
}
