// Stands in for two MeldeRix engine (mwInterop) mesh algorithms that no served package offers. Plain behaviour:
// - MeshFunctions.SplitMeshWithCurve does not cut triangles: each triangle goes whole to the second mesh when its
//   centroid lies (in XY) inside the closed curve, otherwise to the first mesh. The curve's Z is ignored.
// - MeshHelper.ExtrudeContour returns a closed prism per contour: the contour's polygon (line start points) at z = 0,
//   the same polygon moved by height along the direction, side walls between them, caps by ear clipping.
//   The tolerance and the two int arguments are not used.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    public static class MeshFunctions
    {
        public static void SplitMeshWithCurve(Meshd mesh, Polyline3dd curve, ref Meshd outside, ref Meshd inside)
        {
            var poly = curve.Points.Select(p => (p.X, p.Y)).ToList();
            outside = new Meshd();
            inside = new Meshd();
            var outMap = new Dictionary<int, int>();
            var inMap = new Dictionary<int, int>();
            foreach (var t in mesh.Triangles)
            {
                var idx = new[] { t.Idx1, t.Idx2, t.Idx3 };
                double cx = idx.Average(i => mesh.Points[i].X), cy = idx.Average(i => mesh.Points[i].Y);
                bool isInside = Inside(poly, cx, cy);
                var target = isInside ? inside : outside;
                var map = isInside ? inMap : outMap;
                var n = idx.Select(i =>
                {
                    if (!map.TryGetValue(i, out int j))
                    {
                        map[i] = j = target.Points.Count;
                        var p = mesh.Points[i];
                        target.Points.Add(new Vectord(p.X, p.Y, p.Z));
                    }
                    return j;
                }).ToArray();
                target.Triangles.Add(new Triangled(n[0], n[1], n[2]));
            }
        }

        /// <summary>Even-odd point-in-polygon test.</summary>
        internal static bool Inside(List<(double X, double Y)> poly, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > y) != (poly[j].Y > y) &&
                    x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }
    }

    public static partial class MeshHelper
    {
        public static Meshd ExtrudeContour(float height, int unused1, Vectord direction, double tolerance, int unused2, Unit unit, Contour2d[] contours)
        {
            var mesh = new Meshd(unit);
            double len = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
            double dx = direction.X / len * height, dy = direction.Y / len * height, dz = direction.Z / len * height;
            foreach (var contour in contours)
            {
                var poly = contour.Lines.Select(l => (l.Start.X, l.Start.Y)).ToList();
                if (contour.Lines.Count > 0)
                {
                    var end = contour.Lines[^1].End;
                    if (end.X != poly[0].X || end.Y != poly[0].Y) poly.Add((end.X, end.Y));
                }
                if (poly.Count < 3) continue;
                if (SignedArea(poly) < 0) poly.Reverse();
                int n = poly.Count, b = mesh.Points.Count;
                foreach (var p in poly) mesh.Points.Add(new Vectord(p.X, p.Y, 0));
                foreach (var p in poly) mesh.Points.Add(new Vectord(p.X + dx, p.Y + dy, dz));
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    mesh.Triangles.Add(new Triangled(b + i, b + j, b + n + j));
                    mesh.Triangles.Add(new Triangled(b + i, b + n + j, b + n + i));
                }
                foreach (var (i, j, k) in EarClip(poly))
                {
                    mesh.Triangles.Add(new Triangled(b + i, b + k, b + j));
                    mesh.Triangles.Add(new Triangled(b + n + i, b + n + j, b + n + k));
                }
            }
            return mesh;
        }

        private static double SignedArea(List<(double X, double Y)> p)
        {
            double a = 0;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += (p[j].X - p[i].X) * (p[j].Y + p[i].Y);
            return a / 2;
        }

        /// <summary>Triangulates a counter-clockwise simple polygon into counter-clockwise index triples.</summary>
        private static List<(int, int, int)> EarClip(List<(double X, double Y)> p)
        {
            var result = new List<(int, int, int)>();
            var idx = Enumerable.Range(0, p.Count).ToList();
            double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10 * p.Count)
            {
                for (int k = 0; k < idx.Count; k++)
                {
                    int i0 = idx[(k + idx.Count - 1) % idx.Count], i1 = idx[k], i2 = idx[(k + 1) % idx.Count];
                    if (Cross(p[i0], p[i1], p[i2]) <= 0) continue;
                    bool ear = idx.Where(m => m != i0 && m != i1 && m != i2).All(m =>
                        Cross(p[i0], p[i1], p[m]) < 0 || Cross(p[i1], p[i2], p[m]) < 0 || Cross(p[i2], p[i0], p[m]) < 0);
                    if (!ear) continue;
                    result.Add((i0, i1, i2));
                    idx.RemoveAt(k);
                    break;
                }
            }
            if (idx.Count == 3) result.Add((idx[0], idx[1], idx[2]));
            return result;
        }
    }
}
