using System;
using System.Collections.Generic;
using System.Linq;
using UiText;

namespace SelleTra
{
    /// <summary>
    /// Splits stringer runs into separate blocks at landing spans.
    /// </summary>
    public static class StringerRuns
    {
        /// <summary>Interpolates the height at <paramref name="end"/> on the line through two points.</summary>
        public static double EndHeight(double x0, double y0, double x1, double y1, double end)
        {
            // The span must be at least 1e-6 wide, which avoids dividing by zero and rejects
            // reversed points.
            if (x1 <= x0 + 1e-6)
                throw new ArgumentException(StringTable.InvalidFlightSpan());
            // Linear interpolation: with points (0,0) and (10,5), an end of 4 gives 2; end values
            // outside x0..x1 extrapolate.
            return y0 + (y1 - y0) * (end - x0) / (x1 - x0);
        }

        /// <summary>True when a landing span lies between the first and the last ordinary span.</summary>
        public static bool HasMidLanding(IEnumerable<Tuple<double, bool, bool>> spans)
        {
            var list = new List<Tuple<double, bool, bool>>(spans);
            // An ordinary span has neither flag set; a landing has Item2 set without Item3.
            int firstOrdinary = list.FindIndex(d => !d.Item2 && !d.Item3);
            int lastOrdinary = list.FindLastIndex(d => !d.Item2 && !d.Item3);
            // With no ordinary span, firstOrdinary is -1 and the loop never runs.
            for (int i = firstOrdinary + 1; firstOrdinary >= 0 && i < lastOrdinary; i++)
                if (list[i].Item2 && !list[i].Item3)
                    return true;
            return false;
        }

        /// <summary>
        /// Splits the interval from <paramref name="start"/> to <paramref name="end"/> at landing spans.
        /// With <paramref name="includeMidLanding"/>, landings between the first and the last ordinary span do not split.
        /// </summary>
        public static List<double[]> Build(IEnumerable<Tuple<double, bool, bool>> spans, double start, double end, bool internalSide,
            bool includeMidLanding = false)
        {
            var result = new List<double[]>();
            if (internalSide)
            {
                var list = new List<Tuple<double, bool, bool>>(spans);
                // With -1 for both, suppress is always false, so every landing splits.
                int firstOrdinary = includeMidLanding ? list.FindIndex(d => !d.Item2 && !d.Item3) : -1;
                int lastOrdinary = includeMidLanding ? list.FindLastIndex(d => !d.Item2 && !d.Item3) : -1;
                double running = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    Tuple<double, bool, bool> item = list[i];
                    bool suppress = firstOrdinary >= 0 && i > firstOrdinary && i < lastOrdinary;
                    if (item.Item2 && !item.Item3 && !suppress)
                    {
                        // Each landing closes the block before it and starts the next one after
                        // it; a block of 0.001 or less is dropped.
                        if (running > start + .001)
                            result.Add(new[] { start, running });
                        // Item1 is the span length, so for lengths 10, landing 4, 10 and start 0,
                        // end 24, the blocks are 0 to 10 and 14 to 24.
                        start = running + item.Item1;
                    }
                    running += item.Item1;
                }
            }
            if (end > start + .001)
                result.Add(new[] { start, end });
            return result;
        }
    }
}
