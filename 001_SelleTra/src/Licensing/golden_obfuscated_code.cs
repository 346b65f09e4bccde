/*
 * Builds closed tread outlines for stair parts that meet a part of the other kind (straight versus
 * curved), and cuts bolt holes into solids. Extra data is attached to drawing entities through
 * ConditionalWeakTable side tables, so each entry lives only as long as its entity.
 * BuildTreadPolyline lays out the flight, decides whether the tread needs rounding, traces one
 * side at each of two radii and stitches them into one closed polyline, recording the index of the
 * rear vertex. For holes, SetSurface and AddBolt must register solids and circles before
 * PunchBoltHoles pairs them by top elevation and subtracts an extruded cutter.
 */
namespace Licensing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UiText;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using TelsaNia;
using SelleTra;

internal static class TreadOutlines
{
    private static readonly ConditionalWeakTable<Polyline, RearSetbackInfo> Data = new();

    private sealed class RearSetbackInfo
    {
        internal int Rear;
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed first;
    /// this lets the setback be overwritten.
    /// </summary>
    internal static void SetRearSetback(Polyline polyline, int rear)
    {
        Data.Remove(polyline);
        Data.Add(polyline, new RearSetbackInfo { Rear = rear });
    }

    internal static int GetRearSetback(Polyline polyline)
    {
        if (!Data.TryGetValue(polyline, out var info))
        {
            // With no recorded value, falls back to the second-to-last vertex, e.g. 6 vertices
            // gives 4.
            return polyline.NumberOfVertices - 2;
        }

        return info.Rear;
    }

    internal static Polyline BuildTreadPolyline(Settings settings, int index, double front, double back, double elevation, Point3d origin, double firstRadius, double secondRadius)
    {
        var context = new RoundingContext {
            front = front,
            index = index,
            back = back,
            parts = StairCommands.Layout(settings, origin)
        };
        context.part = context.parts[context.index];
        // A neighbour counts only when its Straight flag differs from this part's, marking a
        // change between straight and curved parts.
        context.before = context.index > 0 && !(context.parts[context.index - 1].Straight == context.part.Straight);
        context.after = context.index + 1 < context.parts.Count && !(context.parts[context.index + 1].Straight == context.part.Straight);

        // Returns null unless the front spills into a previous part of the other kind or the back
        // into a following one; SquareWinders returns null in every case.
        if (!(context.before && context.front > 0.0) && !(context.after && context.back < 0.0) || settings.SquareWinders)
        {
            return null;
        }

        // Mirrors every angle and the across direction for clockwise flights.
        context.sign = settings.CW ? -1 : 1;
        Func<double, List<Point3D>> build = context.BuildOutline;
        // Each side is a list of points whose Z holds the bulge of the segment to the next point.
        List<Point3D> firstSide = build(firstRadius);
        List<Point3D> secondSide = build(secondRadius);
        var polyline = new Polyline();
        // Vertex order for sides f0..f2 and s0..s2 is f0, s0, s1, s2, f2, f1, so rear is 3, the
        // last vertex of the second side.
        polyline.AddVertexAt(0, new Point2d(firstSide[0].X, firstSide[0].Y), 0.0, 0.0, 0.0);
        foreach (var vertex in secondSide)
        {
            polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(vertex.X, vertex.Y), vertex.Z, 0.0, 0.0);
        }

        int rear = polyline.NumberOfVertices - 1;
        for (int i = firstSide.Count - 1; i >= 1; i--)
        {
            var vertex = firstSide[i];
            // Walking the first side backwards reverses each arc, so vertex i takes the negated
            // bulge that firstSide[i-1] had for the segment i-1 to i.
            polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(vertex.X, vertex.Y), 0.0 - firstSide[i - 1].Z, 0.0, 0.0);
        }

