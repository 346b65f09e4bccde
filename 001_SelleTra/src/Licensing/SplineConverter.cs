using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelleTra;
using UiText;

namespace Licensing
{
    /// <summary>
    /// Converts rail profile curves (splines and ellipses) to and from their profile XML, measures
    /// their exact bounds, stretches them vertically and joins open pieces into closed loops.
    /// </summary>
    internal static class SplineConverter
    {
        /// <summary>
        /// Spline bounds come from the exact Bézier hull (SplineMath) instead of the control
        /// points; every other curve reports its own extents.
        /// </summary>
        internal static Extents3d GetBounds(Curve curve)
        {
            if (!(curve is Spline spline)) return curve.GeometricExtents;
            using (NurbsData data = spline.NurbsData)
            {
                double[][] points = data.GetControlPoints().Cast<Point3d>().Select(p => new[] { p.X, p.Y, p.Z }).ToArray();
                SplineMath.ControlBounds b = SplineMath.ComputeBoundsFromKnots(data.Degree, points, data.GetKnots().ToArray(), data.GetWeights().ToArray(), data.Rational, data.Periodic);
                return new Extents3d(new Point3d(b.Min[0], b.Min[1], b.Min[2]), new Point3d(b.Max[0], b.Max[1], b.Max[2]));
            }
        }

        /// <summary>
        /// An ellipse centred on the origin from its full width and height; the major axis lies
        /// along the larger of the two, e.g. 80 by 45 runs along X and 35 by 70 along Y.
        /// </summary>
        internal static Ellipse CreateEllipse(double width, double height)
        {
            Vector3d major = width >= height ? Vector3d.XAxis * (width / 2) : Vector3d.YAxis * (height / 2);
            return new Ellipse(Point3d.Origin, Vector3d.ZAxis, major, Math.Min(width, height) / Math.Max(width, height), 0, 2 * Math.PI);
        }

        internal static Spline ToSpline(RailSplineData data)
        {
            using (Point3dCollection points = new Point3dCollection(data.Points.Select(p => new Point3d(p[0], p[1], 0)).ToArray()))
            using (DoubleCollection knots = new DoubleCollection(data.Knots))
            using (DoubleCollection weights = new DoubleCollection(data.Rational ? data.Weights : new double[0]))
                return new Spline(data.Degree, data.Rational, data.Closed, data.Periodic, points, knots, weights, data.ControlTolerance, data.KnotTolerance);
        }

        private static RailSplineData ToData(Spline spline)
        {
            using (NurbsData data = spline.NurbsData)
                return new RailSplineData
                {
                    Degree = data.Degree,
                    Rational = data.Rational,
                    Closed = spline.Closed,
                    Periodic = data.Periodic,
                    Points = data.GetControlPoints().Cast<Point3d>().Select(p => new[] { p.X, p.Y }).ToArray(),
                    Knots = data.GetKnots().ToArray(),
                    Weights = data.Rational ? data.GetWeights().ToArray() : new double[0]
                };
        }

        /// <summary>
        /// Builds the profile element of a spline or a whole ellipse, centred and measured; any
        /// other curve gives null so the caller can fall back to its own kinds.
        /// </summary>
        internal static XElement ToXml(Curve curve, string name)
        {
            XElement profile;
            if (curve is Spline spline)
                profile = new XElement(StringTable.GetString1058(), new XAttribute("name", name),
                    new XAttribute(StringTable.Qv(), StringTable.zL()), ToData(spline).Save());
            else if (curve is Ellipse ellipse && ellipse.Closed)
                profile = new XElement(StringTable.GetString1058(), new XAttribute("name", name),
                    new XAttribute(StringTable.Qv(), StringTable.zk()),
                    new XAttribute(StringTable.zM(), ellipse.Center.X), new XAttribute(StringTable.zm(), ellipse.Center.Y),
                    new XAttribute(StringTable.aLl(), ellipse.MajorAxis.X), new XAttribute(StringTable.aLM(), ellipse.MajorAxis.Y),
                    new XAttribute(StringTable.aLm(), ellipse.RadiusRatio));
            else
                return null;
            RailProfiles2.CenterAndMeasure(profile);
            return profile;
        }

