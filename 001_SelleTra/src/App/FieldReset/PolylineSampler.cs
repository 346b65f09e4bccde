/*
 * Chooses the arc-length stations at which a densely sampled path is split into straight spans.
 * ComputeSampleStations collects stations from the path's ends, caller-supplied spacings and sharp
 * turns. It then has SegmentConnections bisect every span that IsSpanStraight rejects, with Lerp
 * locating span ends between samples. The sorted station set is shared and grows during that
 * recursion, and the sample points must have strictly increasing S.
 */
using System;
using System.Collections.Generic;

namespace App.FieldReset;

internal static class PolylineSampler
{
    /// <summary>
    /// Half-width, in the path's length units, of the corridor around a span's chord that its
    /// samples must stay inside.
    /// </summary>
    internal const double PlanTolerance = 1.0;
    /// <summary>
    /// Largest allowed spread of piece bearings within one straight span, and the turn at a sample
    /// that forces a station there.
    /// </summary>
    internal const double AngleLimit = 0.08726646259971647; // 5 degrees

    /// <summary>
    /// Binary search for the samples bracketing targetS, then linear interpolation. Samples at S =
    /// 0 and 10 with X = 0 and 20 give X = 6 at S = 3, and targets outside the range extrapolate
    /// from the first or last pair.
    /// </summary>
    static SamplePoint Lerp(IList<SamplePoint> points, double targetS)
    {
        int bottom = 0, top = points.Count - 1;

        while (bottom + 1 < top)
        {
            int middle = (bottom + top) / 2;

            if (points[middle].S < targetS)
            {
                bottom = middle;
            }
            else
            {
                top = middle;
            }
        }

        double position = (targetS - points[bottom].S) / (points[top].S - points[bottom].S);

        return new SamplePoint(points[bottom].X + (points[top].X - points[bottom].X) * position,
            points[bottom].Y + (points[top].Y - points[bottom].Y) * position, targetS);
    }

