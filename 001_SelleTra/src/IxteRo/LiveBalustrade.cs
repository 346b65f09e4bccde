/*
 * Spaces items of repeating widths along a run from start to end so that neighbouring items are
 * separated by one equal gap no larger than the maximum. Solve tries two items, then three and so
 * on, and takes the first count whose gap fits. It then lays out the centre stations and returns
 * them with the gap in a Layout. With an edge flag set, the end item lies wholly inside the run;
 * otherwise its centre sits on the run's end.
 */
using System;
using System.Collections.Generic;
using UiText;

namespace IxteRo;

public sealed class Placement
{
    /// <summary>
    /// Index into the widths array, taken from the pattern.
    /// </summary>
    public int  Type;
    public double Station;
    public double Width;
    public bool IsBaluster;
    public string? Key;
}

public sealed class Layout
{
    public List<Placement> Items = new();
    public double Gap;
    public double? NosingOffset;
}

/// <summary>
/// Finds the smallest number of placements whose even gap fills the run
/// without exceeding the maximum, following the repeating gap-width pattern.
/// </summary>
public static class GapLayout
{
    public static Layout Solve(double start, double end, bool startEdge, bool endEdge,
        double maximum, double[] widths, int[] pattern)
    {
        if (double.IsNaN(start) || double.IsInfinity(start) || double.IsNaN(end) || double.IsInfinity(end) || end <= start)
            throw new ArgumentException(StringTable.GetCachedString682());
        if (maximum <= 0 || double.IsNaN(maximum) || double.IsInfinity(maximum))
            throw new ArgumentException(StringTable.GetCachedString683());
        if (pattern == null || pattern.Length == 0)
            throw new ArgumentException(StringTable.GetCachedString684());
        foreach (int i in pattern)
            if (i < 0 || i >= widths.Length || widths[i] <= 0 || double.IsNaN(widths[i]) || double.IsInfinity(widths[i]))
                throw new ArgumentException(StringTable.GetCachedString685());

        double first = widths[pattern[0]];
        double firstCentre = start + (startEdge ? first / 2 : 0);
        double occupied = 0;
        for (int count = 2; count <= 10000; count++)
        {
            double width = widths[pattern[(count - 1) % pattern.Length]];
            double last = end - (endEdge ? width / 2 : 0);
            // occupied holds the widths of the middle items only, and grows after each count that
            // fails. Example: start 0, end 10, no edges, widths [1], maximum 3: usable is 9, then
            // 8, then 7 at four items, giving a gap of 7/3 and centres 0, 3.33, 6.67 and 10.
            double usable = last - firstCentre - first / 2 - width / 2 - occupied;
            if (usable >= -1e-7)
            {
                // A usable length that falls below zero by no more than the tolerance is clamped
                // to a zero gap.
                double gap = Math.Max(0, usable / (count - 1));
                if (gap <= maximum + 1e-7)
                {
                    var layout = new Layout { Gap = gap };
                    double x = firstCentre;
                    for (int i = 0; i < count; i++)
                    {
                        int type = pattern[i % pattern.Length];
                        double w = widths[type];
                        layout.Items.Add(new Placement { Type = type, Station = x, Width = w });
                        if (i + 1 < count)
                            x += w / 2 + gap + widths[pattern[(i + 1) % pattern.Length]] / 2;
                    }
                    if (Math.Abs(layout.Items[count - 1].Station - last) > 1e-5)
                        throw new InvalidOperationException(StringTable.GetCachedString686());
                    return layout;
                }
            }
            occupied += width;
        }
        throw new ArgumentException(StringTable.GetCachedString687());
    }
}
