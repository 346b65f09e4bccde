/*
 * Classifies and filters items by name, and fits a plate to raw geometry. ClassifyCategory,
 * MatchesSuffix and MatchesFilter compare names with fixed table strings without regard to case.
 * FitPlate uses the small Vector3D type to test whether a solid's vertices form a straight prism
 * of constant thickness over a given planar outline, and returns the normal, thickness and middle
 * outline in a PlateResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stairs;

internal static class PlateFitter
{
    /// <summary>
    /// A null name is replaced by a table string. The name is upper-cased and tested against fixed
    /// substrings in order, and the first match decides, so the combined tests come before the
    /// single-string tests that would also match the same name.
    /// </summary>
    internal static string ClassifyCategory(string name)
    {
        var upper = (name ?? UiText.StringTable.GetString8()).ToUpperInvariant();
        if (upper.Contains(UiText.StringTable.GetString789())) return UiText.StringTable.GetString256();
        // && binds tighter than ||, so this is an exact match, or both substrings present.
        if (upper == UiText.StringTable.GetString790() || upper.Contains(UiText.StringTable.GetString791()) && upper.Contains(UiText.StringTable.GetString792())) return UiText.StringTable.GetString781();
        if (upper.Contains(UiText.StringTable.GetString792()) && (upper.Contains(UiText.StringTable.GetString793()) || upper.Contains(UiText.StringTable.GetString794()))) return UiText.StringTable.GetString780();
        if (upper.Contains(UiText.StringTable.GetString795())) return UiText.StringTable.GetString782();
        if (upper.Contains(UiText.StringTable.GetCachedString551())) return UiText.StringTable.GetCachedString554();
        if (upper.Contains(UiText.StringTable.GetString796())) return UiText.StringTable.GetString797();
        if (upper.Contains(UiText.StringTable.GetString798())) return UiText.StringTable.GetString799();
        if (upper.Contains(UiText.StringTable.GetString800())) return UiText.StringTable.GetString801();
        if (upper.Contains(UiText.StringTable.GetString802())) return UiText.StringTable.GetString803();
        if (upper.Contains(UiText.StringTable.GetString804())) return UiText.StringTable.GetCachedString557();
        if (upper.Contains(UiText.StringTable.GetString791())) return UiText.StringTable.GetString805();
        if (upper.Contains(UiText.StringTable.GetString793()) || upper.Contains(UiText.StringTable.GetString794())) return UiText.StringTable.GetString806();
        if (upper.Contains(UiText.StringTable.GetString807()) || upper.Contains(UiText.StringTable.GetString808())) return UiText.StringTable.GetString809();
        if (upper.Contains(UiText.StringTable.GetString810()) || upper.Contains(UiText.StringTable.GetString811())) return UiText.StringTable.GetString812();
        return UiText.StringTable.GetString813();
    }

    /// <summary>
    /// True when always is set; otherwise only when checkSuffix is set and the name ends with a
    /// fixed table string, ignoring case.
    /// </summary>
    internal static bool MatchesSuffix(bool always, bool checkSuffix, string name) => always || (checkSuffix && (name ?? UiText.StringTable.GetString8()).EndsWith(UiText.StringTable.GetString814(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Passes when the selected category is a fixed table value or equals the item's category, and
    /// when the filter is blank or occurs, ignoring case, in first, second and category joined by a
    /// separator.
    /// </summary>
    internal static bool MatchesFilter(string category, string first, string second, string selectedCategory, string filter) =>
        (selectedCategory == UiText.StringTable.GetString745() || selectedCategory == category) && (
            string.IsNullOrWhiteSpace(filter) ||
            (first + UiText.StringTable.GetString723() + second + UiText.StringTable.GetString723() + category).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Each operation returns a new instance and leaves its operands unchanged.
    /// </summary>
    internal sealed class Vector3D
    {
        internal double X, Y, Z;
        internal Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal Vector3D Add(Vector3D other) => new(X + other.X, Y + other.Y, Z + other.Z);
        internal Vector3D Subtract(Vector3D other) => new(X - other.X, Y - other.Y, Z - other.Z);
        internal Vector3D Scale(double factor) => new(X * factor, Y * factor, Z * factor);
        internal double Dot(Vector3D other) => X * other.X + Y * other.Y + Z * other.Z;
        internal Vector3D Cross(Vector3D other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        internal double Length => Math.Sqrt(Dot(this));
    }

    internal sealed class PlateResult
    {
        internal Vector3D Normal;
        internal double Thickness;
        internal Vector3D[] Middle;
    }

    /// <summary>
    /// Returns null unless the outline is planar, every vertex lies on its plane or on one parallel
    /// plane at the thickness, every vertex projects onto an outline point, and area times
    /// thickness matches the volume.
    /// </summary>
    internal static PlateResult FitPlate(
        IList<Vector3D> contour,
        IList<Vector3D> vertices,
        double volume)
    {
        if (contour.Count < 3 || vertices.Count < 6 || volume <= 0 || double.IsNaN(volume) || double.IsInfinity(volume))
            return null;
        var origin = contour[0];
        var areaVector = new Vector3D(0, 0, 0);
        // Fan cross products from the first point: the sum's length is twice the enclosed area,
        // and its direction is the normal about which the outline runs counterclockwise.
        for (var i = 0; i < contour.Count; i++)
            areaVector = areaVector.Add(contour[i].Subtract(origin).Cross(contour[(i + 1) % contour.Count].Subtract(origin)));

        var area = areaVector.Length / 2;
        if (area < 1e-6)
            return null;
        var normal = areaVector.Scale(1 / areaVector.Length);
        if (contour.Any(point => Math.Abs(point.Subtract(origin).Dot(normal)) > 1e-3))
            return null;
        var low = vertices.Min(vertex => vertex.Subtract(origin).Dot(normal));
        var high = vertices.Max(vertex => vertex.Subtract(origin).Dot(normal));
        // Vertices on both sides of the outline's plane mean the outline is not an end face of the
        // solid.
        if (low < -1e-3 && high > 1e-3)
            return null;
        // When the solid lies below the outline, the normal is flipped so the thickness is a
        // positive height: heights from -10 to 0 become 0 to 10.
        if (high < 1e-3)
        {
            normal = normal.Scale(-1);
            high = -low;
        }

        var thickness = high;
        if (thickness < 1e-3)
            return null;

        foreach (var vertex in vertices)
        {
            var height = vertex.Subtract(origin).Dot(normal);
            if (Math.Abs(height) > 1e-3 && Math.Abs(height - thickness) > 1e-3)
                return null;
        }

        // Example: a 100 × 100 outline 10 thick has area 10000, passes 10 ≤ 100 / 2, and needs a
        // volume within 0.1 of 100000.
        if (thickness > Math.Sqrt(area) / 2 || Math.Abs(area * thickness - volume) > Math.Max(0.01, volume * 1e-6))
            return null;

        // A vertex whose projection misses every outline point shows slanted or extra edges.
        foreach (var vertex in vertices)
        {
            var height = vertex.Subtract(origin).Dot(normal);
            var basePoint = vertex.Subtract(normal.Scale(height));
            if (!contour.Any(point => point.Subtract(basePoint).Length <= 1e-3))
                return null;
        }

        // Restores counterclockwise order about the returned normal when it was flipped.
        var ordered = contour.ToArray();
        if (areaVector.Dot(normal) < 0)
            Array.Reverse(ordered);

        // The middle outline is the base outline moved half the thickness along the normal.
        return new PlateResult
        {
            Normal = normal,
            Thickness = thickness,
            Middle = ordered.Select(point => point.Add(normal.Scale(thickness / 2))).ToArray()
        };
    }
}
