using UiText;
using System;
using System.Collections.Generic;

namespace Licensing
{
    internal static class GuideSelector
    {
        internal const int MaximumGuides = 16;

        /// <summary>
        /// Returns sorted fractions of [start, end], always containing 0, .25, .5 and .75, plus up to 12
        /// fractions from values spread evenly.
        /// </summary>
        internal static double[] ComputeGuides(double start, double end, IEnumerable<double> values)
        {
            // The span must be finite with end above start; otherwise fractions would divide by zero or
            // be meaningless.
            if (double.IsNaN(start) || double.IsNaN(end) || double.IsInfinity(start) || double.IsInfinity(end) || end <= start)
            {
                throw new ArgumentException(StringTable.GetString3903());
            }
            double[] s = { 0, .25, .5, .75 };
            SortedSet<double> t = new SortedSet<double>();
            foreach (double y in values)
            {
                double f = (y - start) / (end - start);
                // Ends, the fixed quarters and near-duplicates within 1e-6 are dropped.
                if (f > 1e-6 && f < .999999 &&
                    !System.Linq.Enumerable.Any(s, m => Math.Abs(m - f) < 1e-6) &&
                    !System.Linq.Enumerable.Any(t, m => Math.Abs(m - f) < 1e-6))
                {
                    t.Add(f);
                }
            }
            SortedSet<double> u = new SortedSet<double>(s);
            double[] v = System.Linq.Enumerable.ToArray(t);
            int w = Math.Min(MaximumGuides - s.Length, v.Length);
            for (int index = 0; index < w; index++)
            {
                // Picks w of the v.Length candidates at even strides; e.g. 24 candidates and w 12
                // take every second one. The long cast keeps the product from overflowing.
                u.Add(v[(int)((long)index * v.Length / w)]);
            }
            return System.Linq.Enumerable.ToArray(u);
        }

        internal static void AssertValuesMatch(double[] expected, double[] actual, int sectionIndex)
        {
            if (expected.Length != actual.Length)
            {
                throw new ArgumentException(StringTable.GetString3904() + (sectionIndex + 1) + StringTable.GetString3905());
            }
            for (int index = 0; index < expected.Length; index++)
            {
                // Tolerance is 1e-8 relative for values above 1 and absolute below; sectionIndex is reported
                // one-based.
                if (Math.Abs(expected[index] - actual[index]) > 1e-8 * Math.Max(1, Math.Abs(expected[index])))
                {
                    throw new ArgumentException(StringTable.GetString3906() + (sectionIndex + 1) + StringTable.GetString3907());
                }
            }
        }
    }
}
