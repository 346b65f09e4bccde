/*
 * Produces route stations where the plan changes, each given as the station, the label before it
 * and the label after it. Changes builds one segment per part or per polyline vertex span and
 * compares neighbours. For surveyed routes built only from lines and bulge-free polylines,
 * DisplayChanges gathers the vertices in travel order and lets ArcFitting regroup them; for other
 * routes it falls back to Changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.FieldReset;
using IxteRo;
using UiText;

namespace SelleTra;

/// <summary>Route stations where the route bends or changes between straight and curved sections.</summary>
public static class RouteMarkers
{
    /// <summary>Display station markers. On surveyed routes made only of straight segments, the vertices
    /// are regrouped into straight runs and fitted arcs; otherwise the plain changes are returned.</summary>
    public static List<Tuple<double, string, string>> DisplayChanges(Model m)
    {
        // Unsurveyed routes, any part that is neither a Polyline nor a Line, and any polyline with
        // a bulge all use the plain changes.
        if (!m.Surveyed) return Changes(m);

        // Coincident vertices where route parts meet are added only once.
        var vertices = new List<ArcFitting.Point2D>();
        foreach (var part in m.Plan.Parts)
        {
            var p = part.Curve as Polyline;
            if (p == null && !(part.Curve is Line)) return Changes(m);
            int n = p == null ? 2 : p.NumberOfVertices;
            if (p != null)
                for (int i = 0; i < n - 1; i++)
                    if (Math.Abs(p.GetBulgeAt(i)) > 1e-10) return Changes(m);

            for (int j = 0; j < n; j++)
            {
                // Reversed parts are walked from their last vertex so the vertices follow travel
                // order. A Line contributes its start and end points.
                int i = part.Reverse ? n - 1 - j : j;
                Point3d p3 = p == null
                    ? (i == 0 ? part.Curve.StartPoint : part.Curve.EndPoint)
                    : p.GetPoint3dAt(i);
                if (vertices.Count > 0)
                {
                    var previous = vertices[vertices.Count - 1];
                    double dx = p3.X - previous.X, dy = p3.Y - previous.Y;
                    // A vertex with a squared distance below 1e-12 from the previous one is
                    // skipped, which drops the shared point where two parts meet.
                    if (dx * dx + dy * dy < 1e-12) continue;
                }
                vertices.Add(new ArcFitting.Point2D(p3.X, p3.Y));
            }
        }

        var expanded = ArcFitting.BuildSegments(vertices);
        var changes = new List<Tuple<double, string, string>>();
        // Each span after the first gives one marker at its start station. Two straight spans in a
        // row still yield a marker at the bend between them.
        for (int i = 1; i < expanded.Count; i++)
            changes.Add(Tuple.Create(expanded[i].Station, expanded[i - 1].Label, expanded[i].Label));
        return changes;
    }

    /// <summary>Reports each station where the route changes between straight and curved sections,
    /// or changes radius, centre or direction.</summary>
    public static List<Tuple<double, string, string>> Changes(Model m)
    {
        var segs = new List<RouteSegment>();
        double station = 0;
        foreach (var part in m.Plan.Parts)
        {
            var route = part.Curve as Polyline;
            if (route == null)
            {
                Arc arc = part.Curve as Arc;
                segs.Add(new RouteSegment { Start = station, End = station + part.Length, Curve = arc != null,
                    Radius = arc == null ? 0 : arc.Radius, Centre = arc == null ? Point3d.Origin : arc.Center,
                    Before = part.Tangent(0), After = part.Tangent(part.Length) });
                station += part.Length;
                continue;
            }

            var local = new List<RouteSegment>();
            for (int i = 0; i < route.NumberOfVertices - 1; i++)
            {
                double from = route.GetDistanceAtParameter(i) / part.DistanceScale;
                double to = route.GetDistanceAtParameter(i + 1) / part.DistanceScale;
                // Distances are divided by DistanceScale. On reversed parts they are measured back
                // from the part's end, so with length 10 a vertex span of 2 to 5 maps to 5 to 8.
                double route0 = part.Reverse ? part.Length - to : from;
                double route1 = part.Reverse ? part.Length - from : to;
                bool curve = Math.Abs(route.GetBulgeAt(i)) > 1e-10;
                double radius = 0;
                var centre = Point3d.Origin;
                if (curve)
                {
                    using (var arc = route.GetArcSegmentAt(i))
                    {
                        radius = arc.Radius;
                        centre = arc.Center;
                    }
                }
                local.Add(new RouteSegment { Start = station + route0, End = station + route1, Curve = curve,
                    Radius = radius, Centre = centre, Before = part.Tangent(route0 + 0.0000001), After = part.Tangent(route1 - 0.0000001) });
            }
            // Reversed parts produce segments in descending order, so they are sorted by start
            // before being added.
            segs.AddRange(local.OrderBy(s => s.Start));
            station += part.Length;
        }

        var changes = new List<Tuple<double, string, string>>();
        for (int i = 1; i < segs.Count; i++)
        {
            var previous = segs[i - 1];
            var next = segs[i];
            // Neighbours continue when both are straight, or when both are curved with radius and
            // centre within 0.01. Their unit tangents must also have a dot product above 0.999999,
            // roughly 0.08 degrees; otherwise a change is recorded at the next segment's start.
            bool continuedLine = previous.Curve == next.Curve && (!previous.Curve ||
                (Math.Abs(previous.Radius - next.Radius) < 0.01 && previous.Centre.DistanceTo(next.Centre) < 0.01));
            bool sameDirection = continuedLine && previous.After.GetNormal().DotProduct(next.Before.GetNormal()) > 0.999999;
            if (!(continuedLine && sameDirection))
                changes.Add(Tuple.Create(next.Start, previous.Label, next.Label));
        }
        return changes;
    }

    private sealed class RouteSegment
    {
        public double Start;
        public double End;
        public bool Curve;
        public double Radius;
        public Point3d Centre;
        public Vector3d Before;
        public Vector3d After;
        public string Label => Curve ? StringTable.GetCachedString707() + Radius.ToString(StringTable.GetCachedString521()) : StringTable.GetCachedString420();
    }
}
