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
    internal static void DistributeSteps(StraightSettings aa, StraightSettings ab)
    {
        // Kind 0 removes one riser and any other kind removes two; this difference is applied
        // before the split. Each count is clamped to 1..500.
        int ac = StraightGeometry.Risers(aa) - ((ab.Kind != 0) ? 2 : 1);
        if (ab.Kind == 0)
        {
            ab.Count1 = Math.Max(1, Math.Min(500, ac));
        }
        else if (aa.Kind == 0)
        {
            // The smaller half goes to the first flight, for example 15 gives 7 and 8.
            ab.Count1 = Math.Max(1, Math.Min(500, ac / 2));
            ab.Count2 = Math.Max(1, Math.Min(500, ac - ab.Count1));
            ab.Going2 = aa.Going1;
        }
    }

    internal static double GetSideOffset(StraightSettings aa, string ab, bool ac)
    {
        if (ab.StartsWith(StringTable.GetString793()))
        {
            return 0.0;
        }
        if (ab.StartsWith(StringTable.GetCachedString551()))
        {
            if (!ac)
            {
                return aa.HOuterOffset;
            }
            return aa.HInnerOffset;
        }
        double landingLength = (ac ? aa.SInnerWidth : aa.SOuterWidth);
        int num = (ac ? aa.SInnerPosition : aa.SOuterPosition);
        double num2 = (ac ? aa.SInnerOffset : aa.SOuterOffset);
        // Position 1 shifts the offset by half the stringer width, position 2 shifts it back by
        // half, and any other value adds nothing.
        double num3 = num switch
        {
            2 => (0.0 - landingLength) / 2.0,
            1 => landingLength / 2.0,
            _ => 0.0,
        };
        return num2 + num3;
    }

    internal static double GetMidOffset(StraightSettings aa, bool ab, bool ac)
    {
        if (ab)
        {
            if (!ac)
            {
                return aa.HMidBackOffset;
            }
            return aa.HMidFrontOffset;
        }
        double landingLength = (ac ? aa.SInnerWidth : aa.SOuterWidth);
        int num = (ac ? aa.SInnerPosition : aa.SOuterPosition);
        double num2 = (ac ? aa.SMidFrontOffset : aa.SMidBackOffset);
        double num3 = num switch
        {
            2 => (0.0 - landingLength) / 2.0,
            1 => landingLength / 2.0,
            _ => 0.0,
        };
        return num2 + num3;
    }

    internal static double[] GetPartPoint(StraightSettings aa, StraightPart ab, string ac)
    {
        bool flag = ac.EndsWith(StringTable.GetString954()) || ac.EndsWith(StringTable.GetString1559());
        if (ac.EndsWith(StringTable.GetString1559()))
        {
            return [(ab.InnerX + ab.OuterX) / 2.0, (ab.InnerY + ab.OuterY) / 2.0];
        }
        // Offsets on the inner side are negated, so positive values always move away from that
        // edge toward the flight's interior.
        double num = GetSideOffset(aa, ac, flag) * (double)(flag ? (-1) : 1);
        double x = (flag ? ab.InnerX : ab.OuterX);
        double y = (flag ? ab.InnerY : ab.OuterY);
        // The unit vector from inner to outer is (Outer - Inner) / Width, so Width must not be
        // zero.
        return [x + (ab.OuterX - ab.InnerX) / ab.Width * num, y + (ab.OuterY - ab.InnerY) / ab.Width * num];
    }

    internal static double[] GetFlightRange(StraightSettings aa, string ab, int ac)
    {
        List<StraightPart> list = StraightGeometry.Build(aa).Where((StraightPart afv) => afv.Flight == ac).ToList();
        double num = list.Sum((StraightPart afv) => afv.Length);
        // With Kind 0, a plain side line or a centre line, the full flight length is used and no
        // cut is computed.
        if (aa.Kind == 0 || ab.StartsWith(StringTable.GetString793()) || ab.EndsWith(StringTable.GetString1559()))
        {
            return [0.0, num];
        }
        bool flag = ab.EndsWith(StringTable.GetString954());
        bool landingCornerTravel = ab.StartsWith(StringTable.GetCachedString551());
        double[] array = GetPartPoint(aa, list[0], ab);
        double num2;
        if (aa.Kind == 1)
        {
            // For Kind 1 the cut is found along the first part's Y tangent, up to the landing line
            // in front of or behind the well. This divides by TangentY, so it assumes the first
            // part is not parallel to the landing.
            num2 = ((flag ? (StraightGeometry.WellY(aa) - GetMidOffset(aa, landingCornerTravel, true)) : (StraightGeometry.WellY(aa) + aa.LandingLength + GetMidOffset(aa, landingCornerTravel, false))) - array[1]) / list[0].TangentY;
        }
        else
        {
            StraightPart other = StraightGeometry.Build(aa).First((StraightPart afv) => afv.Flight != ac);
            double[] otherPoint = GetPartPoint(aa, other, ab);
            // Otherwise the cut is where this flight's edge line crosses the edge line of the
            // first part of the other flight; element 0 is the distance along this flight.
            num2 = SegmentMath.IntersectLines(array[0], array[1], list[0].TangentX, list[0].TangentY, otherPoint[0], otherPoint[1], other.TangentX, other.TangentY)[0];
        }
        // Flight 1 keeps the part before the cut and any other flight keeps the part after it. A
        // cut within 0.001 of the kept end leaves no usable flight and is rejected.
        if (ac == 1)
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

    internal static List<PartPlacement> BuildFlightSegments(StraightSettings aa, string ab, int ac)
    {
        List<StraightPart> list = StraightGeometry.Build(aa).Where((StraightPart afv) => afv.Flight == ac).ToList();
        double[] array = GetFlightRange(aa, ab, ac);
        List<PartPlacement> list2 = [];
        double num = 0.0;
        for (int i = 0; i < list.Count; i++)
        {
            StraightPart afv = list[i];
            // Clip this part's span [num, num + Length] to the flight range. Example: parts of
            // 1000 and 800 with range [0, 1500] give [0, 1000] and [1000, 1500].
            double num2 = Math.Max(num, array[0]);
            double num3 = Math.Min(num + afv.Length, array[1]);
            // A negative range start extends the first part backwards, and an end past the flight
            // extends the last part forwards, so edge lines can run beyond the flight's own
            // length.
            if (i == 0 && array[0] < 0.0)
            {
                num2 = array[0];
            }
            if (i == list.Count - 1 && array[1] > num + afv.Length)
            {
                num3 = array[1];
            }
            // Spans of 0.001 or less are dropped, so a clipped part that only touches the range
            // adds no placement.
            if (num3 > num2 + 0.001)
            {
                double[] array2 = GetPartPoint(aa, afv, ab);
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

    internal static double[] GetFoldLine(StraightSettings aa, string ab, bool ac)
    {
        if (aa.Kind != 1)
        {
            throw new ArgumentException(StringTable.GetString3702());
        }
        bool flag = ab.StartsWith(StringTable.GetCachedString551());
        // The stair side sets the sign of every X, so side 0 builds toward +X and any other side
        // mirrors it.
        double num = ((aa.Side == 0) ? 1 : (-1));
        double num2 = GetMidOffset(aa, flag, ac);
        double num3 = StraightGeometry.WellY(aa) + (ac ? (0.0 - num2) : (aa.LandingLength + num2));
        double num4 = GetSideOffset(aa, ab, ac);
        double num5 = (ac ? (num * (aa.Width + num4)) : ((0.0 - num) * num4));
        double num6 = (ac ? (num * (aa.Width + aa.Gap - num4)) : (num * (aa.Width + aa.Gap + StraightGeometry.SecondWidth(aa) + num4)));
        // For the front line the signed length must be positive in the side's direction, while the
        // back line only needs a nonzero length.
        double num7 = (ac ? (num * (num6 - num5)) : Math.Abs(num6 - num5));
        if (num7 < 0.001)
        {
            throw new ArgumentException(StringTable.GetString3703());
        }
        return [num5, num3, num6, num3];
    }

    internal static double[] GetSideClearances(StraightSettings aa)
    {
        // Clearance is how far half the stringer width reaches past its offset line, never
        // negative; a disabled stringer gives 0.
        double item = (aa.SInnerEnabled ? Math.Max(0.0, aa.SInnerWidth / 2.0 - GetSideOffset(aa, StringTable.GetString1321(), ac: true)) : 0.0);
        double item2 = (aa.SOuterEnabled ? Math.Max(0.0, aa.SOuterWidth / 2.0 - GetSideOffset(aa, StringTable.GetString1322(), ac: false)) : 0.0);
        return [item, item2];
    }

    internal static double[,] BuildOutline(StraightSettings aa)
    {
        double num = ((aa.Side == 0) ? 1 : (-1));
        double num2 = (double)aa.Count1 * aa.Going1;
        double y = StraightGeometry.WellY(aa);
        double num3 = y + aa.LandingLength;
        double[] obj = GetSideClearances(aa);
        double item = obj[0];
        double item2 = obj[1];
        bool flag = aa.FoldMode > 0 && aa.FoldMode <= 2 && aa.IncludeSteel;
        // When steel folding is active and the fold is at the front with LandingFrontFold 0, the
        // front edge sits right on the last going. Otherwise it is pulled back by SFront.
        double num4 = num2 - ((flag && aa.FoldMode == 1 && aa.LandingFrontFold == 0) ? 0.0 : aa.SFront);
        double num5 = StraightGeometry.Flight2Y(aa) + ((flag && aa.FoldMode == 2 && aa.LandingRearFold == 0) ? 0.0 : Math.Min(aa.Back - aa.SBack, (0.0 - aa.RiserSetback) - aa.RiserFinishDepth - aa.RiserSteelThickness));
        if (TrayModel.IsHoleDropEnabled(aa))
        {
            num4 = num2 + ((aa.FoldMode == 4) ? TrayModel.ComputeBaseLength(aa) : (0.0 - aa.SFront));
            num5 = StraightGeometry.Flight2Y(aa) + ((aa.FoldMode == 4) ? ((0.0 - TrayModel.ComputeBaseLength(aa)) - 2.0 * aa.Steel - aa.BoltClearance) : (aa.Back - aa.SBack));
        }
        double num6 = (aa.SMidFrontEnabled ? Math.Max(0.0, aa.SInnerWidth / 2.0 - GetMidOffset(aa, ab: false, ac: true)) : 0.0);
        double num7 = (aa.SMidBackEnabled ? Math.Max(0.0, aa.SOuterWidth / 2.0 - GetMidOffset(aa, ab: false, ac: false)) : 0.0);
        // The mid-stringer clearances must leave more than 0.01 of landing, and the rear edge must
        // stay ahead of the front edge.
        if (num6 + num7 >= aa.LandingLength - 0.01 || num3 - num7 <= num4 + 0.01)
        {
            throw new ArgumentException(StringTable.GetString3704());
        }
        if (aa.Kind == 1)
        {
            // For Kind 1 the outline is eight corners that wrap around the well between the
            // flights, going counter-clockwise when num is +1.
            return new double[8, 2]
            {
                { num * item2, num4 },
                { num * (aa.Width - item), num4 },
                { num * (aa.Width - item), y + num6 },
                { num * (aa.Width + aa.Gap + item), y + num6 },
                { num * (aa.Width + aa.Gap + item), num5 },
                { num * (aa.Width + aa.Gap + StraightGeometry.SecondWidth(aa) - item2), num5 },
                { num * (aa.Width + aa.Gap + StraightGeometry.SecondWidth(aa) - item2), num3 - num7 },
                { num * item2, num3 - num7 }
            };
        }
        // For other kinds the second flight starts SecondWidth before the landing's rear, so a
        // six-corner L outline is built.
        double num8 = num3 - StraightGeometry.SecondWidth(aa);
        double num9 = num * (aa.Width - ((flag && aa.FoldMode == 2 && aa.LandingRearFold == 0) ? 0.0 : Math.Min(aa.Back - aa.SBack, (0.0 - aa.RiserSetback) - aa.RiserFinishDepth - aa.RiserSteelThickness)));
        if (TrayModel.IsHoleDropEnabled(aa))
        {
            num9 = num * (aa.Width + ((aa.FoldMode == 4) ? (TrayModel.ComputeBaseLength(aa) + 2.0 * aa.Steel + aa.BoltClearance) : (-(aa.Back - aa.SBack))));
        }
        return new double[6, 2]
        {
            { num * item2, num4 },
            { num * (aa.Width - item), num4 },
            { num * (aa.Width - item), num8 + item },
            { num9, num8 + item },
            { num9, num3 - item2 },
            { num * item2, num3 - item2 }
        };
    }
}