        polyline.Closed = true;
        polyline.Elevation = elevation;
        // The polyline is new, so Add cannot meet an existing key here.
        Data.Add(polyline, new RearSetbackInfo { Rear = rear });
        TreadRounding.AssignIndexedRoles(polyline, 0, rear);
        return polyline;
    }

    private sealed class RoundingContext
    {
        public FlightPart part;
        public double sign;
        public bool before;
        public double front;
        public List<FlightPart> parts;
        public int index;
        public bool after;
        public double back;

        internal List<Point3D> BuildOutline(double radius)
        {
            List<Point3D> list = new();
            Action<double, double, double> addVertex = delegate(double x, double y, double bulge)
            {
                list.Add(new Point3D(x, y, bulge));
            };
            // Points on a circle of the given radius around the part's X, Y, at an absolute angle.
            Func<double, Point2d> pointAt = (double angle) => new Point2d(part.X + radius * Math.Cos(angle), part.Y + radius * Math.Sin(angle));
            Vector3d along = new(Math.Cos(part.Angle), Math.Sin(part.Angle), 0.0);
            // Unit vector perpendicular to along; sign picks which side it points to.
            Vector3d across = new(0.0 - sign * Math.Sin(part.Angle), sign * Math.Cos(part.Angle), 0.0);

            if (part.Straight)
            {
                Point3d start = new(part.X + along.X * radius, part.Y + along.Y * radius, 0.0);
                if (before && front > 0.0)
                {
                    FlightPart previous = parts[index - 1];
                    // Treats front as a chord offset, so front must not exceed radius or Asin
                    // gives NaN; front equal to half the radius gives an angle of pi/6.
                    double previousAngle = part.Angle - sign * Math.Asin(front / radius);
                    // A bulge of tan(theta/4) makes the segment an arc of included angle theta;
                    // pi/6 gives about 0.131.
                    addVertex(previous.X + radius * Math.Cos(previousAngle), previous.Y + radius * Math.Sin(previousAngle), Math.Tan(sign * Math.Asin(front / radius) / 4.0));
                    addVertex(start.X, start.Y, 0.0);
                }
                else
                {
                    // With no spill, the start simply moves back across the tread by front.
                    Point3d first = start - across * front;
                    addVertex(first.X, first.Y, 0.0);
                }

                Point3d end = start + across * part.Length;
                if (after && back < 0.0)
                {
                    // Mirrors the front case, using -back as the offset into the next part.
                    addVertex(end.X, end.Y, Math.Tan(sign * Math.Asin(0.0 - back / radius) / 4.0));
                    FlightPart next = parts[index + 1];
                    double nextAngle = part.Angle + sign * Math.Asin(0.0 - back / radius);
                    addVertex(next.X + radius * Math.Cos(nextAngle), next.Y + radius * Math.Sin(nextAngle), 0.0);
                }
                else
                {
                    Point3d last = end - across * back;
                    addVertex(last.X, last.Y, 0.0);
                }
            }
            else
            {
                // Front and back trim the arc by the angle their offsets cover at this radius.
                double startAngle = 0.0 - Math.Asin(front / radius);
                double endAngle = part.Sweep - Math.Asin(back / radius);
                // When an offset spills into a neighbour, the arc keeps its full edge and a
                // straight leg is added.
                double fromAngle = before && front > 0.0 ? 0.0 : startAngle;
                double toAngle = after && back < 0.0 ? part.Sweep : endAngle;

                if (before && front > 0.0)
                {
                    Point2d point = pointAt(part.Angle);
                    // The leg starts on the part's start radius, moved back across by front.
                    addVertex(point.X - across.X * front, point.Y - across.Y * front, 0.0);
                }

                Point2d arcStart = pointAt(part.Angle + sign * fromAngle);
                addVertex(arcStart.X, arcStart.Y, Math.Tan(sign * (toAngle - fromAngle) / 4.0));
                Point2d arcEnd = pointAt(part.Angle + sign * toAngle);
                addVertex(arcEnd.X, arcEnd.Y, 0.0);

                if (after && back < 0.0)
                {
                    double end = part.Angle + sign * part.Sweep;
                    // Extends past the arc end along the tangent at the end angle, by a length of
                    // -back.
                    addVertex(arcEnd.X + sign * Math.Sin(end) * back, arcEnd.Y - sign * Math.Cos(end) * back, 0.0);
                }
            }

            return list;
        }
    }
}

