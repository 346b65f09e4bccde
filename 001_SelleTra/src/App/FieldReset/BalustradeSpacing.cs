/*
 * Fills a span with items drawn in turn from the sequence. Items are added until the equal gap at
 * both ends and between items is at most maxGap, then each is placed by its centre station. The
 * offset carries the sequence on into the next span.
 */
using System;
using UiText;
using IxteRo;

namespace App.FieldReset
{
    internal static class BalustradeSpacing
    {
        internal static void PlaceItems(Layout layout, double start, double end, double maxGap, double[] widths, int[] sequence, ref int offset)
        {
            if (end - start <= 0.001) return;
            double distance = end - start;
            double width = 0;
            double gap = distance;
            int count = 0;
            // Example: a span of 1000, maxGap 300 and widths of 100. One item leaves gaps of 450
            // and two leave 266.67, so two are placed.
            while (gap > maxGap + 1e-7)
            {
                width += widths[sequence[(offset + count) % sequence.Length]]; count++;
                if (count + layout.Items.Count > 500 || width > distance + 1e-7) throw new ArgumentException(StringTable.GetSpacingFailureMessage());
                gap = Math.Max(0, (distance - width) / (count + 1));
            }
            double x = start + gap;
            for (int i = 0; i < count; i++)
            {
                int pattern = sequence[(offset + i) % sequence.Length];
                double w = widths[pattern];
                layout.Items.Add(new() { Type = pattern, Station = x + w / 2, Width = w });
                x += w + gap;
            }
            offset = (offset + count) % sequence.Length;
            layout.Gap = Math.Max(layout.Gap, gap);
        }
    }
}
