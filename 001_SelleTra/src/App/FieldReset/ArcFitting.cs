/*
 * Splits a vertex list into spans that are either straight runs or circular arcs, each tagged with
 * its start station along the path. BuildSegments walks the vertices greedily: from each span
 * start it first extends the longest straight run, and it tries arcs through FitsCircle only when
 * that run is a single segment. Consecutive spans share their boundary vertex, and a span with
 * Radius 0 counts as straight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UiText;

namespace App.FieldReset;

/// <summary>Groups route vertices into straight runs and fitted circular arcs.</summary>
internal static class ArcFitting
{
    internal sealed class Point2D
    {
        internal double X, Y;
        internal Point2D(double x, double y) { X = x; Y = y; }
    }

    /// <summary>
    /// Covers vertices First to Last inclusive. Station is the path length at First, and Label
    /// shows the arc text with the formatted radius only when Radius is positive.
    /// </summary>
    internal sealed class ArcSpan
    {
        internal int First, Last;
        internal double Station, Radius;
        internal string Label => Radius > 0 ? StringTable.aQo() + Radius.ToString(StringTable.GetString346(), CultureInfo.InvariantCulture) : StringTable.GetCachedString420();
    }

    private static double Distance(Point2D from, Point2D to)
    {
        double x = from.X - to.X, y = from.Y - to.Y;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// Takes the circle through the first, middle and last vertex, with the centre kept relative to
    /// start. For example, (0,0), (1,1) and (2,0) give d = -4, a centre offset of (1,0) and radius
    /// 1. Every vertex must then lie within 0.1 of that radius, and all steps must turn about the
    /// centre in one direction.
    /// </summary>
    private static bool FitsCircle(IList<Point2D> points, int first, int last, out double radius)
    {
        radius = 0;
        Point2D start = points[first], middle = points[(first + last) / 2], finish = points[last];
        double px = middle.X - start.X, py = middle.Y - start.Y, qx = finish.X - start.X, qy = finish.Y - start.Y;
        double d = 2 * (px * qy - py * qx);
        // A near-zero d means the three points are collinear, so no circle passes through them.
        if (Math.Abs(d) < 1e-8) return false;
        double alpha = px * px + py * py, beta = qx * qx + qy * qy;
        double ux = (alpha * qy - beta * py) / d, uy = (px * beta - qx * alpha) / d;
        radius = Math.Sqrt(ux * ux + uy * uy);
        if (double.IsInfinity(radius) || double.IsNaN(radius)) return false;

        double sense = 0;
        for (int i = first; i <= last; i++)
        {
            double x = points[i].X - start.X - ux, y = points[i].Y - start.Y - uy;
            if (Math.Abs(Math.Sqrt(x * x + y * y) - radius) > 0.1) return false;
            if (i > first)
            {
                double pxv = points[i - 1].X - start.X - ux, pyv = points[i - 1].Y - start.Y - uy;
                double cross = pxv * y - pyv * x;
                if (Math.Abs(cross) > 1e-8)
                {
                    double s = Math.Sign(cross);
                    if (sense != 0 && s != sense) return false;
                    sense = s;
                }
            }
        }
        // Returns false when no step produced a nonzero cross product, because no turning
        // direction was seen.
        return sense != 0;
    }

    internal static List<ArcSpan> BuildSegments(IList<Point2D> points)
    {
        var spans = new List<ArcSpan>();
        if (points.Count < 2) return spans;
        var distance = new double[points.Count];
        // distance[i] is the path length from vertex 0 to vertex i, and it supplies each span's
        // Station.
        for (int i = 1; i < points.Count; i++) distance[i] = distance[i - 1] + Distance(points[i - 1], points[i]);
        for (int start = 0; start < points.Count - 1;)
        {
            int lineEnd = start + 1;
            for (int candidate = start + 2; candidate < points.Count; candidate++)
            {
                double lx = points[candidate].X - points[start].X, ly = points[candidate].Y - points[start].Y, length = Math.Sqrt(lx * lx + ly * ly);
                bool collinear = length > 1e-9;
                for (int inner = start + 1; collinear && inner < candidate; inner++)
                {
                    double vx = points[inner].X - points[start].X, vy = points[inner].Y - points[start].Y;
                    double projection = (vx * lx + vy * ly) / length;
                    // A vertex breaks the run if it lies more than 0.005 off the chord or projects
                    // outside it. The projection test also rejects a path that doubles back.
                    if (Math.Abs(lx * vy - ly * vx) / length > 0.005 || projection < 0 || projection > length) collinear = false;
                }
                if (!collinear) break;
                lineEnd = candidate;
            }

            int spanEnd = lineEnd;
            double radius = 0;
            // Arcs are tried only when no straight run longer than one segment starts here, and an
            // arc needs at least four vertices. Failures before any fit are skipped, but the first
            // failure after a fit stops the search.
            if (lineEnd == start + 1)
                for (int end = start + 3; end < points.Count; end++)
                {
                    if (!FitsCircle(points, start, end, out double candidateRadius))
                    {
                        if (radius > 0) break;
                        continue;
                    }
                    spanEnd = end;
                    radius = candidateRadius;
                }

            spans.Add(new ArcSpan { First = start, Last = spanEnd, Station = distance[start], Radius = radius });
            start = spanEnd;
        }
        return spans;
    }
}
