/*
 * Builds a route from open curves joined end to end, or from XML written by Export, and measures
 * positions on it by station, the distance from the route's start. Each RoutePart pairs a curve
 * with a flag for travelling it backwards and a scale from route distance to curve distance. Part
 * turns a station into a part and a local distance, which At and Tangent use, continuing straight
 * along the end tangents beyond either end. When RailSmoothing is set, it answers At and Tangent
 * instead. A route disposes its curves, also when building fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using App.FieldReset;
using Licensing;
using UiText;

namespace IxteRo;

public sealed class RoutePart : IDisposable
{
    public Curve Curve = null!;
    public bool Reverse;
    /// <summary>
    /// Length in route distance; multiplied by DistanceScale it gives distance along the curve.
    /// </summary>
    public double Length;
    public double DistanceScale = 1;
    public bool ManagedMapping;
    private PolylineTrack? mapping;
    /// <summary>
    /// Built once and cached, and only for polylines when ManagedMapping is set; otherwise null,
    /// and At falls back to the curve's own distance lookup.
    /// </summary>
    private PolylineTrack? Mapping => ManagedMapping && Curve is Polyline p ? mapping ??= new PolylineTrack(p) : null;
    public Point3d Start => Reverse ? Curve.EndPoint : Curve.StartPoint;
    public Point3d End => Reverse ? Curve.StartPoint : Curve.EndPoint;
    /// <summary>
    /// A raked (curved) part: an arc or other curve, or a polyline with a bulged segment, as
    /// Route.Breaks tells curved from straight.
    /// </summary>
    public bool Rake => Curve is Polyline p ? Enumerable.Range(0, Math.Max(0, p.NumberOfVertices - 1)).Any(i => Math.Abs(p.GetBulgeAt(i)) >= 1e-10) : Curve is not Line;
    public Point3d At(double d)
    {
        var m = Mapping;
        // A reversed part is measured from the curve's end: with Length 10, d 3 reads the curve at
        // (10 - 3) times DistanceScale.
        return m != null ? m.PointAt((Reverse ? Length - d : d) * DistanceScale) : Curve.GetPointAtDist((Reverse ? Length - d : d) * DistanceScale);
    }
    public Vector3d Tangent(double d)
    {
        var m = Mapping;
        if (m != null)
        {
            // d is clamped to the part first, and the sign is flipped for reversed parts so the
            // tangent points along the route.
            var local = (Reverse ? Length - Math.Max(0, Math.Min(Length, d)) : Math.Max(0, Math.Min(Length, d))) * DistanceScale;
            return m.TangentAt(local) * (Reverse ? -1 : 1);
        }
        var p = At(Math.Max(0, Math.Min(Length, d)));
        return Curve.GetFirstDerivative(p).GetNormal() * (Reverse ? -1 : 1);
    }
    public void Dispose() { if (Curve != null) Curve.Dispose(); }
}

/// <summary>
/// Stations run from 0 to Length, the sum of part lengths set by each builder; Start and End need
/// at least one part.
/// </summary>
public sealed class Route : IDisposable
{
    internal SmoothingScope? RailSmoothing;
    public List<RoutePart> Parts = new();
    public double Length;
    public Point3d Start => Parts[0].Start;
    public Point3d End => Parts.Last().End;
    /// <summary>
    /// Copies every curve and marks the copies for managed mapping, keeping reversal and scale.
    /// Unscaled polylines are measured again through PolylineTrack; other parts keep the source
    /// length.
    /// </summary>
    public Route CloneForMapping()
    {
        var result = new Route();
        try
        {
            foreach (var source in Parts)
            {
                var curve = (Curve)source.Curve.Clone();
                double length;
                try { length = source.DistanceScale != 1 ? source.Length : curve is Polyline p ? new PolylineTrack(p).Length : source.Length; }
                catch { curve.Dispose(); throw; }
                result.Parts.Add(new RoutePart { Curve = curve, Reverse = source.Reverse, Length = length, DistanceScale = source.DistanceScale, ManagedMapping = true });
            }
            result.Length = result.Parts.Sum(d => d.Length);
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Joins open curve pieces end to end.
    /// Closed curves and branches are refused rather than guessed around.
    /// </summary>
    public static Route Join(List<Curve> curves, Point3d near)
    {
        var route = new Route();
        try
        {
            var pieces = curves.Select(c => new RoutePart
            {
                Curve = c,
                Length = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam)
            }).ToList();
            foreach (var p in pieces) if (p.Length <= 0.001 || p.Curve.Closed) throw new ArgumentException(StringTable.GetCachedString688());
            var ends = new List<Tuple<RoutePart, bool, Point3d>>();
            foreach (var p in pieces)
            {
                ends.Add(Tuple.Create(p, false, p.Curve.StartPoint));
                ends.Add(Tuple.Create(p, true, p.Curve.EndPoint));
            }
            // A free end is an endpoint that matches only itself within 0.01. An open chain has
            // exactly two, a closed loop has none and a branch gives more, so both of those are
            // refused. The free end nearest to near starts the route.
            var ordered = ends.Where(e => ends.Count(o => e.Item3.DistanceTo(o.Item3) < 0.01) == 1).OrderBy(e => e.Item3.DistanceTo(near)).ToList();
            if (ordered.Count != 2) throw new ArgumentException(StringTable.GetCachedString689());
            var first = ordered[0];
            // Item2 is true when that free end is the curve's EndPoint, so the part is reversed to
            // start there.
            first.Item1.Reverse = first.Item2;
            route.Parts.Add(first.Item1);
            pieces.Remove(first.Item1);
            while (pieces.Count > 0)
            {
                var joinPoint = route.Parts.Last().End;
                // Exactly one remaining piece must touch the current end: none means a gap, and
                // more than one means a branch.
                var candidates = pieces.Where(p => p.Curve.StartPoint.DistanceTo(joinPoint) < 0.01 || p.Curve.EndPoint.DistanceTo(joinPoint) < 0.01).ToList();
                if (candidates.Count != 1) throw new ArgumentException(StringTable.GetCachedString690());
                var piece = candidates[0];
                // A piece that meets the join with its EndPoint is travelled backwards.
                piece.Reverse = piece.Curve.EndPoint.DistanceTo(joinPoint) < 0.01;
                route.Parts.Add(piece);
                pieces.Remove(piece);
            }
            route.Length = route.Parts.Sum(p => p.Length);
            return route;
        }
        catch
        {
            // The input curves are disposed here and Parts is cleared instead of disposing the
            // route, so no curve is disposed twice.
            foreach (var c in curves) c.Dispose();
            route.Parts.Clear();
            throw;
        }
    }

    /// <summary>
    /// A station before the start maps to the first part with a negative local distance, and a
    /// station past the end maps to the last part with a local distance beyond its Length; in
    /// between, local is clamped to the part. Example: with parts of 5 and 3, station 6 gives the
    /// second part at 1, and station 9 the second part at 4.
    /// </summary>
    public RoutePart Part(double station, out double local)
    {
        if (station < 0) { local = station; return Parts[0]; }
        double start = 0;
        foreach (var p in Parts)
        {
            // A station up to 1e-8 past a part's end stays on that part rather than moving to the
            // next.
            if (station <= start + p.Length + 1e-8)
            {
                local = Math.Max(0, Math.Min(p.Length, station - start));
                return p;
            }
            start += p.Length;
        }
        local = Parts.Last().Length + station - Length;
        return Parts.Last();
    }

    public Point3d At(double station) => RailSmoothing?.PointAtStation(station) ?? PointAtStation(station);
    internal Point3d PointAtStation(double d)
    {
        var p = Part(d, out var local);
        // Outside the route the point continues along the end tangent by the overshoot.
        if (local < 0) return p.Start + p.Tangent(0) * local;
        if (local > p.Length) return p.End + p.Tangent(p.Length) * (local - p.Length);
        return p.At(local);
    }
    public Vector3d Tangent(double station) => RailSmoothing?.TangentAtStation(station) ?? TangentAtStation(station);
    internal Vector3d TangentAtStation(double d)
    {
        var p = Part(d, out var local);
        // Beyond the ends the tangent stays that of the nearest end.
        return p.Tangent(Math.Max(0, Math.Min(p.Length, local)));
    }

    /// <summary>
    /// Stations where the route changes between straight and curved sections:
    /// Item1 is the station, Item2 the kind before it and Item3 the kind after it.
    /// </summary>
    public List<Tuple<double, string, string>> Breaks()
    {
        // A break is added only where the kind changes, so the first section adds none. Example: a
        // line of 4 followed by an arc gives one break at 4.
        var result = new List<Tuple<double, string, string>>();
        double station = 0;
        string? type = null;
        foreach (var part in Parts)
        {
            if (part.Curve is Polyline p)
            {
                // Each polyline segment is straight or, where it has a bulge, an arc.
                var sections = new List<Tuple<double, string>>();
                for (int i = 0; i < p.NumberOfVertices - 1; i++)
                {
                    double chord = p.GetDistanceAtParameter(i + 1) - p.GetDistanceAtParameter(i);
                    // Segment lengths are in curve distance, so dividing by DistanceScale turns
                    // them into route distance.
                    sections.Add(Tuple.Create(chord / part.DistanceScale, Math.Abs(p.GetBulgeAt(i)) < 1e-10 ? StringTable.GetCachedString420() : StringTable.GetCachedString691()));
                }
                // A reversed polyline is walked from its last segment.
                if (part.Reverse) sections.Reverse();
                foreach (var section in sections)
                {
                    if (type != null && type != section.Item2) result.Add(Tuple.Create(station, type, section.Item2));
                    type = section.Item2;
                    station += section.Item1;
                }
                continue;
            }
            // Outside polylines, only a Line counts as straight; every other curve counts as
            // curved.
            string next = part.Curve is Line ? StringTable.GetCachedString420() : StringTable.GetCachedString691();
            if (type != null && type != next) result.Add(Tuple.Create(station, type, next));
            type = next;
            station += part.Length;
        }
        return result;
    }

    public XElement Export(string name)
    {
        var root = new XElement(name);
        foreach (var p in Parts)
        {
            XElement part;
            var c = p.Curve;
            if (c is Line l) part = new XElement(StringTable.GetCachedString692(), PointElement(StringTable.GetCachedString693(), l.StartPoint), PointElement(StringTable.GetCachedString694(), l.EndPoint));
            else if (c is Arc a) part = new XElement(StringTable.GetCachedString695(), PointElement(StringTable.GetCachedString696(), a.Center), DoubleAttribute(StringTable.GetCachedString697(), a.Radius), DoubleAttribute(StringTable.GetCachedString693(), a.StartAngle), DoubleAttribute(StringTable.GetCachedString694(), a.EndAngle),
                PointElement(StringTable.GetCachedString698(), Point3d.Origin + a.Normal));
            else
            {
                var pl = (Polyline)c;
                // The normal is stored as the point origin plus normal, and Import reads it back
                // with ReadPoint.
                part = new XElement(StringTable.GetCachedString699(), DoubleAttribute(StringTable.GetCachedString700(), pl.Elevation), PointElement(StringTable.GetCachedString698(), Point3d.Origin + pl.Normal));
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var pt = pl.GetPoint2dAt(i);
                    part.Add(new XElement(StringTable.GetCachedString701(), DoubleAttribute(StringTable.GetString65(), pt.X), DoubleAttribute(StringTable.GetString66(), pt.Y), DoubleAttribute(StringTable.GetCachedString702(), pl.GetBulgeAt(i))));
                }
            }
            part.Add(new XAttribute(StringTable.GetCachedString703(), p.Reverse));
            // Scale and length are written only for scaled parts; for the others Import measures
            // the length from the curve.
            if (Math.Abs(p.DistanceScale - 1) > 1e-12) { part.Add(DoubleAttribute(StringTable.GetCachedString704(), p.DistanceScale)); part.Add(DoubleAttribute(StringTable.GetCachedString705(), p.Length)); }
            root.Add(part);
        }
        return root;
    }

    /// <summary>
    /// The invariant culture keeps the decimal separator independent of the machine's locale, and
    /// ReadDouble parses the same way.
    /// </summary>
    public static XAttribute DoubleAttribute(string n, double v) => new(n, v.ToString(StringTable.GetCachedString707(), System.Globalization.CultureInfo.InvariantCulture));
    public static double ReadDouble(XElement e, string n) => double.Parse((string)e.Attribute(n)!, System.Globalization.CultureInfo.InvariantCulture);
    public static XElement PointElement(string n, Point3d p) => new(n, DoubleAttribute(StringTable.GetString65(), p.X), DoubleAttribute(StringTable.GetString66(), p.Y), DoubleAttribute(StringTable.GetString67(), p.Z));
    public static Point3d ReadPoint(XElement e) => new(ReadDouble(e, StringTable.GetString65()), ReadDouble(e, StringTable.GetString66()), ReadDouble(e, StringTable.GetString67()));
    /// <summary>
    /// Elements named as lines or arcs become those curves; every other element becomes a polyline.
    /// Length is read when stored and otherwise measured, and a missing scale means 1. On any
    /// failure the route and its parts are disposed.
    /// </summary>
    public static Route Import(XElement root)
    {
        var route = new Route();
        try
        {
            foreach (var e in root.Elements())
            {
                Curve c;
                if (e.Name == StringTable.GetCachedString692()) c = new Line(ReadPoint(e.Element(StringTable.GetCachedString693())!), ReadPoint(e.Element(StringTable.GetCachedString694())!));
                else if (e.Name == StringTable.GetCachedString695()) c = new Arc(ReadPoint(e.Element(StringTable.GetCachedString696())!), ReadPoint(e.Element(StringTable.GetCachedString698())!) - Point3d.Origin, ReadDouble(e, StringTable.GetCachedString697()), ReadDouble(e, StringTable.GetCachedString693()), ReadDouble(e, StringTable.GetCachedString694()));
                else
                {
                    var pl = new Polyline(); int i = 0;
                    foreach (var v in e.Elements(StringTable.GetCachedString701())) pl.AddVertexAt(i++, new Point2d(ReadDouble(v, StringTable.GetString65()), ReadDouble(v, StringTable.GetString66())), ReadDouble(v, StringTable.GetCachedString702()), 0, 0);
                    pl.Elevation = ReadDouble(e, StringTable.GetCachedString700()); pl.Normal = ReadPoint(e.Element(StringTable.GetCachedString698())!) - Point3d.Origin; c = pl;
                }
                route.Parts.Add(new RoutePart { Curve = c, Reverse = (bool)e.Attribute(StringTable.GetCachedString703())!, Length = e.Attribute(StringTable.GetCachedString705()) != null ? ReadDouble(e, StringTable.GetCachedString705()) : c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam), DistanceScale = e.Attribute(StringTable.GetCachedString704()) != null ? ReadDouble(e, StringTable.GetCachedString704()) : 1 });
            }
            route.Length = route.Parts.Sum(p => p.Length);
            // A root with no parts is refused, since Start and End need a first and a last part.
            if (route.Parts.Count == 0) throw new ArgumentException(StringTable.GetCachedString706());
            return route;
        }
        catch { route.Dispose(); throw; }
    }
    /// <summary>
    /// Clearing Parts makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { foreach (var p in Parts) p.Dispose(); Parts.Clear(); }
}
