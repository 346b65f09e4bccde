/*
 * Turns bulge-encoded vertex lists into straight and circular-arc segments, reshapes those
 * segments, and converts them back to vertices. Each public operation takes the same path:
 * vertices pass through MergeContinuousSegments and BuildSegments into ArcSegment objects, and the
 * segments are moved or reshaped in place. Neighbouring segments are then rejoined by intersecting
 * their extended lines or circles and moving the shared ends with ChangeLastPoint and
 * ChangeFirstPoint. The result is converted back and merged again. Segments are mutable reference
 * objects, so an edit to a list element is seen by every later step holding it, and failures
 * surface as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.FieldReset;

internal static class BulgePolyline
{
    /// <summary>
    /// Direction of a vector as an angle in radians from the positive X axis, in the range
    /// Math.Atan2 returns.
    /// </summary>
    static double WindingAngle(Vector2D v)
    {
        return Math.Atan2(v.Y, v.X);
    }

    /// <summary>
    /// Wraps an angle into [-π, π] by whole turns; for example 4 becomes 4 - 2π ≈ -2.283. Used to
    /// compare two directions by the shorter turn between them.
    /// </summary>
    static double NormalizeWindingAngle(double angle)
    {
        while (angle > Math.PI)
        {
            angle -= 2 * Math.PI;
        }

        while (angle < -Math.PI)
        {
            angle += 2 * Math.PI;
        }

        return angle;
    }

    /// <summary>Builds an outline from a list of vertices (and optional bulge
    /// values between them), used for polyline calculation/offset algorithms.</summary>
    internal static List<ArcSegment> BuildSegments(IList<BulgeVertex> data)
    {
        List<ArcSegment> result = new();

        // Each vertex's bulge shapes the piece from that vertex to the next, so the last vertex's
        // bulge is never read.
        for (int n = 1; n < data.Count; ++n)
        {
            BulgeVertex prev = data[n - 1];
            BulgeVertex cur = data[n];
            Vector2D diff = cur.Point.Minus(prev.Point);

            // Coincident neighbours are dropped when the piece between them is straight, but an
            // arc needs two distinct ends, so a nonzero bulge there is rejected.
            if (diff.Length < 1e-8)
            {
                if (Math.Abs(prev.Bulge) > 1e-10)
                {
                    throw new ArgumentException(
                        "The points in the input data must be unique for an arc to be constructed.");
                }
            }
            else
            {
                ArcSegment seg = new() {Start = prev.Point, End = cur.Point};

                if (Math.Abs(prev.Bulge) > 1e-10)
                {
                    // Bulge b is tan(sweep/4), so the sweep is 4·atan(b), and the center sits off
                    // the chord midpoint along the chord's left normal by (1 - b²)/(4b) chord
                    // lengths. Example: start (0,0), end (2,0), b = 1 gives center (1,0) and sweep
                    // π, a half circle.
                    Vector2D mid = prev.Point.Plus(cur.Point).Scale(0.5);
                    Vector2D left = new(-diff.Y, diff.X);
                    seg.Center = mid.Plus(left.Scale((1 - prev.Bulge * prev.Bulge) / (4 * prev.Bulge)));
                    seg.Sweep = 4 * Math.Atan(prev.Bulge);
                }

                result.Add(seg);
            }
        }

        // Reached when fewer than two vertices are given or all of them coincide.
        if (result.Count == 0)
        {
            throw new ArgumentException("The input data must represent at least 2 distinct points.");
        }

        return result;
    }

    /// <summary>
    /// Moves a segment's start onto a point of its line or circle. For an arc, the sweep shrinks by
    /// the angle between the old and new start. When the point lies within the arc, that angle is
    /// the fraction p of the sweep: sweep π/2 with p = 0.5 leaves π/4. Otherwise it is the signed
    /// shorter turn, so moving the start backwards lengthens the arc.
    /// </summary>
    static void ChangeFirstPoint(ArcSegment seg, Vector2D point)
    {
        if (seg.Arc)
        {
            double p = DistanceFromPoint(seg, point);
            double used = p is >= -1e-8 and <= 1.00000001
                ? seg.Sweep * p
                : NormalizeWindingAngle(WindingAngle(point.Minus(seg.Center)) - WindingAngle(seg.Start.Minus(seg.Center)));

            seg.Sweep -= used;
        }

        seg.Start = point;
        FixFlacksSweep(seg);
    }

    /// <summary>
    /// Counterpart of ChangeFirstPoint for the end. A point inside the arc scales the sweep by p,
    /// so p = 0.25 keeps a quarter. A point outside adds the signed shorter turn from the old end,
    /// which extends or cuts the arc.
    /// </summary>
    static void ChangeLastPoint(ArcSegment seg, Vector2D point)
    {
        if (seg.Arc)
        {
            double p = DistanceFromPoint(seg, point);

            if (p is >= -1e-8 and <= 1.00000001)
            {
                seg.Sweep *= p;
            }
            else
            {
                double used = NormalizeWindingAngle(WindingAngle(point.Minus(seg.Center)) - WindingAngle(seg.End.Minus(seg.Center)));
                seg.Sweep += used;
            }
        }

        seg.End = point;
        FixFlacksSweep(seg);
    }

    /// <summary>
    /// Rejects a segment left with coincident ends. It also rejects an arc whose sweep collapsed to
    /// almost zero or reached a full turn less 1e-8, because tan(sweep/4) would then give no usable
    /// bulge. Runs after every endpoint move.
    /// </summary>
    static void FixFlacksSweep(ArcSegment seg)
    {
        if (seg.Start.Minus(seg.End).Length < 1e-8 || (seg.Arc && (Math.Abs(seg.Sweep) < 1e-10 ||
                                                                   Math.Abs(seg.Sweep) >= 6.283185297179586)))
        {
            throw new ArgumentException(
                "This requires the polyline and fitted curve to have start and end points within 0.000001 ft.");
        }
    }

    /// <summary>Converts a list of outline segments back into vertices with
    /// associated bulge values.</summary>
    internal static List<BulgeVertex> BuildSegments(IList<ArcSegment> segments)
    {
        List<BulgeVertex> result = new();

        foreach (ArcSegment seg in segments)
        {
            // Inverse of the vertex-to-segment conversion: each start carries the bulge
            // tan(sweep/4) of the piece it begins.
            result.Add(new BulgeVertex(seg.Start, seg.Arc ? Math.Tan(seg.Sweep / 4) : 0d));
        }

        // The closing vertex takes the last end with zero bulge; an empty segment list makes Last
        // throw here.
        result.Add(new BulgeVertex(segments.Last().End, 0));
        return result;
    }

    /// <summary>Removes unnecessary segments and combines adjacent segments when
    /// they've only become co-arc or co-linear as a result of path operations.</summary>
    internal static List<BulgeVertex> MergeContinuousSegments(IList<BulgeVertex> data)
    {
        // Round trip through segments so tolerances and arc geometry are applied uniformly before
        // merging.
        List<ArcSegment> input = BuildSegments(data);
        List<ArcSegment> output = new();

        foreach (ArcSegment seg in input)
        {
            if (output.Count > 0)
            {
                // prev is the same object already held in output, so extending it below changes
                // the result without re-adding it.
                ArcSegment prev = output[^1];
                // A dot product above 0.999999999999 means the directions differ by less than
                // about 1.4e-6 rad.
                bool colinear = !prev.Arc && !seg.Arc && prev.GetTangent(true).Dot(seg.GetTangent(false)) > 0.999999999999;

                // Arcs merge only on the same circle, turning the same way, and while the combined
                // sweep stays below a full turn, so the merged arc still converts to a finite
                // bulge.
                bool coarc = prev.Arc && seg.Arc && prev.Center.Minus(seg.Center).Length < 1e-6 &&
                             Math.Abs(prev.Radius - seg.Radius) < 1e-6 &&
                             prev.Sweep * seg.Sweep > 0 &&
                             Math.Abs(prev.Sweep + seg.Sweep) < 6.283185297179586;

                // Pieces whose ends are more than 1e-6 apart stay separate, even if they lie on
                // one line or circle.
                if (prev.End.Minus(seg.Start).Length < 1e-6 && (colinear || coarc))
                {
                    prev.End = seg.End;

                    if (coarc)
                    {
                        prev.Sweep += seg.Sweep;
                    }
                }
                else
                {
                    output.Add(seg);
                }
            }
            else
            {
                output.Add(seg);
            }
        }

        return BuildSegments((IList<ArcSegment>)output);
    }

    /// <summary>
    /// Crossings of the full lines and circles that carry two segments, not of the bounded pieces;
    /// callers pick among them and check positions themselves. Returns zero, one or two points, and
    /// an empty list for parallel lines, concentric circles or shapes that never meet.
    /// </summary>
    static List<Vector2D> Intersect(ArcSegment seg1, ArcSegment seg2)
    {
        List<Vector2D> result = new();

        if (!seg1.Arc && !seg2.Arc)
        {
            Vector2D bear1 = seg1.End.Minus(seg1.Start);
            Vector2D bear2 = seg2.End.Minus(seg2.Start);
            double cross = bear1.Cross(bear2);

            if (Math.Abs(cross) > 1e-12)
            {
                // Solves start1 + t·bear1 = start2 + u·bear2 for t with 2D cross products.
                // Example: (0,0)-(2,0) against (1,-1)-(1,1) gives t = 2/4 = 0.5 and the point
                // (1,0).
                result.Add(seg1.Start.Plus(bear1.Scale(seg2.Start.Minus(seg1.Start).Cross(bear2) / cross)));
            }
        }
        else if (seg1.Arc && !seg2.Arc)
        {
            // Swapped so that the line is always the first argument in the branch below.
            result = Intersect(seg2, seg1);
        }
        else if (!seg1.Arc)
        {
            Vector2D bear = seg1.End.Minus(seg1.Start).Normalize();
            Vector2D r = seg1.Start.Minus(seg2.Center);
            double blah = -r.Dot(bear);
            // With a unit direction, points start + t·bear lie on the circle when t = blah ±
            // √delta. A delta slightly below zero, down to -1e-7, is treated as a tangent touch.
            double delta = blah * blah - r.Dot(r) + seg2.Radius * seg2.Radius;

            if (delta >= -1e-7)
            {
                double p = Math.Sqrt(Math.Max(0, delta));
                result.Add(seg1.Start.Plus(bear.Scale(blah - p)));

                // The second root is added only when it differs, so a tangent point is not
                // reported twice.
                if (p > 1e-8)
                {
                    result.Add(seg1.Start.Plus(bear.Scale(blah + p)));
                }
            }
        }
        else
        {
            Vector2D v = seg2.Center.Minus(seg1.Center);
            double d = v.Length;

            // Centers must be apart and within reach of the two radii; the 1e-7 slack keeps
            // touching circles.
            if (d >= 1e-8 && d <= seg1.Radius + seg2.Radius + 1e-7 &&
                d >= Math.Abs(seg1.Radius - seg2.Radius) - 1e-7)
            {
                // a is the distance from seg1's center along the center line to the chord through
                // both crossings, and √h2 is half that chord. Example: radii 5 and 5 with centers
                // 6 apart give a = 3 and h2 = 16, so the crossings lie 4 to each side.
                double a = (seg1.Radius * seg1.Radius - seg2.Radius * seg2.Radius + d * d) / (2 * d);
                double h2 = seg1.Radius * seg1.Radius - a * a;

                if (h2 >= -1e-6)
                {
                    Vector2D v2 = v.Scale(1 / d);
                    Vector2D in2 = seg1.Center.Plus(v2.Scale(a));
                    Vector2D out2 = new Vector2D(-v2.Y, v2.X).Scale(Math.Sqrt(Math.Max(0, h2)));
                    result.Add(in2.Plus(out2));

                    if (out2.Length > 1e-8)
                    {
                        result.Add(in2.Minus(out2));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>Constructs an outline that is the absolute path obtained by
    /// walking a fixed amount to one side along the outline passed to it.</summary>
    internal static List<BulgeVertex> OffsetPolyline(IList<BulgeVertex> work, double depth)
    {
        // Merging first means each straight run or single arc is offset once, and joints come only
        // from real corners.
        List<ArcSegment> parts = BuildSegments(MergeContinuousSegments(work));
        List<ArcSegment> results = new();

        foreach (ArcSegment part in parts)
        {
            ArcSegment result = new();
            result.Sweep = part.Sweep;
            result.Center = part.Center;

            if (part.Arc)
            {
                // Positive depth moves to the left of travel. A positive sweep has its center on
                // the left, so its radius shrinks: radius 5 with depth 1 gives 4, or 6 for a
                // negative sweep.
                double newRadius = part.Radius - Math.Sign(part.Sweep) * depth;

                // A radius at or below 1e-3 means the offset reached or passed the center.
                if (newRadius <= 1e-3)
                {
                    throw new ArgumentException(
                        "The offset must be smaller than the internal radius of the polyline segment.");
                }

                // Ends are pushed radially, so the arc keeps its center and sweep.
                result.Start = part.Center.Plus(part.Start.Minus(part.Center).Scale(newRadius / part.Radius));
                result.End = part.Center.Plus(part.End.Minus(part.Center).Scale(newRadius / part.Radius));
            }
            else
            {
                // For a line this is its unit direction; the left normal scaled by depth shifts
                // the whole line.
                Vector2D right = part.GetTangent(false);
                Vector2D offset = new Vector2D(-right.Y, right.X).Scale(depth);
                result.Start = part.Start.Plus(offset);
                result.End = part.End.Plus(offset);
            }

            results.Add(result);
        }

        // Offset pieces now leave gaps or overlaps at corners, and each joint is re-closed in
        // order. The next pass works on seg2 after its start has already moved.
        for (int n = 1; n < results.Count; ++n)
        {
            ArcSegment seg1 = results[n - 1];
            ArcSegment seg2 = results[n];
            Vector2D ideal;

            // Joints that were smooth stay closed after offsetting and keep their shared end.
            if (seg1.End.Minus(seg2.Start).Length < 1e-6)
            {
                ideal = seg1.End;
            }
            else
            {
                // The corner becomes the crossing nearest the gap's midpoint; FirstOrDefault
                // yields null when the extended pieces never meet.
                Vector2D near = seg1.End.Plus(seg2.Start).Scale(0.5);

                Vector2D nullableIdeal = Intersect(seg1, seg2)
                    .OrderBy(v => v.Minus(near).Length)
                    .FirstOrDefault();

                if (nullableIdeal == null)
                {
                    throw new ArgumentException("The requested offset would cross the interior of the polyline.");
                }

                ideal = nullableIdeal;
            }

            double start1 = seg1.Sweep;
            double start2 = seg2.Sweep;
            ChangeLastPoint(seg1, ideal);
            ChangeFirstPoint(seg2, ideal);

            // An arc whose sweep changed sign was cut past its far end, meaning the offset
            // swallowed it.
            if ((seg1.Arc && start1 * seg1.Sweep <= 0) || (seg2.Arc && start2 * seg2.Sweep <= 0))
            {
                throw new ArgumentException("The requested offset is too large for the polyline.");
            }
        }

        return MergeContinuousSegments(BuildSegments((IList<ArcSegment>)results));
    }

    /// <summary>Merges two outlines that are expected to be similar and nearly
    /// parallel (first outline used as reference).</summary>
    internal static List<BulgeVertex> BlendPolylines(IList<BulgeVertex> workA, IList<BulgeVertex> workB)
    {
        // Both inputs are normalized the same way, so segment n of one can be paired with segment
        // n of the other.
        List<ArcSegment> outline1 = BuildSegments(MergeContinuousSegments(workA));
        List<ArcSegment> outline2 = BuildSegments(MergeContinuousSegments(workB));

        if (outline1.Count != outline2.Count)
        {
            throw new ArgumentException("Can't merge polylines that don't have the same number of segments.");
        }

        List<ArcSegment> boundaryLines = new();

        for (int n = 0; n < outline1.Count; ++n)
        {
            ArcSegment segA = outline1[n];
            ArcSegment segB = outline2[n];
            ArcSegment segResult = new();

            if (!segA.Arc && !segB.Arc)
            {
                // A straight pair averages its endpoints.
                segResult.Start = segA.Start.Plus(segB.Start).Scale(0.5);
                segResult.End = segA.End.Plus(segB.End).Scale(0.5);
            }
            else if (segA.Arc && segB.Arc && segA.Center.Minus(segB.Center).Length < 1e-5 && segA.Sweep * segB.Sweep > 0)
            {
                // A matching arc pair keeps A's center and averages radius and sweep. It starts
                // halfway between the two start directions by the shorter turn, so start angles
                // 0.1 and 0.3 give 0.2.
                segResult.Center = segA.Center;
                double radius = (segA.Radius + segB.Radius) / 2;
                double winding = WindingAngle(segA.Start.Minus(segA.Center)) +
                                 NormalizeWindingAngle(WindingAngle(segB.Start.Minus(segB.Center)) - WindingAngle(segA.Start.Minus(segA.Center))) / 2;
                segResult.Sweep = (segA.Sweep + segB.Sweep) / 2;
                segResult.Start = segResult.Center.Plus(new Vector2D(Math.Cos(winding), Math.Sin(winding)).Scale(radius));

                segResult.End = segResult.Center.Plus(
                    new Vector2D(Math.Cos(winding + segResult.Sweep), Math.Sin(winding + segResult.Sweep))
                        .Scale(radius));
            }
            else
            {
                throw new ArgumentException("The polylines cannot be merged.");
            }

            boundaryLines.Add(segResult);
        }

        // Averaged pieces no longer meet exactly, so joints are re-closed as in OffsetPolyline.
        for (int index = 1; index < boundaryLines.Count; ++index)
        {
            ArcSegment seg1 = boundaryLines[index - 1];
            ArcSegment seg2 = boundaryLines[index];
            // Joints already within 1e-6 are left untouched.
            if (seg1.End.Minus(seg2.Start).Length < 1e-6) continue;
            Vector2D near = seg1.End.Plus(seg2.Start).Scale(0.5);

            Vector2D ideal = Intersect(seg1, seg2)
                .OrderBy(v => v.Minus(near).Length)
                .FirstOrDefault();

            if (ideal == null)
            {
                throw new ArgumentException("The polylines are too dissimilar to merge.");
            }

            double start1 = seg1.Sweep;
            double start2 = seg2.Sweep;
            ChangeLastPoint(seg1, ideal);
            ChangeFirstPoint(seg2, ideal);

            if ((seg1.Arc && start1 * seg1.Sweep <= 0) || (seg2.Arc && start2 * seg2.Sweep <= 0))
            {
                throw new ArgumentException("The polylines cannot be merged.");
            }
        }

        List<BulgeVertex> raw = MergeContinuousSegments(BuildSegments((IList<ArcSegment>)boundaryLines));

        // When the inputs start more than 0.001 apart, the blend is cut at the line through the
        // two start points; the ends are handled the same way below.
        if (outline1[0].Start.Minus(outline2[0].Start).Length > 0.001)
        {
            raw = TrimFromPoint(raw, outline1[0].Start, outline2[0].Start, true);
        }

        if (outline1[^1].End.Minus(outline2[^1].End).Length > 0.001)
        {
            raw = TrimFromPoint(raw, outline1[^1].End, outline2[^1].End, false);
        }

        return raw;
    }

    /// <summary>
    /// Parameter of a point along a segment: 0 at the start and 1 at the end. For a line it is the
    /// projection onto the chord, so (1,5) on (0,0)-(2,0) gives 0.5. For an arc it is the angle
    /// from the start in the sweep's direction divided by the sweep. Thus sweep π/2 and a point 0.2
    /// rad behind the start give (2π - 0.2)/(π/2) ≈ 3.87, past the end rather than negative.
    /// </summary>
    static double DistanceFromPoint(ArcSegment seg, Vector2D point)
    {
        if (!seg.Arc)
        {
            return point.Minus(seg.Start).Dot(seg.End.Minus(seg.Start)) / seg.End.Minus(seg.Start).Dot(seg.End.Minus(seg.Start));
        }

        double angle = NormalizeWindingAngle(WindingAngle(point.Minus(seg.Center)) - WindingAngle(seg.Start.Minus(seg.Center)));

        // Angles more than 1e-8 against the sweep direction are wrapped a full turn forward.
        if (seg.Sweep > 0 && angle < -1e-8)
        {
            angle += 2 * Math.PI;
        }

        if (seg.Sweep < 0 && angle > 1e-8)
        {
            angle -= 2 * Math.PI;
        }

        return angle / seg.Sweep;
    }

    /// <summary>Trims the first or last segment of an outline where it meets the
    /// line through two reference points.</summary>
    internal static List<BulgeVertex> TrimToPoint(IList<BulgeVertex> work, Vector2D ref1, Vector2D ref2, bool start)
    {
        // Only the first or last segment changes; the line through ref1 and ref2 is passed as a
        // straight segment with no center.
        List<ArcSegment> outline = BuildSegments(MergeContinuousSegments(work));
        ArcSegment seg = start ? outline[0] : outline[^1];
        Vector2D near = start ? seg.Start : seg.End;

        // Of the crossings with the full line, the one nearest the segment's current end is used.
        Vector2D transition = Intersect(seg, new ArcSegment {Start = ref1, End = ref2})
            .OrderBy(v => v.Minus(near).Length)
            .FirstOrDefault();

        if (transition == null)
        {
            throw new ArgumentException("Couldn't find a transition point for the trim.");
        }

        double start1 = seg.Sweep;

        if (start)
        {
            ChangeFirstPoint(seg, transition);
        }
        else
        {
            ChangeLastPoint(seg, transition);
        }

        // A sign flip means the arc would have to be cut past its other end.
        if (seg.Arc && start1 * seg.Sweep <= 0)
        {
            throw new ArgumentException("The requested trim isn't possible with the given reference points.");
        }

        return MergeContinuousSegments(BuildSegments((IList<ArcSegment>)outline));
    }

    /// <summary>Trims an outline at the crossing with the line through two
    /// reference points that lies nearest to the chosen end along the outline,
    /// falling back to the end segment itself when nothing crosses.</summary>
    internal static List<BulgeVertex> TrimFromPoint(IList<BulgeVertex> work, Vector2D ref1, Vector2D ref2, bool start)
    {
        List<ArcSegment> outline = BuildSegments(MergeContinuousSegments(work));
        ArcSegment seg = new() {Start = ref1, End = ref2};
        // Each candidate holds its segment index, the crossing point, and its arc-length distance
        // from the outline's start.
        List<(int Index, Vector2D Point, double Used)> possibleTransitions = new();
        double used = 0;

        for (int n = 0; n < outline.Count; ++n)
        {
            ArcSegment segTrim = outline[n];

            foreach (Vector2D ideal in Intersect(segTrim, seg))
            {
                double position = DistanceFromPoint(segTrim, ideal);

                // Only crossings within the bounded segment count, with 1e-7 slack; the position
                // is clamped before scaling so near misses stay inside the segment's length.
                if (position is >= -1e-7 and <= 1.0000001)
                {
                    possibleTransitions.Add((n, ideal, used + Math.Max(0d, Math.Min(1d, position)) * segTrim.Length));
                }
            }

            // After the loop, used holds the total outline length, so used - t.Used below is the
            // distance from the end.
            used += segTrim.Length;
        }

        if (possibleTransitions.Count > 0)
        {
            // Example: an outline of length 10 with crossings at 3 and 8 picks 3 when trimming
            // from the start, and 8, which is 2 from the end, otherwise.
            var closest = possibleTransitions.OrderBy(t => start ? t.Used : used - t.Used).First();

            if (start)
            {
                // Segments before the crossing's segment are dropped. If the crossing sits at that
                // segment's end, the segment goes too; otherwise its start moves to the crossing.
                outline = outline.Skip(closest.Index).ToList();

                if (closest.Point.Minus(outline[0].End).Length < 1e-7)
                {
                    outline.RemoveAt(0);
                }
                else
                {
                    ChangeFirstPoint(outline[0], closest.Point);
                }
            }
            else
            {
                // Mirror of the start case: later segments are dropped, and the last one is
                // removed or has its end moved.
                outline = outline.Take(closest.Index + 1).ToList();

                if (closest.Point.Minus(outline[^1].Start).Length < 1e-7)
                {
                    outline.RemoveAt(outline.Count - 1);
                }
                else
                {
                    ChangeLastPoint(outline[^1], closest.Point);
                }
            }

            // Happens when the crossing lies on the far end of the only remaining segment.
            if (outline.Count == 0)
            {
                throw new ArgumentException("Couldn't find a transition point for the trim.");
            }

            return MergeContinuousSegments(BuildSegments((IList<ArcSegment>)outline));
        }

        // With no bounded crossing, the chosen end segment is extended or cut to the nearest
        // crossing with the full line, as TrimToPoint does.
        ArcSegment target = start ? outline[0] : outline[^1];
        Vector2D near = start ? target.Start : target.End;

        Vector2D transition = Intersect(target, seg)
            .OrderBy(v => v.Minus(near).Length)
            .FirstOrDefault();

        if (transition == null)
        {
            throw new ArgumentException("Couldn't find a transition point for the trim.");
        }

        double start1 = target.Sweep;

        if (start)
        {
            ChangeFirstPoint(target, transition);
        }
        else
        {
            ChangeLastPoint(target, transition);
        }

        if (target.Arc && start1 * target.Sweep <= 0)
        {
            throw new ArgumentException("The requested trim isn't possible with the given reference points.");
        }

        return MergeContinuousSegments(BuildSegments((IList<ArcSegment>)outline));
    }

    /// <summary>
    /// Small 2D vector whose operations return new instances and leave the operands unchanged.
    /// Being a class, it can be null, which callers use to detect an empty intersection list.
    /// </summary>
    internal sealed class Vector2D
    {
        internal double X;
        internal double Y;

        internal Vector2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        internal Vector2D Plus(Vector2D other)
        {
            return new Vector2D(X + other.X, Y + other.Y);
        }

        internal Vector2D Minus(Vector2D other)
        {
            return new Vector2D(X - other.X, Y - other.Y);
        }

        internal Vector2D Scale(double factor)
        {
            return new Vector2D(X * factor, Y * factor);
        }

        internal double Dot(Vector2D other)
        {
            return X * other.X + Y * other.Y;
        }

        /// <summary>
        /// Z component of the 3D cross product, positive when other lies counterclockwise from this
        /// vector.
        /// </summary>
        internal double Cross(Vector2D other)
        {
            return X * other.Y - Y * other.X;
        }

        internal double Length
        {
            get { return Math.Sqrt(Dot(this)); }
        }

        internal Vector2D Normalize()
        {
            double length = Length;

            if (length < 1e-10)
            {
                throw new ArgumentException("The vector must have a nonzero length to be normalized.");
            }

            return Scale(1d / length);
        }
    }

    /// <summary>
    /// A polyline vertex; Bulge shapes the piece to the next vertex as tan(sweep/4), with 0 meaning
    /// straight.
    /// </summary>
    internal sealed class BulgeVertex
    {
        internal Vector2D Point;
        internal double Bulge;

        internal BulgeVertex(double x, double y, double bulge = 0d)
        {
            Point = new Vector2D(x, y);
            Bulge = bulge;
        }

        internal BulgeVertex(Vector2D point, double bulge = 0d)
        {
            Point = point;
            Bulge = bulge;
        }
    }

    /// <summary>
    /// A straight piece when Center is null, otherwise an arc from Start to End around Center,
    /// turning by Sweep radians with positive counterclockwise.
    /// </summary>
    internal sealed class ArcSegment
    {
        internal Vector2D Start;
        internal Vector2D End;
        internal Vector2D Center;
        internal double Sweep;

        internal bool Arc
        {
            get { return Center != null; }
        }

        /// <summary>
        /// Measured from Start, so it relies on Start and End lying on one circle about Center.
        /// </summary>
        internal double Radius
        {
            get { return Start.Minus(Center).Length; }
        }

        /// <summary>
        /// Unit direction of travel at the start or end. For a line it is the chord direction; for
        /// an arc it is the radius turned a quarter turn counterclockwise, flipped for a negative
        /// sweep.
        /// </summary>
        internal Vector2D GetTangent(bool atEnd)
        {
            Vector2D direction = Arc ? (atEnd ? End : Start).Minus(Center) : End.Minus(Start);

            if (!Arc)
            {
                return direction.Normalize();
            }

            return new Vector2D(-direction.Y, direction.X).Normalize().Scale(Math.Sign(Sweep));
        }

        /// <summary>
        /// For an arc, radius times |sweep|; radius 2 with sweep π/2 gives π.
        /// </summary>
        internal double Length
        {
            get
            {
                if (!Arc)
                {
                    return End.Minus(Start).Length;
                }

                return Radius * Math.Abs(Sweep);
            }
        }
    }
}
