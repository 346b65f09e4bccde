/*
 * Computes post centre stations along a run of stair and landing segments, taking spacing rules
 * from attributes on an XML config element. LayoutSegments is the entry point. It either walks the
 * segments itself, spreading posts on stairs with SpreadPosts and filling landing runs through
 * LayoutArea and FitRun, or, when CorridorUniformLayout is 2, hands off to LayoutWithOffsetSearch,
 * which anchors each merged area and fills between anchors via Corridor and Walls. A shared cursor
 * into the pattern array picks each new post's width index, so types keep their order across
 * segments and spans. Each broken rule throws ArgumentException with a resource message, and the
 * search loops catch these to try the next candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using IxteRo;

namespace App.FieldReset;

/// <summary>
/// Stateless. All distances are stations measured from the start of the first segment, and the
/// 0.001 and 1e-6 slacks absorb floating-point error in comparisons.
/// </summary>
internal static class BalustradeLayoutCalculator
{
    /// <summary>
    /// Reads an attribute as an invariant-culture double. A missing element, a missing attribute or
    /// unparsable text yields the fallback, so every config key gets its default at the call site.
    /// </summary>
    private static double Number(XElement? element, string attribute, double fallback = 0)
    {
        return element != null
            && double.TryParse((string?)element.Attribute(attribute), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
    }

    /// <summary>
    /// Same as Number for booleans: bool.TryParse accepts true or false in any letter case, and
    /// anything else gives the fallback.
    /// </summary>
    private static bool Boolean(XElement? element, string attribute, bool fallback = false)
    {
        return element != null
            && bool.TryParse((string?)element.Attribute(attribute), out var value)
                ? value
                : fallback;
    }

    /// <summary>
    /// The prefix selects which group of config attributes, curved or straight, applies to a
    /// segment.
    /// </summary>
    private static string PlacementPrefix(LayoutSegment position) => position.Curved ? "CurvedStairs" : "StraightStairs";
    /// <summary>
    /// Lead-out distance at the far end of a segment. With manual limits on (the default) it is
    /// MinBalusterDistance; otherwise it is BalusterLimitDistance, which itself falls back to
    /// MinBalusterDistance, both defaulting to 50.
    /// </summary>
    private static double BalusterLimit(XElement area, string prefix)
    {
        return Boolean(area, prefix + "ManualBalusterLimitsEnabled", true)
            ? Number(area, prefix + "MinBalusterDistance", 50)
            : Number(area, prefix + "BalusterLimitDistance", Number(area, prefix + "MinBalusterDistance", 50));
    }

    /// <summary>
    /// Returns post centre offsets within one segment, starting at explicitMin. With ends true the
    /// gap is stretched so the last post lands exactly at length - wallOffset; otherwise posts step
    /// by a fixed step and must still stop before that point. Example: length 300, count 3,
    /// explicitMin 50, wallOffset 50 and ends true give gap 100 and posts at 50, 150, 250; with
    /// ends false and step 150 the third post at 350 passes 250 and throws.
    /// </summary>
    internal static double[] SpreadPosts(double length, int count, double explicitMin, double wallOffset, double step, bool ends)
    {
        if (count < 1 || count > 50 || !Finite(length) || !Finite(explicitMin) || !Finite(wallOffset) || !Finite(step) || explicitMin < 0 || wallOffset < 0 || length <= 0)
            throw new ArgumentException(AutoCAD.Resources.PE3);
        // A single post needs no gap. The gap <= 0 check below catches counts above one when the
        // usable span is zero or negative.
        var gap = count == 1 ? 0 : ends ? (length - wallOffset - explicitMin) / (count - 1) : step;
        if (explicitMin > length - wallOffset + 0.001 || (count > 1 && gap <= 0))
            throw new ArgumentException(AutoCAD.Resources.PE4);
        var result = new double[count];
        for (var i = 0; i < count; i++) result[i] = explicitMin + i * gap;
        // With ends true the last post sits on the limit up to rounding, so this mainly catches a
        // fixed step that overshoots.
        if (result[count - 1] > length - wallOffset + 0.001) throw new ArgumentException(AutoCAD.Resources.PE5);
        return result;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// The post's full width, not just its centre, must sit inside [start, end] with a 0.001 margin
    /// on both sides.
    /// </summary>
    internal static void CheckPostFits(double station, double width, double start, double end)
    {
        if (station - width / 2 < start + 0.001 || station + width / 2 > end - 0.001) throw new ArgumentException(AutoCAD.Resources.PE6);
    }

    /// <summary>
    /// Places posts from pattern between lo and hi, choosing the fewest posts whose edge-to-edge
    /// gap is no wider than step. fromStart and fromEnd centre the first or last post on lo or hi;
    /// an unanchored end keeps a gap before the boundary instead. cursor is read and then advanced
    /// by the number of posts placed, so consecutive calls continue the pattern. The result's Gap
    /// is the clear gap used.
    /// </summary>
    internal static Layout FitRun(
        double lo,
        double hi,
        bool fromStart,
        bool fromEnd,
        double step,
        double[] widths,
        int[] pattern,
        ref int cursor)
    {
        var result = new Layout();
        if (hi < lo - 0.001) throw new ArgumentException(AutoCAD.Resources.PE0);
        if (!Finite(lo) || !Finite(hi) || step <= 0 || !Finite(step) || pattern.Length == 0)
            throw new ArgumentException(AutoCAD.Resources.PE1);
        foreach (var index in pattern)
            if (index < 0 || index >= widths.Length || widths[index] <= 0 || !Finite(widths[index]))
                throw new ArgumentException(AutoCAD.Resources.PE2);
        // When neither end is anchored and the whole span already fits within one step, no post is
        // needed and the span becomes the gap.
        if (!fromStart && !fromEnd && hi - lo <= step + 1e-6)
        {
            result.Gap = Math.Max(0, hi - lo);
            return result;
        }
        // Two posts is the minimum when both ends are anchored to distinct points; a near-zero
        // span with both ends anchored allows one post at lo.
        for (var count = fromStart && fromEnd && hi - lo > 0.001 ? 2 : 1; count <= 500; count++)
        {
            double segmentWidth = 0;
            for (var offset = 0; offset < count; offset++)
                segmentWidth += widths[pattern[(cursor + offset) % pattern.Length]];
            var firstWidth = widths[pattern[cursor % pattern.Length]];
            var lastWidth = widths[pattern[(cursor + count - 1) % pattern.Length]];
            // An anchored post has its centre on the boundary, so only half its width lies inside
            // the span. Example: lo 0, hi 200, both ends anchored, step 95, widths 10. Count 2
            // leaves 190 over one interval, which is too wide; count 3 leaves 180 over two
            // intervals, giving gap 90 and posts at 0, 100 and 200.
            var macroSpan = segmentWidth - (fromStart ? firstWidth / 2 : 0) - (fromEnd ? lastWidth / 2 : 0);
            var remaining = hi - lo - macroSpan;
            // Intervals are the gaps between posts plus one at each unanchored end.
            var intervals = count + 1 - (fromStart ? 1 : 0) - (fromEnd ? 1 : 0);
            // A negative remainder means the posts overlap; with no intervals the posts must fill
            // the span exactly.
            if (remaining < -1e-6 || (intervals == 0 && Math.Abs(remaining) > 0.001)) continue;
            var gap = intervals == 0 ? 0 : Math.Max(0, remaining / intervals);
            // A gap that is too wide means more posts are needed. The count only grows, so the
            // first count accepted is the smallest.
            if (gap > step + 1e-6) continue;
            var x = fromStart ? lo : lo + gap + firstWidth / 2;
            for (var offset = 0; offset < count; offset++)
            {
                var type = pattern[(cursor + offset) % pattern.Length];
                var width = widths[type];
                result.Items.Add(new Placement { Type = type, Station = x, Width = width });
                // Advances centre to centre by half this width, the gap and half the next width.
                if (offset + 1 < count)
                    x += width / 2 + gap + widths[pattern[(cursor + offset + 1) % pattern.Length]] / 2;
            }
            result.Gap = gap;
            cursor = (cursor + count) % pattern.Length;
            return result;
        }
        // Reached when even 500 posts cannot satisfy the span and step.
        throw new ArgumentException(AutoCAD.Resources.PE7);
    }

    /// <summary>
    /// Expects placements sorted by station. Each neighbouring pair must leave a positive
    /// edge-to-edge gap no wider than tolerance, or it throws; in the too-wide case the message
    /// carries the measured gap and the limit.
    /// </summary>
    internal static void ChecksUniform(IList<Placement> placements, double tolerance)
    {
        for (var i = 1; i < placements.Count; i++)
        {
            var cc = placements[i].Station - placements[i].Width / 2 - placements[i - 1].Station - placements[i - 1].Width / 2;
            if (cc < 0.001) throw new ArgumentException(AutoCAD.Resources.PE8);
            if (cc > tolerance + 0.001) throw new ArgumentException(AutoCAD.Resources.PE9 + cc.ToString(AutoCAD.Resources.Real) + AutoCAD.Resources.PE10 + tolerance.ToString(AutoCAD.Resources.Real) + AutoCAD.Resources.PE11);
        }
    }

    /// <summary>
    /// Lays out posts for the landing run that starts at selectedStairIndex and adds them to
    /// result. The walk over all segments only recovers the run's start station; other indices are
    /// passed over. Items already in result that are flagged IsBaluster act as fixed obstacles, and
    /// free runs are fitted between them with FitRun, sharing cursor. The lead-in comes from the
    /// segment before the run and the lead-out from the segment after it.
    /// </summary>
    private static void LayoutArea(
        IList<LayoutSegment> positions,
        XElement config,
        Layout result,
        double start,
        double end,
        double[] widths,
        int[] pattern,
        ref int cursor,
        int selectedStairIndex)
    {
        var before = 0.0;
        for (var stairIndex = 0; stairIndex < positions.Count; stairIndex++)
        {
            var stair = positions[stairIndex];
            var rangeStart = before;
            var rangeEnd = before + stair.Length;
            before = rangeEnd;
            if (!stair.Landing || stairIndex != selectedStairIndex)
                continue;

            // Landings that follow each other form one connected run and are
            // laid out together.
            var runEnd = stairIndex;
            while (runEnd + 1 < positions.Count && positions[runEnd + 1].Landing)
            {
                runEnd++;
                rangeEnd += positions[runEnd].Length;
                before = rangeEnd;
            }

            // A run lying wholly outside the requested [start, end] range adds nothing.
            if (rangeEnd <= start + 0.001 || rangeStart >= end - 0.001)
            {
                stairIndex = runEnd;
                continue;
            }

            // With no segment before or after the run, the landing itself or the previous segment
            // supplies the prefix, so no index past either end is read.
            var previousStair = stairIndex > 0 ? positions[stairIndex - 1] : stair;
            var nextStair = runEnd + 1 < positions.Count ? positions[runEnd + 1] : previousStair;
            stairIndex = runEnd;
            var leadFirst = Number(config, PlacementPrefix(previousStair) + "MinBalusterDistance", 50);
            var leadLast = BalusterLimit(config, PlacementPrefix(nextStair));
            double firstAttach = Math.Max(rangeStart + leadFirst, start);
            double lastAttach = Math.Min(rangeEnd - leadLast, end);
            // attachStart centres the first post on firstAttach. It is cleared below when the
            // requested start cuts into the run past the lead-in, so the clipped edge gets a free
            // gap instead.
            var attachStart = true;
            // stop anchors the last post on the lead-out point only when the requested end reaches
            // it; a run cut short by end keeps a free gap at its end.
            var stop = end >= rangeEnd - leadLast;
            var finishedByPost = false;

            if (start > rangeStart + leadFirst)
            {
                firstAttach = start;
                attachStart = false;
            }

            if (firstAttach > lastAttach + 0.001)
                throw new ArgumentException(AutoCAD.Resources.PE12);

            // ToList snapshots the fixed posts before the loop, so the AddRange calls inside do
            // not change what is enumerated. Each fixed post splits the run: the stretch before it
            // is fitted unanchored at its far end, and fitting resumes at the post's right edge.
            foreach (var fixedPost in result.Items
                .Where(candidate => candidate.IsBaluster
                    && candidate.Station + candidate.Width / 2 > firstAttach
                    && candidate.Station - candidate.Width / 2 < lastAttach)
                .OrderBy(candidate => candidate.Station).ToList())
            {
                if (fixedPost.Station - fixedPost.Width / 2 > firstAttach + 0.001)
                {
                    var free = FitRun(
                        firstAttach,
                        Math.Min(lastAttach, fixedPost.Station - fixedPost.Width / 2),
                        attachStart,
                        false,
                        Number(config, "MaximumBalusterDistance", 95),
                        widths,
                        pattern,
                        ref cursor);
                    result.Items.AddRange(free.Items);
                    result.Gap = Math.Max(result.Gap, free.Gap);
                }

                firstAttach = Math.Max(firstAttach, fixedPost.Station + fixedPost.Width / 2);
                attachStart = false;
                // A fixed post that reaches past the lead-out point leaves nothing to fit after
                // it.
                if (firstAttach >= lastAttach - 0.001)
                {
                    finishedByPost = true;
                    break;
                }
            }

            // The final stretch covers what follows the last fixed post, or the whole run when
            // there is none.
            if (!finishedByPost)
            {
                var free = FitRun(
                    firstAttach,
                    lastAttach,
                    attachStart,
                    stop,
                    Number(config, "MaximumBalusterDistance", 95),
                    widths,
                    pattern,
                    ref cursor);
                result.Items.AddRange(free.Items);
                result.Gap = Math.Max(result.Gap, free.Gap);
            }

            // These are invariants, not accumulated tolerance expressions.
            foreach (var item in result.Items.Where(candidate => !candidate.IsBaluster && candidate.Station >= rangeStart && candidate.Station <= rangeEnd))
            {
                // Every unflagged item centred inside the run, including items added by earlier
                // calls, must fit wholly inside the run's range.
                CheckPostFits(item.Station, item.Width, rangeStart, rangeEnd);
            }
        }
    }

    /// <summary>
    /// Converts segment lengths to cumulative intervals and rejects non-positive or non-finite
    /// lengths. Example: a stair of 100 followed by non-terminal landings of 80 and 60 gives
    /// [0,100] and [100,240]. A merged interval keeps the first landing's Terminal flag, which is
    /// false.
    /// </summary>
    private static List<SegmentInterval> Areas(IList<LayoutSegment> positions)
    {
        var result = new List<SegmentInterval>();
        var station = 0.0;
        foreach (var stair in positions)
        {
            if (stair.Length <= 0 || !Finite(stair.Length)) throw new ArgumentException(AutoCAD.Resources.PE13);
            result.Add(new SegmentInterval { Start = station, End = station + stair.Length, Terminal = stair.Terminal });
            station += stair.Length;
        }
        // Preserve each physical portion in the result. Only consecutive,
        // non-terminal landings are merged into one area.
        var merged = new List<SegmentInterval>();
        for (var i = 0; i < positions.Count; i++)
        {
            if (i > 0 && positions[i].Landing && positions[i - 1].Landing && !positions[i].Terminal && !positions[i - 1].Terminal)
                merged.Last().End = result[i].End;
            else
                merged.Add(result[i]);
        }
        return merged;
    }

    /// <summary>
    /// Throws unless a post centred at station lies in some area (start inclusive, end exclusive),
    /// sits at least offset past that area's start unless ignoreBeforeArea is set, and keeps its
    /// width clear of the area start and, for non-terminal areas, landingDistance short of the area
    /// end. Walls relies on this exception to reject a candidate count.
    /// </summary>
    private static void AssertAnchor(double station, double width,
        List<SegmentInterval> areas, double offset, double landingDistance, bool ignoreBeforeArea)
    {
        var area = areas.FirstOrDefault(item => station >= item.Start - 1e-6 && station < item.End - 1e-6);
        if (area == null) throw new ArgumentException(AutoCAD.Resources.PE14);
        if (!ignoreBeforeArea && station < area.Start + offset - 1e-6)
            throw new ArgumentException(AutoCAD.Resources.PE15);
        if (station - width / 2 < area.Start + 0.001
            || station + width / 2 > area.End - (area.Terminal ? 0 : landingDistance) + 1e-6)
            throw new ArgumentException(AutoCAD.Resources.PE16);
    }

    /// <summary>
    /// Fills one span between two anchors with evenly gapped posts. The left post is emitted here,
    /// either the fixed one or a new one taken from the pattern at cursor. The right anchor is only
    /// checked, because it becomes the left anchor of the next span. Intermediate counts are tried
    /// from zero up, and the first whose gap is at most maximumCc and whose posts all pass
    /// AssertAnchor is taken.
    /// </summary>
    private static Layout Walls(
        PostStation left,
        PostStation right,
        List<SegmentInterval> areas,
        double offset,
        double landingDistance,
        double maximumCc,
        double[] widths,
        int[] pattern,
        ref int cursor)
    {
        // fixedCount is 1 when the left post is created here, so later pattern indexes and the
        // cursor advance step past it.
        var fixedCount = left.Post == null ? 1 : 0;
        var leftWidth = left.Post == null
            ? widths[pattern[cursor % pattern.Length]]
            : left.Post.Width;
        AssertAnchor(left.Station, leftWidth, areas, offset, landingDistance, left.Post != null);
        for (var produced = 0; produced < 499; produced++)
        {
            // A boundary anchor has no post, so the last gap runs to the boundary point itself.
            var rightWidth = right.Boundary
                ? 0
                : right.Post == null
                    ? widths[pattern[(cursor + fixedCount + produced) % pattern.Length]]
                    : right.Post.Width;
            var macro = (leftWidth + rightWidth) / 2;
            for (var index = 0; index < produced; index++)
                macro += widths[pattern[(cursor + fixedCount + index) % pattern.Length]];
            // gap is the clear edge-to-edge gap, the same across all produced + 1 intervals.
            // Example: left 0, right 300, widths 10, no fixed posts, maximumCc 95. Zero posts
            // gives 290, one gives 140, two gives 90, placing posts at 0, 100 and 200.
            var gap = (right.Station - left.Station - macro) / (produced + 1);
            // Adding posts only shrinks the gap, so once it is near zero no larger count can
            // succeed.
            if (gap < 0.001) break;
            if (gap > maximumCc + 1e-6) continue;
            var result = new Layout { Gap = gap };
            result.Items.Add(left.Post ?? new Placement
            {
                Station = left.Station,
                Width = leftWidth,
                Type = pattern[cursor % pattern.Length]
            });
            var x = left.Station + leftWidth / 2;
            var valid = true;
            try
            {
                for (var index = 0; index < produced; index++)
                {
                    var type = pattern[(cursor + fixedCount + index) % pattern.Length];
                    var width = widths[type];
                    x += gap + width / 2;
                    AssertAnchor(x, width, areas, offset, landingDistance, false);
                    result.Items.Add(new Placement { Station = x, Width = width, Type = type });
                    x += width / 2;
                }
                if (!right.Virtual)
                    AssertAnchor(right.Station, rightWidth, areas, offset, landingDistance, right.Post != null);
            }
            catch (ArgumentException) { valid = false; }
            // A rejected post fails only this count, and the loop moves on to the next count
            // rather than failing the span.
            if (!valid) continue;
            // Advances past the left post when it was created here and past all intermediate
            // posts; the right anchor's post is counted once it becomes a left anchor.
            cursor = (cursor + fixedCount + produced) % pattern.Length;
            return result;
        }
        throw new ArgumentException(AutoCAD.Resources.PE17 + left.Station.ToString(AutoCAD.Resources.Real) + AutoCAD.Resources.PE18
            + right.Station.ToString(AutoCAD.Resources.Real) + AutoCAD.Resources.PE19);
    }

    /// <summary>
    /// Builds a uniform layout for one nosing offset. Each area gets an anchor at Start + offset,
    /// fixed posts from dense become anchors too, and Walls fills each gap between neighbouring
    /// anchors using one shared cursor. Items outside [start, end] are dropped afterwards, and the
    /// rest are checked with ChecksUniform.
    /// </summary>
    private static Layout Corridor(
        IList<LayoutSegment> positions,
        XElement config,
        double start,
        double end,
        double[] widths,
        int[] pattern,
        Layout dense,
        double offset)
    {
        var areas = Areas(positions);
        var landingDistance = Number(config, "LandingUniformBalDistance", 10);
        var maximumCc = Number(config, "MaximumBalusterDistance", 95);
        if (landingDistance < 0.001 || !Finite(landingDistance) || maximumCc <= 0 || !Finite(maximumCc))
            throw new ArgumentException(AutoCAD.Resources.PE20);
        // When the last area is terminal it is clipped to the requested end, so anchors and checks
        // stop there.
        var packetEnds = areas.Last().Terminal;
        var actualEnd = Math.Min(end, areas.Last().End);
        if (packetEnds) areas.Last().End = actualEnd;

        // A terminal area gets no anchor when a post of the first pattern width would not fit
        // before the end.
        var anchors = areas.Where(area => !area.Terminal || area.Start + offset + widths[pattern[0]] / 2 <= actualEnd + 1e-6)
            .Select(area => new PostStation { Station = area.Start + offset }).ToList();
        // The closing anchor is virtual, so Walls does not validate it. It is a boundary at the
        // clipped end for a terminal run, otherwise a point offset past the last area, as if
        // another area followed.
        anchors.Add(new PostStation
        {
            Station = packetEnds ? actualEnd : areas.Last().End + offset,
            Virtual = true,
            Boundary = packetEnds
        });

        // A fixed post within 0.001 of an anchor supplies that anchor's post, and two on one
        // anchor throw. Any other fixed post becomes an extra anchor that splits a span.
        foreach (var post in dense.Items.Where(item => item.IsBaluster))
        {
            var anchor = anchors.FirstOrDefault(item => Math.Abs(item.Station - post.Station) < 0.001);
            if (anchor != null)
            {
                if (anchor.Post != null) throw new ArgumentException(AutoCAD.Resources.PE21);
                anchor.Post = post;
            }
            else
                anchors.Add(new PostStation { Station = post.Station, Post = post });
        }

        anchors = anchors.OrderBy(anchor => anchor.Station).ToList();
        var cursor = 0;
        var result = new Layout();
        for (var i = 1; i < anchors.Count; i++)
        {
            var span = Walls(anchors[i - 1], anchors[i], areas, offset, landingDistance, maximumCc, widths, pattern, ref cursor);
            result.Items.AddRange(span.Items);
            result.Gap = Math.Max(result.Gap, span.Gap);
            // The cap is checked per span, so runaway growth stops early.
            if (result.Items.Count > 500) throw new ArgumentException(AutoCAD.Resources.PE22);
        }
        // Closing anchors are references only. Items outside the requested
        // range are dropped.
        result.Items.RemoveAll(item => item.Station - item.Width / 2 < start - 0.001 || item.Station + item.Width / 2 > end + 0.001);
        ChecksUniform(result.Items, maximumCc);
        result.NosingOffset = offset;
        // Gap is recomputed from the kept items, because removing out-of-range items can drop the
        // span that produced the largest gap.
        result.Gap = 0;
        for (var i = 1; i < result.Items.Count; i++)
            result.Gap = Math.Max(result.Gap, result.Items[i].Station - result.Items[i - 1].Station
                - (result.Items[i].Width + result.Items[i - 1].Width) / 2);
        // ChecksUniform passes an empty list, so emptiness is checked on its own.
        if (result.Items.Count == 0) throw new ArgumentException(AutoCAD.Resources.PE23);
        return result;
    }

    /// <summary>
    /// Unless CorridorUniformLayout is 2, fixed posts from dense are kept, stairs get posts from
    /// SpreadPosts, and each landing run goes to LayoutArea once, at its first landing. Results are
    /// sorted by station and checked for edge gaps within MaximumBalusterDistance, at most 500
    /// items and at least one.
    /// </summary>
    internal static Layout LayoutSegments(IList<LayoutSegment> positions, XElement config,
        double start, double end, double[] widths, int[] pattern, Layout dense)
    {
        if (Number(config, "CorridorUniformLayout", 0) == 2) return LayoutWithOffsetSearch(positions, config, start, end, widths, pattern, dense);
        var result = new Layout();
        result.Items.AddRange(dense.Items.Where(item => item.IsBaluster));
        var cursor = 0;
        var station = 0.0;
        for (var positionIndex = 0; positionIndex < positions.Count; positionIndex++)
        {
            var position = positions[positionIndex];
            var rowStart = station;
            var rowEnd = station + position.Length;
            station = rowEnd;
            if (position.Landing)
            {
                // Later landings of the same run are skipped, because LayoutArea already covers
                // them.
                if (positionIndex == 0 || !positions[positionIndex - 1].Landing)
                    LayoutArea(positions, config, result, start, end, widths, pattern, ref cursor, positionIndex);
                continue;
            }

            var prefix = PlacementPrefix(position);
            // The configured count is truncated to an integer.
            var count = (int)Number(config, prefix + "PostsPerStair", 2);
            var distances = default(double[]);
            // FirstPostPosition 0 selects the stretched spacing of SpreadPosts and lets posts be
            // added on demand.
            var allowOverlap = Number(config, prefix + "FirstPostPosition", 0) == 0;
            do
            {
                distances = SpreadPosts(position.Length,
                    count,
                    Number(config, prefix + "MinBalusterDistance", 50),
                    BalusterLimit(config, prefix),
                    Number(config, prefix + "BalusterDistance", 100),
                    allowOverlap);
                // A lone post counts as valid only when the lead-in and lead-out fill the segment,
                // leaving no room for a wider gap.
                var validCc = distances.Length > 1 || position.Length - Number(config, prefix +
                    "MinBalusterDistance", 50) - BalusterLimit(config, prefix) <= 0.001;
                for (var index = 1; index < distances.Length; index++)
                {
                    // Widths follow the same cursor sequence the placement loop uses below, so the
                    // checked gap matches the posts that get placed.
                    var candidateCc = distances[index] - distances[index - 1]
                        - (widths[pattern[(cursor + index) % pattern.Length]]
                            + widths[pattern[(cursor + index - 1) % pattern.Length]]) / 2;
                    if (candidateCc > Number(config, "MaximumBalusterDistance", 95) + 0.001) validCc = false;
                }
                // With fixed stepping, or with on-demand adding turned off, the first layout
                // stands even if a gap is too wide, and ChecksUniform later rejects it.
                if (validCc || !allowOverlap || !Boolean(config, "LoadOverlapModeOnDemands", true)) break;
                count++;
            } while (count <= 50);
            // count ends above 50 only when every count up to 50 left a gap too wide.
            if (count > 50) throw new ArgumentException(AutoCAD.Resources.PE24);
            foreach (var distance in distances)
            {
                // The cursor advances even for posts skipped below, so the pattern stays aligned
                // with the full layout whatever the requested range.
                var type = pattern[cursor++ % pattern.Length];
                var width = widths[type];
                var centre = rowStart + distance;
                CheckPostFits(centre, width, rowStart, rowEnd);
                if (centre - width / 2 < start - 0.001 || centre + width / 2 > end + 0.001)
                    continue;
                result.Items.Add(new Placement { Station = centre, Type = type, Width = width });
            }
        }
        result.Items.Sort((a, b) => a.Station.CompareTo(b.Station));
        ChecksUniform(result.Items, Number(config, "MaximumBalusterDistance", 95));
        if (result.Items.Count > 500) throw new ArgumentException(AutoCAD.Resources.PE22);
        if (result.Items.Count == 0) throw new ArgumentException(AutoCAD.Resources.PE26);
        return result;
    }

    /// <summary>
    /// Validates the inputs. With UniformLayout 0 it uses UniformMinBalDistance directly as the
    /// nosing offset; otherwise it scans offsets and returns the first that Corridor accepts. When
    /// none works, the last Corridor failure becomes the inner exception.
    /// </summary>
    internal static Layout LayoutWithOffsetSearch(IList<LayoutSegment> positions, XElement config,
        double start, double end, double[] widths, int[] pattern, Layout dense)
    {
        if (positions.Count == 0 || pattern.Length == 0 || end <= start) throw new ArgumentException(AutoCAD.Resources.PE27);
        foreach (var index in pattern)
            if (index < 0 || index >= widths.Length || widths[index] <= 0 || !Finite(widths[index]))
                throw new ArgumentException(AutoCAD.Resources.PE28);

        var minimumCc = Number(config, "UniformMinBalDistance", 50);
        if (minimumCc < 0 || !Finite(minimumCc)) throw new ArgumentException(AutoCAD.Resources.PE29);
        if (Number(config, "UniformLayout", 0) == 0)
            return Corridor(positions, config, start, end, widths, pattern, dense, minimumCc);

        // Search the nosing offset between the smallest value that keeps the
        // first post clear and the largest value that still fits every area.
        var areas = Areas(positions);
        // The smallest offset keeps the widest pattern post clear of the area start.
        var firstOffset = Math.Max(minimumCc, pattern.Max(index => widths[index]) / 2 + 0.01);
        // The largest offset is set by the shortest area: its length, less landingDistance unless
        // it is terminal, less half the widest post.
        var lastOffset = areas.Min(area => area.End - area.Start
                - (area.Terminal ? 0 : Number(config, "LandingUniformBalDistance", 10)))
            - pattern.Max(index => widths[index]) / 2;
        ArgumentException lastFailure = null;
        // Caps the scan at about 1000 trials with a step of at least 0.5. Example: offsets 50 to
        // 250 step by 0.5 for 401 trials, while 50 to 2050 step by 2. An empty range runs no trial
        // and reports PE32 in place of a failure message.
        var stationStep = Math.Max(0.5, (lastOffset - firstOffset) / 1000);
        for (var trial = firstOffset; trial <= lastOffset + 1e-6; trial += stationStep)
        {
            try { return Corridor(positions, config, start, end, widths, pattern, dense, trial); }
            catch (ArgumentException exception) { lastFailure = exception; }
        }
        throw new ArgumentException(AutoCAD.Resources.PE30 + minimumCc.ToString(AutoCAD.Resources.Real) + AutoCAD.Resources.PE31 + (lastFailure == null ? AutoCAD.Resources.PE32 : lastFailure.Message), lastFailure);
    }

    /// <summary>
    /// Input segment: Length along the run, Landing to mark landings as opposed to stairs, Curved
    /// to select the curved config prefix, and Terminal to mark an end that is never merged and
    /// gets no landing clearance.
    /// </summary>
    internal sealed class LayoutSegment
    {
        internal double Length;
        internal bool Landing;
        internal bool Curved;
        internal bool Terminal;
    }

    /// <summary>
    /// A possibly merged station interval built by Areas, with cumulative Start and End.
    /// </summary>
    private sealed class SegmentInterval
    {
        internal double Start;
        internal double End;
        internal bool Terminal;
    }

    /// <summary>
    /// An anchor for Corridor and Walls. Post holds a fixed post from dense when one sits there,
    /// Virtual skips validation, and Boundary gives the anchor zero width.
    /// </summary>
    private sealed class PostStation
    {
        internal double Station;
        internal Placement Post;
        internal bool Virtual;
        internal bool Boundary;
    }
}
