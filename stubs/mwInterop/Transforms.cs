// Stands in for the MeldeRix engine's (mwInterop) 4x4 transforms: TransformationMatrix and TransformationMatrixManaged.
// Real maths: row-major [row, column], points are column vectors (M x p), column 3 holds the translation,
// Multiply and operator * post-multiply (a * b applies b first), rotations are in degrees unless AngleUnit.Radiant.
using System;
using System.Runtime.CompilerServices;

namespace MeldeRix
{
    public class TransformationMatrixManaged
    {
        private readonly float[] d = new float[16];

        /// <summary>Sixteen values in row-major order.</summary>
        public TransformationMatrixManaged(float[] data) { Array.Copy(data, d, 16); }
        public TransformationMatrixManaged(bool identity) { if (identity) d[0] = d[5] = d[10] = d[15] = 1; }
        public TransformationMatrixManaged(TransformationMatrix m) : this(m.Managed.d) { }

        public float this[int r, int c] { get => d[r * 4 + c]; internal set => d[r * 4 + c] = value; }

        public float[] GetData() => (float[])d.Clone();

        public float[,] To4x4Array()
        {
            var a = new float[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    a[r, c] = this[r, c];
            return a;
        }

        public static TransformationMatrixManaged operator *(TransformationMatrixManaged a, TransformationMatrixManaged b)
        {
            var m = new TransformationMatrixManaged(false);
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c];
                    m[r, c] = s;
                }
            return m;
        }

        public static TransformationMatrixManaged Create3dRotation(Vectorf axis, float angle, AngleUnit unit = AngleUnit.Degree)
        {
            double a = unit == AngleUnit.Radiant ? angle : angle * Math.PI / 180.0;
            var n = axis.Normalized();
            float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a), t = 1 - cos;
            float x = n.X, y = n.Y, z = n.Z;
            return new TransformationMatrixManaged(new[]
            {
                t * x * x + cos,     t * x * y - sin * z, t * x * z + sin * y, 0,
                t * x * y + sin * z, t * y * y + cos,     t * y * z - sin * x, 0,
                t * x * z - sin * y, t * y * z + sin * x, t * z * z + cos,     0,
                0, 0, 0, 1
            });
        }

        internal static TransformationMatrixManaged Create3dTranslation(float x, float y, float z)
        {
            var m = new TransformationMatrixManaged(true);
            m[0, 3] = x; m[1, 3] = y; m[2, 3] = z;
            return m;
        }

        /// <summary>General 4x4 inverse (Gauss-Jordan with partial pivoting); a singular matrix gives NaN entries.</summary>
        public TransformationMatrixManaged Inverted()
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                a[r, 4 + r] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int p = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[p, col])) p = r;
                for (int c = 0; c < 8; c++) (a[col, c], a[p, c]) = (a[p, c], a[col, c]);
                double piv = a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] /= piv;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            var m = new TransformationMatrixManaged(false);
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = (float)a[r, 4 + c];
            return m;
        }

        /// <summary>M x (v, w): w = 1 for a point, 0 for a direction.</summary>
        internal Vectorf Apply(Vectorf v, float w)
        {
            return new Vectorf(
                this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z + this[0, 3] * w,
                this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z + this[1, 3] * w,
                this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z + this[2, 3] * w);
        }
    }

    public class TransformationMatrix
    {
        internal TransformationMatrixManaged Managed;

        public TransformationMatrix() { Managed = new TransformationMatrixManaged(true); }
        public TransformationMatrix(TransformationMatrixManaged m) { Managed = new TransformationMatrixManaged(m.GetData()); }

        public static explicit operator TransformationMatrix(TransformationMatrixManaged m) => new TransformationMatrix(m);

        public static TransformationMatrix Create3dRotation(Vectorf axis, float angle)
        {
            return new TransformationMatrix { Managed = TransformationMatrixManaged.Create3dRotation(axis, angle) };
        }

        /// <summary>Rotation about an axis through the given centre.</summary>
        public static TransformationMatrix Create3dRotation(Vectorf axis, Point3d<float> center, float angle)
        {
            var m = TransformationMatrixManaged.Create3dTranslation(center.X, center.Y, center.Z)
                * TransformationMatrixManaged.Create3dRotation(axis, angle)
                * TransformationMatrixManaged.Create3dTranslation(-center.X, -center.Y, -center.Z);
            return new TransformationMatrix { Managed = m };
        }

        public static TransformationMatrix Create3dTranslation(Point3d<float> p)
        {
            return new TransformationMatrix { Managed = TransformationMatrixManaged.Create3dTranslation(p.X, p.Y, p.Z) };
        }

        public void LoadIdentity() { Managed = new TransformationMatrixManaged(true); }
        public void Invert() { Managed = Managed.Inverted(); }
        /// <summary>this = this x m.</summary>
        public void Multiply(TransformationMatrix m) { Managed = Managed * m.Managed; }
        public float Item(int r, int c) => Managed[r, c];

        [IndexerName("Cell")]
        public float this[int r, int c] => Managed[r, c];

        public static TransformationMatrix operator *(TransformationMatrix a, TransformationMatrix b)
        {
            return new TransformationMatrix { Managed = a.Managed * b.Managed };
        }
    }
}
