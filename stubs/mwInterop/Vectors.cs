// Stands in for the MeldeRix engine's (mwInterop) vector and point types: Vectorf, Vector2f, Vectord, Point2d<T>,
// Point3d<T>, Pair<T1,T2>, and the Unit / AngleUnit enums. Real maths; reference types that copy their inputs.
using System;

namespace MeldeRix
{
    /// <summary>Labels the length unit of a mesh; coordinates are kept as given whatever the label.</summary>
    public enum Unit { mm, MM, Millimeter, Meter_1, D100__mm }

    /// <summary>Angles are in degrees unless Radiant is passed.</summary>
    public enum AngleUnit { Degree, Radiant }

    public class Vectorf
    {
        private readonly float[] c = new float[3];

        public Vectorf() { }
        public Vectorf(float x, float y, float z) { c[0] = x; c[1] = y; c[2] = z; }
        public Vectorf(Vectorf v) : this(v.X, v.Y, v.Z) { }

        public float X { get => c[0]; set => c[0] = value; }
        public float Y { get => c[1]; set => c[1] = value; }
        public float Z { get => c[2]; set => c[2] = value; }
        public float x { get => c[0]; set => c[0] = value; }
        public float y { get => c[1]; set => c[1] = value; }
        public float z { get => c[2]; set => c[2] = value; }
        public float this[int i] { get => c[i]; set => c[i] = value; }

        public static Vectorf UnitX => new Vectorf(1, 0, 0);
        public static Vectorf UnitY => new Vectorf(0, 1, 0);
        public static Vectorf UnitZ => new Vectorf(0, 0, 1);
        public static Vectorf Max => new Vectorf(float.MaxValue, float.MaxValue, float.MaxValue);
        public static Vectorf NaN => new Vectorf(float.NaN, float.NaN, float.NaN);

        public float LengthSq => X * X + Y * Y + Z * Z;
        public float Length => (float)Math.Sqrt(LengthSq);

        public void Normalize()
        {
            float l = Length;
            if (l > 0) { X /= l; Y /= l; Z /= l; }
        }

        public Vectorf Normalized()
        {
            var v = new Vectorf(this);
            v.Normalize();
            return v;
        }

        public static Vectorf CrossProduct(Vectorf a, Vectorf b)
        {
            return new Vectorf(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Matrix × point (translation applied).</summary>
        public Vectorf TransformedPoint(TransformationMatrixManaged m) => m.Apply(this, 1);
        public Vectorf TransformedPoint(TransformationMatrix m) => m.Managed.Apply(this, 1);
        /// <summary>Matrix × direction (translation ignored).</summary>
        public Vectorf TransformedVector(TransformationMatrixManaged m) => m.Apply(this, 0);

        public bool Equals(Vectorf o) => o is not null && X == o.X && Y == o.Y && Z == o.Z;

        public static Vectorf operator +(Vectorf a, Vectorf b) => new Vectorf(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vectorf operator -(Vectorf a, Vectorf b) => new Vectorf(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vectorf operator -(Vectorf a) => new Vectorf(-a.X, -a.Y, -a.Z);
        /// <summary>Dot product.</summary>
        public static float operator *(Vectorf a, Vectorf b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vectorf operator *(Vectorf a, float f) => new Vectorf(a.X * f, a.Y * f, a.Z * f);
        public static Vectorf operator *(float f, Vectorf a) => a * f;
        public static Vectorf operator /(Vectorf a, float f) => new Vectorf(a.X / f, a.Y / f, a.Z / f);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Vector2f
    {
        public Vector2f(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }

        public static Vector2f operator -(Vector2f a, Vector2f b) => new Vector2f(a.X - b.X, a.Y - b.Y);

        public Vector2f Normalized()
        {
            float l = (float)Math.Sqrt(X * X + Y * Y);
            return l > 0 ? new Vector2f(X / l, Y / l) : new Vector2f(X, Y);
        }
    }

    public class Vectord
    {
        public Vectord() { }
        public Vectord(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Point2d<T>
    {
        public Point2d() { }
        public Point2d(T x, T y) { X = x; Y = y; }
        public T X { get; set; }
        public T Y { get; set; }
    }

    public class Point3d<T>
    {
        public Point3d() { }
        public Point3d(T x, T y, T z) { X = x; Y = y; Z = z; }
        public T X { get; set; }
        public T Y { get; set; }
        public T Z { get; set; }
    }

    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second) { First = first; Second = second; }
        public T1 First { get; set; }
        public T2 Second { get; set; }
    }
}
