/*
 * Computes the area of outlines with straight and arc edges, and checks a section area against a
 * plate's thickness and volume.
 */
using System;
using System.Collections.Generic;

namespace Stairs;

internal static class SectionArea
{
    internal sealed class BulgeVertex
    {
        internal double X, Y, Bulge;
        internal BulgeVertex(double x, double y, double bulge) { X = x; Y = y; Bulge = bulge; }
    }

    /// <summary>
    /// Shoelace sum plus, per bulged edge, the circular segment r²(θ - sin θ)/2, signed like the
    /// bulge. Example: chord 2, bulge 1 gives θ = π, r = 1, adding π/2.
    /// </summary>
    internal static double ComputeArea(IList<BulgeVertex> vertices)
    {
        var area = 0.0;
        for (var i = 0; i < vertices.Count; i++)
        {
            var current = vertices[i];
            var next = vertices[(i + 1) % vertices.Count];
            area += (current.X * next.Y - next.X * current.Y) / 2;
            // Near-zero bulges are skipped because the radius divides by the bulge.
            if (Math.Abs(current.Bulge) > 1e-10)
            {
                var angle = 4 * Math.Atan(current.Bulge);
                var chord = Math.Sqrt(Math.Pow(next.X - current.X, 2) + Math.Pow(next.Y - current.Y, 2));
                var radius = chord * (1 + current.Bulge * current.Bulge) / (4 * Math.Abs(current.Bulge));
                area += radius * radius * (angle - Math.Sin(angle)) / 2;
            }
        }

        return area;
    }

    /// <summary>
    /// Thickness may be at most half the side of a square of equal area, and area times thickness
    /// must be within max(0.01, volume × 1e-6) of the volume.
    /// </summary>
    internal static bool IsPlausibleSection(double area, double thickness, double volume) =>
        !double.IsNaN(area) && !double.IsInfinity(area) &&
        !double.IsNaN(thickness) && !double.IsInfinity(thickness) &&
        !double.IsNaN(volume) && !double.IsInfinity(volume) &&
        area > 1e-3 && thickness >= 1e-3 && thickness <= Math.Sqrt(area) / 2 && volume > 0 &&
        Math.Abs(area * thickness - volume) <= Math.Max(0.01, volume * 1e-6);
}
