/*
 * Computes plan geometry for a stair from a StraightSettings. It splits steps between flights,
 * finds the side and landing-edge offsets of members, and finds the travel range of each flight.
 * From these it clips flight parts into placed segments, builds the landing fold lines and builds
 * the outline polygon. GetPartPoint uses GetSideOffset, GetFlightRange builds on GetPartPoint, and
 * BuildFlightSegments clips parts to that range. Kind 0 is handled as one full-length flight, Kind
 * 1 uses the landing well, and other kinds intersect the two flights' lines. Impossible geometry
 * raises ArgumentException with a StringTable message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleTra;
using Licensing;
using Stairs;
using UiText;

namespace App.FieldReset;

internal static class StairCalculator
{
    /// <summary>
    /// Re-splits steps using the riser count of previous: one fewer for Kind 0, two fewer
    /// otherwise, each count clamped to 1..500. For example, 17 risers moving from Kind 0 to a
    /// two-flight kind gives ac=15, Count1=7 and Count2=8, and Going2 is copied from Going1. A move
    /// between two non-zero kinds leaves the counts unchanged.
    /// </summary>
    internal static void DistributeSteps(StraightSettings previous, StraightSettings draft)
    {
        int ac = StraightGeometry.Risers(previous) - ((draft.Kind != 0) ? 2 : 1);
        if (draft.Kind == 0)
        {
            draft.Count1 = Math.Max(1, Math.Min(500, ac));
        }
        else if (previous.Kind == 0)
        {
            draft.Count1 = Math.Max(1, Math.Min(500, ac / 2));
            draft.Count2 = Math.Max(1, Math.Min(500, ac - draft.Count1));
            draft.Going2 = previous.Going1;
        }
    }

    /// <summary>
    /// Kinds with the GetString793 prefix have no offset, and kinds with the GetCachedString551
    /// prefix use the handrail offsets directly. Any other kind adds a half-width shift to the
    /// stringer offset: position 1 adds width/2, position 2 subtracts it, and other positions add
    /// nothing. For example, width 60, position 2 and offset 10 give -20.
    /// </summary>
    internal static double GetSideOffset(StraightSettings settings, string kind, bool inner)
    {
        if (kind.StartsWith(StringTable.GetString793()))
        {
            return 0.0;
        }
        if (kind.StartsWith(StringTable.GetCachedString551()))
        {
            if (!inner)
            {
                return settings.HOuterOffset;
            }
            return settings.HInnerOffset;
        }
        double landingLength = (inner ? settings.SInnerWidth : settings.SOuterWidth);
        int num = (inner ? settings.SInnerPosition : settings.SOuterPosition);
        double num2 = (inner ? settings.SInnerOffset : settings.SOuterOffset);
        double num3 = num switch
        {
            2 => (0.0 - landingLength) / 2.0,
            1 => landingLength / 2.0,
            _ => 0.0,
        };
        return num2 + num3;
    }

    /// <summary>
    /// Same scheme for the landing-edge members: front reads the inner width and position with the
    /// mid-front offset, back reads the outer ones with the mid-back offset.
    /// </summary>
    internal static double GetMidOffset(StraightSettings settings, bool handrail, bool front)
    {
        if (handrail)
        {
            if (!front)
            {
                return settings.HMidBackOffset;
            }
            return settings.HMidFrontOffset;
        }
        double landingLength = (front ? settings.SInnerWidth : settings.SOuterWidth);
        int num = (front ? settings.SInnerPosition : settings.SOuterPosition);
        double num2 = (front ? settings.SMidFrontOffset : settings.SMidBackOffset);
        double num3 = num switch
        {
            2 => (0.0 - landingLength) / 2.0,
            1 => landingLength / 2.0,
            _ => 0.0,
        };
        return num2 + num3;
    }

    internal static double[] GetPartPoint(StraightSettings settings, StraightPart part, string kind)
    {
        // flag selects the inner edge for either suffix, but the GetString1559 suffix returns the
        // midpoint of the inner and outer points with no offset at all.
        bool flag = kind.EndsWith(StringTable.GetString954()) || kind.EndsWith(StringTable.GetString1559());
        if (kind.EndsWith(StringTable.GetString1559()))
        {
            return [(part.InnerX + part.OuterX) / 2.0, (part.InnerY + part.OuterY) / 2.0];
        }
        // Negating for the inner edge makes a positive offset move away from the opposite edge. On
        // the outer edge with Width 1000 and offset 20, the point lands 20 beyond OuterX/OuterY.
        double num = GetSideOffset(settings, kind, flag) * (double)(flag ? (-1) : 1);
        double x = (flag ? part.InnerX : part.OuterX);
        double y = (flag ? part.InnerY : part.OuterY);
        // Dividing by part.Width treats the inner-to-outer vector as having that length, so the
        // step along it equals the offset.
        return [x + (part.OuterX - part.InnerX) / part.Width * num, y + (part.OuterY - part.InnerY) / part.Width * num];
    }

    /// <summary>
    /// Returns the [start, end] distance along the summed part lengths of one flight where the
    /// member runs. Kind 0, the GetString793 prefix and the GetString1559 suffix always get the
    /// full length.
    /// </summary>
    internal static double[] GetFlightRange(StraightSettings settings, string kind, int flight)
    {
        List<StraightPart> list = StraightGeometry.Build(settings).Where((StraightPart afv) => afv.Flight == flight).ToList();
        double num = list.Sum((StraightPart afv) => afv.Length);
        if (settings.Kind == 0 || kind.StartsWith(StringTable.GetString793()) || kind.EndsWith(StringTable.GetString1559()))
        {
            return [0.0, num];
        }
        bool flag = kind.EndsWith(StringTable.GetString954());
        bool landingCornerTravel = kind.StartsWith(StringTable.GetCachedString551());
        double[] array = GetPartPoint(settings, list[0], kind);
        double num2;
        if (settings.Kind == 1)
        {
            // Kind 1 projects from the member's start point to the landing's front edge (inner) or
            // back edge (outer) line, dividing the y difference by the first part's TangentY.
            num2 = ((flag ? (StraightGeometry.WellY(settings) - GetMidOffset(settings, landingCornerTravel, true)) : (StraightGeometry.WellY(settings) + settings.LandingLength + GetMidOffset(settings, landingCornerTravel, false))) - array[1]) / list[0].TangentY;
        }
        else
        {
            // Other kinds cut the member's line with the matching line on the first part of a
            // different flight; the first value returned by IntersectLines is used as the
            // distance.
            StraightPart other = StraightGeometry.Build(settings).First((StraightPart afv) => afv.Flight != flight);
            double[] otherPoint = GetPartPoint(settings, other, kind);
            num2 = SegmentMath.IntersectLines(array[0], array[1], list[0].TangentX, list[0].TangentY, otherPoint[0], otherPoint[1], other.TangentX, other.TangentY)[0];
        }
        // Flight 1 ends at the cut, which must lie past 0.001. Later flights start at the cut,
        // which must stay 0.001 short of their total length.
        if (flight == 1)
        {
            if (num2 <= 0.001)
            {
                throw new ArgumentException(StringTable.GetString3700());
            }
            return [0.0, num2];
        }
        if (num2 >= num - 0.001)
        {
            throw new ArgumentException(StringTable.GetString3701());
        }
        return [num2, num];
    }

    /// <summary>
    /// Walks the flight's parts, with num as each part's start distance, and clips each part to the
    /// flight range. The first part may extend back to a negative start and the last part beyond
    /// its end. For example, parts of 1000 and 800 with range [0, 1500] yield lengths 1000 and 500.
    /// </summary>
    internal static List<PartPlacement> BuildFlightSegments(StraightSettings settings, string kind, int flight)
    {
        List<StraightPart> list = StraightGeometry.Build(settings).Where((StraightPart afv) => afv.Flight == flight).ToList();
        double[] array = GetFlightRange(settings, kind, flight);
        List<PartPlacement> list2 = [];
        double num = 0.0;
        for (int i = 0; i < list.Count; i++)
        {
            StraightPart afv = list[i];
            double num2 = Math.Max(num, array[0]);
            double num3 = Math.Min(num + afv.Length, array[1]);
            if (i == 0 && array[0] < 0.0)
            {
                num2 = array[0];
            }
            if (i == list.Count - 1 && array[1] > num + afv.Length)
            {
                num3 = array[1];
            }
            // Pieces of 0.001 or less after clipping are dropped, so parts outside the range give
            // no placement.
            if (num3 > num2 + 0.001)
            {
                double[] array2 = GetPartPoint(settings, afv, kind);
                list2.Add(new PartPlacement
                {
                    Part = afv,
                    Horizontal = array2[0] + afv.TangentX * (num2 - num),
                    Vertical = array2[1] + afv.TangentY * (num2 - num),
                    Length = num3 - num2,
                    NosingShift = num - num2
                });
            }
            num += afv.Length;
        }
        return list2;
    }

    /// <summary>
    /// Valid only for Kind 1. Returns a horizontal line [x1, y, x2, y] at the landing front (well Y
    /// minus the mid offset) or back (well Y plus landing length plus the offset). Side 0 keeps x
    /// positive and any other side mirrors it.
    /// </summary>
    internal static double[] GetFoldLine(StraightSettings settings, string kind, bool front)
    {
        if (settings.Kind != 1)
        {
            throw new ArgumentException(StringTable.GetString3702());
        }
        bool flag = kind.StartsWith(StringTable.GetCachedString551());
        double num = ((settings.Side == 0) ? 1 : (-1));
        double num2 = GetMidOffset(settings, flag, front);
        double num3 = StraightGeometry.WellY(settings) + (front ? (0.0 - num2) : (settings.LandingLength + num2));
        double num4 = GetSideOffset(settings, kind, front);
        double num5 = (front ? (num * (settings.Width + num4)) : ((0.0 - num) * num4));
        double num6 = (front ? (num * (settings.Width + settings.Gap - num4)) : (num * (settings.Width + settings.Gap + StraightGeometry.SecondWidth(settings) + num4)));
        // For the front line the signed length is checked, so a line drawn in the reversed
        // direction is also rejected. The back line only needs a nonzero length.
        double num7 = (front ? (num * (num6 - num5)) : Math.Abs(num6 - num5));
        if (num7 < 0.001)
        {
            throw new ArgumentException(StringTable.GetString3703());
        }
        return [num5, num3, num6, num3];
    }

    /// <summary>
    /// Clearance of each enabled stringer is half its width minus its offset, floored at 0,
    /// returned as [inner, outer]. Width 60 with offset 10 gives 20; a disabled stringer gives 0.
    /// </summary>
    internal static double[] GetSideClearances(StraightSettings settings)
    {
        double item = (settings.SInnerEnabled ? Math.Max(0.0, settings.SInnerWidth / 2.0 - GetSideOffset(settings, StringTable.GetString1321(), inner: true)) : 0.0);
        double item2 = (settings.SOuterEnabled ? Math.Max(0.0, settings.SOuterWidth / 2.0 - GetSideOffset(settings, StringTable.GetString1322(), inner: false)) : 0.0);
        return [item, item2];
    }

    /// <summary>
    /// Builds plan corners as (x, y) rows, with x mirrored by Side. num4 is the front cut at
    /// Count1*Going1, pulled back by SFront unless fold mode 1 has LandingFrontFold 0. num5 is the
    /// matching cut for flight 2.
    /// </summary>
    internal static double[,] BuildOutline(StraightSettings settings)
    {
        double num = ((settings.Side == 0) ? 1 : (-1));
        double num2 = (double)settings.Count1 * settings.Going1;
        double y = StraightGeometry.WellY(settings);
        double num3 = y + settings.LandingLength;
        double[] obj = GetSideClearances(settings);
        double item = obj[0];
        double item2 = obj[1];
        // Folds count only for fold modes 1 or 2 with steel included.
        bool flag = settings.FoldMode > 0 && settings.FoldMode <= 2 && settings.IncludeSteel;
        double num4 = num2 - ((flag && settings.FoldMode == 1 && settings.LandingFrontFold == 0) ? 0.0 : settings.SFront);
        double num5 = StraightGeometry.Flight2Y(settings) + ((flag && settings.FoldMode == 2 && settings.LandingRearFold == 0) ? 0.0 : Math.Min(settings.Back - settings.SBack, (0.0 - settings.RiserSetback) - settings.RiserFinishDepth - settings.RiserSteelThickness));
        // Hole drop replaces both cuts. Fold mode 4 extends the front by the base length, and the
        // rear also by two steel thicknesses plus bolt clearance. Other fold modes use the plain
        // SFront/SBack margins.
        if (TrayModel.IsHoleDropEnabled(settings))
        {
            num4 = num2 + ((settings.FoldMode == 4) ? TrayModel.ComputeBaseLength(settings) : (0.0 - settings.SFront));
            num5 = StraightGeometry.Flight2Y(settings) + ((settings.FoldMode == 4) ? ((0.0 - TrayModel.ComputeBaseLength(settings)) - 2.0 * settings.Steel - settings.BoltClearance) : (settings.Back - settings.SBack));
        }
        double num6 = (settings.SMidFrontEnabled ? Math.Max(0.0, settings.SInnerWidth / 2.0 - GetMidOffset(settings, handrail: false, front: true)) : 0.0);
        double num7 = (settings.SMidBackEnabled ? Math.Max(0.0, settings.SOuterWidth / 2.0 - GetMidOffset(settings, handrail: false, front: false)) : 0.0);
        // Rejects mid clearances that use up the landing within 0.01, or a landing back edge that
        // reaches the front cut.
        if (num6 + num7 >= settings.LandingLength - 0.01 || num3 - num7 <= num4 + 0.01)
        {
            throw new ArgumentException(StringTable.GetString3704());
        }
        // Kind 1 traces eight corners: flight 1 front, inward around the well at Gap with the
        // mid-front clearance, flight 2 end, then back along the landing's rear edge.
        if (settings.Kind == 1)
        {
            return new double[8, 2]
            {
                { num * item2, num4 },
                { num * (settings.Width - item), num4 },
                { num * (settings.Width - item), y + num6 },
                { num * (settings.Width + settings.Gap + item), y + num6 },
                { num * (settings.Width + settings.Gap + item), num5 },
                { num * (settings.Width + settings.Gap + StraightGeometry.SecondWidth(settings) - item2), num5 },
                { num * (settings.Width + settings.Gap + StraightGeometry.SecondWidth(settings) - item2), num3 - num7 },
                { num * item2, num3 - num7 }
            };
        }
        // Other kinds have a six-corner outline: the landing starts one second-flight width before
        // its end, and num9 is the flight 2 end on x, cut like num5.
        double num8 = num3 - StraightGeometry.SecondWidth(settings);
        double num9 = num * (settings.Width - ((flag && settings.FoldMode == 2 && settings.LandingRearFold == 0) ? 0.0 : Math.Min(settings.Back - settings.SBack, (0.0 - settings.RiserSetback) - settings.RiserFinishDepth - settings.RiserSteelThickness)));
        if (TrayModel.IsHoleDropEnabled(settings))
        {
            num9 = num * (settings.Width + ((settings.FoldMode == 4) ? (TrayModel.ComputeBaseLength(settings) + 2.0 * settings.Steel + settings.BoltClearance) : (-(settings.Back - settings.SBack))));
        }
        return new double[6, 2]
        {
            { num * item2, num4 },
            { num * (settings.Width - item), num4 },
            { num * (settings.Width - item), num8 + item },
            { num9, num8 + item },
            { num9, num3 - item2 },
            { num * item2, num3 - item2 }
        };
    }
}