        /// <summary>
        /// Rebuilds the curve of a boundary or arc profile: its vertices as a closed polyline, an
        /// ellipse kind as an ellipse, otherwise its stored spline.
        /// </summary>
        internal static Curve FromXml(XElement profile)
        {
            if (profile.Elements("vertex").Any()) return RailProfiles.VertexPolyline(profile);
            if ((string)profile.Attribute(StringTable.Qv()) == StringTable.zk())
                return new Ellipse(new Point3d(Workflow.ReadDouble(profile, StringTable.zM()), Workflow.ReadDouble(profile, StringTable.zm()), 0), Vector3d.ZAxis,
                    new Vector3d(Workflow.ReadDouble(profile, StringTable.aLl()), Workflow.ReadDouble(profile, StringTable.aLM()), 0),
                    Workflow.ReadDouble(profile, StringTable.aLm(), 1), 0, 2 * Math.PI);
            return ToSpline(RailSplineData.Read(profile.Element(StringTable.aAm())));
        }

        /// <summary>
        /// A new curve with every Y scaled by the factor about Y = 0. A spline keeps its knots and
        /// weights with scaled control points; an ellipse becomes the ellipse with the principal
        /// axes of its stretched conjugate axes, so its area grows by the same factor.
        /// </summary>
        internal static Curve StretchY2(Curve curve, double scale)
        {
            if (curve is Spline spline)
            {
                RailSplineData data = ToData(spline);
                foreach (double[] p in data.Points) p[1] *= scale;
                return ToSpline(data);
            }
            if (!(curve is Ellipse ellipse))
                throw new ArgumentException("Only spline and ellipse profiles can be stretched.");
            Vector3d major = ellipse.MajorAxis, minor = ellipse.MinorAxis;
            double ax = major.X, ay = major.Y * scale, bx = minor.X, by = minor.Y * scale;
            // The stretched points are c + a·cos t + b·sin t; the semi-axes are the square roots of
            // the eigenvalues of a·aᵀ + b·bᵀ and the major one lies along the larger eigenvector.
            double sxx = ax * ax + bx * bx, sxy = ax * ay + bx * by, syy = ay * ay + by * by;
            double mean = (sxx + syy) / 2, spread = Math.Sqrt((sxx - syy) * (sxx - syy) / 4 + sxy * sxy);
            double large = mean + spread, small = Math.Max(0, mean - spread);
            Vector2d direction = Math.Abs(sxy) > 1e-12 ? new Vector2d(large - syy, sxy).GetNormal() : sxx >= syy ? Vector2d.XAxis : Vector2d.YAxis;
            Point3d centre = ellipse.Center;
            return new Ellipse(new Point3d(centre.X, centre.Y * scale, centre.Z), Vector3d.ZAxis,
                new Vector3d(direction.X, direction.Y, 0) * Math.Sqrt(large), Math.Sqrt(small / large), 0, 2 * Math.PI);
        }

        private sealed class Piece
        {
            internal int Degree;
            internal List<Point3d> Points;
            internal List<double> Knots;
            internal List<double> Weights;
            internal Point3d Start => Points[0];
            internal Point3d End => Points[Points.Count - 1];

            internal void Reverse()
            {
                double sum = Knots[0] + Knots[Knots.Count - 1];
                Points.Reverse(); Weights.Reverse();
                Knots = Knots.Select(k => sum - k).Reverse().ToList();
            }
        }

        /// <summary>
        /// A line becomes a clamped Bézier of the wanted degree with evenly spaced control points;
        /// any other curve is taken as its NURBS form, which must already have that degree.
        /// </summary>
        private static Piece ToPiece(Curve curve, int degree)
        {
            if (curve is Line line)
                return new Piece
                {
                    Degree = degree,
                    Points = Enumerable.Range(0, degree + 1).Select(i => line.StartPoint + (line.EndPoint - line.StartPoint) * i / degree).ToList(),
                    Knots = Enumerable.Repeat(0.0, degree + 1).Concat(Enumerable.Repeat(line.Length, degree + 1)).ToList(),
                    Weights = Enumerable.Repeat(1.0, degree + 1).ToList()
                };
            using (Spline spline = curve.Spline)
            using (NurbsData data = spline.NurbsData)
            {
                if (data.Degree != degree || data.Periodic)
                    throw new ArgumentException("Profile curves of different degrees cannot be joined; draw them as one spline or as lines and one spline.");
                List<Point3d> points = data.GetControlPoints().Cast<Point3d>().ToList();
                return new Piece
                {
                    Degree = degree,
                    Points = points,
                    Knots = data.GetKnots().ToList(),
                    Weights = data.Rational ? data.GetWeights().ToList() : Enumerable.Repeat(1.0, points.Count).ToList()
                };
            }
        }

