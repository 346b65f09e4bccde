using UiText;
using System;
using System.Collections.Generic;

namespace Licensing
{
    internal static class GuideSelector
    {
        internal const int MaximumGuides = 16;

        /// <summary>
        /// Returns sorted fractions of [p, q], always containing 0, .25, .5 and .75, plus up to 12
        /// fractions from r spread evenly.
        /// </summary>
        internal static double[] ComputeGuides(double p, double q, IEnumerable<double> r)
        {
            // The span must be finite with q above p; otherwise fractions would divide by zero or
            // be meaningless.
            if (double.IsNaN(p) || double.IsNaN(q) || double.IsInfinity(p) || double.IsInfinity(q) || q <= p)
            {
                throw new ArgumentException(StringTable.GetString3903());
            }
            double[] s = { 0, .25, .5, .75 };
            SortedSet<double> t = new SortedSet<double>();
            foreach (double y in r)
            {
                double f = (y - p) / (q - p);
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

        internal static void AssertValuesMatch(double[] p, double[] q, int r)
        {
            if (p.Length != q.Length)
            {
                throw new ArgumentException(StringTable.GetString3904() + (r + 1) + StringTable.GetString3905());
            }
            for (int index = 0; index < p.Length; index++)
            {
                // Tolerance is 1e-8 relative for values above 1 and absolute below; r is reported
                // one-based.
                if (Math.Abs(p[index] - q[index]) > 1e-8 * Math.Max(1, Math.Abs(p[index])))
                {
                    throw new ArgumentException(StringTable.GetString3906() + (r + 1) + StringTable.GetString3907());
                }
            }
        }
    }
}
