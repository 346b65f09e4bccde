/*
 * ComputeBounds rotates a RailSplineData's control points and passes them to
 * ComputeBoundsFromKnots. That method unwraps periodic knot vectors, converts the points to
 * weighted homogeneous form, and calls InsertKnot until every domain knot has multiplicity equal
 * to the degree. The curve then falls into Bézier segments, which Subdivide halves with de
 * Casteljau until their control points lie inside the growing box that Extend maintains. One call
 * counter is shared across all segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleTra;

namespace Licensing
{
    /// <summary>
    /// B-spline utilities: knot insertion and axis-aligned bounding boxes
    /// found by subdividing the spline's Bézier segments.
    /// </summary>
    internal static class SplineMath
    {
        /// <summary>
        /// Slack allowed when deciding whether a segment's control points already lie within the
        /// box, so rounding alone does not force further splits.
        /// </summary>
        private const double Tolerance = 1e-8;

        private static double[] Lerp(double[] from, double[] to, double t)
        {
            double[] result = new double[from.Length];
            for (int i = 0; i < result.Length; i++) result[i] = from[i] * (1.0 - t) + to[i] * t;
            return result;
        }

        private static void InsertKnot(List<double[]> points, List<double> knots, int degree, double knot)
        {
            // Boehm insertion: points up to span - degree stay, points from span - multiplicity
            // shift up one slot, and those in between become blends. With degree 3, knots
            // 0,0,0,0,1,2,2,2,2 and new knot 1, span is 4 and multiplicity 1. New points 2 and 3
            // form at alpha 0.5, giving six points.
            int span = knots.FindLastIndex(k => k <= knot);
            int multiplicity = knots.Count(k => k == knot);
            int last = points.Count - 1;
            double[][] inserted = new double[points.Count + 1][];
            for (int i = 0; i <= span - degree; i++) inserted[i] = points[i];
            for (int i = span - multiplicity; i <= last; i++) inserted[i + 1] = points[i];
            for (int i = span - degree + 1; i <= span - multiplicity; i++)
            {
                double alpha = (knot - knots[i]) / (knots[i + degree] - knots[i]);
                inserted[i] = Lerp(points[i - 1], points[i], alpha);
            }
            // A slot that no loop filled means the span ranges did not cover the array, so the
            // input is rejected.
            if (inserted.Any(pt => pt == null)) throw new ArgumentException(UiText.StringTable.alW());
            points.Clear();
            points.AddRange(inserted);
            knots.Insert(span + 1, knot);
        }

        /// <summary>An axis-aligned bounding box stored as coordinate arrays.</summary>
        internal sealed class ControlBounds
        {
            internal double[] Min;
            internal double[] Max;

            internal double Width => Max[0] - Min[0];

            internal double Depth => Max[1] - Min[1];
        }

        private static void Extend(SplineMath.ControlBounds bounds, double[] point)
        {
            // Points are homogeneous with the weight last. Dividing by the weight gives the
            // Cartesian value, and the weight itself is never treated as an axis.
            double weight = point[point.Length - 1];
            for (int axis = 0; axis < bounds.Min.Length; axis++)
            {
                double value = point[axis] / weight;
                bounds.Min[axis] = Math.Min(bounds.Min[axis], value);
                bounds.Max[axis] = Math.Max(bounds.Max[axis], value);
            }
        }

        private static void Subdivide(double[][] segment, SplineMath.ControlBounds bounds, int depth, ref int calls)
        {
            calls++;
            // More than a million calls in total, or depth beyond 60, aborts with
            // ArgumentException.
            if (calls > 1000000 || depth > 60) throw new ArgumentException(UiText.StringTable.alw());
            // A Bézier segment passes through its end control points, so these points are on the
            // curve.
            Extend(bounds, segment[0]);
            Extend(bounds, segment[segment.Length - 1]);
            bool inside = true;
            foreach (double[] point in segment)
            {
                for (int axis = 0; axis < bounds.Min.Length; axis++)
                {
                    double value = point[axis] / point[point.Length - 1];
                    if (value < bounds.Min[axis] - Tolerance || value > bounds.Max[axis] + Tolerance) inside = false;
                }
            }
            // With positive weights the segment lies in the hull of its control points. If they
            // are all inside the box, the curve is too, and this branch stops.
            if (inside) return;
            int n = segment.Length - 1;
            double[][] work = segment.ToArray();
            double[][] left = new double[n + 1][], right = new double[n + 1][];
            left[0] = work[0];
            right[n] = work[n];
            // de Casteljau at t = 0.5: each level averages neighbours in place. The first entry
            // feeds the left half and the last live entry feeds the right half.
            for (int level = 1; level <= n; level++)
            {
                for (int i = 0; i <= n - level; i++) work[i] = Lerp(work[i], work[i + 1], 0.5);
                left[level] = work[0];
                right[n - level] = work[n - level];
            }
            Subdivide(left, bounds, depth + 1, ref calls);
            Subdivide(right, bounds, depth + 1, ref calls);
        }

        internal static SplineMath.ControlBounds ComputeBounds(RailSplineData spline, double angle = 0.0)
        {
            spline.Validate();
            double ca = Math.Cos(angle), sa = Math.Sin(angle);
            return ComputeBoundsFromKnots(spline.Degree,
                spline.Points.Select(pt => new[] { pt[0] * ca - pt[1] * sa, pt[0] * sa + pt[1] * ca }).ToArray(),
                spline.Knots, spline.Weights, spline.Rational, spline.Periodic);
        }

        internal static SplineMath.ControlBounds ComputeBoundsFromKnots(int degree, double[][] controlPoints, double[] knotVector, double[] weights, bool rational, bool periodic)
        {
            int dimension = controlPoints[0].Length;
            // Coordinates are taken relative to the first control point and shifted back at the
            // end. This keeps the Tolerance test working on small numbers even far from the
            // origin.
            double[] origin = (double[])controlPoints[0].Clone();
            List<double> knots = knotVector.ToList();
            List<double[]> points = controlPoints.Select(pt => (double[])pt.Clone()).ToList();
            List<double> ws = Enumerable.Range(0, controlPoints.Length).Select(i => rational ? weights[i] : 1.0).ToList();

            // A periodic vector with one more knot than points is unwrapped. Degree knots are
            // copied from each end and shifted by the period, and the first degree points repeat.
            // Degree 3, knots 0 to 4 and four points give knots -3 to 7 and seven points.
            if (periodic && knots.Count == points.Count + 1)
            {
                double period = knots.Last() - knots[0];
                double[] original = knots.ToArray();
                knots = original.Skip(original.Length - 1 - degree).Take(degree).Select(k => k - period)
                    .Concat(original)
                    .Concat(original.Skip(1).Take(degree).Select(k => k + period))
                    .ToList();
                for (int j = 0; j < degree; j++)
                {
                    points.Add((double[])controlPoints[j].Clone());
                    ws.Add(rational ? weights[j] : 1.0);
                }
            }
            if (knots.Count != points.Count + degree + 1) throw new ArgumentException(UiText.StringTable.alX());
            // Weights are scaled so the largest is 1, and each point becomes (x·w, y·w, w). A
            // non-positive weight would break the hull property, so it is rejected.
            double scale = ws.Max();
            var homogeneous = points.Select((pt, i) => pt.Select((coord, j) => (coord - origin[j]) * (ws[i] / scale)).Concat(new[] { ws[i] / scale }).ToArray()).ToList();
            if (homogeneous.Any(pt => pt.Last() <= 0)) throw new ArgumentException(UiText.StringTable.alx());
            // The domain runs from knots[degree] to knots[point count], fixed before insertion
            // adds points.
            double first = knots[degree], last = knots[points.Count];
            if (last <= first) throw new ArgumentException(UiText.StringTable.alY());

            // Raising each domain knot to multiplicity degree splits the spline into Bézier
            // pieces. Distinct and ToArray fix this list before insertion grows knots.
            foreach (double knot in knots.Where(k => k >= first && k <= last).Distinct().ToArray())
            {
                while (knots.Count(k => k == knot) < degree) InsertKnot(homogeneous, knots, degree, knot);
            }

            List<double[][]> segments = new List<double[][]>();
            for (int i = degree; i < homogeneous.Count; i++)
            {
                // Each non-empty span inside the domain contributes its degree + 1 Bézier control
                // points.
                if (knots[i] >= first && knots[i + 1] <= last && knots[i + 1] > knots[i]) segments.Add(homogeneous.Skip(i - degree).Take(degree + 1).ToArray());
            }
            if (segments.Count == 0) throw new ArgumentException(UiText.StringTable.aly());
            SplineMath.ControlBounds bounds = new SplineMath.ControlBounds { Min = Enumerable.Repeat(double.PositiveInfinity, dimension).ToArray(), Max = Enumerable.Repeat(double.NegativeInfinity, dimension).ToArray() };
            // All segment endpoints seed the box first, so containment tests start from a box the
            // curve is known to reach.
            foreach (double[][] segment in segments) { Extend(bounds, segment[0]); Extend(bounds, segment.Last()); }
            int calls = 0;
            foreach (double[][] segment in segments) Subdivide(segment, bounds, 0, ref calls);
            for (int axis = 0; axis < dimension; axis++) { bounds.Min[axis] += origin[axis]; bounds.Max[axis] += origin[axis]; }
            return bounds;
        }

    }
}
