/*
 * Fillets the corners of a plan made of straight pieces at the configured radius while keeping its
 * total length, so stations along it are unchanged. Corners whose fillets do not fit are left
 * sharp and kept as radius failures. ApplyRadiusFailures turns those failures into component
 * notes.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using UiText;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IxteRo;
using SelleTra;

namespace App.FieldReset
{
    /// <summary>Rounds plan corners to the rail radius and records corners that cannot be rounded.</summary>
    internal static class RadiusLimiter
    {
        internal static void ApplyRadiusLimits(Model m, XElement usd)
        {
            var r = usd.Element(StringTable.GetString878());
            double radius = Workflow.ReadDouble(r, StringTable.GetCornerRadiusKey(), 0);
            // Skipped without a positive radius, or when the role lacks the required prefix.
            if (radius <= 0.001 || !m.Role.StartsWith(StringTable.GetCachedString551(), StringComparison.Ordinal)) return;
            var corners = CornerReview.FindRoundedCorners(m);
            if (corners.Count == 0) return;
            // Any curve other than a line or a bulge-free polyline makes every corner a failure.
            if (m.Plan.Parts.Any(p => !(p.Curve is Line) &&
                (!(p.Curve is Polyline line) || Enumerable.Range(0, line.NumberOfVertices - 1).Any(i => Math.Abs(line.GetBulgeAt(i)) > 1e-12))))
            { m.RadiusFailures = corners; return; }
            // Stations are 0, then each corner, then the plan end; straight i runs from station i
            // to station i+1 and ends at corner i.
            var stations = new System.Collections.Generic.List<double> { 0 };
            stations.AddRange(corners.Select(c => c.Station));
            stations.Add(m.Plan.Length);
            var tangents = corners.Select(c => CornerReview.GetCornerStyle(r, c) != 2 ? BendMath.TangentLength(radius, c.Angle) : 0).ToArray();
            var failed = new System.Collections.Generic.HashSet<int>();
            for (int end = 0; end + 1 < stations.Count; end++)
            {
                double incoming = end > 0 ? tangents[end - 1] : 0, outgoing = end < tangents.Length ? tangents[end] : 0;
                // Both fillets on a straight must fit with 0.01 to spare. A 500 straight with
                // tangents of 300 and 250 fails both of its corners.
                if (incoming + outgoing >= stations[end + 1] - stations[end] - 0.01) { if (end > 0) failed.Add(end - 1); if (end < tangents.Length) failed.Add(end); }
            }
            foreach (int i in failed) tangents[i] = 0;
            m.RadiusFailures = failed.Select(i => corners[i]).ToList();
            var roundedPlan = new Route();
            try
            {
                for (int i = 0; i + 1 < stations.Count; i++)
                {
                    double start = stations[i] + (i > 0 ? tangents[i - 1] : 0), end = stations[i + 1] - (i < tangents.Length ? tangents[i] : 0);
                    if (end > start + 0.001) roundedPlan.Parts.Add(new()
                    { Curve = new Line(m.Plan.At(start), m.Plan.At(end)), Length = end - start });
                    if (i < corners.Count && tangents[i] > 0.001)
                    {
                        double t = tangents[i], s0 = corners[i].Station;
                        var a = m.Plan.At(s0 - t); var b = m.Plan.At(s0 + t);
                        var arc = new Polyline(2);
                        // A bulge of tan(angle/4) gives a circular arc that turns through the
                        // corner angle between the tangent points.
                        arc.AddVertexAt(0, new(a.X, a.Y), Math.Tan(corners[i].Angle / 4), 0, 0);
                        arc.AddVertexAt(1, new(b.X, b.Y), 0, 0, 0);
                        // The arc counts as its two tangent legs, so the total length matches the
                        // old plan; DistanceScale holds the ratio of arc to legs.
                        roundedPlan.Parts.Add(new()
                        { Curve = arc, Length = 2 * t, DistanceScale = BendMath.ScaleFactor(radius, corners[i].Angle), ManagedMapping = true });
                        corners[i].Rounded = true;
                    }
                }
                roundedPlan.Length = roundedPlan.Parts.Sum(p => p.Length);
                if (Math.Abs(roundedPlan.Length - m.Plan.Length) > 0.001) throw new ArgumentException(StringTable.GetRoundingMismatchMessage());
                m.Plan.Dispose();
                m.Plan = roundedPlan;
                // Clearing the reference stops the finally block from disposing the plan that the
                // model now owns.
                roundedPlan = null;
                m.RoundedCorners = corners;
            }
            finally { roundedPlan?.Dispose(); }
        }
        /// <summary>
        /// Adds a radius failure note for each failed corner under every part whose switch is on.
        /// The first part's switch defaults to on and the other two default to off.
        /// </summary>
        internal static void ApplyRadiusFailures(Model m, XElement u)
        {
            if (m.RadiusFailures == null) return;
            foreach (var c in m.RadiusFailures) foreach (string part in new[] { StringTable.GetString896(), StringTable.GetString1056(), StringTable.GetString1057() })
                if (Workflow.ReadBool(u.Element(StringTable.GetString878()), part == StringTable.GetString896() ? StringTable.GetString896() : part == StringTable.GetString1056() ? StringTable.GetString879() : StringTable.GetString881(), part == StringTable.GetString896()))
                CornerReview.AddComponentEntry(u, c, part, StringTable.GetRadiusFailureNote(), false);
        }
    }
}
