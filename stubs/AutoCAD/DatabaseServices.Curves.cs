// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.DatabaseServices (curves: Curve, Line, Arc,
// Circle, Polyline, Polyline3d, Spline, Ellipse): only what the plug-in calls. Every curve member computes from
// the curve's own points: lines and arcs exactly, splines and ellipses through fine line pieces where no closed
// form is at hand (their points and derivatives are exact).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    public enum Poly3dType { SimplePoly = 0 }
    internal enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Empty = 4 }
    public enum KnotParameterizationEnum { Chord = 0 }

    // A piece of a curve: a straight segment or a circular arc, evaluated over u in [0, 1].
    internal abstract class Seg
    {
        public abstract Point3d At(double u);
        public abstract Vector3d Deriv(double u);
        public abstract double Length { get; }
        // u of the point nearest p; below 0 or above 1 only where allowed (extension).
        public abstract double Closest(Point3d p, bool below, bool above);
        public abstract void AddExtents(ref Extents3d e);
        public abstract Seg Transformed(Matrix3d m);
        public Point3d Start => At(0);
        public Point3d End => At(1);
    }

    internal sealed class LineSeg : Seg
    {
        public readonly Point3d A, B;
        public LineSeg(Point3d a, Point3d b) { A = a; B = b; }
        public override Point3d At(double u) => A + (B - A) * u;
        public override Vector3d Deriv(double u) => B - A;
        public override double Length => A.DistanceTo(B);
        public override double Closest(Point3d p, bool below, bool above)
        {
            var d = B - A; double l2 = d.LengthSqrd;
            if (l2 == 0) return 0;
            double u = (p - A).DotProduct(d) / l2;
            if (!below && u < 0) u = 0;
            if (!above && u > 1) u = 1;
            return u;
        }
        public override void AddExtents(ref Extents3d e) { e.AddPoint(A); e.AddPoint(B); }
        public override Seg Transformed(Matrix3d m) => new LineSeg(A.TransformBy(m), B.TransformBy(m));
    }

    internal sealed class ArcSeg : Seg
    {
        public readonly Point3d C;
        public readonly double R, A0, Sweep; // Sweep > 0: counter-clockwise about N
        public readonly Vector3d X, Y, N;
        public ArcSeg(Point3d c, double r, Vector3d x, Vector3d n, double a0, double sweep)
        {
            C = c; R = r; N = n.GetNormal(); X = x.GetNormal(); Y = N.CrossProduct(X); A0 = a0; Sweep = sweep;
        }
        public override Point3d At(double u) { double a = A0 + Sweep * u; return C + (X * Math.Cos(a) + Y * Math.Sin(a)) * R; }
        public override Vector3d Deriv(double u) { double a = A0 + Sweep * u; return (X * -Math.Sin(a) + Y * Math.Cos(a)) * (R * Sweep); }
        public override double Length => R * Math.Abs(Sweep);
        public double AngleOf(Point3d p) { var v = p - C; return Math.Atan2(v.DotProduct(Y), v.DotProduct(X)); }
        // u of the angle a on this arc (may lie outside [0,1]: the nearer side of the gap is taken).
        public double UOf(double a)
        {
            if (Sweep == 0) return 0;
            double d = (a - A0) * Math.Sign(Sweep);
            d -= 2 * Math.PI * Math.Floor(d / (2 * Math.PI));
            double u = d / Math.Abs(Sweep);
            if (u > 1 + 1e-12)
            {
                double back = (2 * Math.PI - d) / Math.Abs(Sweep); // distance before the start, in u
                if (back < u - 1) u = -back;
            }
            return u;
        }
        public override double Closest(Point3d p, bool below, bool above)
        {
            var v = p - C; v -= N * v.DotProduct(N);
            if (v.IsZeroLength()) return 0;
            double u = UOf(Math.Atan2(v.DotProduct(Y), v.DotProduct(X)));
            if (u >= 0 && u <= 1) return u;
            if (u < 0 && below || u > 1 && above) return u;
            return p.DistanceTo(At(0)) <= p.DistanceTo(At(1)) ? 0 : 1;
        }
        public override void AddExtents(ref Extents3d e)
        {
            e.AddPoint(At(0)); e.AddPoint(At(1));
            for (int k = 0; k < 3; k++)
            {
                double t = Math.Atan2(Y[k], X[k]);
                foreach (var a in new[] { t, t + Math.PI })
                {
                    double u = UOf(a);
                    if (u >= 0 && u <= 1) e.AddPoint(At(u));
                }
            }
        }
        public override Seg Transformed(Matrix3d m)
        {
            var c = C.TransformBy(m);
            var x = X.TransformBy(m); var y = Y.TransformBy(m);
            double r = R * x.Length;
            var n = x.CrossProduct(y).GetNormal();
            return new ArcSeg(c, r, x, n, A0, Sweep);
        }
        public static ArcSeg FromBulge(Point3d a, Point3d b, double bulge, Vector3d normal)
        {
            double sweep = 4 * Math.Atan(bulge);
            var chord = b - a; double c = chord.Length;
            double r = c / (2 * Math.Sin(Math.Abs(sweep) / 2));
            var n = normal.GetNormal();
            var mid = a + chord / 2;
            // Centre lies left of the chord (about n) for a counter-clockwise arc.
            var left = n.CrossProduct(chord).GetNormal();
            double h = r * Math.Cos(sweep / 2) * Math.Sign(sweep);
            var centre = mid + left * h;
            var x = (a - centre).GetNormal();
            return new ArcSeg(centre, r, x, n, 0, sweep);
        }
    }

    internal struct Piece
    {
        public Seg Seg; public double P0, P1;
        public Piece(Seg seg, double p0, double p1) { Seg = seg; P0 = p0; P1 = p1; }
    }

    internal static class CurveMath
    {
        public const double Eps = 1e-9;

        // Arbitrary axis algorithm: the X axis of the object coordinate system of a normal.
        public static Vector3d OcsX(Vector3d n) { Plane.ArbitraryAxes(n, out var x, out _, out _); return x; }

        /// <summary>The normal of the plane of a loop of points (Z for a loop without area).</summary>
        public static Vector3d LoopNormal(IList<Point3d> points)
        {
            var n = new Vector3d(0, 0, 0);
            for (int i = 0; i < points.Count; i++) n += (points[i] - Point3d.Origin).CrossProduct(points[(i + 1) % points.Count] - Point3d.Origin);
            return n.IsZeroLength() ? Vector3d.ZAxis : n.GetNormal();
        }

        public static Point3d ToWcs(Point2d p, double elevation, Vector3d n)
        {
            var x = OcsX(n); var y = n.GetNormal().CrossProduct(x);
            return Point3d.Origin + x * p.X + y * p.Y + n.GetNormal() * elevation;
        }

        public static Point2d ToOcs(Point3d p, Vector3d n)
        {
            var x = OcsX(n); var y = n.GetNormal().CrossProduct(x); var v = p - Point3d.Origin;
            return new Point2d(v.DotProduct(x), v.DotProduct(y));
        }


        // Candidate intersections of two segments (lines taken as infinite, arcs as whole circles),
        // returned with their u on each.
        public static IEnumerable<(Point3d P, double U1, double U2)> Cross(Seg a, Seg b)
        {
            var found = new List<Point3d>();
            if (a is LineSeg la && b is LineSeg lb) { var p = LineLine(la.A, la.B - la.A, lb.A, lb.B - lb.A); if (p.HasValue) found.Add(p.Value); }
            else if (a is LineSeg l1 && b is ArcSeg c1) found.AddRange(LineCircle(l1.A, l1.B - l1.A, c1));
            else if (a is ArcSeg c2 && b is LineSeg l2) found.AddRange(LineCircle(l2.A, l2.B - l2.A, c2));
            else if (a is ArcSeg ca && b is ArcSeg cb) found.AddRange(CircleCircle(ca, cb));
            foreach (var p in found) yield return (p, U(a, p), U(b, p));
        }

        private static double U(Seg s, Point3d p)
        {
            if (s is LineSeg l) { var d = l.B - l.A; return d.LengthSqrd == 0 ? 0 : (p - l.A).DotProduct(d) / d.LengthSqrd; }
            var c = (ArcSeg)s; return c.UOf(c.AngleOf(p));
        }

        private static Point3d? LineLine(Point3d p, Vector3d d, Point3d q, Vector3d e)
        {
            var n = d.CrossProduct(e);
            double nn = n.LengthSqrd;
            if (nn < 1e-20 * d.LengthSqrd * e.LengthSqrd) return null;
            var w = q - p;
            double s = w.CrossProduct(e).DotProduct(n) / nn, t = w.CrossProduct(d).DotProduct(n) / nn;
            Point3d a = p + d * s, b = q + e * t;
            return a.DistanceTo(b) <= 1e-6 * Math.Max(1, d.Length + e.Length) ? a + (b - a) / 2 : (Point3d?)null;
        }

        private static IEnumerable<Point3d> LineCircle(Point3d p, Vector3d d, ArcSeg c)
        {
            double dn = d.DotProduct(c.N);
            if (Math.Abs(dn) > 1e-12 * d.Length)
            {
                // The line pierces the circle's plane once.
                var hit = p + d * ((c.C - p).DotProduct(c.N) / dn);
                if (Math.Abs(hit.DistanceTo(c.C) - c.R) <= 1e-6 * Math.Max(1, c.R)) yield return hit;
                yield break;
            }
            if (Math.Abs((p - c.C).DotProduct(c.N)) > 1e-6 * Math.Max(1, c.R)) yield break;
            var f = p - c.C; double A = d.LengthSqrd, B = 2 * f.DotProduct(d), C = f.LengthSqrd - c.R * c.R;
            double disc = B * B - 4 * A * C;
            if (disc < -1e-9 * B * B) yield break;
            if (disc <= 1e-12 * B * B) { yield return p + d * (-B / (2 * A)); yield break; }
            double sq = Math.Sqrt(disc);
            yield return p + d * ((-B - sq) / (2 * A));
            yield return p + d * ((-B + sq) / (2 * A));
        }

        private static IEnumerable<Point3d> CircleCircle(ArcSeg a, ArcSeg b)
        {
            if (!a.N.IsParallelTo(b.N, new Tolerance(1e-9, 1e-9)) || Math.Abs((b.C - a.C).DotProduct(a.N)) > 1e-6 * Math.Max(1, a.R)) yield break;
            var v = b.C - a.C; double d = v.Length;
            if (d < 1e-12 || d > a.R + b.R + 1e-9 || d < Math.Abs(a.R - b.R) - 1e-9) yield break;
            double x = (d * d + a.R * a.R - b.R * b.R) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
            var ex = v / d; var ey = a.N.CrossProduct(ex);
            var m = a.C + ex * x;
            yield return m + ey * h;
            if (h > 1e-9) yield return m - ey * h;
        }

        // Signed area (about n) enclosed by the pieces, closed by the chord from end to start.
        public static double Area(IList<Piece> pieces, Vector3d n)
        {
            if (pieces.Count == 0) return 0;
            var o = pieces[0].Seg.Start; double twice = 0, caps = 0;
            foreach (var p in pieces)
            {
                twice += (p.Seg.Start - o).CrossProduct(p.Seg.End - o).DotProduct(n);
                if (p.Seg is ArcSeg c)
                {
                    double s = Math.Abs(c.Sweep), sign = Math.Sign(c.Sweep) * Math.Sign(c.N.DotProduct(n));
                    caps += sign * c.R * c.R / 2 * (s - Math.Sin(s));
                }
            }
            return twice / 2 + caps;
        }
    }

    public abstract class Curve : Entity
    {
        // The curve as pieces with their parameter ranges, in order.
        internal abstract List<Piece> Pieces();

        public virtual bool Closed { get => IsClosedShape; set { } }
        internal bool IsClosedShape { get { var p = Pieces(); return p.Count > 0 && p[0].Seg.Start.IsEqualTo(p[p.Count - 1].Seg.End, new Tolerance(1e-9, 1e-9)); } }
        public virtual Point3d StartPoint { get => Pieces()[0].Seg.Start; set => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get { var p = Pieces(); return p[p.Count - 1].Seg.End; } set => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable); }
        public virtual double StartParam => Pieces()[0].P0;
        public virtual double EndParam { get { var p = Pieces(); return p[p.Count - 1].P1; } }
        public bool IsPlanar { get { try { GetPlane(); return true; } catch (Autodesk.AutoCAD.Runtime.Exception) { return false; } } }
        internal virtual Vector3d PlaneNormal => Vector3d.ZAxis;

        /// <summary>The plane of a planar curve (through its start point); throws when its points leave that plane.</summary>
        public override Plane GetPlane()
        {
            var n = PlaneNormal; var o = StartPoint;
            foreach (var p in Pieces())
                if (Math.Abs((p.Seg.End - o).DotProduct(n)) > 1e-6 * Math.Max(1, (p.Seg.End - o).Length) || Math.Abs((p.Seg.At(0.5) - o).DotProduct(n)) > 1e-6 * Math.Max(1, (p.Seg.At(0.5) - o).Length))
                    throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);
            return new Plane(o, n);
        }

        /// <summary>The curve projected onto the plane along the direction (the projection applied as a transform).</summary>
        public Curve GetProjectedCurve(Plane planeToProjectOn, Vector3d projectionDirection)
        {
            var n = planeToProjectOn.Normal; var d = projectionDirection; double dn = d.DotProduct(n);
            if (Math.Abs(dn) < 1e-12) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            // p' = p - d ((p - o)·n) / (d·n)
            var o = planeToProjectOn.PointOnPlane.GetAsVector(); double k = o.DotProduct(n) / dn;
            var m = new double[16];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) m[r * 4 + c] = (r == c ? 1 : 0) - d[r] * n[c] / dn;
                m[r * 4 + 3] = d[r] * k;
            }
            m[15] = 1;
            return (Curve)GetTransformedCopy(new Matrix3d(m));
        }

        public virtual double Area => Math.Abs(CurveMath.Area(Pieces(), PlaneNormal));

        private static System.Exception Invalid() => new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);

        private (Piece piece, double u) Locate(double param) { var (p, u, _) = Locate(Pieces(), param); return (p, u); }

        private static (Piece piece, double u, int index) Locate(List<Piece> pieces, double param)
        {
            if (pieces.Count == 0) throw Invalid();
            double lo = pieces[0].P0, hi = pieces[pieces.Count - 1].P1, tol = 1e-9 * Math.Max(1, Math.Abs(hi - lo));
            if (param < lo - tol || param > hi + tol) throw Invalid();
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                if (param <= p.P1 + tol) return (p, p.P1 == p.P0 ? 0 : Math.Max(0, Math.Min(1, (param - p.P0) / (p.P1 - p.P0))), i);
            }
            return (pieces[pieces.Count - 1], 1, pieces.Count - 1);
        }

        public virtual Point3d GetPointAtParameter(double value) { var (p, u) = Locate(value); return p.Seg.At(u); }

        public virtual Vector3d GetFirstDerivative(double value)
        {
            var (p, u) = Locate(value);
            return p.P1 == p.P0 ? p.Seg.Deriv(u) : p.Seg.Deriv(u) / (p.P1 - p.P0);
        }

        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        public virtual double GetDistanceAtParameter(double value)
        {
            var pieces = Pieces(); double d = 0;
            var (at, u, index) = Locate(pieces, value);
            for (int i = 0; i < index; i++) d += pieces[i].Seg.Length;
            return d + at.Seg.Length * u;
        }

        public virtual double GetParameterAtDistance(double dist)
        {
            var pieces = Pieces(); double d = 0, total = pieces.Sum(p => p.Seg.Length);
            if (dist < -1e-9 * Math.Max(1, total) || dist > total + 1e-9 * Math.Max(1, total)) throw Invalid();
            foreach (var p in pieces)
            {
                double l = p.Seg.Length;
                if (dist <= d + l) return p.P0 + (l == 0 ? 0 : (dist - d) / l) * (p.P1 - p.P0);
                d += l;
            }
            return pieces[pieces.Count - 1].P1;
        }

        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));

        // Nearest piece and u to a point (extension before the start and after the end where asked).
        private (Piece piece, double u, double dist) Nearest(Point3d point, bool extend)
        {
            var pieces = Pieces();
            (Piece, double, double) best = (default, 0, double.MaxValue);
            for (int i = 0; i < pieces.Count; i++)
            {
                var s = pieces[i].Seg;
                double u = s.Closest(point, extend && i == 0, extend && i == pieces.Count - 1);
                double d = s.At(u).DistanceTo(point);
                if (d < best.Item3 - 1e-12) best = (pieces[i], u, d);
            }
            return best;
        }

        public virtual double GetParameterAtPoint(Point3d point)
        {
            var (p, u, d) = Nearest(point, false);
            if (d > 1e-6 * Math.Max(1, point.GetAsVector().Length)) throw Invalid();
            return p.P0 + u * (p.P1 - p.P0);
        }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var (p, u, _) = Nearest(givenPoint, extend);
            return p.Seg.At(u);
        }

        internal override IEnumerable<Seg> Segments() => Pieces().Select(p => p.Seg);

        /// <summary>Curves offset by the distance: positive to the right of the direction of travel (about the
        /// curve's normal), so outward for counter-clockwise loops and circles.</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);

        public virtual DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            double from = StartParam, end = EndParam;
            var cuts = parameters.Where(t => t > from + CurveMath.Eps && t < end - CurveMath.Eps).Distinct().OrderBy(t => t).ToList();
            var result = new DBObjectCollection();
            foreach (var t in cuts.Concat(new[] { end }))
            {
                if (t - from > CurveMath.Eps) result.Add(Part(from, t));
                from = t;
            }
            return result;
        }

        // The curve between two parameters, as a curve of the same kind where it has one.
        internal virtual Curve Part(double from, double to) => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);

        public virtual void ReverseCurve() => throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);

        /// <summary>The curve as a spline (lines and arcs exactly, as rational quadratic pieces).</summary>
        public Spline Spline => this is Spline own ? (Spline)own.Clone() : Spline.FromPieces(Pieces());

        public static Curve CreateFromGeCurve(Curve3d geCurve)
        {
            if (geCurve is ExternalCurve3d ext) return CreateFromGeCurve(ext.NativeCurve);
            if (geCurve is LineSegment3d l) return new Line(l.StartPoint, l.EndPoint);
            if (geCurve is CircularArc3d a)
            {
                if (Math.Abs(a.EndAngle - a.StartAngle - 2 * Math.PI) < 1e-12) return new Circle(a.Center, a.Normal, a.Radius);
                var arc = new Arc(a.Center, a.Normal, a.Radius, 0, a.EndAngle - a.StartAngle);
                // Start angle measured from the arc's reference vector, turned into the OCS angle.
                var x = CurveMath.OcsX(a.Normal); var y = a.Normal.CrossProduct(x);
                var s = a.StartPoint - a.Center; double start = Math.Atan2(s.DotProduct(y), s.DotProduct(x));
                arc.StartAngle = start; arc.EndAngle = start + a.EndAngle - a.StartAngle;
                return arc;
            }
            // This stub converts only line segments and circular arcs, also when they are wrapped
            // as external curves, and throws for every other geometry curve. AutoCAD also turns
            // NURBS and elliptical geometry curves into splines and ellipses.
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable);
        }
    }

    public class Line : Curve
    {
        private Point3d start, end;
        public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }
        internal override string DxfName => "LINE";

        public override Point3d StartPoint { get => start; set => start = value; }
        public override Point3d EndPoint { get => end; set => end = value; }
        public Vector3d Delta => end - start;
        public double Length => start.DistanceTo(end);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override bool Closed { get => false; set { } }
        public override double Area => 0;
        internal override Vector3d PlaneNormal => Normal;

        internal override List<Piece> Pieces() => new List<Piece> { new Piece(new LineSeg(start, end), 0, Length) };
        public override void TransformBy(Matrix3d transform) { start = start.TransformBy(transform); end = end.TransformBy(transform); Normal = Normal.TransformBy(transform).GetNormal(); }
        internal override Curve Part(double from, double to) => new Line(GetPointAtParameter(from), GetPointAtParameter(to)) { }.WithPropertiesOf(this);
        public override void ReverseCurve() { var s = start; start = end; end = s; }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var right = (end - start).CrossProduct(Normal).GetNormal() * offsetDist;
            return new DBObjectCollection { new Line(start + right, end + right).WithPropertiesOf(this) };
        }
    }

    public class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal.GetNormal(); Radius = radius; }
        internal override string DxfName => "CIRCLE";

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Thickness { get; set; }
        public override bool Closed { get => true; set { } }
        public override double Area => Math.PI * Radius * Radius;
        internal override Vector3d PlaneNormal => Normal;

        internal override List<Piece> Pieces() => new List<Piece> { new Piece(new ArcSeg(Center, Radius, CurveMath.OcsX(Normal), Normal, 0, 2 * Math.PI), 0, 2 * Math.PI) };
        public override void TransformBy(Matrix3d transform)
        {
            // A non-uniform scale is not rejected here: the new radius follows the scale along the
            // OCS X axis alone and the result stays a circle. AutoCAD refuses to scale a circle
            // non-uniformly and throws an exception.
            var x = CurveMath.OcsX(Normal).TransformBy(transform); var y = Normal.CrossProduct(CurveMath.OcsX(Normal)).TransformBy(transform);
            // A mirror keeps the normal's side (the circle runs the other way round).
            Center = Center.TransformBy(transform); Radius *= x.Length; Normal = x.CrossProduct(y).GetNormal() * (transform.Determinant < 0 ? -1 : 1);
        }
        internal override Curve Part(double from, double to) => new Arc(Center, Normal, Radius, from, to).WithPropertiesOf(this);

        public override DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            // A circle opens at the first parameter and runs once round from there.
            var cuts = parameters.Select(t => t - 2 * Math.PI * Math.Floor(t / (2 * Math.PI))).Distinct().OrderBy(t => t).ToList();
            var result = new DBObjectCollection();
            if (cuts.Count == 0) return result;
            for (int i = 0; i < cuts.Count; i++)
            {
                double a = cuts[i], b = i + 1 < cuts.Count ? cuts[i + 1] : cuts[0] + 2 * Math.PI;
                if (b - a > CurveMath.Eps) result.Add(Part(a, b));
            }
            return result;
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            return new DBObjectCollection { new Circle(Center, Normal, Radius + offsetDist).WithPropertiesOf(this) };
        }
    }

    public class Arc : Curve
    {
        private double startAngle, endAngle;
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        internal override string DxfName => "ARC";

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        /// <summary>Angles in the arc's object coordinate system, kept in [0, 2π).</summary>
        public double StartAngle { get => startAngle; set => startAngle = Norm(value); }
        public double EndAngle { get => endAngle; set => endAngle = Norm(value); }
        public double TotalAngle { get { double s = endAngle - startAngle; return s <= 0 ? s + 2 * Math.PI : s; } }
        public override bool Closed { get => false; set { } }
        internal override Vector3d PlaneNormal => Normal;
        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

        public override double StartParam => startAngle;
        public override double EndParam => startAngle + TotalAngle;

        internal override List<Piece> Pieces() =>
            new List<Piece> { new Piece(new ArcSeg(Center, Radius, CurveMath.OcsX(Normal), Normal, startAngle, TotalAngle), StartParam, EndParam) };

        public override void TransformBy(Matrix3d transform)
        {
            // Transform the end points and the centre, and rebuild the angles in the new OCS.
            Point3d s = StartPoint.TransformBy(transform), e = EndPoint.TransformBy(transform);
            var x = CurveMath.OcsX(Normal).TransformBy(transform); var y = Normal.CrossProduct(CurveMath.OcsX(Normal)).TransformBy(transform);
            // As with Circle, a non-uniform scale is not rejected here: only the scale along the
            // OCS X axis reaches the radius. AutoCAD throws for an arc scaled non-uniformly.
            Center = Center.TransformBy(transform); Radius *= x.Length;
            var n = x.CrossProduct(y).GetNormal();
            // A mirror keeps the normal's side and swaps the ends.
            if (transform.Determinant < 0) { var t = s; s = e; e = t; n = -n; }
            Normal = n;
            var ox = CurveMath.OcsX(n); var oy = n.CrossProduct(ox);
            StartAngle = Math.Atan2((s - Center).DotProduct(oy), (s - Center).DotProduct(ox));
            EndAngle = Math.Atan2((e - Center).DotProduct(oy), (e - Center).DotProduct(ox));
        }

        internal override Curve Part(double from, double to) => new Arc(Center, Normal, Radius, from, to).WithPropertiesOf(this);

        public override void ReverseCurve()
        {
            // Reversing flips the normal; the angles are rebuilt in the flipped OCS.
            Point3d s = StartPoint, e = EndPoint;
            Normal = -Normal;
            var ox = CurveMath.OcsX(Normal); var oy = Normal.CrossProduct(ox);
            StartAngle = Math.Atan2((e - Center).DotProduct(oy), (e - Center).DotProduct(ox));
            EndAngle = Math.Atan2((s - Center).DotProduct(oy), (s - Center).DotProduct(ox));
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            return new DBObjectCollection { new Arc(Center, Normal, Radius + offsetDist, startAngle, endAngle).WithPropertiesOf(this) };
        }
    }

    /// <summary>A lightweight polyline: 2d vertices in its object coordinate system (Normal, Elevation) with bulges and widths.</summary>
    public class Polyline : Curve
    {
        private struct V { public Point2d P; public double Bulge, Sw, Ew; }
        private List<V> vertices = new List<V>();
        private bool closed;

        public Polyline() { }
        public Polyline(int vertices) { }
        internal override string DxfName => "LWPOLYLINE";

        public int NumberOfVertices => vertices.Count;
        public override bool Closed { get => closed; set => closed = value; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double Length => Pieces().Sum(p => p.Seg.Length);
        internal override Vector3d PlaneNormal => Normal;

        private void CheckIndex(int index, int count)
        {
            if (index < 0 || index >= count) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidIndex);
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            CheckIndex(index, vertices.Count + 1);
            vertices.Insert(index, new V { P = pt, Bulge = bulge, Sw = startWidth, Ew = endWidth });
        }

        public void RemoveVertexAt(int index) { CheckIndex(index, vertices.Count); vertices.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { CheckIndex(index, vertices.Count); return vertices[index].P; }
        public Point3d GetPoint3dAt(int index) => CurveMath.ToWcs(GetPoint2dAt(index), Elevation, Normal);
        public void SetPointAt(int index, Point2d pt) { CheckIndex(index, vertices.Count); var v = vertices[index]; v.P = pt; vertices[index] = v; }
        public double GetBulgeAt(int index) { CheckIndex(index, vertices.Count); return vertices[index].Bulge; }
        public void SetBulgeAt(int index, double bulge) { CheckIndex(index, vertices.Count); var v = vertices[index]; v.Bulge = bulge; vertices[index] = v; }
        public double GetStartWidthAt(int index) { CheckIndex(index, vertices.Count); return vertices[index].Sw; }
        public double GetEndWidthAt(int index) { CheckIndex(index, vertices.Count); return vertices[index].Ew; }

        private int SegmentCount => vertices.Count < 2 ? 0 : closed ? vertices.Count : vertices.Count - 1;

        internal SegmentType GetSegmentType(int index)
        {
            if (index < 0 || index >= SegmentCount) return SegmentType.Empty;
            var a = vertices[index].P; var b = vertices[(index + 1) % vertices.Count].P;
            if (a.GetDistanceTo(b) <= 1e-12) return SegmentType.Coincident;
            return vertices[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
        }

        private Seg Segment(int index)
        {
            var a = GetPoint3dAt(index); var b = GetPoint3dAt((index + 1) % vertices.Count);
            double bulge = vertices[index].Bulge;
            return bulge == 0 || a.IsEqualTo(b, new Tolerance(1e-12, 1e-12)) ? (Seg)new LineSeg(a, b) : ArcSeg.FromBulge(a, b, bulge, Normal);
        }

        internal override List<Piece> Pieces()
        {
            var list = new List<Piece>();
            for (int i = 0; i < SegmentCount; i++) list.Add(new Piece(Segment(i), i, i + 1));
            if (list.Count == 0 && vertices.Count == 1) list.Add(new Piece(new LineSeg(GetPoint3dAt(0), GetPoint3dAt(0)), 0, 0));
            return list;
        }

        public CircularArc3d GetArcSegmentAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Arc) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            var s = (ArcSeg)Segment(index);
            // Counter-clockwise about the arc's own normal, starting at the segment's start or end.
            return s.Sweep > 0
                ? new CircularArc3d(s.C, s.N, s.X, s.R, 0, s.Sweep)
                : new CircularArc3d(s.C, -s.N, s.At(1) - s.C, s.R, 0, -s.Sweep);
        }

        public CircularArc2d GetArcSegment2dAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Arc) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
            Point2d a = vertices[index].P, b = vertices[(index + 1) % vertices.Count].P;
            double bulge = vertices[index].Bulge, sweep = 4 * Math.Atan(bulge);
            var s = ArcSeg.FromBulge(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0), bulge, Vector3d.ZAxis);
            var c = new Point2d(s.C.X, s.C.Y);
            double start = Math.Atan2(a.Y - c.Y, a.X - c.X), end = Math.Atan2(b.Y - c.Y, b.X - c.X);
            return new CircularArc2d(c, s.R, start, end, sweep < 0);
        }

        public override void TransformBy(Matrix3d transform)
        {
            var points = Enumerable.Range(0, vertices.Count).Select(i => GetPoint3dAt(i).TransformBy(transform)).ToList();
            var x = CurveMath.OcsX(Normal).TransformBy(transform); var y = Normal.CrossProduct(CurveMath.OcsX(Normal)).TransformBy(transform);
            double scale = x.Length;
            bool mirror = transform.Determinant < 0;
            // A mirror keeps the normal's side; the bulges change sign.
            var n = x.CrossProduct(y).GetNormal() * (mirror ? -1 : 1);
            Normal = n;
            Elevation = points.Count > 0 ? (points[0] - Point3d.Origin).DotProduct(n) : (Point3d.Origin + n * Elevation).TransformBy(transform).GetAsVector().DotProduct(n);
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                v.P = CurveMath.ToOcs(points[i], n);
                if (mirror) v.Bulge = -v.Bulge;
                v.Sw *= scale; v.Ew *= scale;
                vertices[i] = v;
            }
        }

        public override void ReverseCurve()
        {
            int n = vertices.Count;
            if (n < 2) return;
            var old = vertices.ToList();
            var result = new List<V>();
            if (!closed)
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    result.Add(new V { P = old[i].P, Bulge = i > 0 ? -old[i - 1].Bulge : 0, Sw = i > 0 ? old[i - 1].Ew : 0, Ew = i > 0 ? old[i - 1].Sw : 0 });
                }
            }
            else
            {
                // Same start vertex, segments taken backwards.
                for (int k = 0; k < n; k++)
                {
                    int i = (n - k) % n, prev = (i - 1 + n) % n;
                    result.Add(new V { P = old[i].P, Bulge = -old[prev].Bulge, Sw = old[prev].Ew, Ew = old[prev].Sw });
                }
            }
            vertices = result;
        }

        internal override Curve Part(double from, double to)
        {
            var part = (Polyline)Clone();
            part.vertices = new List<V>();
            part.closed = false;
            int first = (int)Math.Floor(from), last = (int)Math.Ceiling(to);
            double end = EndParam;
            for (int i = first; i <= last; i++)
            {
                double t = i == first ? from : i == last ? to : i;
                var p = CurveMath.ToOcs(GetPointAtParameter(Math.Min(t, end)), Normal);
                double bulge = 0;
                if (i < last)
                {
                    double t1 = Math.Min(i + 1, to);
                    double full = vertices[i % vertices.Count].Bulge;
                    bulge = full == 0 ? 0 : Math.Tan(Math.Atan(full) * (t1 - t));
                }
                part.vertices.Add(new V { P = p, Bulge = bulge, Sw = vertices[i % vertices.Count].Sw, Ew = vertices[i % vertices.Count].Ew });
            }
            return part;
        }

        public override DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            if (!closed) return base.GetSplitCurves(parameters);
            // A closed polyline opens at the first split parameter and runs round to it.
            var cuts = parameters.Select(t => t % EndParam).Select(t => t < 0 ? t + EndParam : t).Distinct().OrderBy(t => t).ToList();
            var result = new DBObjectCollection();
            if (cuts.Count == 0) return result;
            var opened = (Polyline)Clone();
            opened.closed = false;
            int s0 = (int)Math.Floor(cuts[0]);
            var rotated = Enumerable.Range(0, vertices.Count + 1).Select(k => vertices[(s0 + k) % vertices.Count]).ToList();
            opened.vertices = rotated;
            var shifted = cuts.Select(t => t - s0).Concat(new[] { cuts[0] - s0 + vertices.Count }).ToList();
            for (int i = 0; i + 1 < shifted.Count; i++)
                if (shifted[i + 1] - shifted[i] > CurveMath.Eps) result.Add(opened.Part(shifted[i], shifted[i + 1]));
            return result;
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist) => new DBObjectCollection { PolylineOffset.Offset(this, offsetDist) };

        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = Segment(i);
                if (s is LineSeg l) entitySet.Add(new Line(l.A, l.B).WithPropertiesOf(this));
                else
                {
                    var a = GetArcSegmentAt(i);
                    var arc = (Arc)CreateFromGeCurve(a);
                    entitySet.Add(arc.WithPropertiesOf(this));
                }
            }
        }

        protected override void CopyFrom(DBObject source) { vertices = new List<V>(vertices); }

        // Offsets segment by segment and joins neighbours where their offsets meet.
        private static class PolylineOffset
        {
            public static Polyline Offset(Polyline pl, double d)
            {
                int n = pl.vertices.Count, segs = pl.SegmentCount;
                if (segs == 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
                // Each segment in OCS 2d: start, end, bulge; and its offset.
                var starts = new Point2d[segs]; var ends = new Point2d[segs]; var centres = new Point2d?[segs]; var radii = new double[segs];
                for (int i = 0; i < segs; i++)
                {
                    Point2d a = pl.vertices[i].P, b = pl.vertices[(i + 1) % n].P; double bulge = pl.vertices[i].Bulge;
                    if (bulge == 0 || a.GetDistanceTo(b) < 1e-12)
                    {
                        var dir = (b - a).GetNormal(); var right = new Vector2d(dir.Y, -dir.X) * d;
                        starts[i] = a + right; ends[i] = b + right;
                    }
                    else
                    {
                        var s = ArcSeg.FromBulge(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0), bulge, Vector3d.ZAxis);
                        var c = new Point2d(s.C.X, s.C.Y);
                        // Right of travel is outward for counter-clockwise arcs.
                        double r = s.R + (bulge > 0 ? d : -d);
                        if (r <= 1e-12) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
                        centres[i] = c; radii[i] = r;
                        starts[i] = c + (a - c).GetNormal() * r; ends[i] = c + (b - c).GetNormal() * r;
                    }
                }
                // Join at inner vertices (and at the closing one).
                var joints = new Point2d[segs + 1];
                joints[0] = starts[0]; joints[segs] = ends[segs - 1];
                int lastJoin = pl.closed ? segs : segs - 1;
                for (int j = 1; j <= lastJoin; j++)
                {
                    int a = j - 1, b = j % segs;
                    var p = Meet(starts[a], ends[a], centres[a], radii[a], starts[b], ends[b], centres[b], radii[b]);
                    if (j < segs) joints[j] = p; else { joints[0] = p; joints[segs] = p; }
                }
                var result = (Polyline)pl.Clone();
                result.vertices = new List<V>();
                for (int i = 0; i < segs; i++)
                {
                    double bulge = 0;
                    if (centres[i].HasValue)
                    {
                        var c = centres[i].Value; double sweep0 = 4 * Math.Atan(pl.vertices[i].Bulge);
                        double a0 = (joints[i] - c).Angle, a1 = (joints[i + 1] - c).Angle, sweep = a1 - a0;
                        // Keep the turning sense and the nearest equivalent of the original sweep.
                        while (sweep - sweep0 > Math.PI) sweep -= 2 * Math.PI;
                        while (sweep0 - sweep > Math.PI) sweep += 2 * Math.PI;
                        bulge = Math.Tan(sweep / 4);
                    }
                    result.vertices.Add(new V { P = joints[i], Bulge = bulge, Sw = pl.vertices[i].Sw, Ew = pl.vertices[i].Ew });
                }
                if (!pl.closed) result.vertices.Add(new V { P = joints[segs], Sw = pl.vertices[n - 1].Sw, Ew = pl.vertices[n - 1].Ew });
                return result;
            }

            // Where two consecutive offset segments meet: their common point if they touch, else the
            // intersection of their carriers nearest the offset ends.
            private static Point2d Meet(Point2d s1, Point2d e1, Point2d? c1, double r1, Point2d s2, Point2d e2, Point2d? c2, double r2)
            {
                if (e1.GetDistanceTo(s2) < 1e-9) return e1;
                var guess = new Point2d((e1.X + s2.X) / 2, (e1.Y + s2.Y) / 2);
                var candidates = new List<Point2d>();
                if (!c1.HasValue && !c2.HasValue)
                {
                    Vector2d d1 = e1 - s1, d2 = e2 - s2; double den = d1.X * d2.Y - d1.Y * d2.X;
                    if (Math.Abs(den) < 1e-12 * d1.Length * d2.Length) return guess;
                    var w = s2 - s1; double t = (w.X * d2.Y - w.Y * d2.X) / den;
                    return s1 + d1 * t;
                }
                if (c1.HasValue && c2.HasValue) candidates.AddRange(Circles(c1.Value, r1, c2.Value, r2));
                else if (c1.HasValue) candidates.AddRange(LineCircle(s2, e2 - s2, c1.Value, r1));
                else candidates.AddRange(LineCircle(s1, e1 - s1, c2.Value, r2));
                return candidates.Count == 0 ? guess : candidates.OrderBy(p => p.GetDistanceTo(guess)).First();
            }

            private static IEnumerable<Point2d> LineCircle(Point2d p, Vector2d d, Point2d c, double r)
            {
                var f = p - c; double A = d.DotProduct(d), B = 2 * f.DotProduct(d), C = f.DotProduct(f) - r * r, disc = B * B - 4 * A * C;
                if (A == 0 || disc < 0) yield break;
                double sq = Math.Sqrt(disc);
                yield return p + d * ((-B - sq) / (2 * A));
                yield return p + d * ((-B + sq) / (2 * A));
            }

            private static IEnumerable<Point2d> Circles(Point2d a, double ra, Point2d b, double rb)
            {
                var v = b - a; double d = v.Length;
                if (d < 1e-12 || d > ra + rb || d < Math.Abs(ra - rb)) yield break;
                double x = (d * d + ra * ra - rb * rb) / (2 * d), h = Math.Sqrt(Math.Max(0, ra * ra - x * x));
                var ex = v / d; var ey = new Vector2d(-ex.Y, ex.X); var m = a + ex * x;
                yield return m + ey * h; yield return m - ey * h;
            }
        }
    }

    /// <summary>A 3d polyline of straight segments through its vertices (simple type).</summary>
    public class Polyline3d : Curve
    {
        private List<Point3d> points = new List<Point3d>();
        private bool closed;
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type; points.AddRange(vertices.Cast<Point3d>()); this.closed = closed;
        }
        internal override string DxfName => "POLYLINE";
        internal Poly3dType PolyType { get; set; }
        public override bool Closed { get => closed; set => closed = value; }
        internal override Vector3d PlaneNormal => CurveMath.LoopNormal(points);

        internal override List<Piece> Pieces()
        {
            var list = new List<Piece>();
            int segs = points.Count < 2 ? 0 : closed ? points.Count : points.Count - 1;
            for (int i = 0; i < segs; i++) list.Add(new Piece(new LineSeg(points[i], points[(i + 1) % points.Count]), i, i + 1));
            return list;
        }
        public override void TransformBy(Matrix3d transform) { points = points.Select(p => p.TransformBy(transform)).ToList(); }
        public override void ReverseCurve() { points.Reverse(); }
        internal override Curve Part(double from, double to)
        {
            var pts = new List<Point3d> { GetPointAtParameter(from) };
            for (int i = (int)Math.Floor(from) + 1; i < to; i++) pts.Add(points[i % points.Count]);
            pts.Add(GetPointAtParameter(to));
            return new Polyline3d(PolyType, new Point3dCollection(pts.ToArray()), false).WithPropertiesOf(this);
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var p in Pieces()) { var l = (LineSeg)p.Seg; entitySet.Add(new Line(l.A, l.B).WithPropertiesOf(this)); }
        }
        protected override void CopyFrom(DBObject source) { points = new List<Point3d>(points); }
    }

    public class Ellipse : Curve
    {
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; Normal = unitNormal.GetNormal(); MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartAngle = startAngle; EndAngle = endAngle;
        }
        internal override string DxfName => "ELLIPSE";
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis) * RadiusRatio;
        public double RadiusRatio { get; set; } = 1;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 2 * Math.PI;
        /// <summary>
        /// In this stub the parameters are the angles themselves. In AutoCAD an ellipse's
        /// StartAngle and EndAngle are measured round the centre and differ from StartParam and
        /// EndParam unless RadiusRatio is 1.
        /// </summary>
        public override double StartParam => StartAngle;
        public override double EndParam => EndAngle > StartAngle ? EndAngle : EndAngle + 2 * Math.PI;
        public override bool Closed { get => Math.Abs(EndParam - StartParam - 2 * Math.PI) < 1e-12; set { } }
        internal override Vector3d PlaneNormal => Normal;
        public override double Area => Math.Abs(EndParam - StartParam - 2 * Math.PI) < 1e-12 ? Math.PI * MajorAxis.Length * MajorAxis.Length * RadiusRatio : base.Area;

        private Point3d Eval(double t) => Center + MajorAxis * Math.Cos(t) + MinorAxis * Math.Sin(t);
        public override Point3d GetPointAtParameter(double value) => Eval(value);
        public override Vector3d GetFirstDerivative(double value) => MajorAxis * -Math.Sin(value) + MinorAxis * Math.Cos(value);

        internal override List<Piece> Pieces()
        {
            const int n = 256;
            var list = new List<Piece>();
            double a = StartParam, b = EndParam;
            for (int i = 0; i < n; i++)
            {
                double t0 = a + (b - a) * i / n, t1 = a + (b - a) * (i + 1) / n;
                list.Add(new Piece(new LineSeg(Eval(t0), Eval(t1)), t0, t1));
            }
            return list;
        }

        public override void TransformBy(Matrix3d transform)
        {
            var c = Center.TransformBy(transform);
            var major = MajorAxis.TransformBy(transform); var minor = MinorAxis.TransformBy(transform);
            // RadiusRatio is taken as the ratio of the transformed minor length to the transformed
            // major length, with no swap of the axes. A stretch along the minor axis can therefore
            // leave a ratio above 1, and a shear leaves the axes out of square. An AutoCAD ellipse
            // keeps its ratio in (0, 1].
            Center = c; MajorAxis = major; Normal = major.CrossProduct(minor).GetNormal(); RadiusRatio = minor.Length / major.Length;
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d();
                e.AddPoint(Eval(StartParam)); e.AddPoint(Eval(EndParam));
                for (int k = 0; k < 3; k++)
                {
                    double t = Math.Atan2(MinorAxis[k], MajorAxis[k]);
                    foreach (var c in new[] { t, t + Math.PI, t - Math.PI, t + 2 * Math.PI, t - 2 * Math.PI, t + 3 * Math.PI })
                        if (c >= StartParam && c <= EndParam) e.AddPoint(Eval(c));
                }
                return e;
            }
        }
    }

    /// <summary>The NURBS form of a spline: degree, control points, knots and weights.</summary>
    public sealed class NurbsData : IDisposable
    {
        internal NurbsData(int degree, bool rational, bool periodic, Point3d[] points, double[] knots, double[] weights)
        {
            Degree = degree; Rational = rational; Periodic = periodic; this.points = points; this.knots = knots; this.weights = weights;
        }
        private readonly Point3d[] points; private readonly double[] knots, weights;
        public int Degree { get; }
        public bool Rational { get; }
        public bool Periodic { get; }
        public Point3dCollection GetControlPoints() => new Point3dCollection(points);
        public DoubleCollection GetKnots() => new DoubleCollection(knots);
        public DoubleCollection GetWeights() => new DoubleCollection(weights);
        public void Dispose() { }
    }

    /// <summary>A NURBS curve. Fit-point splines are built as C1 cubic interpolants through the fit points
    /// (chord-length parameters), in Bezier pieces.</summary>
    public class Spline : Curve
    {
        private int degree = 3;
        private Point3d[] ctrl = new Point3d[0];
        private double[] knots = new double[0], weights = new double[0];
        private bool periodic, closed;


        /// <summary>
        /// The order and the fit tolerance are ignored, and a given tangent keeps only its
        /// direction. The result is always a cubic passing through every fit point, whereas in
        /// AutoCAD a non-zero tolerance lets the curve pass within that distance of the points.
        /// </summary>
        public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance)
        {
            FitThrough(fitPoints.Cast<Point3d>().ToList(), startTangent, endTangent, false);
        }

        /// <summary>
        /// The degree and the fit tolerance are ignored here and the knots always follow chord
        /// lengths, so the result is a cubic through every fit point. In AutoCAD the requested
        /// degree and tolerance shape the spline.
        /// </summary>
        public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
        {
            var pts = fitPoints.Cast<Point3d>().ToList();
            FitThrough(pts, new Vector3d(0, 0, 0), new Vector3d(0, 0, 0), periodic);
            this.periodic = periodic;
        }

        public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
        {
            this.degree = degree; ctrl = controlPoints.Cast<Point3d>().ToArray(); this.knots = knots.ToArray();
            this.weights = rational && weights.Count == ctrl.Length ? weights.ToArray() : Enumerable.Repeat(1.0, ctrl.Length).ToArray();
            this.closed = closed; this.periodic = periodic;
            if (this.knots.Length != ctrl.Length + degree + 1) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);
        }

        internal Spline(int degree, Point3d[] ctrl, double[] knots, double[] weights)
        {
            this.degree = degree; this.ctrl = ctrl; this.knots = knots; this.weights = weights;
            closed = ctrl.Length > 1 && ctrl[0].IsEqualTo(ctrl[ctrl.Length - 1]);
        }

        internal override string DxfName => "SPLINE";
        /// <summary>True when the spline could not be built (fewer than two distinct fit points).</summary>
        public bool IsNull => ctrl.Length < 2;
        public int Degree => degree;
        public int NumControlPoints => ctrl.Length;
        private bool IsRational => weights.Any(w => Math.Abs(w - 1) > 1e-12);
        public override bool Closed { get => closed; set { } }
        public NurbsData NurbsData => new NurbsData(degree, IsRational, periodic, (Point3d[])ctrl.Clone(), (double[])knots.Clone(), IsRational ? (double[])weights.Clone() : new double[0]);
        public override double StartParam => knots.Length == 0 ? 0 : knots[degree];
        public override double EndParam => knots.Length == 0 ? 0 : knots[knots.Length - degree - 1];

        private void FitThrough(List<Point3d> pts, Vector3d startTangent, Vector3d endTangent, bool loop)
        {
            // Drop repeated points.
            var p = new List<Point3d>();
            foreach (var q in pts) if (p.Count == 0 || !p[p.Count - 1].IsEqualTo(q)) p.Add(q);
            if (loop && p.Count > 2 && p[0].IsEqualTo(p[p.Count - 1])) p.RemoveAt(p.Count - 1);
            if (p.Count < 2) return;
            if (loop) p.Add(p[0]);
            int n = p.Count;
            var t = new double[n];
            for (int i = 1; i < n; i++) t[i] = t[i - 1] + p[i].DistanceTo(p[i - 1]);
            var m = new Vector3d[n];
            for (int i = 1; i < n - 1; i++) m[i] = (p[i + 1] - p[i - 1]) / (t[i + 1] - t[i - 1]);
            if (loop)
            {
                double h = (t[1] - t[0]) + (t[n - 1] - t[n - 2]);
                m[0] = m[n - 1] = (p[1] - p[n - 2]) / h;
            }
            else
            {
                m[0] = startTangent.IsZeroLength() ? (p[1] - p[0]) / (t[1] - t[0]) : startTangent.GetNormal();
                m[n - 1] = endTangent.IsZeroLength() ? (p[n - 1] - p[n - 2]) / (t[n - 1] - t[n - 2]) : endTangent.GetNormal();
            }
            var c = new List<Point3d> { p[0] };
            var k = new List<double> { t[0], t[0], t[0], t[0] };
            for (int i = 0; i < n - 1; i++)
            {
                double h = t[i + 1] - t[i];
                c.Add(p[i] + m[i] * (h / 3)); c.Add(p[i + 1] - m[i + 1] * (h / 3)); c.Add(p[i + 1]);
                k.AddRange(i < n - 2 ? new[] { t[i + 1], t[i + 1], t[i + 1] } : new[] { t[i + 1], t[i + 1], t[i + 1], t[i + 1] });
            }
            degree = 3; ctrl = c.ToArray(); knots = k.ToArray(); weights = Enumerable.Repeat(1.0, ctrl.Length).ToArray();
            closed = loop;
        }

        // De Boor evaluation of the (rational) curve.
        private Point3d Eval(double u)
        {
            int p = degree, n = ctrl.Length - 1;
            u = Math.Max(StartParam, Math.Min(EndParam, u));
            int s = p;
            while (s < n && u >= knots[s + 1]) s++;
            var d = new double[p + 1, 4];
            for (int j = 0; j <= p; j++)
            {
                var q = ctrl[s - p + j]; double w = weights[s - p + j];
                d[j, 0] = q.X * w; d[j, 1] = q.Y * w; d[j, 2] = q.Z * w; d[j, 3] = w;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = s - p + j; double den = knots[i + p - r + 1] - knots[i];
                    double a = den == 0 ? 0 : (u - knots[i]) / den;
                    for (int c = 0; c < 4; c++) d[j, c] = (1 - a) * d[j - 1, c] + a * d[j, c];
                }
            return new Point3d(d[p, 0] / d[p, 3], d[p, 1] / d[p, 3], d[p, 2] / d[p, 3]);
        }

        public override Point3d GetPointAtParameter(double value) => Eval(value);

        public override Vector3d GetFirstDerivative(double value)
        {
            double h = 1e-7 * Math.Max(1, EndParam - StartParam);
            double a = Math.Max(StartParam, value - h), b = Math.Min(EndParam, value + h);
            return (Eval(b) - Eval(a)) / (b - a);
        }

        internal override List<Piece> Pieces()
        {
            var list = new List<Piece>();
            var spans = knots.Distinct().Where(k => k >= StartParam && k <= EndParam).OrderBy(k => k).ToList();
            const int per = 32;
            for (int i = 0; i + 1 < spans.Count; i++)
                for (int j = 0; j < per; j++)
                {
                    double t0 = spans[i] + (spans[i + 1] - spans[i]) * j / per, t1 = spans[i] + (spans[i + 1] - spans[i]) * (j + 1) / per;
                    list.Add(new Piece(new LineSeg(Eval(t0), Eval(t1)), t0, t1));
                }
            return list;
        }

        internal override Vector3d PlaneNormal => CurveMath.LoopNormal(ctrl);

        public override void TransformBy(Matrix3d transform) { ctrl = ctrl.Select(q => q.TransformBy(transform)).ToArray(); }

        public override void ReverseCurve()
        {
            Array.Reverse(ctrl); Array.Reverse(weights);
            double a = knots[0], b = knots[knots.Length - 1];
            knots = knots.Reverse().Select(k => a + b - k).ToArray();
        }

        protected override void CopyFrom(DBObject source)
        {
            ctrl = (Point3d[])ctrl.Clone(); knots = (double[])knots.Clone(); weights = (double[])weights.Clone();
        }

        // Lines and arcs as one quadratic rational NURBS (arcs in pieces of at most 90 degrees).
        internal static Spline FromPieces(List<Piece> pieces)
        {
            var c = new List<Point3d>(); var w = new List<double>(); var k = new List<double> { 0, 0, 0 };
            double at = 0;
            foreach (var piece in pieces)
            {
                var bez = new List<(Point3d, double, Point3d)>();
                if (piece.Seg is ArcSeg a)
                {
                    int parts = Math.Max(1, (int)Math.Ceiling(Math.Abs(a.Sweep) / (Math.PI / 2) - 1e-9));
                    for (int i = 0; i < parts; i++)
                    {
                        double u0 = (double)i / parts, u1 = (double)(i + 1) / parts, half = Math.Abs(a.Sweep) / parts / 2;
                        Point3d p0 = a.At(u0), p2 = a.At(u1), mid = a.At((u0 + u1) / 2);
                        var tip = a.C + (mid - a.C) / Math.Cos(half);
                        bez.Add((tip, Math.Cos(half), p2));
                    }
                }
                else bez.Add((piece.Seg.At(0.5), 1.0, piece.Seg.End));
                if (c.Count == 0) { c.Add(piece.Seg.Start); w.Add(1); }
                foreach (var (tip, wt, end) in bez)
                {
                    c.Add(tip); w.Add(wt); c.Add(end); w.Add(1);
                    at += 1; k.Add(at); k.Add(at);
                }
            }
            if (k.Count > 3) { k[k.Count - 1] = at; k.Add(at); }
            return new Spline(2, c.ToArray(), k.ToArray(), w.ToArray());
        }
    }

    internal static class CurveCopy
    {
        internal static T WithPropertiesOf<T>(this T target, Entity source) where T : Entity
        {
            target.CopyPropertiesFrom(source);
            return target;
        }
    }
}