        private static int DegreeOf(Curve curve)
        {
            if (curve is Line) return 1;
            using (Spline spline = curve.Spline) return spline.Degree;
        }

        /// <summary>
        /// Closed curves are kept as copies. Open curves are chained end to end (within 1e-6) into
        /// closed loops, each loop joined into one spline; a chain that does not close is refused.
        /// The caller owns and disposes the returned curves.
        /// </summary>
        internal static List<Curve> JoinCurves(IEnumerable<Curve> curves)
        {
            const double tolerance = 1e-6;
            List<Curve> result = new List<Curve>();
            try
            {
                List<Curve> open = new List<Curve>();
                foreach (Curve curve in curves)
                    if (curve.Closed) result.Add((Curve)curve.Clone());
                    else open.Add(curve);
                while (open.Count > 0)
                {
                    List<Curve> chain = new List<Curve> { open[0] };
                    open.RemoveAt(0);
                    Point3d start = chain[0].StartPoint, end = chain[0].EndPoint;
                    while (end.DistanceTo(start) > tolerance)
                    {
                        Curve next = open.FirstOrDefault(c => c.StartPoint.DistanceTo(end) <= tolerance || c.EndPoint.DistanceTo(end) <= tolerance);
                        if (next == null) throw new ArgumentException("The selected profile curves do not form closed loops.");
                        open.Remove(next);
                        chain.Add(next);
                        end = next.StartPoint.DistanceTo(end) <= tolerance ? next.EndPoint : next.StartPoint;
                    }
                    int degree = chain.Max(DegreeOf);
                    List<Piece> pieces = new List<Piece>();
                    Point3d at = start;
                    foreach (Curve curve in chain)
                    {
                        Piece piece = ToPiece(curve, degree);
                        if (piece.Start.DistanceTo(at) > tolerance) piece.Reverse();
                        pieces.Add(piece);
                        at = piece.End;
                    }
                    result.Add(Join(pieces, degree));
                }
                return result;
            }
            catch
            {
                foreach (Curve curve in result) curve.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Concatenates clamped pieces: each following piece drops its first control point, its
        /// knots are shifted to start where the previous ended, and the joint keeps a knot of
        /// multiplicity degree. Weights of a following piece are scaled to meet the previous one.
        /// </summary>
        private static Spline Join(List<Piece> pieces, int degree)
        {
            List<Point3d> points = new List<Point3d>(pieces[0].Points);
            List<double> weights = new List<double>(pieces[0].Weights);
            List<double> knots = new List<double>(pieces[0].Knots);
            foreach (Piece piece in pieces.Skip(1))
            {
                double shift = knots[knots.Count - 1] - piece.Knots[0];
                double factor = weights[weights.Count - 1] / piece.Weights[0];
                knots.RemoveAt(knots.Count - 1);
                knots.AddRange(piece.Knots.Skip(degree + 1).Select(k => k + shift));
                points.AddRange(piece.Points.Skip(1));
                weights.AddRange(piece.Weights.Skip(1).Select(w => w * factor));
            }
            // The last point closes onto the first exactly, so the loop has no gap.
            points[points.Count - 1] = points[0];
            bool rational = weights.Any(w => Math.Abs(w - weights[0]) > 1e-12);
            using (Point3dCollection p = new Point3dCollection(points.ToArray()))
            using (DoubleCollection k = new DoubleCollection(knots.ToArray()))
            using (DoubleCollection w = new DoubleCollection(rational ? weights.ToArray() : new double[0]))
                return new Spline(degree, rational, true, false, p, k, w, 0, 0);
        }
    }
}
