/*
 * Places intermediate points between start and end so that no gap exceeds maxSpacing and
 * neighbours stay at least minSpacing apart. The points stay inside optional limits and clear of
 * optional fixed points. Each point aims for even spacing and is clamped into the window that can
 * still reach the far end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stairs;

/// <summary>Pure geometry helpers: no AutoCAD references.</summary>
internal static class StepSpacer
{
    internal static List<double> ComputeSpacing(double start, double end, double minSpacing, double maxSpacing, double? lowerFixed, double? upperFixed,
        double? lowerLimit = null, double? upperLimit = null)
    {
        var points = new List<double>();
        if (end - start <= 0.001) { return points; }
        // The usable band lies half a minSpacing in from each end, inside the limits, and a full
        // minSpacing clear of any fixed point.
        double low = Math.Max(Math.Max(start + minSpacing / 2, lowerLimit ?? start), lowerFixed.HasValue ? lowerFixed.Value + minSpacing : start);
        double high = Math.Min(Math.Min(end - minSpacing / 2, upperLimit ?? end), upperFixed.HasValue ? upperFixed.Value - minSpacing : end);
        // A fixed point within maxSpacing of the band becomes the anchor that spacing is measured
        // from.
        double from = lowerFixed.HasValue && low - lowerFixed.Value <= maxSpacing + 0.001 ? lowerFixed.Value : start;
        double to = upperFixed.HasValue && upperFixed.Value - high <= maxSpacing + 0.001 ? upperFixed.Value : end;
        double span = to - from;
        if (span <= maxSpacing + 0.001) { return points; }
        if (maxSpacing <= minSpacing + 0.001 || high < low - 0.001)
        {
            throw new ArgumentException("The maximum flight run is too small to deliver the requested landing depth at every accepted point.");
        }
        // Example: 0 to 1000 with min 100 and max 300 gives count = ceil(999.999 / 300) − 1 = 3,
        // and the ideals 250, 500 and 750 fall inside their windows of 100–300, 400–550 and
        // 700–800.
        int count = (int)Math.Ceiling((span - 0.001) / maxSpacing) - 1;
        if (count > 500) { throw new ArgumentException("This landing requires too many counter-geometry evaluation points."); }
        double previous = from;
        for (int k = 0; k < count; k++)
        {
            // Earliest keeps the remaining points able to reach the far end in maxSpacing steps;
            // latest leaves room below high for the rest at minSpacing and stays within maxSpacing
            // of the previous point.
            double earliest = Math.Max(low, to - (count - k) * maxSpacing);
            if (k > 0) { earliest = Math.Max(earliest, previous + minSpacing); }
            double latest = Math.Min(high - (count - 1 - k) * minSpacing, previous + maxSpacing);
            if (earliest > latest + 0.001)
            {
                throw new ArgumentException("The maximum flight run is too small to keep every landing-box interval separate.");
            }
            double ideal = from + (k + 1) * span / (count + 1);
            previous = Math.Max(earliest, Math.Min(latest, ideal));
            points.Add(previous);
        }
        return points;
    }
}
