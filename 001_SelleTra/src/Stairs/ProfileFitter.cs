/*
 * Fits planar cross-sections to simple shapes, each kept only when its computed area agrees with
 * the expected area through AreClose. The polyline path orders contours by bounding box and tests
 * each with IsAxisAlignedRectangle, while the radius path needs no point geometry beyond the
 * centres. Coordinates, wall equality and centring use the shared absolute Tolerance, whereas
 * AreClose adds a relative term; ShapesMatch reuses AreClose to compare two finished shapes.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stairs
{
    /// <summary>
    /// Classifies a section from one or two axis-aligned rectangular contours,
    /// or from one or two concentric rings, and checks its area against the
    /// expected area. Anything else yields no shape.
    /// </summary>
    internal static class ProfileFitter
    {
        /// <summary>
        /// Absolute tolerance for coordinates, wall equality and centring; area comparisons use
        /// AreClose instead.
        /// </summary>
        private const double Tolerance = 0.001;

        internal sealed class ProfilePoint
        {
            internal double Horizontal, Vertical;
            internal ProfilePoint(double horizontal, double vertical) { Horizontal = horizontal; Vertical = vertical; }
        }
        internal sealed class FittedShape
        {
            internal string Kind;
            /// <summary>
            /// Wall stays 0 for solid shapes.
            /// </summary>
            internal double Width, Height, Wall;
        }

        internal static FittedShape FitFromPolylines(IList<ProfilePoint[]> contours, double expectedArea)
        {
            if (contours.Count < 1 || contours.Count > 2) return null;
            // The contour with the larger bounding box is taken as the outer one, whatever the
            // input order.
            var ordered = contours.OrderByDescending(BoundingBoxArea).ToList();
            var outer = ordered[0];
            if (!IsAxisAlignedRectangle(outer)) return null;
            double minY = outer.Min(p => p.Horizontal), maxY = outer.Max(p => p.Horizontal),
                   minZ = outer.Min(p => p.Vertical), maxZ = outer.Max(p => p.Vertical);
            double width = maxY - minY, height = maxZ - minZ;
            if (contours.Count == 1)
            {
                // A 100 by 50 rectangle needs an expected area within max(0.001, 5000 × 1e-6) =
                // 0.005 of 5000.
                if (!AreClose(width * height, expectedArea)) return null;
                return new FittedShape { Kind = UiText.StringTable.GetString715(), Width = width, Height = height };
            }
            // The inner contour must be a concentric rectangle, entirely
            // inside the outer one with equal clear borders on all four sides.
            var inner = ordered[1];
            if (!IsAxisAlignedRectangle(inner)) return null;
            double innerWidth = inner.Max(p => p.Horizontal) - inner.Min(p => p.Horizontal),
                   innerHeight = inner.Max(p => p.Vertical) - inner.Min(p => p.Vertical);
            // With outer 100 by 50 and inner 90 by 40, the wall is 5 and the vertical border (50 −
            // 40) / 2 = 5 matches; centring compares sums of minimum and maximum, so no halving is
            // needed.
            double wall = (width - innerWidth) / 2;
            bool concentric = wall > 0 && innerWidth > 0 && innerHeight > 0
                && Math.Abs((height - innerHeight) / 2 - wall) <= Tolerance
                && Math.Abs(inner.Min(p => p.Horizontal) + inner.Max(p => p.Horizontal) - (minY + maxY))
                    <= Tolerance
                && Math.Abs(inner.Min(p => p.Vertical) + inner.Max(p => p.Vertical) - (minZ + maxZ))
                    <= Tolerance;
            if (!concentric || !AreClose(width * height - innerWidth * innerHeight, expectedArea)) return null;
            return new FittedShape { Kind = UiText.StringTable.GetString721(), Width = width, Height = height, Wall = wall };
        }

        /// <summary>
        /// Round sections: a solid disc (one radius) or a tube (two rings
        /// sharing one centre). The enclosed area must match the expected area.
        /// </summary>
        internal static FittedShape FitFromRadii(double[] radii, ProfilePoint[] centres, double expectedArea)
        {
            // A radius that is zero, negative, NaN or infinite rejects the section.
            if (radii.Length < 1 || radii.Length > 2 || radii.Length != centres.Length
                || radii.Any(d => d <= 0 || double.IsNaN(d) || double.IsInfinity(d)))
                return null;
            double outerRadius = radii.Max();
            double innerRadius = radii.Length == 2 ? radii.Min() : 0;
            // Two rings must share one centre.
            if (radii.Length == 2 && Math.Sqrt(Math.Pow(centres[0].Horizontal - centres[1].Horizontal, 2)
                + Math.Pow(centres[0].Vertical - centres[1].Vertical, 2)) > Tolerance)
                return null;
            // Radii 10 and 8 give π × (100 − 64) ≈ 113.1; equal radii are rejected because
            // outerRadius is not greater than innerRadius.
            if (outerRadius <= innerRadius || !AreClose(Math.PI * (outerRadius * outerRadius - innerRadius * innerRadius), expectedArea)) return null;
            return new FittedShape
            {
                Kind = innerRadius > 0 ? UiText.StringTable.GetString720() : UiText.StringTable.GetString719(),
                Width = outerRadius * 2, Height = outerRadius * 2,
                Wall = innerRadius > 0 ? outerRadius - innerRadius : 0
            };
        }
        private static double BoundingBoxArea(ProfilePoint[] points) =>
            (points.Max(p => p.Horizontal) - points.Min(p => p.Horizontal))
            * (points.Max(p => p.Vertical) - points.Min(p => p.Vertical));

        private static bool IsAxisAlignedRectangle(ProfilePoint[] points)
        {
            if (points.Length != 4) return false;
            double y0 = points.Min(p => p.Horizontal), y1 = points.Max(p => p.Horizontal);
            double z0 = points.Min(p => p.Vertical), z1 = points.Max(p => p.Vertical);
            // A rectangle flatter than Tolerance in either direction counts as degenerate.
            if (y1 - y0 < Tolerance
                || z1 - z0 < Tolerance) return false;
            // Each vertex must lie on a minimum or maximum coordinate in both axes.
            foreach (var p in points)
                if (Math.Min(Math.Abs(p.Horizontal - y0), Math.Abs(p.Horizontal - y1))
                        > Tolerance
                    || Math.Min(Math.Abs(p.Vertical - z0), Math.Abs(p.Vertical - z1))
                        > Tolerance) return false;
            // Consecutive vertices, wrapping from last to first, must differ along exactly one
            // axis, so a diagonal step or a repeated point fails.
            for (int i = 0; i < 4; i++)
            {
                var p0 = points[i]; var p1 = points[(i + 1) % 4];
                if (Math.Abs(p0.Horizontal - p1.Horizontal) > Tolerance
                    && Math.Abs(p0.Vertical - p1.Vertical) > Tolerance)
                    return false;
                if (Math.Abs(p0.Horizontal - p1.Horizontal) + Math.Abs(p0.Vertical - p1.Vertical)
                    < Tolerance) return false;
            }
            // The four points must be four distinct corners, keyed by offsets rounded to three
            // decimals; the order A,B,A,B passes the step checks above but fails here.
            return points.Select(p => Math.Round(p.Horizontal - y0, 3) + UiText.StringTable.GetString827()
                + Math.Round(p.Vertical - z0, 3)).Distinct().Count() == 4;
        }

        /// <summary>
        /// Close means within an absolute floor of 0.001 or 1e-6 of the larger magnitude, whichever
        /// is larger; NaN is never close to anything.
        /// </summary>
        internal static bool AreClose(double first, double second) =>
            !double.IsNaN(first) && !double.IsNaN(second)
            && Math.Abs(first - second) <= Math.Max(0.001,
                Math.Max(Math.Abs(first), Math.Abs(second)) * 1e-06);

        /// <summary>
        /// A null on either side never matches.
        /// </summary>
        internal static bool ShapesMatch(FittedShape first, FittedShape second) =>
            first != null && second != null && first.Kind == second.Kind
            && AreClose(first.Width, second.Width) && AreClose(first.Height, second.Height)
            && AreClose(first.Wall, second.Wall);
    }
}
