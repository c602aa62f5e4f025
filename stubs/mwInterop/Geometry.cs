// Stands in for the MeldeRix engine's (mwInterop) geometry types: triangles (index triples), bounding boxes,
// polylines, 2-D contours and lines. Real maths; boxes copy the corners they are given.
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>Three indices into a mesh's point list and the facet normal.</summary>
    public class Trianglef
    {
        public Trianglef(int idx1, int idx2, int idx3, Vectorf normal)
        {
            Idx1 = idx1; Idx2 = idx2; Idx3 = idx3;
            Normal = normal == null ? new Vectorf() : new Vectorf(normal);
        }
        public int Idx1 { get; }
        public int Idx2 { get; }
        public int Idx3 { get; }
        public Vectorf Normal { get; internal set; }
    }

    public class Triangled
    {
        public Triangled(int idx1, int idx2, int idx3) { Idx1 = idx1; Idx2 = idx2; Idx3 = idx3; }
        public int Idx1 { get; }
        public int Idx2 { get; }
        public int Idx3 { get; }
    }

    public class BoundingBoxf
    {
        public BoundingBoxf() : this(new Vectorf(), new Vectorf()) { }
        public BoundingBoxf(Vectorf lowerLeft, Vectorf upperRight)
        {
            LowerLeft = new Vectorf(lowerLeft);
            UpperRight = new Vectorf(upperRight);
        }
        public Vectorf LowerLeft { get; }
        public Vectorf UpperRight { get; }
        public Vectorf DiagonalVector => UpperRight - LowerLeft;
        public Vectorf Center => (LowerLeft + UpperRight) / 2f;
        public float DeltaX => UpperRight.X - LowerLeft.X;
        public float DeltaY => UpperRight.Y - LowerLeft.Y;
        public float DeltaZ => UpperRight.Z - LowerLeft.Z;

        /// <summary>Box around the points, or null when there are none.</summary>
        internal static BoundingBoxf Of(IEnumerable<Vectorf> points)
        {
            Vectorf lo = null, hi = null;
            foreach (var p in points)
            {
                if (lo == null) { lo = new Vectorf(p); hi = new Vectorf(p); continue; }
                for (int i = 0; i < 3; i++)
                {
                    if (p[i] < lo[i]) lo[i] = p[i];
                    if (p[i] > hi[i]) hi[i] = p[i];
                }
            }
            return lo == null ? null : new BoundingBoxf(lo, hi);
        }
    }

    public class BoundingBoxd
    {
        internal BoundingBoxd(Vectord lowerLeft, Vectord upperRight)
        {
            Center = new Vectord((lowerLeft.X + upperRight.X) / 2, (lowerLeft.Y + upperRight.Y) / 2, (lowerLeft.Z + upperRight.Z) / 2);
        }
        public Vectord Center { get; }
    }

    public class BoundingBoxf2D
    {
        public BoundingBoxf2D() : this(new Point2d<float>(), new Point2d<float>()) { }
        public BoundingBoxf2D(Point2d<float> lowerLeft, Point2d<float> upperRight)
        {
            LowerLeft = new Point2d<float>(lowerLeft.X, lowerLeft.Y);
            UpperRight = new Point2d<float>(upperRight.X, upperRight.Y);
        }
        public Point2d<float> LowerLeft { get; }
        public Point2d<float> UpperRight { get; }
    }

    public class Polyline2df
    {
        private readonly List<Point2d<float>> points = new List<Point2d<float>>();

        public void AddPoint(Point2d<float> p) => points.Add(new Point2d<float>(p.X, p.Y));
        public void AddPoint(float x, float y) => points.Add(new Point2d<float>(x, y));
        public List<Point2d<float>> GetPoints() => new List<Point2d<float>>(points);
        public int PointCount => points.Count;
    }

    public class Polyline3dd
    {
        public void AddPoint(Point3d<double> p) => Points.Add(new Point3d<double>(p.X, p.Y, p.Z));
        public void AddPoint(double x, double y, double z) => Points.Add(new Point3d<double>(x, y, z));
        public int PointCount => Points.Count;
        public List<Point3d<double>> Points { get; } = new List<Point3d<double>>();
    }

    public class Line2d
    {
        public Line2d(Point2d<double> start, Point2d<double> end)
        {
            Start = new Point2d<double>(start.X, start.Y);
            End = new Point2d<double>(end.X, end.Y);
        }
        internal Point2d<double> Start { get; }
        internal Point2d<double> End { get; }
    }

    public class Contour2d
    {
        internal List<Line2d> Lines { get; } = new List<Line2d>();
        public void Add(Line2d line) => Lines.Add(line);
    }
}
