/*
 * Spaces balusters evenly on centres between two end faces, then fills each clear gap between
 * neighbours with panels taken from a repeating pattern. Without balusters the whole run goes to
 * GapLayout.Solve instead. Pattern position carries from one gap into the next, and Gap is raised
 * to the largest interval gap.
 */
namespace SelleTra;

using IxteRo;

public static class SectionLayout
{
    public static Layout Build(double start, double end, double maximum, double[] widths, int[] pattern, bool balusters, int balusterType, double centres)
    {
        if (!balusters)
            return GapLayout.Solve(start, end, true, true, maximum, widths, pattern);
        if (end <= start || maximum <= 0 || centres <= 0 || balusterType < 0 || balusterType >= widths.Length || pattern.Length == 0)
            throw new ArgumentException("Invalid explicit baluster run.");
        foreach (var width in widths)
            if (width <= 0) throw new ArgumentException("Panel widths must be greater than zero.");
        foreach (var type in pattern)
            if (type < 0 || type >= widths.Length) throw new ArgumentException("Pattern references an unknown panel.");

        var balusterWidth = widths[balusterType];
        var first = start + balusterWidth / 2;
        var last = end - balusterWidth / 2;
        if (last <= first) throw new ArgumentException("The start and end face clearances leave no room for balusters.");

        // Rounding up keeps the real step at or below the requested centres. Example: start 0, end
        // 1000, baluster width 20 gives first 10 and last 990; centres 300 gives ceil(980 / 300) =
        // 4 intervals of 245.
        var intervals = Math.Max(1, (int)Math.Ceiling((last - first) / centres));
        if (intervals > 499) throw new ArgumentException("The requested baluster centres create too many positions. Increase centres or shorten the run.");
        var centreStep = (last - first) / intervals;
        // A step no wider than a baluster would leave adjacent balusters touching, with no clear
        // span between them.
        if (centreStep <= balusterWidth) throw new ArgumentException("The requested baluster centres do not leave clear gaps between balusters.");

        var layout = new Layout();
        var patternIndex = 0;
        for (var index = 0; index <= intervals; index++)
            layout.Items.Add(new Placement { Type = balusterType, Width = balusterWidth, Station = first + index * centreStep, IsBaluster = true });

        for (var interval = 0; interval < intervals; interval++)
        {
            var intervalStart = first + interval * centreStep + balusterWidth / 2;
            var intervalEnd = first + (interval + 1) * centreStep - balusterWidth / 2;
            var intervalSpan = intervalEnd - intervalStart;
            var metal = 0.0;
            var count = 0;
            var gap = intervalSpan;
            // Adds panels in pattern order until the count + 1 equal gaps fit within maximum; a
            // span already within maximum gets no panels. Example: span 225, panel width 50,
            // maximum 60 gives 87.5 after one panel and 125 / 3 ≈ 41.7 after two, which stops.
            while (gap > maximum + 0.0000001)
            {
                metal += widths[pattern[(patternIndex + count) % pattern.Length]];
                count++;
                if (count > 500 || metal > intervalSpan + 0.0000001) throw new ArgumentException("No complete panel equation fits between adjacent balusters. Widen the section or add panel widths.");
                gap = (intervalSpan - metal) / (count + 1);
            }
            var station = intervalStart + gap;
            for (var count2 = 0; count2 < count; count2++)
            {
                var type = pattern[(patternIndex + count2) % pattern.Length];
                var width = widths[type];
                layout.Items.Add(new Placement { Type = type, Width = width, Station = station + width / 2 });
                station += width + gap;
            }
            // Advancing by the panels used lets the next interval continue the pattern where this
            // one stopped.
            patternIndex += count;
            layout.Gap = Math.Max(layout.Gap, gap);
        }
        // All balusters were added before any panel, so sorting by station restores run order.
        layout.Items.Sort((d, e) => d.Station.CompareTo(e.Station));
        return layout;
    }
}
