/*
 * Tests whether points lie, in order, along the straight line from the first point to the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.FieldReset
{
    internal static class LineChecker
    {
        internal static bool IsCollinear(IList<double[]> points, bool fullSoffit)
        {
            // Full soffits and lists of fewer than two points never count as collinear.
            if (fullSoffit || points.Count < 2) return false;
            double ax = points.Last()[0] - points[0][0];
            double ay = points.Last()[1] - points[0][1];
            double length = Math.Sqrt(ax * ax + ay * ay);
            if (length < 0.001) return false;
            ax /= length;
            ay /= length;
            // Each point must lie within 0.001 of the line and must not fall more than 0.001
            // behind the previous point along it.
            double previous = -0.001;
            foreach (double[] point in points)
            {
                double dx = point[0] - points[0][0];
                double dy = point[1] - points[0][1];
                double along = dx * ax + dy * ay;
                if (Math.Abs(dx * ay - dy * ax) > 0.001 || along < previous - 0.001)
                    return false;
                previous = along;
            }
            return true;
        }
    }
}