internal static class BoltHoleTool
{
    /// <summary>
    /// Solid top elevation, thickness and the holes cut so far.
    /// </summary>
    private static readonly ConditionalWeakTable<Solid3d, SurfaceInfo> Surfaces = new();

    /// <summary>
    /// Height of the surface each bolt circle is meant to pierce.
    /// </summary>
    private static readonly ConditionalWeakTable<Circle, BoltInfo> Bolts = new();

    internal sealed class HoleSpec
    {
        internal Point3d Point;
        internal double Radius;
    }

    private sealed class SurfaceInfo
    {
        internal double Top;
        internal double Depth;
        internal List<HoleSpec> Holes = new();
    }

    private sealed class BoltInfo
    {
        internal double Top;
    }

    internal static void SetSurface(Solid3d solid, double top, double depth)
    {
        Surfaces.Remove(solid);
        Surfaces.Add(solid, new SurfaceInfo { Top = top, Depth = depth });
    }

    internal static void AddBolt(Circle circle, double? top)
    {
        // Circles without a top get no entry, so PunchBoltHoles skips them; registering a circle
        // twice throws.
        if (top.HasValue)
        {
            Bolts.Add(circle, new BoltInfo { Top = top.Value });
        }
    }

    internal static IEnumerable<HoleSpec> GetHoles(Solid3d solid)
    {
        if (!Surfaces.TryGetValue(solid, out var surface))
        {
            return Enumerable.Empty<HoleSpec>();
        }

        // Returns the live list, which grows as PunchBoltHoles cuts more holes.
        return surface.Holes;
    }

    internal static void PunchBoltHoles(List<Entity> entities, List<string> messages)
    {
        // Both sets are copied to arrays because the loop appends to entities.
        Solid3d[] solids = entities.OfType<Solid3d>().ToArray();
        foreach (Circle circle in entities.OfType<Circle>().ToArray())
        {
            if (!Bolts.TryGetValue(circle, out var bolt))
            {
                continue;
            }

            bool punched = false;
            foreach (Solid3d solid in solids)
            {
                // Solids match a bolt when their tops differ by at most 0.01.
                if (!Surfaces.TryGetValue(solid, out var surface) || Math.Abs(surface.Top - bolt.Top) > 0.01)
                {
                    continue;
                }

                Point3d center = circle.Center;
                // Starting 1 above the top and extruding depth plus 2 downward makes the cutter
                // pass 1 unit beyond both faces, so the hole goes fully through.
                using (Circle outline = new Circle(new Point3d(center.X, center.Y, surface.Top + 1.0), Vector3d.ZAxis, circle.Radius))
                using (Region region = RailSolidBuilder.RegionOf(outline))
                using (Solid3d cutter = new Solid3d())
                {
                    cutter.CreateExtrudedSolid(region, -Vector3d.ZAxis * (surface.Depth + 2.0), new SweepOptions());
                    // Only solids the cutter actually touches are cut.
                    if (!solid.CheckInterference(cutter))
                    {
                        continue;
                    }

                    solid.BooleanOperation(BooleanOperationType.BoolSubtract, cutter);
                    surface.Holes.Add(new HoleSpec {
                        Point = new Point3d(circle.Center.X, circle.Center.Y, surface.Top),
                        Radius = circle.Radius
                    });
                    punched = true;
                }
            }

            // Throws if the bolt cut no solid; solids cut for earlier circles stay cut.
            if (!punched)
            {
                throw new ArgumentException(StringTable.aNL());
            }

            entities.Add(new Circle(new Point3d(circle.Center.X, circle.Center.Y, bolt.Top), Vector3d.ZAxis, circle.Radius));
            messages.Add(StringTable.aNl());
            // Dropping the registration keeps a repeat call from cutting this circle again.
            Bolts.Remove(circle);
        }
    }
}
