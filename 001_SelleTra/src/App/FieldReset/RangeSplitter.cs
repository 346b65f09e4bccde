namespace App.FieldReset
{
    using System.Linq;

    /// <summary>
    /// Full-range subpiece offset splitter.
    /// </summary>
    internal static class RangeSplitter
    {
        /// <summary>
        /// Material-comparison tolerance.
        /// </summary>
        internal const double Tolerance = 0.001;

        /// <summary>
        /// Splits every offset at every station lying strictly inside.
        /// </summary>
        /// <param name="offsets">Input offset groups.</param>
        /// <param name="stations">Station distances.</param>
        /// <returns>Continuous subdivided groups.</returns>
        internal static System.Collections.Generic.List<double[]> SplitRanges(System.Collections.Generic.IEnumerable<double[]> offsets, System.Collections.Generic.IEnumerable<double> stations)
        {
            // Stations are sorted so that the sub-ranges come out in order and chain end to start.
            double[] ordered = stations.OrderBy(station => station).ToArray();
            var result = new System.Collections.Generic.List<double[]>();
            foreach (var offset in offsets)
            {
                double start = offset[0];
                foreach (double r in ordered)
                {
                    // Stations within the tolerance of the current start or the end are skipped.
                    // This prevents zero-length or sliver pieces, and it also drops duplicate
                    // stations. For example, range [0,10] with stations 0, 4, 4, 10 gives [0,4]
                    // and [4,10].
                    if (r <= start + Tolerance || r >= offset[1] - Tolerance)
                    {
                        continue;
                    }

                    result.Add([start, r]);
                    start = r;
                }

                // Every input range yields at least one piece, even when no station falls inside
                // it.
                result.Add([start, offset[1]]);
            }

            return result;
        }

        /// <summary>
        /// Is a material station strictly interior?
        /// </summary>
        /// <param name="station">Station distance.</param>
        /// <param name="range">The range.</param>
        /// <returns>True when the station lies strictly inside.</returns>
        internal static bool IsStrictlyInside(double station, double[] range) => station > range[0] + Tolerance && station < range[1] - Tolerance;
    }
}