    /// <summary>Validates whether a chunk can be presumed to be straight and fit
    /// in a certain corridor, according to how points are positioned relative to
    /// a line from the endpoints.</summary>
    internal static bool IsSpanStraight(IList<SamplePoint> points, double startS, double endS)
    {
        const double HorizontalityTolerance = 1e-7;

        // Spans shorter than 1e-7 are accepted outright, which also stops the bisection.
        if (endS - startS < HorizontalityTolerance)
        {
            return true;
        }

        SamplePoint pStart = Lerp(points, startS);
        SamplePoint pEnd = Lerp(points, endS);
        double dX = pEnd.X - pStart.X;
        double dY = pEnd.Y - pStart.Y;
        double lengthEst = Math.Sqrt(dX * dX + dY * dY);

        // Coinciding ends give no chord to measure against, so the span is rejected.
        if (lengthEst < 1e-9)
        {
            return false;
        }

        double angleCumulative = 0, angleMin = 0, angleMax = 0;
        bool first = true;

        for (int n = 1; n < points.Count; ++n)
        {
            // Only sample pieces that overlap the open span are examined.
            if (points[n].S <= startS + 1e-8)
            {
                continue;
            }

            if (points[n - 1].S >= endS - 1e-8)
            {
                continue;
            }

            double angle = Math.Atan2(points[n].Y - points[n - 1].Y, points[n].X - points[n - 1].X);

            if (first)
            {
                angleCumulative = angleMin = angleMax = angle;
                first = false;
            }
            else
            {
                // Each bearing is unwrapped to within π of the previous one, so a path crossing
                // the ±π direction isn't read as a turn of nearly 2π.
                while (angle - angleCumulative > Math.PI)
                {
                    angle -= 2 * Math.PI;
                }

                while (angle - angleCumulative < -Math.PI)
                {
                    angle += 2 * Math.PI;
                }

                angleMin = Math.Min(angleMin, angle);
                angleMax = Math.Max(angleMax, angle);
            }

            angleCumulative = angle;

            if (angleMax - angleMin > AngleLimit + 1e-9)
            {
                return false;
            }

            // Judge distance from the line between start and end points (in 2D)
            if (points[n].S < endS)
            {
                double d2x = points[n].X - pStart.X;
                double d2y = points[n].Y - pStart.Y;
                // progression is the position along the chord; the sample must lie within
                // PlanTolerance of the chord sideways and of its extent lengthwise.
                double progression = (d2x * dX + d2y * dY) / lengthEst;

                if (Math.Abs(dX * d2y - dY * d2x) / lengthEst > PlanTolerance ||
                    progression < -PlanTolerance || progression > lengthEst + PlanTolerance)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Collects the stations along a sampled path: its ends, the spacing
    /// boundaries (subdivided where pinned, controlled by raggedness) and the
    /// sharp turns, then adds midpoints until every span between stations is
    /// straight.</summary>
    internal static SortedSet<double> ComputeSampleStations(IList<SamplePoint> pointsRaw, double[] spacingsRaw,
        bool[] pinnedRaw, int raggedness = 4)
    {
        List<SamplePoint> points = new(pointsRaw);

        if (points.Count < 2 || spacingsRaw.Length != pinnedRaw.Length)
        {
            throw new ArgumentException("There must be at least two points to identify.");
        }

        for (int n = 1; n < points.Count; ++n)
        {
            if (points[n].S <= points[n - 1].S)
            {
                throw new ArgumentException("Points must be arranged so arc-length increases with each point.");
            }
        }

        // 0 and the total length always open the station set.
        SortedSet<double> transitions = new() {0, points[^1].S};
        double accu = 0;

        for (int n = 0; n < spacingsRaw.Length; ++n)
        {
            // A pinned spacing is split into raggedness - 1 equal parts, clamped to 1..19. With
            // raggedness 4, a spacing of 30 starting at 0 adds 0, 10, 20 and 30.
            int div = pinnedRaw[n] ? Math.Max(1, Math.Min(19, raggedness - 1)) : 1;

            for (int d = 0; d <= div; ++d)
            {
                transitions.Add(Math.Min(points[^1].S, accu + spacingsRaw[n] * d / div));
            }

            accu += spacingsRaw[n];
        }

        // The spacings must sum to the final S within 0.01.
        if (Math.Abs(accu - points[^1].S) > 0.01)
        {
            throw new ArgumentException("The requested spacings don't add up to the polyline length.");
        }

        for (int n = 1; n < points.Count - 1; ++n)
        {
            double bearBefore = Math.Atan2(points[n].Y - points[n - 1].Y, points[n].X - points[n - 1].X);
            double bearAfter = Math.Atan2(points[n + 1].Y - points[n].Y, points[n + 1].X - points[n].X);
            // The difference of bearings is wrapped to (-π, π] through Sin and Cos, so a turn
            // across the ±π direction keeps its true size.
            double turn = Math.Atan2(Math.Sin(bearAfter - bearBefore), Math.Cos(bearAfter - bearBefore));

            if (Math.Abs(turn) > AngleLimit)
            {
                transitions.Add(points[n].S);
            }
        }

        // Stations closer than 0.0001 to the last kept one are dropped. Any station near the end
        // is then replaced by the exact final S, so the last span ends on the path's end.
        SortedSet<double> cleaned = new();
        double prev = double.NegativeInfinity;

        foreach (double next in transitions)
        {
            if (next - prev > 0.0001)
            {
                cleaned.Add(next);
                prev = next;
            }
        }

        cleaned.RemoveWhere(d => Math.Abs(d - points[^1].S) < 0.0001);
        cleaned.Add(points[^1].S);
        transitions = cleaned;

        // Subdivide every span between neighbouring stations until it is straight
        List<double> specificList = new(transitions);

        // A copy is iterated because SegmentConnections adds to transitions during the loop; the
        // recursion checks the new midpoints itself.
        for (int n = 1; n < specificList.Count; ++n)
        {
            SegmentConnections(points, specificList[n - 1], specificList[n], transitions, 0);
        }

        return transitions;
    }

    /// <summary>
    /// Halves a span until every piece passes IsSpanStraight, adding each midpoint to the shared
    /// set. It throws beyond 20 levels of halving or once the set exceeds 2000 stations.
    /// </summary>
    static void SegmentConnections(IList<SamplePoint> points, double startS, double endS,
        SortedSet<double> possibleTransitions, int level)
    {
        if (IsSpanStraight(points, startS, endS))
        {
            return;
        }

        if (level >= 20 || possibleTransitions.Count > 2000)
        {
            throw new ArgumentException(
                "The number of recursive attempts needed to validate the transition points would exceed the diagnostic tolerance.");
        }

        double candidate = (startS + endS) / 2;
        possibleTransitions.Add(candidate);
        SegmentConnections(points, startS, candidate, possibleTransitions, level + 1);
        SegmentConnections(points, candidate, endS, possibleTransitions, level + 1);
    }

    internal sealed class SamplePoint
    {
        internal double X;
        internal double Y;
        internal double S;

        internal SamplePoint(double x, double y, double s)
        {
            X = x;
            Y = y;
            S = s;
        }
    }
}
