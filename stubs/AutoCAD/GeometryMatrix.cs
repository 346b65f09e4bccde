// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Geometry (Matrix3d, Plane):
// only what the plug-in calls, with real matrix maths.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>A 4x4 affine transform, row-major, acting on column vectors (p' = M p).
    /// The default value is the zero matrix.</summary>
    public readonly struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("A matrix takes 16 values.", nameof(data));
            m = (double[])data.Clone();
        }

        public double this[int row, int column] => m == null ? 0 : m[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Right-handed rotation by angle (radians) about axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new double[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                0, 0, 0, 1
            };
            return Displacement(center.GetAsVector()) * new Matrix3d(r) * Displacement(-center.GetAsVector());
        }

        /// <summary>Reflection in a plane.</summary>
        public static Matrix3d Mirroring(Plane plane)
        {
            var n = plane.Normal.GetNormal();
            double d = n.DotProduct(plane.PointOnPlane.GetAsVector());
            return new Matrix3d(new double[]
            {
                1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, 2 * d * n.X,
                -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, 2 * d * n.Y,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, 2 * d * n.Z,
                0, 0, 0, 1
            });
        }

        /// <summary>Maps the coordinate system (fromOrigin, fromX, fromY, fromZ) onto (toOrigin, toX, toY, toZ).</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis) =>
            Frame(toOrigin, toXAxis, toYAxis, toZAxis) * Frame(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

        /// <summary>From a plane's own coordinates (axes by the arbitrary axis rule for its normal) to world.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Plane.ArbitraryAxes(normal, out var x, out var y, out var z);
            return Frame(Point3d.Origin, x, y, z);
        }

        internal static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });

        public double Determinant
        {
            get
            {
                Invert(out double det);
                return det;
            }
        }

        /// <summary>The inverse; a singular matrix throws.</summary>
        public Matrix3d Inverse()
        {
            var inv = Invert(out _);
            if (inv == null) throw new InvalidOperationException("The matrix is singular.");
            return new Matrix3d(inv);
        }

        // Gauss-Jordan elimination with partial pivoting on the full 4x4.
        private double[] Invert(out double det)
        {
            var a = new double[16];
            if (m != null) Array.Copy(m, a, 16);
            var b = Identity.m.Clone() as double[];
            det = 1;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
                if (Math.Abs(a[pivot * 4 + col]) < 1e-300) { det = 0; return null; }
                if (pivot != col)
                {
                    det = -det;
                    for (int k = 0; k < 4; k++)
                    {
                        (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                        (b[col * 4 + k], b[pivot * 4 + k]) = (b[pivot * 4 + k], b[col * 4 + k]);
                    }
                }
                double p = a[col * 4 + col];
                det *= p;
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= p; b[col * 4 + k] /= p; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r * 4 + col];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; b[r * 4 + k] -= f * b[col * 4 + k]; }
                }
            }
            return b;
        }

        internal Point3d Apply(Point3d p)
        {
            double w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
            if (w == 0) w = 1;
            return new Point3d(
                (this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3]) / w,
                (this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3]) / w,
                (this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]) / w);
        }

        internal Vector3d Apply(Vector3d v) => new Vector3d(
            this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
            this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
            this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public bool IsEqualTo(Matrix3d other)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (Math.Abs(this[i, j] - other[i, j]) > Tolerance.Global.EqualVector) return false;
            return true;
        }
        public bool Equals(Matrix3d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Matrix3d other && Equals(other);
        public override int GetHashCode() => this[0, 3].GetHashCode() ^ this[1, 3].GetHashCode() ^ this[2, 3].GetHashCode();
    }

    /// <summary>An unbounded plane through a point, with a unit normal.</summary>
    public class Plane : Surface
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            if (normal.IsZeroLength()) throw new ArgumentException("A plane needs a non-zero normal.", nameof(normal));
            PointOnPlane = origin;
            Normal = normal.GetNormal();
        }

        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }

        public double SignedDistanceTo(Point3d point) => (point - PointOnPlane).DotProduct(Normal);

        // The arbitrary axis rule: X is world Y x N when N is close to world Z, else world Z x N.
        internal static void ArbitraryAxes(Vector3d normal, out Vector3d x, out Vector3d y, out Vector3d z)
        {
            z = normal.GetNormal();
            const double limit = 1.0 / 64;
            x = (Math.Abs(z.X) < limit && Math.Abs(z.Y) < limit ? Vector3d.YAxis.CrossProduct(z) : Vector3d.ZAxis.CrossProduct(z)).GetNormal();
            y = z.CrossProduct(x).GetNormal();
        }
    }
}
